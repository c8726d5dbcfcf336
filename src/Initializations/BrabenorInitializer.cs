/*
 * At start-up, after the web and data modules, finds or creates a folder named "Brabenor Library"
 * under the root page. It then registers the content provider with that folder as its entry point.
 * It maps two routes that both resolve their root to that folder: one for site URLs and one under
 * the CMS edit path. A custom view engine is added last. The folder has to exist first, since the
 * provider settings and both route lambdas capture its ContentLink.
 */
using System.Web;
using System.Timers;
using EPiServer.Core;
using EPiServer.Data;
using EPiServer.Web;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using Brabenor.Episerver.Integration.Models;
using Brabenor.Episerver.Integration.Repositories;
using EPiServer;
using EPiServer.Shell;
using EPiServer.Core.Internal;
using EPiServer.ServiceLocation;
using EPiServer.Security;
using Brabenor.Episerver.Integration.ContentProviders;
using System.Collections.Specialized;
using System.Web.Mvc;
using Brabenor.Episerver.Integration.Rendering;
using System.Web.Routing;
using EPiServer.Web.Routing;
using EPiServer.Cms.Shell.UI.Rest.Models;
using EPiServer.Cms.Shell.UI.Rest.ContentQuery;
using EPiServer.Data.Providers;
using EPiServer.Cms.Shell.UI.Rest.ContentQuery.Models;
using EPiServer.Web.Hosting;

namespace Brabenor.Episerver.Integration.Initializations
{
    [ModuleDependency(typeof(EPiServer.Web.InitializationModule))]
    [ModuleDependency(typeof(EPiServer.Data.DataInitialization))]
    [InitializableModule]
    public class BrabenorInitializer : IInitializableModule
    {
        public void Initialize(InitializationEngine context)
        {
            var contentRepository = context.Locate.ContentRepository();           
            // Lookup and creation use the same generated segment, so a later start finds the
            // folder that an earlier start saved instead of adding a second one.
            var segmentName = ServiceLocator.Current.GetInstance<IUrlSegmentGenerator>().Create("Brabenor Library");


            var brabenorEntryPoint = contentRepository.GetBySegment(ContentReference.RootPage, segmentName, LanguageSelector.AutoDetect(true));
            // Only on first start: a BrabenorFolder is created under the root, named, given that
            // segment and published.
            if (brabenorEntryPoint == null)
            {                
                brabenorEntryPoint = contentRepository.GetDefault<BrabenorFolder>(ContentReference.RootPage);
                brabenorEntryPoint.Name = "Brabenor Library";
                (brabenorEntryPoint as IRoutable).RouteSegment = segmentName;
                // AccessLevel.NoAccess means the save requires no access rights, since there is no
                // signed-in user during initialization.
                contentRepository.Save(brabenorEntryPoint, EPiServer.DataAccess.SaveAction.Publish, AccessLevel.NoAccess);
            }

            var providerManager = context.Locate.Advanced.GetInstance<IContentProviderManager>();

            // The provider gets the root folder's reference as its "entryPoint" setting.
            var providerSettings = new NameValueCollection { { "entryPoint", brabenorEntryPoint.ContentLink.ToString() } };

            var brabenorProvider = context.Locate.Advanced.GetInstance<BrabenorContentProvider>();
            // Initialize has to run before AddProvider so the provider is added with its name
            // "brabenor" and its settings already set.
            brabenorProvider.Initialize("brabenor", providerSettings);

            providerManager.ProviderMap.AddProvider(brabenorProvider);

            // Site URLs under brabenor/ default to the brabenor controller's index action and take
            // the library folder as their root.
            RouteTable.Routes.MapContentRoute("BrabenorMedia", "brabenor/{node}/{partial}/{action}",
                                            new { controller = "brabenor", action = "index" },
                                            s => brabenorEntryPoint.ContentLink);


            // The edit route sits under the CMS content path, adds a language segment and also
            // takes the library folder as its root.
            RouteTable.Routes.MapContentRoute("BrabenorMediaEdit", CmsHomePath + "brabenor/{language}/{medianodeedit}/{partial}/{action}",
                                            new { action = "index" },
                                            s => brabenorEntryPoint.ContentLink);


            ViewEngines.Engines.Add(new BrabenorViewEngine());
        }

        private static string CmsHomePath
        {
            get
            {
                // Paths.ToResource gives the CMS module's Content resource path, and a trailing
                // slash is ensured so "brabenor/..." can be appended directly.
                var url = VirtualPathUtility.AppendTrailingSlash(Paths.ToResource("CMS", "Content"));
                // ToAppRelative yields a "~/..." form; Substring(1) drops the tilde so the route
                // template starts with "/".
                return ServiceLocator.Current.GetInstance<IVirtualPathResolver>().ToAppRelative(url).Substring(1);
            }
        }

        public void Preload(string[] parameters)
        {
            
        }

        public void Uninitialize(InitializationEngine context)
        {
          
        }
    }
}
