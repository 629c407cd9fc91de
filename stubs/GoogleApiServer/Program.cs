// Stand-in for Google's servers (the OAuth token endpoint, the Admin SDK Directory API and the
// Drive v3 API), serving one made-up domain read from a JSON file. Every answer is computed from
// that file and the request. Sign-in is not checked: the token endpoint trusts the JWT assertion's
// "sub" and binds the access token it returns to that user.
// Usage: mono GoogleApiServer.exe sample-domain.json PORT
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GoogleApiServer
{
    /// <summary>
    /// Its fixed page size and cap also differ.
    /// </summary>
    public class Domain
    {
        public string Name;
        public List<DomainUser> Users = new List<DomainUser>();
        public List<Group> Groups = new List<Group>();
        public List<DriveItem> Files = new List<DriveItem>();
        public List<SharedDrive> Drives = new List<SharedDrive>();
    }

    public class SharedDrive { public string Id, Name; public List<DrivePermission> Permissions = new List<DrivePermission>(); }
    public class DrivePermission { public string EmailAddress, DisplayName, Type, Role; public bool Deleted; }

    public class DomainUser { public string PrimaryEmail; public bool Suspended; public string OrgUnitPath; }
    public class Group { public string Email; public List<GroupMember> Members = new List<GroupMember>(); }
    public class GroupMember { public string Email; public string Type; }

    public class DriveItem
    {
        public string Id, Name, MimeType, Owner, ModifiedTime, Content, ContentBase64;
        /// <summary>
        /// Set for an item of a shared drive, which has no owner.
        /// </summary>
        public string Drive;
        /// <summary>
        /// "root" stands for the owner's My Drive root, or for the item's shared drive.
        /// </summary>
        public List<string> Parents = new List<string>();
        public List<string> SharedWith = new List<string>();
        public bool Trashed, Abusive;

        public byte[] Bytes => ContentBase64 != null ? Convert.FromBase64String(ContentBase64) : Encoding.UTF8.GetBytes(Content ?? "");
        public bool IsGoogleType => MimeType.StartsWith("application/vnd.google-apps.");
    }

    public class ApiException : Exception
    {
        public int Code; public string Reason;
        public ApiException(int code, string reason, string message) : base(message) { Code = code; Reason = reason; }
    }

    public static class Program
    {
        const string FolderMimeType = "application/vnd.google-apps.folder";
        static string _dataFile;
        static DateTime _dataFileTime;
        static Domain _domain;
        static readonly object _dataLocker = new object();
        static readonly ConcurrentDictionary<string, string> _tokens = new ConcurrentDictionary<string, string>();

        public static void Main(string[] args)
        {
            _dataFile = Path.GetFullPath(args[0]);
            int port = int.Parse(args[1]);
            LoadData();

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            Console.WriteLine("GoogleApiServer stand-in serving " + _domain.Name + " on http://localhost:" + port + "/");
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        /// <summary>
        /// The data file is read again whenever it changes, so a test can edit the domain.
        /// </summary>
        static Domain LoadData()
        {
            lock (_dataLocker)
            {
                DateTime fileTime = File.GetLastWriteTimeUtc(_dataFile);
                if (_domain == null || fileTime != _dataFileTime)
                {
                    _domain = JsonConvert.DeserializeObject<Domain>(File.ReadAllText(_dataFile));
                    _dataFileTime = fileTime;
                }
                return _domain;
            }
        }

        static void Handle(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            try
            {
                Domain domain = LoadData();
                string path = req.Url.AbsolutePath;
                if (path == "/token" && req.HttpMethod == "POST") { Token(ctx); return; }

                string user = CallingUser(req);
                if (path.StartsWith("/admin/directory/v1/")) Directory(ctx, domain, path.Substring("/admin/directory/v1/".Length));
                else if (path.StartsWith("/drive/v3/")) Drive(ctx, domain, user, path.Substring("/drive/v3/".Length));
                else throw new ApiException(404, "notFound", "Unknown path " + path);
            }
            catch (ApiException ex)
            {
                WriteJson(ctx, ex.Code, new { error = new { code = ex.Code, message = ex.Message, errors = new[] { new { domain = "global", reason = ex.Reason, message = ex.Message } } } });
            }
            catch (Exception ex)
            {
                WriteJson(ctx, 500, new { error = new { code = 500, message = ex.Message, errors = new[] { new { domain = "global", reason = "backendError", message = ex.Message } } } });
            }
            Console.WriteLine(req.HttpMethod + " " + req.Url.PathAndQuery + " -> " + ctx.Response.StatusCode);
        }

        /// <summary>
        /// JWT-bearer grant: the access token acts as the assertion's "sub" (or its "iss").
        /// </summary>
        static void Token(HttpListenerContext ctx)
        {
            string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
            var form = HttpUtility.ParseQueryString(body);
            if (form["grant_type"] != "urn:ietf:params:oauth:grant-type:jwt-bearer" || form["assertion"] == null)
            {
                WriteJson(ctx, 400, new { error = "unsupported_grant_type" });
                return;
            }
            string payload = form["assertion"].Split('.')[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            JObject claims = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
            string token = "ya29.standin-" + Guid.NewGuid().ToString("N");
            _tokens[token] = (string)claims["sub"] ?? (string)claims["iss"];
            WriteJson(ctx, 200, new { access_token = token, token_type = "Bearer", expires_in = 3600 });
        }

        static string CallingUser(HttpListenerRequest req)
        {
            string auth = req.Headers["Authorization"] ?? "";
            if (auth.StartsWith("Bearer ") && _tokens.TryGetValue(auth.Substring(7), out string user)) return user;
            throw new ApiException(401, "authError", "Invalid Credentials");
        }

        static void Directory(HttpListenerContext ctx, Domain domain, string path)
        {
            var q = ctx.Request.QueryString;
            string[] parts = path.Split('/');
            if (path == "users")
            {
                if (q["customer"] == null && q["domain"] == null) throw new ApiException(400, "badRequest", "Bad Request");
                // Only the presence of customer or domain is checked here, and a customer value is
                // otherwise ignored, whereas the Directory API resolves customer (my_customer or a
                // customer ID) against the calling account. Users come back with three fields only
                // and the fields parameter is ignored, while the real API returns the full user
                // resource.
                IEnumerable<DomainUser> users = domain.Users.Where(u => q["domain"] == null || u.PrimaryEmail.EndsWith("@" + q["domain"]));
                var page = Page(users.Select(u => (object)new { primaryEmail = u.PrimaryEmail, suspended = u.Suspended, orgUnitPath = u.OrgUnitPath }), q["maxResults"], q["pageToken"], 100, out string next);
                WriteJson(ctx, 200, new { kind = "admin#directory#users", users = page, nextPageToken = next });
            }
            else if (parts.Length == 3 && parts[0] == "groups" && parts[2] == "members")
            {
                // The group key matches only a group's email, while the Directory API also accepts
                // a group's alias or unique ID.
                Group group = domain.Groups.FirstOrDefault(g => string.Equals(g.Email, parts[1], StringComparison.OrdinalIgnoreCase));
                if (group == null) throw new ApiException(404, "notFound", "Resource Not Found: groupKey");
                var page = Page(group.Members.Select(m => (object)new { email = m.Email, type = m.Type }), q["maxResults"], q["pageToken"], 200, out string next);
                WriteJson(ctx, 200, new { kind = "admin#directory#members", members = page, nextPageToken = next });
            }
            else throw new ApiException(404, "notFound", "Unknown Directory path " + path);
        }

        static void Drive(HttpListenerContext ctx, Domain domain, string user, string path)
        {
            var q = ctx.Request.QueryString;
            string[] parts = path.Split('/');
            if (path == "teamdrives")
            {
                // useDomainAdminAccess=true is honoured for any caller here, while Drive refuses
                // it with a 403 when the caller is not a domain administrator.
                IEnumerable<SharedDrive> drives = domain.Drives.Where(d => q["useDomainAdminAccess"] == "true" || IsMember(domain, d.Id, user));
                var page = Page(drives.Select(d => (object)new { kind = "drive#teamDrive", id = d.Id, name = d.Name }), q["pageSize"], q["pageToken"], 10, out string next);
                WriteJson(ctx, 200, new { kind = "drive#teamDriveList", teamDrives = page, nextPageToken = next });
            }
            else if (parts.Length == 3 && parts[0] == "files" && parts[2] == "permissions")
            {
                SharedDrive drive = domain.Drives.FirstOrDefault(d => d.Id == parts[1] && (q["useDomainAdminAccess"] == "true" || IsMember(domain, d.Id, user)));
                if (drive == null) throw new ApiException(404, "notFound", "Shared drive not found: " + parts[1]);
                var page = Page(drive.Permissions.Select(p => (object)new { kind = "drive#permission", displayName = p.DisplayName, emailAddress = p.EmailAddress, type = p.Type, role = p.Role, deleted = p.Deleted }), q["pageSize"], q["pageToken"], 100, out string next);
                WriteJson(ctx, 200, new { kind = "drive#permissionList", permissions = page, nextPageToken = next });
            }
            else if (path == "files")
            {
                // corpora=drive (driveId) or the older corpora=teamDrive (teamDriveId) lists one
                // shared drive; else only My Drive items are listed.
                string driveID = q["corpora"] == "drive" ? q["driveId"] : q["corpora"] == "teamDrive" ? q["teamDriveId"] : null;
                if (driveID != null && !IsMember(domain, driveID, user)) throw new ApiException(404, "notFound", "Shared drive not found: " + driveID);
                IEnumerable<DriveItem> items = domain.Files.Where(f => f.Drive == driveID && CanSee(domain, f, user)).Where(Query(q["q"], user));
                // The fields parameter is ignored: every file carries the same fixed set of
                // properties, while Drive returns only the fields asked for, or a small default
                // set when none are named.
                var page = Page(items.Select(f => Metadata(f, user, domain)), q["pageSize"], q["pageToken"], 100, out string next);
                WriteJson(ctx, 200, new { kind = "drive#fileList", files = page, nextPageToken = next });
            }
            else if (parts[0] == "files" && parts.Length >= 2)
            {
                string id = HttpUtility.UrlDecode(parts[1]);
                if (id == "root")
                {
                    WriteJson(ctx, 200, new { id = RootID(user), name = "My Drive", mimeType = FolderMimeType, ownedByMe = true });
                    return;
                }
                DriveItem item = domain.Files.FirstOrDefault(f => f.Id == id && CanSee(domain, f, user));
                if (item == null) throw new ApiException(404, "notFound", "File not found: " + id + ".");

                if (parts.Length == 3 && parts[2] == "export")
                {
                    if (!item.IsGoogleType || item.MimeType == FolderMimeType) throw new ApiException(403, "fileNotExportable", "Export only supports Docs Editors files.");
                    // The stored bytes go out unchanged, labelled with whatever mimeType was asked
                    // for, or with none if it is absent. Drive converts the document to that
                    // format and requires the mimeType parameter.
                    WriteBytes(ctx, item.Bytes, q["mimeType"]);
                }
                else if (parts.Length == 2 && q["alt"] == "media")
                {
                    if (item.IsGoogleType) throw new ApiException(403, "fileNotDownloadable", "Only files with binary content can be downloaded. Use Export with Docs Editors files.");
                    if (item.Abusive && q["acknowledgeAbuse"] != "true") throw new ApiException(403, "cannotDownloadAbusiveFile", "This file has been identified as malware or spam and cannot be downloaded.");
                    WriteBytes(ctx, item.Bytes, item.MimeType);
                }
                else if (parts.Length == 2) WriteJson(ctx, 200, Metadata(item, user, domain));
                else throw new ApiException(404, "notFound", "Unknown Drive path " + path);
            }
            else throw new ApiException(404, "notFound", "Unknown Drive path " + path);
        }

        static string RootID(string user) => "root_" + user.Split('@')[0];

        /// <summary>
        /// A shared drive's item is seen by its members; another item by its owner and those it is
        /// shared with.
        /// </summary>
        static bool CanSee(Domain domain, DriveItem f, string user) => f.Drive != null ? IsMember(domain, f.Drive, user) : f.Owner == user || f.SharedWith.Contains(user);

        /// <summary>
        /// A permission on the shared drive, for the user or a group that holds them (nested
        /// groups included).
        /// </summary>
        static bool IsMember(Domain domain, string driveID, string user)
        {
            SharedDrive drive = domain.Drives.FirstOrDefault(d => d.Id == driveID);
            return drive != null && drive.Permissions.Any(p => !p.Deleted && (p.Type == "user" ? p.EmailAddress == user : p.Type == "group" && GroupUsers(domain, p.EmailAddress).Contains(user)));
        }

        static IEnumerable<string> GroupUsers(Domain domain, string groupEmail)
        {
            Group group = domain.Groups.FirstOrDefault(g => g.Email == groupEmail);
            if (group == null) return Enumerable.Empty<string>();
            return group.Members.SelectMany(m => m.Type == "GROUP" ? GroupUsers(domain, m.Email) : new[] { m.Email });
        }

        /// <summary>
        /// The q forms the exporter sends: mimeType='…', mimeType!='…', trashed=false|true and
        /// 'me' in owners, joined by "and".
        /// </summary>
        static Func<DriveItem, bool> Query(string q, string user)
        {
            // Any other term gets a 400 here, including the or, not and parenthesised forms and
            // the other fields that Drive's query language accepts. Terms are split on " and "
            // without regard to quotes.
            List<Func<DriveItem, bool>> terms = new List<Func<DriveItem, bool>>();
            foreach (string term in (q ?? "").Split(new[] { " and " }, StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim()))
            {
                if (term.StartsWith("mimeType!='")) { string m = term.Substring(11).TrimEnd('\''); terms.Add(f => f.MimeType != m); }
                else if (term.StartsWith("mimeType='")) { string m = term.Substring(10).TrimEnd('\''); terms.Add(f => f.MimeType == m); }
                else if (term == "trashed=false" || term == "trashed=true") { bool t = term.EndsWith("true"); terms.Add(f => f.Trashed == t); }
                else if (term == "'me' in owners") terms.Add(f => f.Owner == user);
                else throw new ApiException(400, "invalid", "Invalid Value: q term [" + term + "]");
            }
            return f => terms.All(t => t(f));
        }

        /// <summary>
        /// The caller sees all parents of an item they own, and only the visible parents of an
        /// item shared with them.
        /// </summary>
        static object Metadata(DriveItem f, string user, Domain domain)
        {
            bool ownedByMe = f.Owner == user;
            List<string> parents = f.Parents.Select(p => p == "root" ? f.Drive ?? RootID(f.Owner) : p)
                .Where(p => ownedByMe || f.Drive != null || p == RootID(user) || domain.Files.Any(x => x.Id == p && CanSee(domain, x, user))).ToList();
            byte[] bytes = f.IsGoogleType ? null : f.Bytes;
            return new
            {
                kind = "drive#file",
                id = f.Id,
                driveId = f.Drive,
                name = f.Name,
                mimeType = f.MimeType,
                ownedByMe,
                parents,
                modifiedTime = f.ModifiedTime,
                size = bytes?.Length.ToString(),
                md5Checksum = bytes == null ? null : BitConverter.ToString(MD5.Create().ComputeHash(bytes)).Replace("-", "").ToLower(),
            };
        }

        static List<object> Page(IEnumerable<object> all, string size, string token, int defaultSize, out string nextPageToken)
        {
            List<object> list = all.ToList();
            // Page tokens here are plain item offsets and page sizes are not capped, unlike
            // Google's opaque tokens and per-method maximums. A token or size that is not a number
            // makes int.Parse throw, and the caller answers with a 500 backendError rather than a
            // 400.
            int pageSize = string.IsNullOrEmpty(size) ? defaultSize : int.Parse(size);
            int start = string.IsNullOrEmpty(token) ? 0 : int.Parse(token);
            nextPageToken = start + pageSize < list.Count ? (start + pageSize).ToString() : null;
            return list.Skip(start).Take(pageSize).ToList();
        }

        static void WriteJson(HttpListenerContext ctx, int status, object body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
            ctx.Response.StatusCode = status;
            WriteBytes(ctx, bytes, "application/json; charset=UTF-8");
        }

        static void WriteBytes(HttpListenerContext ctx, byte[] bytes, string contentType)
        {
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }
}
