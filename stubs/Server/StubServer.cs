// Stand-in for the SharePoint and Dynamics CRM servers: answers the REST calls of SPSHelper and CRMAnnotationCreator,
// keeping what they send in memory. A web's library is "<web>/Shared Documents"; an organization "<base URL>/<orgName>".
// Start: StubServer <base URL> <CRM user> <CRM password>.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Json = System.Collections.Generic.Dictionary<string, object>;

public class StubServer
{
    public class SPFile
    {
        public byte[] Data;
        public bool CheckedOut;
        public Json Fields = new Json();
    }

    public Dictionary<string, SPFile> Files = new Dictionary<string, SPFile>();
    public List<Json> Annotations = new List<Json>();
    private HttpListener mListener = new HttpListener();
    private JavaScriptSerializer mJson = new JavaScriptSerializer();
    private string mBase, mLogin;

    public StubServer(string baseURL, string user, string password)
    {
        mBase = baseURL.TrimEnd('/');
        mLogin = user + ":" + password;
        mListener.Prefixes.Add(mBase + "/");
        mListener.Start();
        new Thread(() => { while (true) Handle(mListener.GetContext()); }) { IsBackground = true }.Start();
    }

    private static void Main(string[] args)
    {
        new StubServer(args[0], args[1], args[2]);
        Thread.Sleep(Timeout.Infinite);
    }

    private void Handle(HttpListenerContext ctx)
    {
        HttpListenerResponse resp = ctx.Response;
        try
        {
            MemoryStream body = new MemoryStream();
            ctx.Request.InputStream.CopyTo(body);
            object answer = Answer(ctx.Request, Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath), body.ToArray());
            resp.StatusCode = answer as int? ?? (answer == null ? 204 : 200);
            if (resp.StatusCode == 401)
                resp.AddHeader("WWW-Authenticate", "Basic");
            byte[] data = answer as byte[] ?? Encoding.UTF8.GetBytes(answer == null ? "" : mJson.Serialize(answer));
            resp.OutputStream.Write(data, 0, data.Length);
        }
        catch (Exception)
        {
            resp.StatusCode = 500;
        }
        resp.Close();
    }

    private object Answer(HttpListenerRequest req, string path, byte[] body)
    {
        Match m;
        SPFile file;
        if (path.Contains("/api/"))
        {
            string login = Encoding.UTF8.GetString(Convert.FromBase64String((req.Headers["Authorization"] ?? "").Replace("Basic ", "")));
            if (login != mLogin && !login.EndsWith("\\" + mLogin))
                return 401;
            if ((m = Regex.Match(path, @"/api/discovery/v9.0/Instances\(UniqueName='(.+)'\)$")).Success)
                return new { ApiUrl = mBase + "/" + m.Groups[1].Value };
            // In this stub the set name is the logical name plus "s"; Dynamics takes it from
            // entity metadata, so opportunity gives opportunities there but opportunitys here.
            if ((m = Regex.Match(path, @"/api/data/v9.0/EntityDefinitions\(LogicalName='(\w+)'\)$")).Success)
                return new { EntitySetName = m.Groups[1].Value + "s" };
            if (!path.EndsWith("/api/data/v9.0/annotations"))
                return 404;
            if (req.HttpMethod == "GET")
                return new { value = Annotations };
            Annotations.Add((Json)mJson.DeserializeObject(Encoding.UTF8.GetString(body)));
            return null;
        }
        // In this stub the digest is always the fixed text "digest" and no POST checks
        // X-RequestDigest, whereas SharePoint issues expiring digests and rejects POSTs without a
        // valid one.
        if ((m = Regex.Match(path, "^(.*)/_api/contextinfo$")).Success)
            return new { d = new { GetContextWebInformation = new { FormDigestValue = "digest", WebFullUrl = mBase + m.Groups[1].Value,
                SiteFullUrl = mBase + Regex.Match(m.Groups[1].Value, "^/sites/[^/]+").Value } } };
        if ((m = Regex.Match(path, @"^(.*)/_api/web/GetFolderByServerRelativeUrl\('(.*)'\)/Files/add\(url='(.*)',overwrite=true\)$")).Success)
        {
            string folder = m.Groups[2].Value.Replace("''", "'").TrimEnd('/'), url = folder + "/" + m.Groups[3].Value.Replace("''", "'");
            if (folder != m.Groups[1].Value + "/Shared Documents")
                return 404;
            if (!Files.TryGetValue(url, out file))
                Files[url] = file = new SPFile { Fields = { ["Id"] = Files.Count + 1, ["ParentList"] = new Json { ["Id"] = new Guid(folder.GetHashCode(), 0, 0, new byte[8]) } } };
            file.Data = body;
            file.CheckedOut = true;
            return new { d = new { ServerRelativeUrl = url, CheckOutType = 0 } };
        }
        if ((m = Regex.Match(path, @"/_api/web/GetFileByServerRelativeUrl\('(.*?)'\)(/.*)$")).Success && Files.TryGetValue(m.Groups[1].Value.Replace("''", "'"), out file))
        {
            if (m.Groups[2].Value == "/ListItemAllFields")
                return new { d = file.Fields };
            if (m.Groups[2].Value == "/ListItemAllFields/ValidateUpdateListItem")
            {
                List<object> results = new List<object>();
                foreach (Json value in (object[])((Json)mJson.DeserializeObject(Encoding.UTF8.GetString(body)))["formValues"])
                {
                    file.Fields[(string)value["FieldName"]] = value["FieldValue"];
                    results.Add(new { FieldName = value["FieldName"], HasException = false });
                }
                return new { d = new { ValidateUpdateListItem = new { results } } };
            }
            if (m.Groups[2].Value == "/CheckIn(comment='',checkintype=1)" && file.CheckedOut)
                return new { d = new { CheckIn = file.CheckedOut = false } };
        }
        if (req.HttpMethod == "GET" && Files.TryGetValue(path, out file))
            return file.Data;
        return 404;
    }
}
