/*
 * End-to-end xUnit tests of ScanCom against the in-process stub server and the WIA stub, which
 * hands out sample images in turn. Run drives the modal dialogs from a WinForms timer: each tick
 * applies the next queued step to the topmost visible modal form. It cancels any dialog once the
 * steps run out, then checks that every step was used. Tests run one at a time because they share
 * the server, the scanner stub's static page counter, the saved credentials file and the open
 * forms.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BraraTra;
using eDocDefinitions;
using LorlevoDocStation;
using PdfSharp.Pdf.IO;
using Xunit;
using Json = System.Collections.Generic.Dictionary<string, object>;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ScanComTests
{
    /// <summary>
    /// Folder is the site's path plus /Shared Documents, the only library the stub server accepts
    /// for uploads.
    /// </summary>
    const string Url = "http://localhost:8731", Site = Url + "/sites/t/w", Folder = "/sites/t/w/Shared Documents";
    /// <summary>
    /// Static, so one listener on a fixed port serves every test in the run.
    /// </summary>
    static readonly StubServer Server = new StubServer(Url, "crmuser", "crmpass");
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own output folder and
    /// record ID.
    /// </summary>
    string Dir = Path.GetTempPath() + Guid.NewGuid() + "/", Id = Guid.NewGuid().ToString();
    ScanCom scan = new ScanCom();

    // Clicks through the dialogs; any more are canceled.
    static string Run(Func<string> job, string clicks, params Action<Form>[] then)
    {
        // Each space-separated word is a button to click, in order, and the extra actions follow
        // the clicks.
        var steps = new Queue<Action<Form>>(clicks.Split(' ').Select(Click).Concat(then));
        using (var timer = new Timer { Interval = 100 })
        {
            timer.Tick += delegate
            {
                // The last visible modal form is the most recently opened one, so a credentials
                // dialog shown over the scan form is handled first.
                Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);
                if (form != null)
                    (steps.Count > 0 ? steps.Dequeue() : Click("Cancel"))(form);
            };
            timer.Start();
            // The job runs on the test thread, and ShowDialog pumps messages, so the timer keeps
            // ticking while a dialog waits.
            string result = job();
            Assert.Empty(steps);
            return result;
        }
    }

    /// <summary>
    /// Find searches nested panels by control Name, which AddButton sets to the caption.
    /// </summary>
    static Action<Form> Click(string button) => f => ((Button)f.Controls.Find(button, true)[0]).PerformClick();
    static int Pages(byte[] pdf) => PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import).PageCount;
    string ToFiles(string scanType, string resultType, string format, string clicks, NameValueCollection data = null) =>
        Run(() => scan.ScanToFiles("web", scanType, Dir, "doc", resultType, format, data), clicks);
    string ToSharePoint(string type, string folder, string clicks) => Run(() => scan.ScanToSharePoint(type, Site, folder, ""), clicks);
    /// <summary>
    /// This is the stub's copy of the file from the last upload, found by the path that ScanCom
    /// reported.
    /// </summary>
    StubServer.SPFile Uploaded => Server.Files[scan.Result_ServerRelatedDocURL];

    [Fact]
    public void ScanToFilesWritesPdfTextAndIni()
    {
        // Two scans in single mode give one two-page PDF; the OCR text must match twice, once per
        // page, and the ini file gets a section named after the caller.
        Assert.Equal("OK", ToFiles("1", "textimages", "txt", "Scan Scan OK", new NameValueCollection { { "case", "42" } }));
        Assert.Equal(2, Pages(File.ReadAllBytes(Dir + "doc.pdf")));
        Assert.Matches("(?s)(4711|order).*(4711|order)", File.ReadAllText(Dir + "doc.txt"));
        Assert.Equal("[web]\ncase=42\n", File.ReadAllText(Dir + "doc.ini").Replace("\r", ""));
    }

    [Fact]
    public void PagesAreGroupedAndNamed()
    {
        // Per-page mode with two pages gives doc_1.pdf and doc_2.pdf, each with one page.
        Assert.Equal("OK", ToFiles("0", "images", "txt", "Scan Scan OK"));
        Assert.Equal(1, Pages(File.ReadAllBytes(Dir + "doc_2.pdf")));
        Dir += "canceled/";
        // Cancelling with extra data still creates no folder and writes no ini file.
        Assert.Equal("OK", ToFiles("1", "images", "txt", "Scan Cancel", new NameValueCollection { { "a", "1" } }));
        Assert.False(Directory.Exists(Dir));
    }

    [Fact]
    public void TextFormats()
    {
        ToFiles("1", "text", "rtf", "Scan OK");
        Assert.Matches(@"^{\\rtf1\\ansi (Invoice|Delivery) .*\\par\r\n", File.ReadAllText(Dir + "doc.rtf"));
        ToFiles("1", "text", "positions", "Scan OK");
        Assert.Matches(@"^(Invoice|Delivery)\t\d+\t\d+\t\d+\t\d+\r?\n", File.ReadAllText(Dir + "doc.txt"));
        // In text mode no PDF is written, so only doc.rtf and doc.txt remain.
        Assert.Equal(2, Directory.GetFiles(Dir).Length);
    }

    [Fact]
    public void ScanToSharePointUploadsOnePdf()
    {
        Guid dispatch = new Guid("00020400-0000-0000-C000-000000000046"), other = Guid.Empty;
        var caller = IObjectSafetyOpts.INTERFACESAFE_FOR_UNTRUSTED_CALLER;
        // The first GUID is the IID of IDispatch; an empty GUID is expected to give E_NOINTERFACE.
        Assert.Equal("S_OK E_NOINTERFACE", scan.SetInterfaceSafetyOptions(ref dispatch, caller, caller) + " " + scan.SetInterfaceSafetyOptions(ref other, caller, caller));
        Assert.Equal("OK", ToSharePoint("R", Folder, "Scan Scan OK"));
        Assert.Equal(2, Pages(Uploaded.Data));
        // The stub always reports CheckOutType 0, so the file counts as checked out, and
        // RootSiteURL is the /sites/t part of the web URL.
        Assert.Equal(new[] { "1", "0", "1", Site, Url + "/sites/t", Uploaded.Fields["Id"] + "", ((Json)Uploaded.Fields["ParentList"])["Id"] + "" },
            new[] { scan.Result_FilesWasCreated, scan.Result_MultipleFiles, scan.Result_FileCheckedOut, scan.Result_SiteURL,
                scan.Result_RootSiteURL, scan.Result_ItemID, scan.Result_ListID });
    }

    [Fact]
    public void ScanToSharePointExtendedSetsColumns()
    {
        var properties = new Dictionary<string, string> { { "s:Title", "Bill" }, { "u:Link", "http://shop" } };
        Assert.Equal("OK", Run(() => scan.ScanToSharePointExtended("R", Site, Folder, "", "invoice", properties), "Scan OK"));
        // Skip(2) passes over the Id and ParentList that the stub stores first; the expected link
        // shows the URL repeated as its own description.
        Assert.Equal(new[] { "Bill", "http://shop, http://shop" }, Server.Files[Folder + "/invoice.pdf"].Fields.Values.Skip(2));
    }

    [Fact]
    public void ScanToCRMLinksTheRecord()
    {
        Assert.Equal("OK", Run(() => scan.ScanToCRM("R", Site, Folder, "http://crm/a"), "Scan OK"));
        Assert.Equal("http://crm/a, CRM", Uploaded.Fields["CRM"]);
    }

    [Fact]
    public void CheckInChecksTheFileIn()
    {
        ToSharePoint("R", Folder, "Scan OK");
        Assert.True(scan.CheckIn(scan.Result_SiteURL, scan.Result_ServerRelatedDocURL, false));
        Assert.False(Uploaded.CheckedOut);
        // A file the stub does not hold gets a 404, which CheckIn turns into false.
        Assert.False(scan.CheckIn(Site, Folder + "/none.pdf", false));
    }

    [Fact]
    public void UploadBranches()
    {
        string log = Path.GetDirectoryName(new Uri(typeof(ScanCom).Assembly.CodeBase).LocalPath) + "/log";
        // The test creates log.txt beside the assembly before the upload, then expects a single
        // log file in the log folder.
        File.WriteAllText(log + ".txt", "");
        Assert.Equal("OK", ToSharePoint("M365", Folder, "Scan Scan OK"));
        File.Delete(log + ".txt");
        Assert.Equal("1", scan.Result_MultipleFiles);
        Assert.Contains("Documents count: 2", File.ReadAllText(Directory.GetFiles(log).Single()));
        Directory.Delete(log, true);
        // Cancelling the scan still returns OK, but reports that no file was created.
        Assert.Equal("OK", ToSharePoint("R", Folder, "Cancel"));
        Assert.Equal("0", scan.Result_FilesWasCreated);
        // A folder other than the library makes the stub answer 404, and that status appears in
        // the returned text.
        Assert.Contains("404", ToSharePoint("R", Folder + "/Missing", "Scan OK"));
    }

    string Annotate(params Action<Form>[] login) => Run(() => scan.ScanToCRMAnnotation("R", Url, "", "org", "account", Id), "Scan OK", login);

    static UserCredentialsManager Saved(string password)
    {
        // The credentials file is deleted first so each case starts with nothing saved, or with
        // only the password given.
        File.Delete(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/ScanCom/CRMData.cred");
        var saved = new UserCredentialsManager("CRMData");
        if (password != null)
            saved.SaveUserCredentials(new UserCredentials { UserName = "crmuser", Password = password });
        return saved;
    }

    /// <summary>
    /// This fills in the credentials dialog and presses OK.
    /// </summary>
    static Action<Form> Login(string password, bool remember) => f =>
    {
        var c = (frmCredentials)f;
        c.UserName = "crmuser";
        c.Password = password;
        c.RememberMe = remember;
        Click("OK")(f);
    };

    [Fact]
    public void ScanToCRMAnnotationAttachesTheNote()
    {
        var saved = Saved(null);
        // With nothing saved, the dialog appears; ticking Remember me stores the typed password.
        Assert.Equal("OK", Annotate(Login("crmpass", true)));
        Assert.Equal("/accounts(" + Id + ")", Server.Annotations.Last()["objectid_account@odata.bind"]);
        Assert.StartsWith("JVBERi0", (string)Server.Annotations.Last()["documentbody"]);
        Assert.Equal("crmpass", saved.LoadUserCredentials().Password);
    }

    [Fact]
    public void CredentialBranches()
    {
        Saved("crmpass");
        // With correct saved credentials, no dialog is needed.
        Assert.Equal("OK", Annotate());
        var saved = Saved("wrong");
        // A wrong saved password brings a 401 and then the dialog, and cancelling there gives the
        // canceled message.
        Assert.Contains("canceled", Annotate(Click("Cancel")));
        // After the wrong saved password, a bad typed one brings a second 401, which surfaces in
        // the result.
        Assert.Contains("401", Annotate(Login("bad", false)));
        // Because Remember me was off, the wrong saved password is left in place.
        Assert.Equal("wrong", saved.LoadUserCredentials().Password);
    }
}
