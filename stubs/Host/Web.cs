// Stand-in for the CMS host's web part: URL segments, the site definition, content routes that
// walk URL segments to content and hand the request to the content's template, URL resolving,
// access-denied answers, template descriptors and the web initialization module. It is not the
// host; it lets the add-on's own code run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework.DataAnnotations;
using EPiServer.Framework.Initialization;
using EPiServer.Framework.Web;
using EPiServer.ServiceLocation;
using EPiServer.Web.Mvc;

namespace EPiServer.Web
{
    public interface IUrlSegmentGenerator { string Create(string name); }

    /// <summary>Lower case; each run of characters other than letters, digits, '.', '_' and '~' becomes one '-'.</summary>
    public class UrlSegmentGenerator : IUrlSegmentGenerator
    {
        public string Create(string name)
        {
            return Regex.Replace((name ?? "").ToLowerInvariant(), @"[^a-z0-9._~]+", "-").Trim('-');
        }
    }

    public class SiteDefinition
    {
        public static SiteDefinition Current { get; set; } = new SiteDefinition();
        public ContentReference StartPage { get; set; } = ContentReference.RootPage;
        public ContentReference RootPage { get; set; } = ContentReference.RootPage;
    }

    public interface ISiteDefinitionResolver { SiteDefinition GetByContent(ContentReference contentLink, bool fallbackToWildcard); }

    public class SiteDefinitionResolver : ISiteDefinitionResolver
    {
        /// <summary>
        /// Both arguments are ignored here and the one static SiteDefinition.Current is always
        /// returned. EPiServer's resolver picks the site definition whose content tree holds the
        /// given content.
        /// </summary>
        public SiteDefinition GetByContent(ContentReference contentLink, bool fallbackToWildcard) { return SiteDefinition.Current; }
    }

    /// <summary>
    /// This is an empty class in this stub. EPiServer's TemplateResolver chooses the template that
    /// renders a given piece of content.
    /// </summary>
    public class TemplateResolver { }

    public class TemplateResolverEventArgs : EventArgs { }

    /// <summary>Marks a class as a template that renders content of type T.</summary>
    public interface IRenderTemplate<T> { }

    public interface IAccessDeniedHandler { void AccessDenied(HttpContextBase context); }

    /// <summary>Signed-in users get 403; others are sent to the login page.</summary>
    public class AccessDeniedHandler : IAccessDeniedHandler
    {
        public void AccessDenied(HttpContextBase context)
        {
            if (context.User != null && context.User.Identity.IsAuthenticated)
            {
                context.Response.StatusCode = 403;
                context.Response.End();
                return;
            }
            context.Response.Redirect("~/Util/login.aspx?ReturnUrl=" + HttpUtility.UrlEncode(context.Request.RawUrl));
        }
    }

    /// <summary>The host's web module: hands the registered templates to TemplateModelCollection.</summary>
    [EPiServer.Framework.InitializableModule]
    [EPiServer.Framework.ModuleDependency(typeof(ServiceContainerInitialization))]
    public class InitializationModule : EPiServer.Framework.IInitializableModule
    {
        public void Initialize(InitializationEngine context)
        {
            var templates = context.Locate.Advanced.GetInstance<TemplateModelCollection>();
            foreach (var registrator in context.Locate.Advanced.GetAllInstances<IViewTemplateModelRegistrator>()) registrator.Register(templates);
            ModelBinderProviders.BinderProviders.Add(new Routing.ContentModelBinderProvider());
        }

        public void Uninitialize(InitializationEngine context) { }
    }
}

namespace EPiServer.Web.Hosting
{
    public interface IVirtualPathResolver { string ToAppRelative(string virtualPath); }

    public class VirtualPathResolver : IVirtualPathResolver
    {
        public string ToAppRelative(string virtualPath)
        {
            return HttpRuntime.AppDomainAppVirtualPath != null ? VirtualPathUtility.ToAppRelative(virtualPath) : "~" + virtualPath;
        }
    }
}

namespace EPiServer.Web.Routing
{
    public interface IContentRouteHelper { IContent Content { get; } }

