/*
 * Scanning form and the file output behind it. The user presses Scan to pull pages from a WIA
 * device into a private temp folder, then OK to finish. Scan turns the accepted pages into one
 * multi-page document or one document per page with numbered names. ExternalScan writes PDFs into
 * the temp folder. ExternalScanToFile writes PDFs, OCR text or RTF, plus an ini file of extra
 * data, into a given folder and reports errors as text. Settings come from settings.xml beside the
 * assembly when the form is built.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;
using eDocDefinitions;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Doc = System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<string>>;

namespace LorlevoDocStation
{
    /// <summary>
    /// Read by XmlSerializer from settings.xml; each public field maps to an element of the same
    /// name.
    /// </summary>
    public class GlobalSettings
    {
        public CRMInstallationTypeEnum CRMType;
        public string CRMDiscoURL;
        public bool UseFormsAuthentication;
    }

    public class frmScan : Form
    {
        public GlobalSettings globalSettings;
        public SharePointData SPData;
        public ZonalPropertiesSource PropertiesSource;
        private ListBox lstPages = new ListBox { Dock = DockStyle.Fill };
        /// <summary>
        /// This temp folder is unique to each form instance and is created in the constructor;
        /// lstPages holds the paths of the scanned pages inside it.
        /// </summary>
        private string mFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public frmScan()
        {
            // CodeBase is a file URI, so it is turned into a local path first; a missing
            // settings.xml makes the constructor throw.
            string settings = Path.GetDirectoryName(new Uri(GetType().Assembly.CodeBase).LocalPath) + "/settings.xml";
            using (FileStream fs = File.OpenRead(settings))
                globalSettings = (GlobalSettings)new XmlSerializer(typeof(GlobalSettings)).Deserialize(fs);
            Directory.CreateDirectory(mFolder);
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 35 };
            AddButton(buttons, "Scan", DialogResult.None).Click += delegate
            {
                // Pages are named page0, page1 and so on after the current list count, with no
                // extension.
                string page = Path.Combine(mFolder, "page" + lstPages.Items.Count);
                new WIA.CommonDialog().ShowAcquireImage().SaveFile(page);
                lstPages.Items.Add(page);
            };
            AcceptButton = AddButton(buttons, "OK", DialogResult.OK);
            CancelButton = AddButton(buttons, "Cancel", DialogResult.Cancel);
            Controls.Add(lstPages);
            Controls.Add(buttons);
        }

        internal static Button AddButton(Control parent, string text, DialogResult result)
        {
            // The Name is set to the caption, so callers can find a button by its text;
            // DialogResult.None keeps the dialog open when it is clicked.
            Button b = new Button { Name = text, Text = text, DialogResult = result };
            parent.Controls.Add(b);
            return b;
        }

        public List<ResultDocument> ExternalScan(bool single, bool showOptions, bool autoName, string callerID,
            NameValueCollection additionalData, string docName)
        {
            // With autoName, the file name is Scan_ followed by the current date and time in
            // yyyyMMdd_HHmmss form, then .pdf; otherwise docName is used as given.
            List<Doc> docs = Scan(single, callerID, mFolder, autoName ? "Scan_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".pdf" : docName);
            docs.ForEach(SavePdf);
            // Only FilePath is filled, so the documents carry an empty properties collection.
            return docs.Select(d => new ResultDocument { FilePath = d.Key }).ToList();
        }

        public string ExternalScanToFile(bool single, string filePath, string filePrefix, string callerID,
            FileSaveMode mode, FileSaveFormat format, NameValueCollection additionalData)
        {
            try
            {
                List<Doc> docs = Scan(single, callerID, filePath, filePrefix + ".pdf");
                // Cancelling, or finishing with no pages, returns OK without creating the target
                // folder.
                if (docs.Count == 0)
                    return "OK";
                Directory.CreateDirectory(filePath);
                foreach (Doc doc in docs)
                {
                    // txtimages matches neither condition, so it writes both the PDF and the text.
                    if (mode != FileSaveMode.txtonly)
                        SavePdf(doc);
                    if (mode != FileSaveMode.imagesonly)
                        File.WriteAllText(Path.ChangeExtension(doc.Key, format == FileSaveFormat.rtf ? ".rtf" : ".txt"), OcrText(doc.Value, format));
                }
                // The section is named after the caller: callerID web with case=42 writes "[web]"
                // then "case=42".
                if (additionalData != null && additionalData.Count > 0)
                    File.WriteAllLines(Path.Combine(filePath, filePrefix + ".ini"),
                        new[] { "[" + callerID + "]" }.Concat(additionalData.AllKeys.Select(k => k + "=" + additionalData[k])));
                return "OK";
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        private List<Doc> Scan(bool single, string callerID, string folder, string name)
        {
            Text = "Scan - " + callerID;
            // Cancel yields no pages, so every caller returns an empty list.
            List<string> pages = ShowDialog() == DialogResult.OK ? lstPages.Items.Cast<string>().ToList() : new List<string>();
            // Single mode puts all pages into one document, under the given name.
            if (single && pages.Count > 0)
                return new List<Doc> { new Doc(Path.Combine(folder, name), pages) };
            // For doc.pdf and three pages, this gives doc_1.pdf, doc_2.pdf and doc_3.pdf; a single
            // page keeps doc.pdf.
            return pages.Select((p, i) => new Doc(Path.Combine(folder, pages.Count == 1 ? name
                : Path.GetFileNameWithoutExtension(name) + "_" + (i + 1) + Path.GetExtension(name)), new List<string> { p })).ToList();
        }

        private static void SavePdf(Doc doc)
        {
            PdfDocument pdf = new PdfDocument();
            foreach (string page in doc.Value)
            {
                XImage img = XImage.FromFile(page);
                PdfPage p = pdf.AddPage();
                // Each PDF page takes the image's size in points, so the image drawn at the origin
                // fills it exactly.
                p.Width = XUnit.FromPoint(img.PointWidth);
                p.Height = XUnit.FromPoint(img.PointHeight);
                using (XGraphics g = XGraphics.FromPdfPage(p))
                    g.DrawImage(img, 0, 0);
            }
            pdf.Save(doc.Key);
        }

        // OCR by tesseract: the text, or one word a line with its left, top, width and height.
        private static string OcrText(List<string> pages, FileSaveFormat format)
        {
            // Text from all pages is joined in order into one string.
            string text = "";
            foreach (string page in pages)
                if (format != FileSaveFormat.txtpositions)
                    text += Tesseract(page, "");
                else
                    foreach (string[] c in Tesseract(page, " tsv").Split('\n').Select(l => l.Split('\t')))
                        if (c.Length == 12 && c[0] == "5" && c[11].Trim() != "")
                            text += string.Join("\t", c[11], c[6], c[7], c[8], c[9]) + Environment.NewLine;
            if (format != FileSaveFormat.rtf)
                return text;
            return @"{\rtf1\ansi " + string.Concat(text.Select(c => c == '\n' ? "\\par\r\n"
                : c == '\\' || c == '{' || c == '}' ? "\\" + c : c > 127 ? "\\u" + (short)c + "?" : c.ToString())) + "}";
        }

        private static string Tesseract(string page, string config)
        {
            // The output base "stdout" makes tesseract print to standard output; config adds "
            // tsv" for positions or nothing for plain text.
            ProcessStartInfo psi = new ProcessStartInfo("tesseract", "\"" + page + "\" stdout" + config)
            { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
            using (Process p = Process.Start(psi))
                return p.StandardOutput.ReadToEnd();
        }
    }
}
