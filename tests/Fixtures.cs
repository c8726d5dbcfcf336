/*
 * Shared test plumbing: LibraryFixture starts a LibraryServer on a free loopback port and the
 * initialization engine in this process, and SignIn runs the OAuth2 authorization-code exchange
 * against that server before storing the URLs and tokens in the add-on's settings. SiteFixture
 * starts the example site in a separate mono process on another free port. Http sends single
 * requests without following redirects and returns a Response holding the status, Location,
 * headers and body. The assembly attribute turns off test parallelization, so test collections run
 * one at a time.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Brabenor.Episerver.Integration;
using Brabenor.Episerver.Integration.Repositories;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using Library;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brabenor.Tests
{
    /// <summary>The library replacement server, and the host stand-in started in this process.</summary>
    public class LibraryFixture : IDisposable
    {
        public LibraryFixture()
        {
            // The server reads library.json from the test output directory.
            Server = new LibraryServer(FreePort(), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "library.json")).Start();
            Engine = InitializationEngine.Start();
        }

        public LibraryServer Server { get; }
        public InitializationEngine Engine { get; }

        /// <summary>
        /// Binding to port 0 makes the operating system pick an unused port; the listener is
        /// stopped so the caller can bind that port itself.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Points the add-on's settings at the library and signs in as the example app.</summary>
        public BrabenorSettings SignIn()
        {
            var redirect = "http://localhost/back";
            var code = Http.Send(Server.BaseUrl + "api/oauth2/authorize?app_id=example-app&redirect_uri=" + redirect).Location.Split('=').Last();
            // The token endpoint gets a form POST with the same redirect_uri, and its JSON answer
            // supplies accessToken, refreshToken and expiresIn.
            var token = JObject.Parse(Http.Send(Server.BaseUrl + "api/oauth2/token", new NameValueCollection
            {
                { "app_id", "example-app" }, { "app_secret", "example-secret" }, { "grant_type", "authorization_code" }, { "code", code }, { "redirect_uri", redirect }
            }).Body);
            var repository = ServiceLocator.Current.GetInstance<BrabenorSettingsRepository>();
            // Edits the object the repository currently holds and saves it back, so code reading
            // CurrentSettings afterwards sees the library URLs and tokens.
            var settings = repository.CurrentSettings;
            settings.AppId = "example-app";
            settings.AppSecret = "example-secret";
            // BaseUrl ends with a slash, so the API root becomes BaseUrl plus "api/".
            settings.PortalUrl = settings.OAuth2Url = Server.BaseUrl;
            settings.ApiUrl = Server.BaseUrl + "api/";
            settings.AccessToken = (string)token["accessToken"];
            settings.RefreshToken = (string)token["refreshToken"];
            settings.ExpiresIn = (long)token["expiresIn"];
            settings.TokenCreated = DateTime.Now;
            repository.SaveSettings(settings);
            return settings;
        }

        public void Dispose() { Server.Stop(); }
    }

    /// <summary>
    /// Every test class marked [Collection("library")] gets the same LibraryFixture instance.
    /// </summary>
    [CollectionDefinition("library")]
    public class LibraryCollection : ICollectionFixture<LibraryFixture> { }

    /// <summary>The example site, served by stubs/Serve the way the README starts it.</summary>
    public class SiteFixture : IDisposable
    {
        private readonly Process _process;

        public SiteFixture()
        {
            // Walks up from the test output directory until a parent contains "example"; if no
            // parent does, GetDirectoryName returns null and Path.Combine throws.
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "example"))) root = Path.GetDirectoryName(root);
            var site = Path.Combine(root, "example");
            // Removing App_Data makes the site start without data left by an earlier run.
            if (Directory.Exists(Path.Combine(site, "App_Data"))) Directory.Delete(Path.Combine(site, "App_Data"), true);
            var port = LibraryFixture.FreePort();
            BaseUrl = "http://127.0.0.1:" + port;
            // The paths are quoted so directories with spaces survive as single arguments.
            _process = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(site, "bin", "Serve.exe")}\" --port {port} --root \"{site}\"")
            {
                UseShellExecute = false, RedirectStandardOutput = true
            });
            // Blocks until the server writes its first line; if the process exits first, ReadLine
            // returns null and construction goes on.
            _process.StandardOutput.ReadLine();
        }

        public string BaseUrl { get; }

        public void Dispose() { _process.Kill(); }
    }

    public class Response
    {
        public int Status;
        public string Location;
        public string Body;
        public WebHeaderCollection Headers;

        /// <summary>The value of a hidden or text input.</summary>
        public string Field(string name)
        {
            // Takes the first input tag whose name attribute matches, then its value attribute;
            // with no such tag or value, the empty group yields "".
            var tag = Regex.Match(Body, "<input[^>]*name=\"" + name + "\"[^>]*>").Value;
            return WebUtility.HtmlDecode(Regex.Match(tag, "value=\"([^\"]*)\"").Groups[1].Value);
        }
    }

    /// <summary>Requests without following redirects, keeping cookies.</summary>
    public class Http
    {
        /// <summary>
        /// Per instance, so one Http keeps a signed-in session while static Send always starts with
        /// no cookies.
        /// </summary>
        private readonly CookieContainer _cookies = new CookieContainer();

        public static Response Send(string url, NameValueCollection form = null) { return new Http().Request(url, form); }

        public Response Request(string url, NameValueCollection form = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.AllowAutoRedirect = false;
            request.CookieContainer = _cookies;
            if (form != null)
            {
                // Keys are sent unescaped and values escaped, with null becoming empty: {a: "x y"}
                // gives "a=x%20y".
                var body = Encoding.UTF8.GetBytes(string.Join("&", form.AllKeys.Select(k => k + "=" + Uri.EscapeDataString(form[k] ?? ""))));
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
            }
            HttpWebResponse response;
            // Non-success statuses such as 404 throw WebException; taking its response returns
            // them like any other, while failures with no response still throw.
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException e) when (e.Response != null) { response = (HttpWebResponse)e.Response; }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
                return new Response { Status = (int)response.StatusCode, Location = response.Headers["Location"], Headers = response.Headers, Body = reader.ReadToEnd() };
        }
    }
}
