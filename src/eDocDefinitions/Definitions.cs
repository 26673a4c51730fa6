/*
 * Shared data types passed between the scanning form, the SharePoint helper and callers, plus a
 * per-user credential store. UserCredentialsManager keeps one file per name under the roaming
 * application data folder. The file has three lines: domain, user name, and the password encrypted
 * with DPAPI for the current Windows user, stored as base64.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace eDocDefinitions
{
    public enum PropertyDestination { SharePoint }
    public enum PropertyType { String, Url, Number, Date, LookupId }
    public enum FileSaveMode { txtonly, txtimages, imagesonly }
    public enum FileSaveFormat { txt, rtf, txtpositions }
    public enum CRMInstallationTypeEnum { OnPremise, Online }
    public enum ZonalPropertiesSource { String }

    public class SPSResult
    {
        /// <summary>
        /// Only ErrorMessage starts as an empty string; the other strings stay null until set.
        /// </summary>
        public string ItemID, SiteURL, RootSiteURL, ListID, ServerRelatedDocURL, ErrorMessage = "";
        public bool FileCheckedOut, FilesWasCreated, MultipleFiles;
    }

    public class ExternalProperty
    {
        public PropertyDestination Destination;
        public PropertyType PropType;
        /// <summary>
        /// URLDescription is read only for properties of type Url.
        /// </summary>
        public string Name, URLDescription, Value;
    }

    public class PropertiesCollection
    {
        public List<ExternalProperty> Properties = new List<ExternalProperty>();
    }

    public class ResultDocument
    {
        public string FilePath;
        public PropertiesCollection PropertiesCollection = new PropertiesCollection();
    }

    public class SharePointData
    {
        public string SiteURL, FolderURL, ListID;
    }

    public class UserCredentials
    {
        public string Domain, UserName, Password;
    }

    public class UserCredentialsManager
    {
        private string mFile;

        public UserCredentialsManager(string name)
        {
            // The name CRMData gives <ApplicationData>/ScanCom/CRMData.cred.
            mFile = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/ScanCom/" + name + ".cred";
        }

        public UserCredentials LoadUserCredentials()
        {
            // Returns null when nothing has been saved under this name.
            if (!File.Exists(mFile))
                return null;
            string[] lines = File.ReadAllLines(mFile);
            // Only the same Windows user who saved the file can decrypt the password; for anyone
            // else, Unprotect throws CryptographicException.
            byte[] pass = ProtectedData.Unprotect(Convert.FromBase64String(lines[2]), null, DataProtectionScope.CurrentUser);
            return new UserCredentials { Domain = lines[0], UserName = lines[1], Password = Encoding.UTF8.GetString(pass) };
        }

        public void SaveUserCredentials(UserCredentials c)
        {
            byte[] pass = ProtectedData.Protect(Encoding.UTF8.GetBytes(c.Password), null, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(mFile));
            // The file is overwritten each time. A null domain is written as an empty line, which
            // reads back as "".
            File.WriteAllLines(mFile, new[] { c.Domain, c.UserName, Convert.ToBase64String(pass) });
        }
    }
}
