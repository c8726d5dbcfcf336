using System;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Brabenor.Episerver.Integration;
using Brabenor.Episerver.Integration.ContentProviders;
using Brabenor.Episerver.Integration.Helpers;
using Brabenor.Episerver.Integration.Initializations;
using Brabenor.Episerver.Integration.Models;
using Brabenor.Episerver.Integration.Providers;
using Brabenor.Episerver.Integration.Rendering;
using Brabenor.Episerver.Integration.Repositories;
using Brabenor.Episerver.Integration.UI;
using EPiServer;
using EPiServer.Cms.Shell.UI.Rest.ContentQuery;
using EPiServer.Cms.Shell.UI.Rest.ContentQuery.Models;
using EPiServer.Core;
using EPiServer.Framework.Blobs;
using EPiServer.ServiceLocation;
using EPiServer.Shell;
using EPiServer.Shell.ObjectEditing;
using EPiServer.Shell.Search;
using EPiServer.Shell.ViewComposition;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Xunit;

namespace Brabenor.Tests
{
    [Collection("library")]
    public class AddOnTests
    {
        private readonly LibraryFixture _library;
        private readonly IContentLoader _loader = ServiceLocator.Current.GetInstance<IContentLoader>();

        public AddOnTests(LibraryFixture library) { _library = library; }

        private static ContentReference EntryPoint => ServiceLocator.Current.GetInstance<IContentProviderManager>().GetProvider("brabenor").EntryPoint;

        private IContent Child(ContentReference parent, string name) { return _loader.GetChildren<IContent>(parent).Single(c => c.Name == name); }

        [Fact]
        public void StartUp_CreatesTheLibraryFolderOnce_AndRegistersProviderRoutesViewEngineAndTransform()
        {
            var folder = _loader.GetBySegment(ContentReference.RootPage, "brabenor-library", LanguageSelector.AutoDetect());
            Assert.Equal("Brabenor Library", folder.Name);
            Assert.Single(_loader.GetChildren<IContent>(ContentReference.RootPage), c => c.Name == "Brabenor Library");

            Assert.IsType<BrabenorContentProvider>(ServiceLocator.Current.GetInstance<IContentProviderManager>().GetProvider("brabenor"));
            Assert.Equal(folder.ContentLink, EntryPoint);
            Assert.NotNull(RouteTable.Routes["BrabenorMedia"]);
            Assert.NotNull(RouteTable.Routes["BrabenorMediaEdit"]);
            Assert.Contains(ViewEngines.Engines, e => e is BrabenorViewEngine);
            Assert.Contains(ServiceLocator.Current.GetAllInstances<EPiServer.Cms.Shell.UI.Rest.Models.Transforms.IModelTransform>(), t => t is BrabenorThumbnailTransform);
        }

