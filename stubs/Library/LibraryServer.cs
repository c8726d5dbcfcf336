// Replacement for the remote asset library and its OAuth2 server, which cannot be reached here.
// It serves, on loopback only, the folders, albums and assets of library.json: a sign-in stand-in
// that hands out codes, a token endpoint, the tree/album/info/asset/search API behind bearer
// tokens, api_binary redirects to public URLs, and the public files themselves.
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Library
{
    public class LibraryServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly JObject _data;
        private readonly ConcurrentDictionary<string, string> _codes = new ConcurrentDictionary<string, string>();
        private readonly ConcurrentDictionary<string, string> _refreshTokens = new ConcurrentDictionary<string, string>();
        private readonly ConcurrentDictionary<string, DateTime> _accessTokens = new ConcurrentDictionary<string, DateTime>();

        public LibraryServer(int port, string dataFile)
        {
            _data = JObject.Parse(File.ReadAllText(dataFile));
            BaseUrl = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(BaseUrl);
        }

        public string BaseUrl { get; }

        public static void Main(string[] args)
        {
            var port = Array.IndexOf(args, "--port") is int i && i >= 0 ? int.Parse(args[i + 1]) : 8090;
            var data = Array.IndexOf(args, "--data") is int j && j >= 0 ? args[j + 1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "library.json");
            var server = new LibraryServer(port, data).Start();
            Console.WriteLine("Library server on " + server.BaseUrl);
            Thread.Sleep(Timeout.Infinite);
        }

        public LibraryServer Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = _listener.GetContext(); } catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Answer(context));
                }
            }) { IsBackground = true }.Start();
            return this;
        }

        public void Stop() { _listener.Close(); }

        private void Answer(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var status = Handle(context.Request, response, out var body);
                response.StatusCode = status;
                if (body != null)
                {
                    var bytes = Encoding.UTF8.GetBytes(body is string s ? s : JsonConvert.SerializeObject(body));
                    response.ContentType = body is string ? "application/octet-stream" : "application/json";
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                }
            }
            catch (Exception e)
            {
                response.StatusCode = 500;
                Console.Error.WriteLine(e);
            }
            response.Close();
        }

        private int Handle(HttpListenerRequest request, HttpListenerResponse response, out object body)
        {
            body = null;
            var path = request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            var query = request.QueryString;

            if (path[0] == "api" && path.Length == 3 && path[1] == "oauth2")
            {
                if (path[2] == "authorize") return Authorize(query, response);
                if (path[2] == "token" && request.HttpMethod == "POST")
                {
                    using (var reader = new StreamReader(request.InputStream)) return Token(HttpUtility.ParseQueryString(reader.ReadToEnd()), out body);
                }
                return 404;
            }
            if (path[0] == "public" && path.Length == 3)
            {
                body = Asset(path[1])?.Value<string>("content");
                return body == null ? 404 : 200;
            }

            var header = request.Headers["Authorization"] ?? "";
            var token = header.StartsWith("Bearer ") ? header.Substring(7) : null;
            if (token == null || !_accessTokens.TryGetValue(token, out var expires) || expires < DateTime.UtcNow) return 401;

            if (path[0] == "api_binary" && path.Length == 6 && path[2] == "advance" && path[5] == "download")
            {
                var image = Asset(path[4]);
                if (image == null || image.Value<string>("scheme") != "image") return 404;
                return Redirect(response, BaseUrl + "public/" + path[4] + "/advance?resize=" + Uri.EscapeDataString(query["resize"] ?? "")
                    + "&crop=" + Uri.EscapeDataString(query["crop"] ?? "") + "&preset=" + Uri.EscapeDataString(query["preset"] ?? ""));
            }
            if (path[0] == "api_binary" && path.Length == 5)
            {
                var asset = Asset(path[3]);
                var url = asset == null || asset.Value<string>("scheme") != path[2] ? null : AssetJson(asset)["url"].Children<JProperty>()
                    .Select(p => (string)p.Value).FirstOrDefault(u => u != null && u.EndsWith("/" + path[2] + "/" + path[3] + "/" + path[4]));
                return url == null ? 404 : Redirect(response, BaseUrl + "public/" + path[3] + "/" + path[4]);
            }
            if (path[0] != "api" || path.Length < 2) return 404;

            switch (path[1])
            {
                case "tree":
                    var parent = path.Length > 2 ? path[2] : null;
                    if (parent != null && Container("folders", parent) == null) return 404;
                    body = new { results = Tree(parent, int.TryParse(query["layer"], out var layer) ? layer : 1) };
                    return 200;
                case "album":
                    if (path.Length != 3 || Container("albums", path[2]) == null) return 404;
                    body = new { results = Assets().Where(a => a.Value<string>("album") == path[2]).Select(AssetJson) };
                    return 200;
                case "info":
                    body = path.Length == 4 ? Container(path[2] + "s", path[3]) : null;
                    return body == null ? 404 : 200;
                case "search":
                    var keyword = (query["keyword"] ?? "").ToLowerInvariant();
                    var schemes = (query["scheme"] ?? "").Split('|');
                    body = new
                    {
                        results = Assets().Where(a => schemes.Contains(a.Value<string>("scheme"))
                            && (query["approval"] != "approved" || a.Value<string>("approvalStatus") == "Approved")
                            && new[] { "name", "description" }.Select(a.Value<string>).Concat(a["tag"].Values<string>()).Concat(a["keyword"].Values<string>())
                                .Any(text => text.ToLowerInvariant().Contains(keyword)))
                            .OrderBy(a => a.Value<string>("name")).Select(AssetJson)
                    };
                    return 200;
                default:
                    var found = path.Length == 3 ? Asset(path[2]) : null;
                    if (found == null || found.Value<string>("scheme") != path[1]) return 404;
                    body = AssetJson(found);
                    return 200;
            }
        }

        private int Authorize(NameValueCollection query, HttpListenerResponse response)
        {
            var redirect = query["redirect_uri"];
            if (App(query["app_id"]) == null || string.IsNullOrEmpty(redirect)) return 400;
            var code = Guid.NewGuid().ToString("N");
            _codes[code] = query["app_id"] + " " + redirect;
            var state = query["state"] == null ? "" : "&state=" + Uri.EscapeDataString(query["state"]);
            return Redirect(response, redirect + (redirect.Contains("?") ? "&" : "?") + "code=" + code + state);
        }

        private int Token(NameValueCollection form, out object body)
        {
            body = new { error = "invalid_grant" };
            var app = App(form["app_id"]);
            if (app == null || app.Value<string>("appSecret") != form["app_secret"]) return 400;
            var grant = form["grant_type"];
            if (grant == "authorization_code" && !(form["code"] != null && _codes.TryRemove(form["code"], out var codeApp) && codeApp == form["app_id"] + " " + form["redirect_uri"])) return 400;
            if (grant == "refresh_token" && !(form["refresh_token"] != null && _refreshTokens.TryRemove(form["refresh_token"], out var refreshApp) && refreshApp == form["app_id"])) return 400;
            if (grant != "authorization_code" && grant != "refresh_token") return 400;

            var lifetime = _data.Value<long>("tokenLifetime");
            var access = Guid.NewGuid().ToString("N");
            var refresh = Guid.NewGuid().ToString("N");
            _accessTokens[access] = DateTime.UtcNow.AddSeconds(lifetime);
            _refreshTokens[refresh] = form["app_id"];
            body = new { accessToken = access, refreshToken = refresh, tokenType = "bearer", expiresIn = lifetime };
            return 200;
        }

        private static int Redirect(HttpListenerResponse response, string location)
        {
            response.RedirectLocation = location;
            return 302;
        }

        private JObject App(string appId) { return _data["apps"].Children<JObject>().FirstOrDefault(a => a.Value<string>("appId") == appId); }

        private JObject Container(string kind, string id)
        {
            var found = _data[kind]?.Children<JObject>().FirstOrDefault(c => c.Value<string>("id") == id);
            return found == null ? null : new JObject { ["id"] = id, ["scheme"] = kind.TrimEnd('s'), ["name"] = found["name"] };
        }

        /// <summary>The folders and albums under the parent; with layer above 1 each folder holds its own "children".</summary>
        private JArray Tree(string parent, int layer)
        {
            var items = new JArray();
            foreach (var kind in new[] { "folders", "albums" })
                foreach (var item in _data[kind].Children<JObject>().Where(c => c.Value<string>("parent") == parent).OrderBy(c => c.Value<string>("name")))
                {
                    var node = Container(kind, item.Value<string>("id"));
                    if (kind == "folders" && layer > 1) node["children"] = Tree(item.Value<string>("id"), layer - 1);
                    items.Add(node);
                }
            return items;
        }

        private JObject[] Assets() { return _data["assets"].Children<JObject>().ToArray(); }

        private JObject Asset(string id) { return Assets().FirstOrDefault(a => a.Value<string>("id") == id); }

        private JObject AssetJson(JObject asset)
        {
            var id = asset.Value<string>("id");
            var scheme = asset.Value<string>("scheme");
            var binary = BaseUrl + "api_binary/v1/" + scheme + "/" + id + "/";
            var url = new JObject
            {
                ["directUrlPreview"] = BaseUrl + "public/" + id + "/preview",
                ["directUrlOriginal"] = asset.Value<bool>("noDownload") ? null : binary + "original",
                ["detail"] = binary + "detail",
                ["metadata"] = binary + "metadata",
            };
            if (scheme == "video" || scheme == "audio") url["play"] = binary + "play";
            if (scheme == "image")
                foreach (var rendition in new[] { "HighJPG", "PNG", "LowJPG" }) url[rendition] = binary + rendition;
            var json = new JObject { ["id"] = id, ["scheme"] = scheme, ["url"] = url };
            foreach (var field in new[] { "name", "description", "tag", "keyword", "approvalStatus" }) json[field] = asset[field];
            return json;
        }
    }
}