    /// <summary>The content that the current request's content route resolved.</summary>
    public class ContentRouteHelper : IContentRouteHelper
    {
        public const string Key = "EPiServer:RoutedContent";
        public IContent Content => HttpContext.Current?.Items[Key] as IContent;
    }

    /// <summary>
    /// This is an empty class in this stub. EPiServer's EditUrlResolver builds edit-mode URLs for
    /// content.
    /// </summary>
    public class EditUrlResolver { }

    public class UrlResolver
    {
        private readonly Hosting.IVirtualPathResolver _paths;
        public UrlResolver(Hosting.IVirtualPathResolver paths) { _paths = paths; }

        /// <summary>The content that a content route resolves the URL's path to, else null.</summary>
        public IContent Route(UrlBuilder url)
        {
            var path = _paths.ToAppRelative(url.Path).TrimStart('~', '/');
            return RouteTable.Routes.OfType<ContentRoute>().Select(r => r.Resolve(path, out _)).FirstOrDefault(c => c != null);
        }
    }

    public static class RouteCollectionExtensions
    {
        public static ContentRoute MapContentRoute(this RouteCollection routes, string name, string url, object defaults, Func<SiteDefinition, ContentReference> contentRoot)
        {
            var route = new ContentRoute(url, new RouteValueDictionary(defaults), contentRoot);
            routes.Add(name, route);
            return route;
        }
    }

    /// <summary>
    /// Literal segments must match; {language} takes one segment; the other content parameter walks
    /// the remaining segments down from the root by URL segment; {action} takes one more segment.
    /// Routes under the CMS UI path render with the Preview/Edit tags, the others without a tag.
    /// </summary>
    public class ContentRoute : RouteBase
    {
        private readonly string[] _template;
        private readonly RouteValueDictionary _defaults;
        private readonly Func<SiteDefinition, ContentReference> _root;
        private readonly bool _tagged;

        public ContentRoute(string url, RouteValueDictionary defaults, Func<SiteDefinition, ContentReference> root)
        {
            _template = url.Trim('/').Split('/');
            _defaults = defaults;
            _root = root;
            _tagged = url.TrimStart('/').StartsWith(EPiServer.Shell.Paths.ToResource("CMS", "Content").TrimStart('/'), StringComparison.OrdinalIgnoreCase);
        }

        internal IContent Resolve(string path, out RouteValueDictionary values)
        {
            var segments = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            var loader = ServiceLocator.Current.GetInstance<IContentLoader>();
            values = new RouteValueDictionary(_defaults);
            IContent content = null;
            var i = 0;
            foreach (var part in _template)
            {
                var name = part.Trim('{', '}');
                if (!part.StartsWith("{"))
                {
                    if (i >= segments.Length || !string.Equals(segments[i++], part, StringComparison.OrdinalIgnoreCase)) return null;
                }
                else if (name == "language" || name == "action")
                {
                    if (i < segments.Length) values[name] = segments[i++];
                }
                else if (name != "partial")
                {
                    content = loader.Get<IContent>(_root(SiteDefinition.Current));
                    IContent child;
                    while (i < segments.Length && (child = loader.GetBySegment(content.ContentLink, segments[i], LanguageSelector.AutoDetect())) != null)
                    {
                        content = child;
                        i++;
                    }
                    values[name] = content.ContentLink;
                }
            }
            return i < segments.Length ? null : content;
        }

        public override RouteData GetRouteData(HttpContextBase httpContext)
        {
            var path = httpContext.Request.AppRelativeCurrentExecutionFilePath.TrimStart('~', '/') + httpContext.Request.PathInfo;
            if (!path.StartsWith(_template[0], StringComparison.OrdinalIgnoreCase)) return null;
            var content = Resolve(path, out var values);
            var template = content == null ? null : FindTemplate(content.GetType());
            if (template == null) return null;
            httpContext.Items[ContentRouteHelper.Key] = content;
            if (typeof(IHttpHandler).IsAssignableFrom(template))
                return new RouteData(this, new HandlerRouteHandler(template));
            values["controller"] = template.Name.Substring(0, template.Name.Length - "Controller".Length);
            values["currentContent"] = content;
            var data = new RouteData(this, new MvcRouteHandler());
            foreach (var value in values) data.Values[value.Key] = value.Value;
            return data;
        }

