// Stand-in for the CMS host's edit UI ("shell"): module paths, UI descriptors, repository
// descriptors, components, editor descriptors, model transforms, search providers, the global
// menu, and the host's own registrations. It is not the host; it lets the add-on's own code run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Routing;
using EPiServer.Core;
using EPiServer.ServiceLocation;

namespace EPiServer.Shell
{
    public static class Paths
    {
        /// <summary>A module's resource under ~/modules/_protected/{module}/.</summary>
        public static string ToResource(string moduleName, string path)
        {
            var relative = "~/modules/_protected/" + moduleName + "/" + path;
            return HttpRuntime.AppDomainAppVirtualPath != null ? VirtualPathUtility.ToAbsolute(relative) : relative.Substring(1);
        }

        public static string ToResource(Type moduleType, string path) { return ToResource(moduleType.Assembly.GetName().Name, path); }
    }

    public class UIDescriptor
    {
        public UIDescriptor(Type forType, string iconClass) { ForType = forType; IconClass = iconClass; }
        public Type ForType { get; }
        public string IconClass { get; set; }
        public string DefaultView { get; set; }
        public string[] DisabledViews { get; set; }
    }

    public class UIDescriptor<T> : UIDescriptor
    {
        public UIDescriptor(string iconClass) : base(typeof(T), iconClass) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class UIDescriptorRegistrationAttribute : Attribute { }

    public class UIDescriptorRegistry
    {
        private readonly List<UIDescriptor> _descriptors = new List<UIDescriptor>();
        public void Add(UIDescriptor descriptor) { _descriptors.Add(descriptor); }

        /// <summary>The descriptor of the type itself, else of its nearest registered base.</summary>
        public UIDescriptor GetForType(Type type)
        {
            for (; type != null; type = type.BaseType)
            {
                var descriptor = _descriptors.LastOrDefault(d => d.ForType == type);
                if (descriptor != null) return descriptor;
            }
            return null;
        }
    }

    public interface IContentRepositoryDescriptor
    {
        string Key { get; }
        string Name { get; }
        string SearchArea { get; }
        int SortOrder { get; }
        IEnumerable<ContentReference> Roots { get; }
        IEnumerable<Type> ContainedTypes { get; }
        IEnumerable<Type> MainNavigationTypes { get; }
        IEnumerable<string> PreventContextualContentFor { get; }
    }
}

namespace EPiServer.Cms.Shell.UI.UIDescriptors
{
    public class MediaRepositoryDescriptor : EPiServer.Shell.IContentRepositoryDescriptor
    {
        public virtual string Key => "media";
        public virtual string Name => "Media";
        public virtual string SearchArea => "CMS/files";
        public virtual int SortOrder => 200;
        /// <summary>
        /// Roots is always empty in this stub, so the media pane has no root folders here.
        /// EPiServer's media repository descriptor lists the site's global and site asset folders
        /// as its roots.
        /// </summary>
        public virtual IEnumerable<ContentReference> Roots => Enumerable.Empty<ContentReference>();
        public virtual IEnumerable<Type> ContainedTypes => new[] { typeof(MediaData) };
        public virtual IEnumerable<Type> MainNavigationTypes => new[] { typeof(ContentFolder) };
        public virtual IEnumerable<string> PreventContextualContentFor => Enumerable.Empty<string>();
    }
}

namespace EPiServer.Shell.ViewComposition
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ComponentAttribute : Attribute { }

    public class Setting
    {
        public Setting(string name, object value) { Name = name; Value = value; }
        public string Name { get; }
        public object Value { get; }
    }

    public abstract class ComponentDefinitionBase
    {
        protected ComponentDefinitionBase(string widgetType) { WidgetType = widgetType; }
        public string WidgetType { get; }
        public string[] Categories { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public int SortOrder { get; set; }
        public string[] PlugInAreas { get; set; }
        public List<Setting> Settings { get; } = new List<Setting>();
    }
}

namespace EPiServer.Shell.ObjectEditing
{
    using EPiServer.Shell.ObjectEditing.EditorDescriptors;

    public class MetadataHandlerRegistry
    {
        private readonly List<(Type Target, string UIHint, EditorDescriptor Descriptor)> _editors = new List<(Type, string, EditorDescriptor)>();
        public void RegisterMetadataHandler(Type targetType, EditorDescriptor descriptor, string uiHint) { _editors.Add((targetType, uiHint, descriptor)); }

