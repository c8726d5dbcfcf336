/*
 * End-to-end tests of the example site against the shared library server. SignInAs logs a user in
 * through the site's login form, keeping the session cookie in an Http. PostBack replays a
 * WebForms postback with the page's view state, one button and the five settings fields.
 * SaveAndAuthorize chains these to save the library settings and finish the OAuth2 sign-in, which
 * both tests need before their checks. The first test covers page access by role, token display,
 * cache refresh, a forged state value and clearing. The second covers asset downloads, not-found
 * answers and the preview page.
 */
using System.Collections.Specialized;
using Xunit;

namespace Brabenor.Tests
{
    /// <summary>The example site run as a user runs it, against the library server.</summary>
    [Collection("library")]
    public class SiteTests : IClassFixture<SiteFixture>
    {
        /// <summary>
        /// Used both as the page address and as the login ReturnUrl.
        /// </summary>
        private const string Settings = "/modules/_protected/Brabenor.Episerver.Integration/Admin/Configuration.aspx";
        private readonly LibraryFixture _library;
        private readonly SiteFixture _site;

        /// <summary>
        /// xUnit passes the collection's LibraryFixture and this class's SiteFixture.
        /// </summary>
        public SiteTests(LibraryFixture library, SiteFixture site) { _library = library; _site = site; }

        private Http SignInAs(string user)
        {
            var http = new Http();
            // The password equals the user name; a successful login answers 302 and leaves its
            // cookie in http.
            var login = http.Request(_site.BaseUrl + "/Util/login.aspx?ReturnUrl=" + Settings, new NameValueCollection { { "username", user }, { "password", user } });
            Assert.Equal(302, login.Status);
            return http;
        }

        private static Response PostBack(Http http, string url, Response page, string button, NameValueCollection fields = null)
        {
            // View state and event validation are copied from the page just fetched, and the
            // button's name in the form selects which click the page handles.
            var form = new NameValueCollection { { "__VIEWSTATE", page.Field("__VIEWSTATE") }, { "__EVENTVALIDATION", page.Field("__EVENTVALIDATION") }, { button, "x" } };
            // Each field takes the given value or else the one the page shows, so a call without
            // fields resubmits the current settings.
            foreach (var name in new[] { "txtAppId", "txtAppSecret", "txtPortalUrl", "txtOAuth2Url", "txtApiUrl" }) form[name] = fields?[name] ?? page.Field(name);
            return http.Request(url, form);
        }

        /// <summary>Saves the five settings through the page and signs in through the authorize link.</summary>
        private Response SaveAndAuthorize(Http http)
        {
            // The GET supplies the view state the save postback needs.
            var page = http.Request(_site.BaseUrl + Settings);
            page = PostBack(http, _site.BaseUrl + Settings, page, "ButtonSaveSettings", new NameValueCollection
            {
                { "txtAppId", "example-app" }, { "txtAppSecret", "example-secret" }, { "txtPortalUrl", _library.Server.BaseUrl },
                { "txtOAuth2Url", _library.Server.BaseUrl }, { "txtApiUrl", _library.Server.BaseUrl + "api/" }
            });
            Assert.Contains("Configuration saved.", page.Body);
            // The link's href is HTML-decoded so &amp; in the query becomes &.
            var authorize = System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Match(page.Body, "id=\"authorize\" href=\"([^\"]*)\"").Groups[1].Value);
            Assert.StartsWith(_library.Server.BaseUrl + "api/oauth2/authorize?app_id=example-app", authorize);
            // The library is called without cookies; its redirect is then followed with the admin
            // session and must answer 302.
            var back = Http.Send(authorize).Location;
            Assert.Equal(302, http.Request(back).Status);
            return http.Request(_site.BaseUrl + Settings);
        }

        [Fact]
        public void SettingsPage_SignsInThroughOAuth2_RefreshesAndClears_ForAdminsOnly()
        {
            var anonymous = Http.Send(_site.BaseUrl + Settings);
            Assert.Equal(302, anonymous.Status);
            Assert.Contains("/Util/login.aspx?ReturnUrl=" + Settings, anonymous.Location);

            var admin = SignInAs("admin");
            var page = SaveAndAuthorize(admin);
            Assert.Contains("Access token expires in:", page.Body);
            // This text depends on the token lifetime the library server issues.
            Assert.Contains("0 days 0 hours 59 minutes", page.Body);
            Assert.Equal("example-app", page.Field("txtAppId"));
            Assert.Contains(">Brabenor</a>", page.Body);

            page = PostBack(admin, _site.BaseUrl + Settings, page, "btnRefresh");
            Assert.Contains("Cache cleared successfully.", page.Body);

            // An editor gets the page with status 200 but without the settings form.
            var editor = SignInAs("editor");
            var editorPage = editor.Request(_site.BaseUrl + Settings);
            Assert.Equal(200, editorPage.Status);
            Assert.DoesNotContain("txtAppId", editorPage.Body);
            // An authorize URL carrying state "forged" and pointing back at the settings page;
            // following its redirect must give 200 for both users.
            var forged = Http.Send(_library.Server.BaseUrl + "api/oauth2/authorize?app_id=example-app&state=forged&redirect_uri=" + System.Uri.EscapeDataString(_site.BaseUrl + Settings)).Location;
            Assert.Equal(200, editor.Request(forged).Status);
            Assert.Equal(200, admin.Request(forged).Status);

            page = PostBack(admin, _site.BaseUrl + Settings, page, "ButtonClear");
            Assert.Contains("Configuration cleared.", page.Body);
            Assert.Equal("", page.Field("txtAppId"));
            Assert.DoesNotContain("id=\"authorize\"", page.Body);
        }

        [Fact]
        public void AssetUrls_DownloadAsAttachment_GiveNotFound_AndPreview()
        {
            // Asset URLs are resolved only after the library is configured and signed in.
            SaveAndAuthorize(SignInAs("admin"));

            var download = Http.Send(_site.BaseUrl + "/brabenor/marketing/summer-shoot/beach.jpg");
            Assert.Equal(200, download.Status);
            Assert.Equal("attachment; filename=\"Beach.jpg\"", download.Headers["content-disposition"]);
            Assert.Equal("beach image bytes", download.Body);
            // Both paths give 404: one is under a different folder, and the other names a file
            // that does not exist.
            Assert.Equal(404, Http.Send(_site.BaseUrl + "/brabenor/products/launch-event/brochure.pdf").Status);
            Assert.Equal(404, Http.Send(_site.BaseUrl + "/brabenor/marketing/summer-shoot/missing.jpg").Status);

            var preview = Http.Send(_site.BaseUrl + "/modules/_protected/CMS/Content/brabenor/en/marketing/summer-shoot/beach.jpg");
            Assert.Equal(200, preview.Status);
            Assert.Contains("<h1>Beach.jpg</h1>", preview.Body);
            // The preview image and resized link point at the library's public URLs for the asset.
            Assert.Contains("src=\"" + _library.Server.BaseUrl + "public/i-beach/preview\"", preview.Body);
            Assert.Contains(_library.Server.BaseUrl + "public/i-beach/advance?resize=200x200", preview.Body);
        }
    }
}
