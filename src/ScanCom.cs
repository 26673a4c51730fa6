/*
 * Exposes document scanning to COM callers. Each scan method opens a frmScan, scans into a list of
 * ResultDocument, and then does one of three things: passes each file to an annotation creator
 * loaded from a DLL at run time, uploads the list to SharePoint through SPSHelper while a progress
 * window is shown, or writes the scan to files. Errors come back as the returned string rather
 * than as exceptions, with "OK" meaning success. The scan methods replace mLastScanResult, and the
 * Result_ properties read it afterwards, so callers should read them only after a scan. The
 * IObjectSafety members let a COM host query and set options for the IDispatch interface only.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;
using eDocDefinitions;
using System.Reflection;
using CRMAnnotationBase;
using LorlevoDocStation;
using System.Security.Principal;
using CRMSPSHelper;

namespace BraraTra
{
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("CB5BDC81-93C1-11CF-8F20-00805F2CD064")]
    public interface IObjectSafety
    {
        /// <summary>
        /// PreserveSig makes the returned enum the raw HRESULT seen by the caller, instead of
        /// having the runtime turn failures into exceptions.
        /// </summary>
        [PreserveSig]
        IObjectSafetyRetVals GetInterfaceSafetyOptions(
            ref Guid riid,
            out IObjectSafetyOpts supportedOpts,
            out IObjectSafetyOpts enabledOpts);

        [PreserveSig]
        IObjectSafetyRetVals SetInterfaceSafetyOptions(
            ref Guid riid,
            IObjectSafetyOpts optsMask,
            IObjectSafetyOpts enabledOpts);
    }


    /// <summary>
    /// Bit flags; SetInterfaceSafetyOptions combines them with masks, so each value must stay a
    /// distinct bit.
    /// </summary>
    [FlagsAttribute]
    public enum IObjectSafetyOpts : int
    {
        INTERFACESAFE_FOR_UNTRUSTED_CALLER = 0x00000001,
        INTERFACESAFE_FOR_UNTRUSTED_DATA = 0x00000002,
        INTERFACE_USES_DISPEX = 0x00000004,
        INTERFACE_USES_SECURITY_MANAGER = 0x00000008
    }

    /// <summary>
    /// Backed by uint so that return codes with the top bit set fit without overflow.
    /// </summary>
    public enum IObjectSafetyRetVals : uint
    {
        S_OK = 0,
        E_NOINTERFACE = 0x80000004
    }

    /// <summary>
    /// Public methods catch exceptions and return the message text, so a COM caller always gets a
    /// string back.
    /// </summary>
    public class ScanCom : IObjectSafety
    {
        /// <summary>
        /// Stays false unless SetLogStatus finds the marker file; WriteToLog does nothing while it
        /// is false.
        /// </summary>
        private bool mLog = false;
        private string mLogPath = "";

        /// <summary>
        /// Shared with sph_OnProgress, which draws on whichever form the running upload created;
        /// each scan method creates it and closes it in a finally block.
        /// </summary>
        private LorlevoDocStation.frmUploadProgress frmProgress;

        /// <summary>
        /// Replaced by each scan method and read by the Result_ properties, so they reflect only
        /// the latest scan that reached that assignment.
        /// </summary>
        private eDocDefinitions.SPSResult mLastScanResult;

        public string Result_ItemID
        {
            get
            {
                return mLastScanResult.ItemID;
            }
        }

        public string Result_SiteURL
        {
            get
            {
                return mLastScanResult.SiteURL;
            }
        }

        public string Result_RootSiteURL
        {
            get
            {
                return mLastScanResult.RootSiteURL;
            }
        }

        public string Result_ListID
        {
            get
            {
                return mLastScanResult.ListID;
            }
        }

        /// <summary>
        /// Booleans are returned as "1" for true and "0" for false; Result_FilesWasCreated and
        /// Result_MultipleFiles use the same mapping.
        /// </summary>
        public string Result_FileCheckedOut
        {
            get
            {
                if (mLastScanResult.FileCheckedOut)
                    return "1";
                else
                    return "0";
            }
        }

        public string Result_ServerRelatedDocURL
        {
            get
            {
                return mLastScanResult.ServerRelatedDocURL;
            }
        }

        public string Result_FilesWasCreated
        {
            get
            {
                if (mLastScanResult.FilesWasCreated)
                    return "1";
                else
                    return "0";
            }
        }

        public string Result_MultipleFiles
        {
            get
            {
                if (mLastScanResult.MultipleFiles)
                    return "1";
                else
                    return "0";
            }
        }

        private void SetLogStatus()
        {
            try
            {
                string dll = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
                dll = new Uri(dll).LocalPath.Replace("/", @"\");
                dll = dll.Substring(0, dll.LastIndexOf(@"\"));
                if (File.Exists(dll + @"\log.txt"))
                {
                    mLog = true;
                    // The trailing backslash lets WriteToLog append a bare file name to mLogPath.
                    dll = dll + @"\log\";
                    if (!Directory.Exists(dll))
                        Directory.CreateDirectory(dll);
                    mLogPath = dll;
                }
            }
            catch
            {
                mLog = false;
            }
        }

        /// <summary>
        /// Delegates directly to SPSHelper and does not touch mLastScanResult.
        /// </summary>
        public bool CheckIn(string siteURL, string serverRelatedDocURL, bool useFormsAuth)
        {
            return new SPSHelper().CheckInItem(siteURL, serverRelatedDocURL, useFormsAuth);
        }

        /// <summary>
        /// Only type "R" requests a single-document scan. When several annotations fail, the first
        /// non-"OK" text is kept: results "OK", "A", "B" return "A". If the DLL is missing, the
        /// method returns before mLastScanResult is reset.
        /// </summary>
        public string ScanToCRMAnnotation(string type, string serverURL1, string serverURL2, string orgName, string entity, string entityID)
        {
            string result = "OK";

            string crmcreator = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
            crmcreator = new Uri(crmcreator).LocalPath.Replace("/", @"\");
            // CRMAnnotationCreator.dll must be in the same folder as this assembly.
            crmcreator = crmcreator.Substring(0, crmcreator.LastIndexOf(@"\")) + "\\CRMAnnotationCreator.dll";
            if (!File.Exists(crmcreator))
                return "Cannot find CRMAnnotationCreator.dll";

            try
            {
                mLastScanResult = new SPSResult();

                using frmScan sc = new frmScan();
                bool single = (type == "R");
                List<ResultDocument> documents = sc.ExternalScan(single, false, true, "CRM", null, null);

                // For online installations, the configured discovery URL replaces whatever the
                // caller passed in serverURL1.
                if (sc.globalSettings.CRMType == CRMInstallationTypeEnum.Online)
                    serverURL1 = sc.globalSettings.CRMDiscoURL;

                Assembly assembly = System.Reflection.Assembly.LoadFrom(crmcreator);
                // Created by type name; if the type is missing or does not derive from
                // AnnotationBase, the following lines throw and the catch returns the message.
                CRMAnnotationBase.AnnotationBase annCreator = (CRMAnnotationBase.AnnotationBase)assembly.CreateInstance("CRMAnnotationCreator.AnnotationCreator");
                annCreator.OnGetCRMCredentials += new GetCRMCredentialsEvent(crmcreator_OnGetCRMCredentials);

                frmProgress = new frmUploadProgress();
                try
                {
                    frmProgress.Show();

                    foreach (ResultDocument annDoc in documents)
                    {
                        // Size in whole kilobytes, by integer division: 2,560,000 bytes / 1024
                        // gives 2500, and files under 1024 bytes give 0.
                        int filesize = Convert.ToInt32(new FileInfo(annDoc.FilePath).Length / 1024);

                        frmProgress.ShowProgress(0, filesize);
                        // The loop runs on the UI thread, so DoEvents lets the progress form
                        // repaint between the blocking annotation calls.
                        Application.DoEvents();

                        // A malformed entityID makes new Guid throw FormatException; annotations
                        // created in earlier iterations remain in place.
                        string annResult = annCreator.CreateAnnotation(serverURL1, serverURL2, orgName, annDoc.FilePath, entity, new Guid(entityID));
                        if (result == "OK")
                            result = annResult;

                        frmProgress.ShowProgress(filesize, filesize);
                        Application.DoEvents();
                    }
                }
                finally
                {
                    // Runs even when an annotation throws, so the progress window never stays open
                    // after the method returns.
                    frmProgress.Close();
                    frmProgress.Dispose();
                    Application.DoEvents();
                }
            }
            catch (Exception e)
            {
                result = e.Message;
            }

            if ((result == "OK") && (!string.IsNullOrEmpty(mLastScanResult.ErrorMessage)))
                return mLastScanResult.ErrorMessage;

            return result;
        }

        /// <summary>
        /// Supplies credentials when the annotation creator asks for them. Saved credentials are
        /// used without a prompt only when udata allows it and some are stored. Otherwise a dialog
        /// opens, pre-filled with the saved user name and password but not the domain. On OK the
        /// entered values go to udata and are saved only when RememberMe is ticked; on cancel, only
        /// requestCanceledByUser is set.
        /// </summary>
        private void crmcreator_OnGetCRMCredentials(CRMAuthData udata)
        {
            UserCredentialsManager credMan = new UserCredentialsManager("CRMData");
            UserCredentials creds = credMan.LoadUserCredentials();

            if (udata.savedCredentialsAllowed)
            {
                if (creds != null)
                {
                    udata.requestCanceledByUser = false;
                    udata.userDomain = creds.Domain;
                    udata.userName = creds.UserName;
                    udata.userPass = creds.Password;
                    return;
                }
            }

            frmCredentials frmc = new frmCredentials();
            frmc.SiteName = "CRM";
            frmc.HideDomain = !udata.domainRequired;

            if (creds != null)
            {
                frmc.UserName = creds.UserName;
                frmc.Password = creds.Password;
            }

            if (frmc.ShowDialog() != DialogResult.OK)
            {
                udata.requestCanceledByUser = true;
            }
            else
            {
                udata.requestCanceledByUser = false;
                udata.userDomain = frmc.Domain;
                udata.userName = frmc.UserName;
                udata.userPass = frmc.Password;

                creds = new UserCredentials();
                creds.Domain = frmc.Domain;
                creds.UserName = frmc.UserName;
                creds.Password = frmc.Password;

                if (frmc.RememberMe)
                    credMan.SaveUserCredentials(creds);
            }
        }

        /// <summary>
        /// The mode and format strings are matched case-insensitively, so "TextImages" gives
        /// txtimages. Unknown values fall back to imagesonly and txt. Only scanType "1" passes true
        /// as the first scan argument. The return value is either ExternalScanToFile's string or
        /// the exception message.
        /// </summary>
        public string ScanToFiles(string callerID, string scanType, string filePath, string filePrefix,
            string resultType, string resultFormat, NameValueCollection additionalData)
        {
            mLastScanResult = new SPSResult();

            try
            {
                using frmScan sc = new frmScan();

                FileSaveMode resultTypeEnum;

                switch (resultType.ToLower())
                {
                    case "text":
                        resultTypeEnum = FileSaveMode.txtonly;
                        break;
                    case "textimages":
                        resultTypeEnum = FileSaveMode.txtimages;
                        break;
                    default:
                        resultTypeEnum = FileSaveMode.imagesonly;
                        break;
                }

                FileSaveFormat resultFormatEnum;

                switch (resultFormat.ToLower())
                {
                    case "rtf":
                        resultFormatEnum = FileSaveFormat.rtf;
                        break;
                    case "positions":
                        resultFormatEnum = FileSaveFormat.txtpositions;
                        break;
                    default:
                        resultFormatEnum = FileSaveFormat.txt;
                        break;
                }

                return sc.ExternalScanToFile((scanType == "1"), filePath, filePrefix, callerID, resultTypeEnum, resultFormatEnum, additionalData);
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Attaches a SharePoint URL property named "CRM", pointing to crmEntityURL, to every
        /// scanned document, then uploads the list. The upload fills mLastScanResult, and its
        /// non-empty ErrorMessage replaces "OK" as the result.
        /// </summary>
        public string ScanToCRM(string type, string siteURL, string folderURL, string crmEntityURL)
        {
            string result = "OK";

            try
            {
                mLastScanResult = new SPSResult();

                using frmScan sc = new frmScan();

                bool single = (type == "R");
                List<ResultDocument> documents = sc.ExternalScan(single, false, true, "CRM", null, null);

                // Read while sc is still in scope, because the value is needed after scanning for
                // the upload call.
                bool useFormsAuth = sc.globalSettings.UseFormsAuthentication;

                foreach (ResultDocument doc in documents)
                {
                    ExternalProperty crmUrlProp = new ExternalProperty();
                    crmUrlProp.Destination = PropertyDestination.SharePoint;
                    crmUrlProp.Name = "CRM";
                    crmUrlProp.PropType = PropertyType.Url;
                    crmUrlProp.URLDescription="CRM";
                    crmUrlProp.Value = crmEntityURL;

                    doc.PropertiesCollection.Properties.Add(crmUrlProp);
                }

                frmProgress = new frmUploadProgress();
                try
                {
                    frmProgress.Show();
                    Application.DoEvents();
                    SPSHelper sph = new SPSHelper();
                    sph.OnProgress += new EventProgress(sph_OnProgress);
                    sph.UploadToSharePoint(documents, mLastScanResult, siteURL, folderURL, useFormsAuth);

                }
                finally
                {
                    frmProgress.Close();
                    frmProgress.Dispose();
                    Application.DoEvents();
                }

            }
            catch (Exception e)
            {
                result = e.Message;
            }

            if ((result == "OK") && (mLastScanResult.ErrorMessage != ""))
                return mLastScanResult.ErrorMessage;

            return result;
        }

        /// <summary>
        /// The first character of type selects the scan mode and the rest may select the target.
        /// "R365" becomes type "R" with target "SP365", "R2" becomes type "R" with target "SP", and
        /// "R" keeps "SP". Logging is only ever switched on along this path.
        /// </summary>
        private string ScanToSharePointInternal(string type, string siteURL, string folderURL, string listId,
            string filename, Dictionary<string, string> properties)
        {
            SetLogStatus();
            string scanTarget = "SP";

            if (type.Length > 1)
            {
                string sType = type.Substring(1);
                type = type.Substring(0, 1);
                if (sType == "365")
                    scanTarget = scanTarget + "365";
            }

            string account = WindowsIdentity.GetCurrent().Name;
            WriteToLog("ScanToSharePoint Start. Type: " + type + "; site: " + siteURL + "; folder: " + folderURL);
            WriteToLog("Caller: " + Assembly.GetCallingAssembly().FullName);
            WriteToLog("Account: " + account);

            string result = "OK";

            try
            {
                mLastScanResult = new SPSResult();

                using frmScan sc = new frmScan();
                sc.SPData = new SharePointData();
                sc.SPData.SiteURL = siteURL;
                sc.SPData.FolderURL = folderURL;
                sc.SPData.ListID = listId;
                sc.PropertiesSource = ZonalPropertiesSource.String;

                bool single = (type == "R");

                WriteToLog("Before scan");

                // A name without a dot gets ".pdf": "report" becomes "report.pdf", while
                // "report.tif" is kept. The third scan argument is true only when no name was
                // given.
                string docname = null;
                if (!string.IsNullOrEmpty(filename))
                {
                    docname = filename;
                    if (docname.IndexOf(".") < 0)
                        docname += ".pdf";
                }
                
                List<ResultDocument> documents = sc.ExternalScan(single, false, string.IsNullOrEmpty(docname), scanTarget, null, docname);
                if (properties != null)
                {
                    foreach (ResultDocument doc in documents)
                    {
                        // Each key carries a one-letter type code, then one skipped character,
                        // then the name: "s:Title" gives type s and name Title. A key shorter than
                        // two characters throws and the scan returns the message. An unknown code
                        // leaves PropType at its default. Every document receives every property.
                        foreach (string propNameWithType in properties.Keys)
                        {
                            string propName = propNameWithType.Substring(2);
                            string propType = propNameWithType.Substring(0, 1);
                            ExternalProperty sp = new ExternalProperty();
                            sp.Destination = PropertyDestination.SharePoint;
                            sp.Name = propName;
                            sp.Value = properties[propNameWithType];
                            switch (propType)
                            {
                                case "s":
                                    sp.PropType = PropertyType.String;
                                    break;
                                case "u":
                                    sp.PropType = PropertyType.Url;
                                    break;
                                case "n":
                                    sp.PropType = PropertyType.Number;
                                    break;
                                case "d":
                                    sp.PropType = PropertyType.Date;
                                    break;
                                case "l":
                                    sp.PropType = PropertyType.LookupId;
                                    break;
                            }
                            doc.PropertiesCollection.Properties.Add(sp);
                        }
                    }
                }

                // Read before the explicit Dispose below, which releases the scan form before the
                // upload starts.
                bool useFormsAuth = sc.globalSettings.UseFormsAuthentication;

                WriteToLog("After scan. Documents count: " + documents.Count.ToString());

                sc.Dispose();

                frmProgress = new frmUploadProgress();
                try
                {
                    frmProgress.Show();
                    Application.DoEvents();
                    SPSHelper sph = new SPSHelper();
                    // Progress reports reach frmProgress only through this handler, so the form
                    // must exist before UploadToSharePoint runs.
                    sph.OnProgress += new EventProgress(sph_OnProgress);
                    WriteToLog("Before upload");
                    sph.UploadToSharePoint(documents, mLastScanResult, siteURL, folderURL, useFormsAuth);
                    WriteToLog("After upload. FileWasCreated: " + mLastScanResult.FilesWasCreated.ToString() + "; Error Message: " + mLastScanResult.ErrorMessage);
                }
                finally
                {
                    frmProgress.Close();
                    frmProgress.Dispose();
                    Application.DoEvents();
                }
            }
            catch (Exception e)
            {
                WriteToLog("Exception: " + e.Message);
                result = e.Message;
            }

            // An upload that ran without an exception can still fail; its ErrorMessage then
            // replaces "OK".
            if ((result == "OK") && (mLastScanResult.ErrorMessage != ""))
                result = mLastScanResult.ErrorMessage;

            WriteToLog("ScanToSharePoint End. Result" + result);
            // Forces a full collection before returning, so memory from the scanned documents and
            // disposed forms is reclaimed at this point.
            System.GC.Collect();

            return result;
        }
        /// <summary>
        /// Empty file name and null properties: default document naming and no extra properties.
        /// </summary>
        public string ScanToSharePoint(string type, string siteURL, string folderURL, string listId)
        {
            return ScanToSharePointInternal(type, siteURL, folderURL, listId, "", null);
        }

        public string ScanToSharePointExtended(string type, string siteURL, string folderURL, string listId,
            string fileName, Dictionary<string, string> properties)
        {
            return ScanToSharePointInternal(type, siteURL, folderURL, listId, fileName, properties);
        }


        /// <summary>
        /// Appends one timestamped line to a per-day file named yyyyMMdd.log in mLogPath.
        /// FileShare.ReadWrite lets the file be opened elsewhere while writing, and every error is
        /// swallowed so that logging cannot change a scan's result.
        /// </summary>
        private void WriteToLog(string info)
        {
            if (!mLog)
                return;

            try
            {
                DateTime dtNow = DateTime.Now;
                string fileName = mLogPath + dtNow.ToString("yyyyMMdd") + ".log";
                FileStream fs = new FileStream(fileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                StreamWriter sw = new StreamWriter(fs);
                sw.WriteLine(DateTime.Now.ToString() + ":   " + info);
                sw.Flush();
                sw.Close();
                fs.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Forwards SPSHelper upload progress to the progress window created by the calling scan
        /// method.
        /// </summary>
        private void sph_OnProgress(object sender, int progressValue, int totalValue)
        {
            frmProgress.ShowProgress(progressValue, totalValue);
        }

        #region IObjectSafety implementation
        /// <summary>
        /// The only interface ID for which the options below are accepted.
        /// </summary>
        private static readonly Guid IID_IDispatch = new Guid("00020400-0000-0000-C000-000000000046");
        /// <summary>
        /// Starts with no bits set, and only SetInterfaceSafetyOptions changes it.
        /// </summary>
        private IObjectSafetyOpts mEnabledOpts;

        /// <summary>
        /// Always reports INTERFACESAFE_FOR_UNTRUSTED_CALLER as the only supported option, and
        /// fills the out values even when riid is not IDispatch and E_NOINTERFACE is returned.
        /// </summary>
        public IObjectSafetyRetVals GetInterfaceSafetyOptions(ref Guid riid,
                                    out IObjectSafetyOpts supportedOpts,
                                    out IObjectSafetyOpts enabledOpts)
        {
            supportedOpts = IObjectSafetyOpts.INTERFACESAFE_FOR_UNTRUSTED_CALLER;
            enabledOpts = mEnabledOpts;
            return riid == IID_IDispatch ? IObjectSafetyRetVals.S_OK : IObjectSafetyRetVals.E_NOINTERFACE;
        }

        public IObjectSafetyRetVals SetInterfaceSafetyOptions(
                ref Guid riid,
                IObjectSafetyOpts optsMask,
                IObjectSafetyOpts enabledOpts)
        {
            // Any mask bit other than INTERFACESAFE_FOR_UNTRUSTED_CALLER is refused: mask 0x3
            // returns E_NOINTERFACE and changes nothing.
            if (riid != IID_IDispatch || (optsMask & ~IObjectSafetyOpts.INTERFACESAFE_FOR_UNTRUSTED_CALLER) != 0)
                return IObjectSafetyRetVals.E_NOINTERFACE;
            // & binds tighter than |, so bits inside optsMask take their value from enabledOpts
            // and bits outside keep their old value. With an old value of 0 and mask 1, enabled 1
            // gives 1, and enabled 0 then clears it back to 0.
            mEnabledOpts = mEnabledOpts & ~optsMask | enabledOpts & optsMask;
            return IObjectSafetyRetVals.S_OK;
        }

        #endregion
    }
}