        [Fact]
        public void Repository_ReturnsTheLibraryTree_AndFailsWithAnUnknownToken()
        {
            var settings = _library.SignIn();
            var repository = ServiceLocator.Current.GetInstance<BrabenorRepository>();
            Assert.Equal(new[] { "Marketing", "Products" }, ((System.Collections.IEnumerable)repository.GetLibraryTree()).Cast<dynamic>().Select(f => (string)f.name));

            settings.AccessToken = "unknown";
            ServiceLocator.Current.GetInstance<BrabenorSettingsRepository>().SaveSettings(settings);
            var refused = Assert.Throws<WebException>(() => repository.GetLibraryTree());
            Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)refused.Response).StatusCode);
        }

        [Fact]
        public void ExpiredToken_IsRenewedWithTheRefreshTokenBeforeACall()
        {
            var settings = _library.SignIn();
            var expired = settings.AccessToken;
            settings.TokenCreated = DateTime.Now.AddSeconds(-settings.ExpiresIn);
            ServiceLocator.Current.GetInstance<BrabenorSettingsRepository>().SaveSettings(settings);

            ServiceLocator.Current.GetInstance<BrabenorRepository>().GetContent("image", "i-beach");

            var renewed = ServiceLocator.Current.GetInstance<BrabenorSettingsRepository>().CurrentSettings;
            Assert.NotEqual(expired, renewed.AccessToken);
            Assert.NotEqual(settings.RefreshToken, renewed.RefreshToken);
            Assert.True((DateTime.Now - renewed.TokenCreated).TotalSeconds < 60);

            renewed.TokenCreated = DateTime.Now.AddSeconds(-renewed.ExpiresIn);
            ServiceLocator.Current.GetInstance<BrabenorSettingsRepository>().SaveSettings(renewed);
            Assert.False(new UnsavableSettings().ValidateAccessToken());
        }

        /// <summary>A store that fails every save, as on a database error.</summary>
        private class UnsavableSettings : BrabenorSettingsRepository
        {
            public override bool SaveSettings(BrabenorSettings settings) { return false; }
        }

        [Fact]
        public void Browsing_ListsTheTree_FolderSubtree_AndOnlyApprovedAssetsOfAnAlbum()
        {
            _library.SignIn();
            Assert.Equal(new[] { "Marketing", "Products" }, _loader.GetChildren<IContent>(EntryPoint).Select(c => c.Name));
            var marketing = Child(EntryPoint, "Marketing");
            Assert.IsType<BrabenorFolder>(marketing);
            Assert.Equal(new[] { "Campaigns 2026", "Summer Shoot" }, _loader.GetChildren<IContent>(marketing.ContentLink).Select(c => c.Name));
            var album = Child(marketing.ContentLink, "Summer Shoot");
            Assert.IsType<BrabenorAlbum>(album);
            Assert.Equal(marketing.ContentLink, album.ParentLink);
            Assert.Equal(new[] { "Beach.jpg", "Teaser.mp4" }, _loader.GetChildren<IContent>(album.ContentLink).Select(c => c.Name));

            var beach = _loader.Get<BrabenorImage>(Child(album.ContentLink, "Beach.jpg").ContentLink);
            Assert.Equal("Sunset over the beach", beach.Description);
            Assert.Equal(new[] { "summer", "beach" }, beach.Tag);
            Assert.Equal(new[] { "sunset", "sea" }, beach.Keyword);
            Assert.Equal(_library.Server.BaseUrl + "api_binary/v1/image/i-beach/original", beach.Url.Download);
            Assert.Equal(_library.Server.BaseUrl + "public/i-beach/48", beach.Url.Thumbnail);

            var models = ServiceLocator.Current.GetInstance<GetChildrenQuery>().ExecuteQuery(new ContentQueryParameters { ReferenceId = album.ContentLink }).ToList();
            Assert.Equal(beach.Url.Thumbnail, models[0].ThumbnailUrl);
            Assert.Equal(new[] { "icon-brabenor-image", "icon-brabenor-video" }, models.Select(m => m.IconClass));
        }

        [Fact]
        public void Search_InTheFilesArea_ReturnsTheMatchingApprovedAssets()
        {
            _library.SignIn();
            var providers = ServiceLocator.Current.GetInstance<SearchProvidersManager>().GetProviders("CMS/files").ToList();
            var results = providers.SelectMany(p => p.Search(new Query("sunset"))).ToList();
            Assert.Equal(new[] { "Beach.jpg", "Teaser.mp4" }, results.Select(r => r.Title));
            Assert.All(results, r => Assert.Equal("icon-brabenor-asset", r.IconCssClass));
            Assert.Empty(providers.SelectMany(p => p.Search(new Query("sand"))));
        }

        private class RoutedContent : IContentRouteHelper
        {
            public IContent Content { get; set; }
        }

        private class DenyRecorder : IAccessDeniedHandler
        {
            public bool Called;
            public void AccessDenied(HttpContextBase context) { Called = true; }
        }

        private static HttpContext Context() { return new HttpContext(new HttpRequest("", "http://localhost/brabenor/", ""), new HttpResponse(new System.IO.StringWriter())); }

        [Fact]
        public void Handler_Answers404WithoutContentOrDownload_AndDeniesWithoutReadAccess()
        {
            var settings = _library.SignIn();
            var brochure = Child(Child(Child(EntryPoint, "Products").ContentLink, "Launch Event").ContentLink, "Brochure.pdf");
            var deny = new DenyRecorder();
            var repository = ServiceLocator.Current.GetInstance<BrabenorRepository>();
            var blobs = ServiceLocator.Current.GetInstance<IBlobFactory>();

            foreach (var content in new IContent[] { null, brochure })
            {
                var notFound = Assert.Throws<HttpException>(() => new BrabenorAssetHandler(new RoutedContent { Content = content }, deny, repository, blobs).ProcessRequest(Context()));
                Assert.Equal(404, notFound.GetHttpCode());
            }

            var beach = Child(Child(Child(EntryPoint, "Marketing").ContentLink, "Summer Shoot").ContentLink, "Beach.jpg");
            settings.AccessToken = "";
            ServiceLocator.Current.GetInstance<BrabenorSettingsRepository>().SaveSettings(settings);
            var signedOut = Assert.Throws<HttpException>(() => new BrabenorAssetHandler(new RoutedContent { Content = beach }, deny, repository, blobs).ProcessRequest(Context()));
            Assert.Equal(404, signedOut.GetHttpCode());

            var unreadable = new BrabenorImage { Name = "Hidden.jpg" };
            new BrabenorAssetHandler(new RoutedContent { Content = unreadable }, deny, repository, blobs).ProcessRequest(Context());
            Assert.True(deny.Called);
        }

        [Fact]
        public void PublicLinks_FollowTheApiBinaryRedirect_BuildTheAdvancedImageUrl_AndAreEmptyForANonImage()
        {
            _library.SignIn();
            var beach = new Url("/brabenor/marketing/summer-shoot/beach.jpg");
            Assert.Equal(_library.Server.BaseUrl + "public/i-beach/HighJPG", UrlHelpers.BrabenorUrl(null, beach, BrabenorUrlType.HighJPG));
            Assert.Equal(_library.Server.BaseUrl + "public/i-beach/preview", UrlHelpers.BrabenorUrl(null, beach));
            Assert.Equal(_library.Server.BaseUrl + "public/i-beach/advance?resize=100x100&crop=0%2C0%2C50%2C50&preset=",
                UrlHelpers.BrabenorUrlAdvance(null, beach, "100x100", "0,0,50,50"));
            Assert.Equal("", UrlHelpers.BrabenorUrlAdvance(null, new Url("/brabenor/marketing/summer-shoot/teaser.mp4"), "100x100"));
        }

        [Fact]
        public void MenuEntry_LeadsToTheSettingsPage_ForAdminsAndEditorsOnly()
        {
            var item = new Navigation().GetMenuItems().Single();
            Assert.Equal("Brabenor", item.Text);
            Assert.Equal("/modules/_protected/Brabenor.Episerver.Integration/Admin/Configuration.aspx", item.Url);
            var original = Thread.CurrentPrincipal;
            try
            {
                foreach (var (roles, available) in new[] { (new[] { "WebAdmins" }, true), (new[] { "WebEditors" }, true), (new string[0], false) })
                {
                    Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity("someone"), roles);
                    Assert.Equal(available, item.IsAvailable(null));
                }
            }
            finally { Thread.CurrentPrincipal = original; }
        }

        [Fact]
        public void UiRegistration_GivesIconsRepositoryComponentAndEditor()
        {
            var descriptors = ServiceLocator.Current.GetInstance<UIDescriptorRegistry>();
            Assert.Equal("icon-brabenor-album", descriptors.GetForType(typeof(BrabenorAlbum)).IconClass);
            Assert.Equal("icon-brabenor-audio", descriptors.GetForType(typeof(BrabenorAudio)).IconClass);
            var repository = ServiceLocator.Current.GetAllInstances<IContentRepositoryDescriptor>().Single(d => d.Key == "brabenor");
            Assert.Equal(new[] { EntryPoint }, repository.Roots);
            Assert.Equal(new[] { typeof(BrabenorFolder), typeof(BrabenorAlbum) }, repository.MainNavigationTypes);
            var component = ServiceLocator.Current.GetAllInstances<ComponentDefinitionBase>().Single(c => c is BrabenorComponent);
            Assert.Equal("brabenor", component.Settings.Single(s => s.Name == "repositoryKey").Value);
            var editor = ServiceLocator.Current.GetInstance<MetadataHandlerRegistry>().GetEditorDescriptor(typeof(ContentReference), "brabenor");
            Assert.Equal("brabenor/editors/BrabenorAssetSelector", editor.ClientEditingClass);
            Assert.Equal("brabenor", editor.EditorConfiguration["repositoryKey"]);
        }
    }
}
