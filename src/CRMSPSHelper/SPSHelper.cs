/*
 * Uploads documents to a SharePoint folder through the REST API, fills an SPSResult, and checks
 * files in. Each operation first posts to contextinfo for a form digest, which every later POST
 * carries. Call performs both GETs and POSTs and unwraps the verbose OData "d" envelope. For each
 * document, UploadToSharePoint adds the file with overwrite, reads its item and list IDs, and sets
 * the SharePoint-bound properties through ValidateUpdateListItem. It then raises OnProgress;
 * failures end the loop and land in result.ErrorMessage instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using eDocDefinitions;
using Json = System.Collections.Generic.Dictionary<string, object>;

namespace CRMSPSHelper
{
    public delegate void EventProgress(object sender, int progressValue, int totalValue);

    public class SPSHelper
    {
        public event EventProgress OnProgress;

        private JavaScriptSerializer mJson = new JavaScriptSerializer();

        // A GET, or a POST with the digest ("" before there is one).
        private Json Call(string url, bool noAuth, string digest, byte[] body = null)
        {
            // When noAuth is false, the request carries the current Windows user's credentials;
            // when it is true, it carries none.
            using (WebClient wc = new WebClient { UseDefaultCredentials = !noAuth })
            {
                wc.Headers["Accept"] = wc.Headers["Content-Type"] = "application/json;odata=verbose";
                if (digest != null)
                    wc.Headers["X-RequestDigest"] = digest;
                byte[] response = digest == null ? wc.DownloadData(url) : wc.UploadData(url, body ?? new byte[0]);
                // Verbose OData wraps every answer in "d"; an answer without it throws
                // KeyNotFoundException.
                return (Json)((Json)mJson.DeserializeObject(Encoding.UTF8.GetString(response)))["d"];
            }
        }

        private Json Context(string siteURL, bool noAuth)
        {
            return (Json)Call(siteURL + "/_api/contextinfo", noAuth, "")["GetContextWebInformation"];
        }

        private static string Quote(string value)
        {
            // Single quotes are doubled for the OData string literal, then the value is
            // URL-escaped: O'Brien.pdf becomes 'O''Brien.pdf', and spaces become %20.
            return "'" + Uri.EscapeUriString(value.Replace("'", "''")) + "'";
        }

        public void UploadToSharePoint(List<ResultDocument> documents, SPSResult result, string siteURL, string folderURL, bool noAuth)
        {
            try
            {
                Json context = Context(siteURL, noAuth);
                string digest = (string)context["FormDigestValue"];
                result.SiteURL = (string)context["WebFullUrl"];
                result.RootSiteURL = (string)context["SiteFullUrl"];
                foreach (ResultDocument doc in documents)
                {
                    // The call is left open here; the next line appends ",overwrite=true)", so an
                    // existing file of the same name is replaced.
                    string add = "/_api/web/GetFolderByServerRelativeUrl(" + Quote(folderURL) + ")/Files/add(url=" + Quote(Path.GetFileName(doc.FilePath));
                    Json file = Call(siteURL + add + ",overwrite=true)", noAuth, digest, File.ReadAllBytes(doc.FilePath));
                    // The result fields are overwritten for each document, so after the loop they
                    // describe the last one.
                    result.ServerRelatedDocURL = (string)file["ServerRelativeUrl"];
                    // In SharePoint, CheckOutType 2 is None, so any other value means the new file
                    // is checked out.
                    result.FileCheckedOut = (int)file["CheckOutType"] != 2;
                    result.FilesWasCreated = true;
                    string item = siteURL + "/_api/web/GetFileByServerRelativeUrl(" + Quote(result.ServerRelatedDocURL) + ")/ListItemAllFields";
                    Json fields = Call(item + "?$select=Id,ParentList/Id&$expand=ParentList", noAuth, null);
                    result.ItemID = fields["Id"].ToString();
                    result.ListID = ((Json)fields["ParentList"])["Id"].ToString();
                    var values = doc.PropertiesCollection.Properties.Where(p => p.Destination == PropertyDestination.SharePoint).Select(p => new
                    {
                        __metadata = new { type = "SP.ListItemFormUpdateValue" }, FieldName = p.Name,
                        FieldValue = p.PropType == PropertyType.Url ? p.Value + ", " + (p.URLDescription ?? p.Value) : p.Value
                    }).ToList();
                    if (values.Count > 0)
                    {
                        byte[] body = Encoding.UTF8.GetBytes(mJson.Serialize(new { formValues = values, bNewDocumentUpdate = true }));
                        // Each field that reports an exception overwrites ErrorMessage, so only
                        // the last failing field's message survives; the upload itself still
                        // counts as done.
                        foreach (Json field in (object[])((Json)Call(item + "/ValidateUpdateListItem", noAuth, digest, body)["ValidateUpdateListItem"])["results"])
                            if ((bool)field["HasException"])
                                result.ErrorMessage = (string)field["ErrorMessage"];
                    }
                    // The progress value is position plus one: after the second of three documents
                    // the handler gets 2 and 3.
                    OnProgress?.Invoke(this, documents.IndexOf(doc) + 1, documents.Count);
                }
                // This line is reached only if every document succeeded; on an exception, the
                // fields set so far stay as they are.
                result.MultipleFiles = documents.Count > 1;
            }
            catch (Exception e)
            {
                result.ErrorMessage = e.Message;
            }
        }

        public bool CheckInItem(string siteURL, string serverRelatedDocURL, bool noAuth)
        {
            try
            {
                // In SharePoint, checkintype 1 is a major check-in; the comment is empty.
                string checkIn = "/_api/web/GetFileByServerRelativeUrl(" + Quote(serverRelatedDocURL) + ")/CheckIn(comment='',checkintype=1)";
                Call(siteURL + checkIn, noAuth, (string)Context(siteURL, noAuth)["FormDigestValue"]);
                return true;
            }
            catch (Exception)
            {
                // Any failure, including getting the digest, gives false with no detail.
                return false;
            }
        }
    }
}