        public EditorDescriptor GetEditorDescriptor(Type targetType, string uiHint)
        {
            return _editors.LastOrDefault(e => e.Target == targetType && string.Equals(e.UIHint, uiHint, StringComparison.OrdinalIgnoreCase)).Descriptor;
        }
    }
}

namespace EPiServer.Shell.ObjectEditing.EditorDescriptors
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class EditorDescriptorRegistrationAttribute : Attribute
    {
        public Type TargetType { get; set; }
        public string UIHint { get; set; }
    }

    public class EditorDescriptor
    {
        public string ClientEditingClass { get; set; }
        public IDictionary<string, object> EditorConfiguration { get; } = new Dictionary<string, object>();
    }

    public class ContentReferenceEditorDescriptor<T> : EditorDescriptor where T : IContentData
    {
        public virtual string RepositoryKey => "pages";
    }
}

namespace EPiServer.Shell.Search
{
    [AttributeUsage(AttributeTargets.Class)]
    public class SearchProviderAttribute : Attribute { }

    public class Query
    {
        public Query(string searchQuery) { SearchQuery = searchQuery; }
        public string SearchQuery { get; set; }
    }

    public class SearchResult
    {
        public SearchResult(string url, string title, string previewText) { Url = url; Title = title; PreviewText = previewText; }
        public string Url { get; }
        public string Title { get; }
        public string PreviewText { get; }
        public string IconCssClass { get; set; }
        public IDictionary<string, string> Metadata { get; } = new Dictionary<string, string>();
    }

    public interface ISearchProvider
    {
        string Area { get; }
        string Category { get; }
        IEnumerable<SearchResult> Search(Query query);
    }

    public class SearchProvidersManager
    {
        /// <summary>The registered providers whose area is the given one.</summary>
        public IEnumerable<ISearchProvider> GetProviders(string area)
        {
            return ServiceLocator.Current.GetAllInstances<ISearchProvider>().Where(p => string.Equals(p.Area, area, StringComparison.OrdinalIgnoreCase));
        }
    }
}

namespace EPiServer.Cms.Shell.Search
{
    using EPiServer.DataAbstraction;
    using EPiServer.Framework.Localization;
    using EPiServer.Globalization;
    using EPiServer.Shell;
    using EPiServer.Shell.Search;
    using EPiServer.Web;
    using EPiServer.Web.Routing;

    public abstract class ContentSearchProviderBase<TContent, TContentType> : ISearchProvider where TContent : IContent where TContentType : ContentType
    {
        private readonly UIDescriptorRegistry _uiDescriptors;

        /// <summary>
        /// This stub keeps only the UI descriptor registry and ignores every other argument.
        /// EPiServer's base uses those services to resolve sites, languages and URLs for its
        /// results.
        /// </summary>
        protected ContentSearchProviderBase(LocalizationService localizationService, ISiteDefinitionResolver siteDefinitionResolver,
            IContentTypeRepository<TContentType> contentTypeRepository, EditUrlResolver editUrlResolver, ServiceAccessor<SiteDefinition> currentSiteDefinition,
            LanguageResolver languageResolver, UrlResolver urlResolver, TemplateResolver templateResolver, UIDescriptorRegistry uiDescriptorRegistry)
        {
            _uiDescriptors = uiDescriptorRegistry;
        }

        public abstract string Area { get; }
        public abstract string Category { get; }
        protected virtual string IconCssClass => _uiDescriptors.GetForType(typeof(TContent))?.IconClass;

        public virtual IEnumerable<SearchResult> Search(Query query) { return Enumerable.Empty<SearchResult>(); }

        protected SearchResult CreateSearchResult(IContent content)
        {
            var result = new SearchResult("#context=epi.cms.contentdata:///" + content.ContentLink, content.Name, (content as MediaData)?.Thumbnail?.ToString())
            {
                IconCssClass = IconCssClass
            };
            result.Metadata["Id"] = content.ContentLink.ToString();
            return result;
        }
    }
}

