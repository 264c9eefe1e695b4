// Stand-in for the sync platform's web API, which can't be reached from here. It answers the
// calls that FileInspector's Global makes, keeps its state in memory, and reads its orgs and app
// roles from platform.xml beside it.
namespace SyncPlatform
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Web.Script.Serialization;
    using System.Xml;

    public class User
    {
        public string UID { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string AppRole { get; set; }
        public string Delta { get; set; }
    }

    public class Org
    {
        public string ID;
        public string SyncKey;
        public bool Enabled;
        public Dictionary<string, User> Members = new Dictionary<string, User>(StringComparer.OrdinalIgnoreCase);
        public List<User> Staged = new List<User>();
        public List<string> Errors = new List<string>();
        public Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
    }

    public class Platform
    {
        private static readonly Regex EmailPattern = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        public readonly Dictionary<string, Org> Orgs = new Dictionary<string, Org>();
        private readonly List<string> roles = new List<string>();
        private readonly HttpListener listener = new HttpListener();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private readonly string root;

        public Platform(string prefix)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(Path.GetDirectoryName(typeof(Platform).Assembly.Location), "platform.xml"));
            foreach (XmlNode nd in doc.SelectNodes("/root/Org"))
            {
                Org org = new Org();
                org.ID = nd.SelectSingleNode("ID/value").InnerText;
                org.SyncKey = nd.SelectSingleNode("SyncKey/value").InnerText;
                org.Enabled = nd.SelectSingleNode("Enabled/value").InnerText == "1";
                this.Orgs[org.ID] = org;
            }
            foreach (XmlNode nd in doc.SelectNodes("/root/AppRole/value"))
            {
                this.roles.Add(nd.InnerText);
            }
            this.root = new Uri(prefix).AbsolutePath;
            this.listener.Prefixes.Add(prefix);
        }

        public void Start()
        {
            this.listener.Start();
            new Thread(this.Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            this.listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = this.listener.GetContext();
                }
                catch (Exception)
                {
                    return; // the listener was stopped
                }
                string path = context.Request.Url.AbsolutePath.Substring(this.root.Length);
                int status = 200;
                string answer;
                try
                {
                    MemoryStream body = new MemoryStream();
                    context.Request.InputStream.CopyTo(body);
                    answer = this.Handle(path.Split('/').Select(Uri.UnescapeDataString).ToArray(), context.Request.QueryString["name"], body.ToArray(), ref status);
                }
                catch (Exception ex)
                {
                    status = 400;
                    answer = this.json.Serialize(ex.Message);
                }
                Console.WriteLine("{0} {1} -> {2} {3}", context.Request.HttpMethod, path, status, answer);
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private string Handle(string[] p, string name, byte[] body, ref int status)
        {
            string text = Encoding.UTF8.GetString(body);
            Org org;
            string code;
            if (p.Length >= 5 && p[1] == "org" && p[3] == "sync")
            {
                // {key}/org/{org}/sync/...
                string action = string.Join("/", p.Skip(4));
                bool debug = action.EndsWith("/debug");
                string form = debug ? action.Substring(0, action.Length - "/debug".Length) : action;
                code = this.Check(p[2], p[0], out org);
                if (action == "error")
                {
                    if (code == null)
                    {
                        org.Errors.Add(this.json.Deserialize<Dictionary<string, Dictionary<string, string>>>(text)["oSyncUserOrgError"]["Error"]);
                    }
                    return this.json.Serialize(code ?? "MSG01");
                }
                bool assume = form == "user/assume";
                if (!assume && form != "user")
                {
                    status = 404;
                    return this.json.Serialize("Not found");
                }
                User user = this.json.Deserialize<Dictionary<string, User>>(text)[assume ? "oSyncUserNoDelta" : "oSyncUser"];
                if (code == null && !EmailPattern.IsMatch(user.Email ?? ""))
                    code = "ERR003";
                else if (code == null && !this.roles.Contains(user.AppRole))
                    code = "ERR004";
                if (code != null)
                    return this.json.Serialize(code);
                if (assume)
                {
                    if (!debug)
                        org.Staged.Add(user);
                    return this.json.Serialize("MSG01");
                }
                if (org.Members.ContainsKey(user.Email))
                    return this.json.Serialize("ERR006");
                Org other = this.Orgs.Values.FirstOrDefault(o => o.Members.ContainsKey(user.Email));
                if (!debug)
                    org.Members[user.Email] = other != null ? other.Members[user.Email] : user;
                return this.json.Serialize(other != null ? "ERR005" : "MSG01");
            }
            if (string.Join("/", p) == "org/sync/assume/process")
            {
                Dictionary<string, string> processing = this.json.Deserialize<Dictionary<string, Dictionary<string, string>>>(text)["oSyncProcessing"];
                code = this.Check(processing["OrgID"], processing["SyncKey"], out org);
                if (code != null)
                    return this.json.Serialize(code);
                Dictionary<string, User> members = new Dictionary<string, User>(StringComparer.OrdinalIgnoreCase);
                foreach (User user in org.Staged)
                    members[user.Email] = user;
                int kept = members.Keys.Count(org.Members.ContainsKey);
                Dictionary<string, int> counts = new Dictionary<string, int>
                {
                    { "Added", members.Count - kept },
                    { "Kept", kept },
                    { "Removed", org.Members.Count - kept },
                };
                org.Members = members;
                org.Staged.Clear();
                return this.json.Serialize(counts);
            }
            if (p.Length == 5 && p[0] == "org" && p[2] == "sync" && p[4] == "upload")
            {
                // org/{org}/sync/{key}/upload?name=N
                code = this.Check(p[1], p[3], out org);
                if (code != null)
                {
                    status = code == "ERR001" ? 404 : 403;
                    return this.json.Serialize(code);
                }
                org.Files[name] = body;
                return this.json.Serialize(new Dictionary<string, object> { { "Name", name }, { "Size", body.Length } });
            }
            status = 404;
            return this.json.Serialize("Not found");
        }

        private string Check(string orgID, string key, out Org org)
        {
            if (!this.Orgs.TryGetValue(orgID, out org))
                return "ERR001";
            if (org.SyncKey != key || !org.Enabled)
                return "ERR002";
            return null;
        }

        public static void Main(string[] args)
        {
            Platform platform = new Platform(args.Length > 0 ? args[0] : "http://localhost:8080/v1/");
            platform.Start();
            Console.WriteLine("Sync platform stand-in listening on " + platform.listener.Prefixes.First());
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
