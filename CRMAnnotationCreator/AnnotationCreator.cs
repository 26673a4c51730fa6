/*
 * Attaches a file as a PDF note to a Dynamics CRM record through the Web API, getting credentials
 * through the base class's event. CreateAnnotation loops: it asks for credentials, finds the
 * organization's data URL, looks up the entity's set name, and posts an annotation carrying the
 * file in base64. If the first attempt fails with 401 while saved credentials are allowed, it
 * turns them off and asks again. A second 401 or any other error propagates to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;
using CRMAnnotationBase;

namespace CRMAnnotationCreator
{
    public class AnnotationCreator : AnnotationBase
    {
        private JavaScriptSerializer mJson = new JavaScriptSerializer();

        public override string CreateAnnotation(string serverURL1, string serverURL2, string orgName, string fileName, string entity, Guid entityID)
        {
            // A non-empty serverURL2 sets domainRequired, and it also decides that serverURL2 is
            // used directly as the organization URL instead of asking discovery.
            CRMAuthData auth = new CRMAuthData { savedCredentialsAllowed = true, domainRequired = !string.IsNullOrEmpty(serverURL2) };
            while (true)
            {
                GetCRMCredentials(auth);
                if (auth.requestCanceledByUser)
                    return "The request was canceled by the user";
                WebClient wc = new WebClient { Credentials = new NetworkCredential(auth.userName, auth.userPass, auth.userDomain) };
                wc.Headers["Accept"] = wc.Headers["Content-Type"] = "application/json";
                try
                {
                    string org = auth.domainRequired ? serverURL2 : Get(wc, serverURL1.TrimEnd('/') + "/api/discovery/v9.0/Instances(UniqueName='" + orgName + "')", "ApiUrl");
                    org = org.TrimEnd('/') + "/api/data/v9.0/";
                    string set = Get(wc, org + "EntityDefinitions(LogicalName='" + entity + "')?$select=EntitySetName", "EntitySetName");
                    string name = Path.GetFileName(fileName);
                    wc.UploadString(org + "annotations", mJson.Serialize(new Dictionary<string, string>
                    {
                        { "subject", name }, { "filename", name }, { "mimetype", "application/pdf" },
                        { "documentbody", Convert.ToBase64String(File.ReadAllBytes(fileName)) },
                        { "objectid_" + entity + "@odata.bind", "/" + set + "(" + entityID + ")" }
                    }));
                    return "OK";
                }
                catch (WebException e) when (auth.savedCredentialsAllowed && (e.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // Only the first 401 is retried. With savedCredentialsAllowed now false, the
                    // filter no longer matches, so a second 401 leaves the method.
                    auth.savedCredentialsAllowed = false;
                }
            }
        }

        private string Get(WebClient wc, string url, string field)
        {
            // The answer must be a JSON object holding the field as a string; a missing key throws
            // KeyNotFoundException.
            return (string)((Dictionary<string, object>)mJson.DeserializeObject(wc.DownloadString(url)))[field];
        }
    }
}