namespace EPiServer.Cms.Shell.UI.Rest.Models
{
    public class StructureStoreContentDataModel
    {
        public ContentReference ContentLink { get; set; }
        public string Name { get; set; }
        public string TypeIdentifier { get; set; }
        public string IconClass { get; set; }
        public string ThumbnailUrl { get; set; }
        public bool HasChildren { get; set; }
    }
}

namespace EPiServer.Cms.Shell.UI.Rest.Models.Transforms
{
    public interface IModelTransformContext { }

    public class ModelTransformContext : IModelTransformContext { }

    public interface IModelTransform { void Transform(IContent source, object target, IModelTransformContext context); }

    public abstract class TransformBase<T> : IModelTransform where T : class
    {
        public void Transform(IContent source, object target, IModelTransformContext context)
        {
            if (target is T model) TransformInstance(source, model, context);
        }

        public abstract void TransformInstance(IContent source, T target, IModelTransformContext context);
    }
}

namespace EPiServer.Shell.Navigation
{
    [AttributeUsage(AttributeTargets.Class)]
    public class MenuProviderAttribute : Attribute { }

    public interface IMenuProvider { IEnumerable<MenuItem> GetMenuItems(); }

    public class MenuItem
    {
        public MenuItem(string text, string path) { Text = text; Path = path; }
        public string Text { get; set; }
        public string Path { get; set; }
        public string Url { get; set; }
        public int SortIndex { get; set; }
        public Func<RequestContext, bool> IsAvailable { get; set; } = request => true;
    }

    public class UrlMenuItem : MenuItem
    {
        public UrlMenuItem(string text, string path, string url) : base(text, path) { Url = url; }
    }
}

namespace EPiServer.Shell.Web.UI.WebControls
{
    using System.Web.UI;
    using EPiServer.Shell.Navigation;

    /// <summary>Renders the available items of the registered menu providers as links.</summary>
    public class ShellMenu : Control
    {
        protected override void Render(HtmlTextWriter writer)
        {
            var request = Context.Request.RequestContext;
            writer.Write("<ul class=\"epi-menu\">");
            foreach (var item in ServiceLocator.Current.GetAllInstances<IMenuProvider>().SelectMany(p => p.GetMenuItems())
                .Where(i => i.IsAvailable(request)).OrderBy(i => i.SortIndex))
                writer.Write("<li><a href=\"{0}\">{1}</a></li>", HttpUtility.HtmlAttributeEncode(item.Url), HttpUtility.HtmlEncode(item.Text));
            writer.Write("</ul>");
        }
    }
}

namespace EPiServer.Framework.Initialization
{
    using EPiServer.Cms.Shell.UI.Rest.Models.Transforms;
    using EPiServer.Construction;
    using EPiServer.Core.Internal;
    using EPiServer.DataAbstraction;
    using EPiServer.Framework.Blobs;
    using EPiServer.Framework.Localization;
    using EPiServer.Globalization;
    using EPiServer.Shell;
    using EPiServer.Shell.Navigation;
    using EPiServer.Shell.ObjectEditing;
    using EPiServer.Shell.ObjectEditing.EditorDescriptors;
    using EPiServer.Shell.Search;
    using EPiServer.Shell.ViewComposition;
    using EPiServer.Web;
    using EPiServer.Web.Hosting;
    using EPiServer.Web.Routing;
    using System.Reflection;