        /// <summary>A handler or controller that renders the type: with a Preview/Edit tag on tagged routes, else one available without a tag.</summary>
        private Type FindTemplate(Type contentType)
        {
            return InitializationEngine.Types.FirstOrDefault(t =>
            {
                var rendered = t.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IRenderTemplate<>))
                    .Select(i => i.GetGenericArguments()[0]).FirstOrDefault();
                if (rendered == null || !rendered.IsAssignableFrom(contentType)) return false;
                var descriptor = t.GetCustomAttribute<TemplateDescriptorAttribute>();
                if (descriptor != null && !descriptor.Inherited && rendered != contentType) return false;
                var tagged = descriptor?.Tags != null && descriptor.Tags.Any(tag => tag == RenderingTags.Preview || tag == RenderingTags.Edit);
                return _tagged ? tagged : descriptor == null || descriptor.AvailableWithoutTag;
            });
        }

        /// <summary>
        /// This stub never builds outgoing URLs and always returns null. EPiServer's content route
        /// produces virtual paths for content links.
        /// </summary>
        public override VirtualPathData GetVirtualPath(RequestContext requestContext, RouteValueDictionary values) { return null; }
    }

    internal class HandlerRouteHandler : IRouteHandler
    {
        private readonly Type _handler;
        public HandlerRouteHandler(Type handler) { _handler = handler; }
        public IHttpHandler GetHttpHandler(RequestContext requestContext) { return (IHttpHandler)ServiceLocator.Current.GetInstance(_handler); }
    }

    /// <summary>Binds content parameters to the content that the route resolved.</summary>
    public class ContentModelBinderProvider : IModelBinderProvider, IModelBinder
    {
        public IModelBinder GetBinder(Type modelType) { return typeof(IContentData).IsAssignableFrom(modelType) ? this : null; }

        public object BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext)
        {
            return controllerContext.RouteData.Values["currentContent"];
        }
    }
}

namespace EPiServer.Web.Mvc
{
    public abstract class ActionControllerBase : Controller { }

    public interface IViewTemplateModelRegistrator { void Register(TemplateModelCollection viewTemplateModelRegistrator); }
}

namespace EPiServer.Web.Mvc.Html
{
    using System.Web.Mvc.Html;

    public static class ContentDataExtensions
    {
        /// <summary>Renders the content through the display template registered for its type.</summary>
        public static void RenderContentData(this HtmlHelper html, IContentData content)
        {
            var template = ServiceLocator.Current.GetInstance<TemplateModelCollection>().Find(content.GetType());
            if (template != null) html.RenderPartial(template.Path, content);
        }
    }
}

namespace EPiServer.Web.WebControls
{
    /// <summary>The host's base for its web controls.</summary>
    public class ContentControlBase : System.Web.UI.Control { }
}

namespace EPiServer.Framework.Web
{
    public enum TemplateTypeCategories { MvcController, MvcPartialController, WebFormsPage, HttpHandler }

    public static class RenderingTags
    {
        public const string Preview = "Preview";
        public const string Edit = "Edit";
    }
}

namespace EPiServer.Framework.DataAnnotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public class TemplateDescriptorAttribute : Attribute
    {
        public bool Inherited { get; set; }
        public TemplateTypeCategories TemplateTypeCategory { get; set; }
        public string[] Tags { get; set; }
        public bool Default { get; set; }
        public bool AvailableWithoutTag { get; set; } = true;
    }
}

namespace EPiServer.Framework.Localization
{
    /// <summary>
    /// This is an empty class in this stub. EPiServer's LocalizationService returns translated
    /// strings, for example through GetString.
    /// </summary>
    public class LocalizationService { }
}

namespace EPiServer.Globalization
{
    /// <summary>
    /// This is an empty class in this stub. EPiServer's LanguageResolver gives the content language
    /// of the current request.
    /// </summary>
    public class LanguageResolver { }
}