    /// <summary>The host's own services, and the plug-in classes that its attributes register.</summary>
    internal static class HostServices
    {
        public static void Register(ServiceContainer container)
        {
            container.AddSingleton<IContentProviderManager, ContentProviderManager>()
                .AddSingleton<ContentRepository, ContentRepository>()
                .Add(typeof(IContentRepository), () => container.GetInstance<ContentRepository>())
                .Add(typeof(IContentLoader), () => container.GetInstance<ContentRepository>())
                .AddSingleton<IdentityMappingService, IdentityMappingService>()
                .AddSingleton<ThumbnailManager, ThumbnailManager>()
                .AddSingleton<IBlobFactory, MemoryBlobFactory>()
                .AddSingleton<ContentTypeRepository, ContentTypeRepository>()
                .Add(typeof(IContentTypeRepository), () => container.GetInstance<ContentTypeRepository>())
                .Add(typeof(IContentTypeRepository<ContentType>), () => container.GetInstance<ContentTypeRepository>())
                .AddSingleton<IContentFactory, ContentFactory>()
                .AddSingleton<IUrlSegmentGenerator, UrlSegmentGenerator>()
                .AddSingleton<TemplateModelCollection, TemplateModelCollection>()
                .AddSingleton<IVirtualPathResolver, VirtualPathResolver>()
                .AddSingleton<UrlResolver, UrlResolver>()
                .AddSingleton<EditUrlResolver, EditUrlResolver>()
                .AddSingleton<TemplateResolver, TemplateResolver>()
                .AddSingleton<LocalizationService, LocalizationService>()
                .AddSingleton<LanguageResolver, LanguageResolver>()
                .AddSingleton<ISiteDefinitionResolver, SiteDefinitionResolver>()
                .AddSingleton<IContentRouteHelper, ContentRouteHelper>()
                .AddSingleton<IAccessDeniedHandler, AccessDeniedHandler>()
                .AddSingleton<UIDescriptorRegistry, UIDescriptorRegistry>()
                .AddSingleton<MetadataHandlerRegistry, MetadataHandlerRegistry>()
                .AddSingleton<SearchProvidersManager, SearchProvidersManager>()
                .Add(typeof(HttpContextBase), () => new HttpContextWrapper(HttpContext.Current))
                .Add(typeof(SiteDefinition), () => SiteDefinition.Current);
        }

        public static void RegisterAttributed(ServiceContainer container, IEnumerable<Type> types)
        {
            foreach (var type in types)
            {
                if (type.IsDefined(typeof(ComponentAttribute), false)) container.Add(typeof(ComponentDefinitionBase), type, ServiceInstanceScope.Singleton);
                if (type.IsDefined(typeof(SearchProviderAttribute), false)) container.Add(typeof(ISearchProvider), type, ServiceInstanceScope.Singleton);
                if (type.IsDefined(typeof(MenuProviderAttribute), false)) container.Add(typeof(IMenuProvider), type, ServiceInstanceScope.Singleton);
                if (type.IsDefined(typeof(UIDescriptorRegistrationAttribute), false))
                    container.GetInstance<UIDescriptorRegistry>().Add((UIDescriptor)container.GetInstance(type));
                foreach (var editor in type.GetCustomAttributes<EditorDescriptorRegistrationAttribute>(false))
                    container.GetInstance<MetadataHandlerRegistry>().RegisterMetadataHandler(editor.TargetType, (EditorDescriptor)container.GetInstance(type), editor.UIHint);
            }
        }
    }
}

namespace EPiServer.Cms.Shell.UI.Rest.ContentQuery.Models
{
    public class ContentQueryParameters
    {
        public ContentReference ReferenceId { get; set; }
    }
}

namespace EPiServer.Cms.Shell.UI.Rest.ContentQuery
{
    using EPiServer.Cms.Shell.UI.Rest.ContentQuery.Models;
    using EPiServer.Cms.Shell.UI.Rest.Models;
    using EPiServer.Cms.Shell.UI.Rest.Models.Transforms;
    using EPiServer.Shell;

    /// <summary>The assets pane's query: the children of a node as tree models, passed through the registered transforms.</summary>
    public class GetChildrenQuery
    {
        private readonly IContentLoader _loader;
        private readonly UIDescriptorRegistry _uiDescriptors;

        public GetChildrenQuery(IContentLoader loader, UIDescriptorRegistry uiDescriptors) { _loader = loader; _uiDescriptors = uiDescriptors; }

        public IEnumerable<StructureStoreContentDataModel> ExecuteQuery(ContentQueryParameters parameters)
        {
            var transforms = ServiceLocator.Current.GetAllInstances<IModelTransform>().ToList();
            var context = new ModelTransformContext();
            foreach (var child in _loader.GetChildren<IContent>(parameters.ReferenceId))
            {
                var model = new StructureStoreContentDataModel
                {
                    ContentLink = child.ContentLink,
                    Name = child.Name,
                    TypeIdentifier = child.GetType().FullName,
                    IconClass = _uiDescriptors.GetForType(child.GetType())?.IconClass,
                    HasChildren = child is ContentFolder
                };
                foreach (var transform in transforms) transform.Transform(child, model, context);
                yield return model;
            }
        }
    }
}
