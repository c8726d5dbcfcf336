// Stand-in for the CMS host: content references, content types, an in-memory content repository,
// the content-provider base with its cache, identity mapping and in-memory blobs. It is not the
// host; it lets the add-on's own code run.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Caching;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Blobs;
using EPiServer.Security;

namespace EPiServer
{
    public interface IContentLoader
    {
        T Get<T>(ContentReference contentLink) where T : IContentData;
        IEnumerable<T> GetChildren<T>(ContentReference contentLink) where T : IContentData;
        IContent GetBySegment(ContentReference parentLink, string urlSegment, ILanguageSelector selector);
    }

    public interface IContentRepository : IContentLoader
    {
        T GetDefault<T>(ContentReference parentLink) where T : IContentData;
        ContentReference Save(IContent content, DataAccess.SaveAction action, AccessLevel access);
    }

    public class Url
    {
        public Url(string url) { Uri = new Uri(new Uri("http://localhost/"), url ?? ""); Original = url; }
        public Uri Uri { get; private set; }
        public string Original { get; private set; }
        public string Path { get { return Uri.AbsolutePath; } }
        public override string ToString() { return Original; }
    }

    public class UrlBuilder
    {
        public UrlBuilder(string url) : this(new Url(url)) { }
        public UrlBuilder(Url url) { Path = url.Path; Query = url.Uri.Query; }
        public string Path { get; set; }
        public string Query { get; set; }
        /// <summary>
        /// This stub's ToString gives only the path and query, dropping any scheme, host and
        /// fragment, whereas the host's UrlBuilder keeps the scheme and host of an absolute URL.
        /// </summary>
        public override string ToString() { return Path + Query; }
    }
}

namespace EPiServer.DataAccess
{
    public enum SaveAction { Default, Save, CheckIn, Publish }
}

namespace EPiServer.Core
{
    public class ContentReference : IEquatable<ContentReference>
    {
        public ContentReference() { }
        public ContentReference(int id) { ID = id; }
        public ContentReference(int id, string providerName) { ID = id; ProviderName = providerName; }
        public ContentReference(int id, int workId, string providerName) { ID = id; WorkID = workId; ProviderName = providerName; }

        public int ID { get; set; }
        public int WorkID { get; set; }
        public string ProviderName { get; set; }

        public static readonly ContentReference EmptyReference = new ContentReference(0);
        /// <summary>
        /// These links have fixed IDs in this stub and can be set by test code; in the host,
        /// StartPage, RootPage, WasteBasket and the global block folder come from the current site
        /// definition.
        /// </summary>
        public static ContentReference RootPage { get; set; } = new ContentReference(1);
        public static ContentReference WasteBasket { get; set; } = new ContentReference(2);
        public static ContentReference GlobalBlockFolder { get; set; } = new ContentReference(3);
        public static ContentReference StartPage { get; set; } = new ContentReference(4);

        public static bool IsNullOrEmpty(ContentReference link) { return link == null || link.ID == 0; }

        public ContentReference ToReferenceWithoutVersion() { return new ContentReference(ID, ProviderName); }

        public static ContentReference Parse(string text)
        {
            var provider = text.Split(new[] { "__" }, 2, StringSplitOptions.None);
            var ids = provider[0].Split('_');
            return new ContentReference(int.Parse(ids[0]), ids.Length > 1 ? int.Parse(ids[1]) : 0, provider.Length > 1 ? provider[1] : null);
        }

        public override string ToString()
        {
            return ID + (WorkID != 0 ? "_" + WorkID : "") + (string.IsNullOrEmpty(ProviderName) ? "" : "__" + ProviderName);
        }

        public bool Equals(ContentReference other)
        {
            return !ReferenceEquals(other, null) && ID == other.ID && WorkID == other.WorkID
                && (ProviderName ?? "") == (other.ProviderName ?? "");
        }

        public override bool Equals(object obj) { return Equals(obj as ContentReference); }
        public override int GetHashCode() { return ToString().GetHashCode(); }
        public static bool operator ==(ContentReference a, ContentReference b) { return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b); }
        public static bool operator !=(ContentReference a, ContentReference b) { return !(a == b); }
    }

    public interface IContentData { }

    public interface IContent : IContentData
    {
        string Name { get; set; }
        ContentReference ContentLink { get; set; }
        ContentReference ParentLink { get; set; }
        Guid ContentGuid { get; set; }
        int ContentTypeID { get; set; }
    }

    public interface IRoutable { string RouteSegment { get; set; } }
    public interface IContentSecurable { IContentSecurityDescriptor GetContentSecurityDescriptor(); }
    public interface IContentSecurityDescriptor { void AddEntry(AccessControlEntry entry); IEnumerable<AccessControlEntry> Entries { get; } }
    public enum VersionStatus { NotCreated, CheckedOut, PreviouslyPublished, Rejected, CheckedIn, DelayedPublish, Published }
    public interface IVersionable { VersionStatus Status { get; set; } }
    public interface IChangeTrackable { DateTime Changed { get; set; } }

    public abstract class ContentData : IContentData { }
    public class BlockData : ContentData { }

    public abstract class ContentBase : ContentData, IContent, IRoutable, IContentSecurable, IVersionable, IChangeTrackable
    {
        private readonly ContentAccessControlList _acl = new ContentAccessControlList();
        public virtual string Name { get; set; }
        public virtual ContentReference ContentLink { get; set; }
        public virtual ContentReference ParentLink { get; set; }
        public virtual Guid ContentGuid { get; set; }
        public virtual int ContentTypeID { get; set; }
        public virtual string RouteSegment { get; set; }
        public virtual VersionStatus Status { get; set; }
        public virtual DateTime Changed { get; set; }
        public IContentSecurityDescriptor GetContentSecurityDescriptor() { return _acl; }
    }

    public class ContentFolder : ContentBase { }

    public class MediaData : ContentBase
    {
        public virtual Blob BinaryData { get; set; }
        public virtual Blob Thumbnail { get; set; }
        public virtual Uri BinaryDataContainer { get { return new Uri("epi.fx.blob://default/" + ContentGuid.ToString("N") + "/"); } }
    }

    public static class UIHint
    {
        public const string Textarea = "textarea";
        public const string Image = "image";
    }

    public interface ILanguageSelector { }

    public class LanguageSelector : ILanguageSelector
    {
        /// <summary>
        /// The fallback argument is ignored and the selector carries no language, whereas the
        /// host's AutoDetect picks the current request's language and, when the argument is true,
        /// falls back to the master language.
        /// </summary>
        public static ILanguageSelector AutoDetect(bool enableMasterLanguageFallback = false) { return new LanguageSelector(); }
    }

    public class ContentNotFoundException : Exception
    {
        public ContentNotFoundException(ContentReference link) : base("Content " + link + " was not found") { }
    }

    public class CacheSettings
    {
        public TimeSpan SlidingExpiration { get; set; }
        public DateTime AbsoluteExpiration { get; set; }
    }

    [Flags]
    public enum ContentProviderCapabilities { None = 0, Create = 1, Edit = 2, Delete = 4, Move = 8, Copy = 16, MultiLanguage = 32, Search = 64, Security = 128, Wastebasket = 256 }

    public class GetChildrenReferenceResult
    {
        public ContentReference ContentLink { get; set; }
        public bool IsLeafNode { get; set; }
        public Type ModelType { get; set; }
    }

    /// <summary>Base of content providers: loads through a memory cache that the provider can clear.</summary>
    public abstract class ContentProvider
    {
        private MemoryCache _cache = new MemoryCache("provider");

        public virtual string Name { get; private set; }
        public virtual ContentReference EntryPoint { get; private set; }
        public virtual ContentProviderCapabilities ProviderCapabilities { get { return ContentProviderCapabilities.None; } }

        public virtual void Initialize(string name, NameValueCollection config)
        {
            Name = name;
            if (config != null && config["entryPoint"] != null) EntryPoint = ContentReference.Parse(config["entryPoint"]);
        }

        protected abstract IContent LoadContent(ContentReference contentLink, ILanguageSelector languageSelector);

        protected virtual IList<GetChildrenReferenceResult> LoadChildrenReferencesAndTypes(ContentReference contentLink, string languageID, out bool languageSpecific)
        {
            languageSpecific = false;
            return new List<GetChildrenReferenceResult>();
        }

        protected virtual void SetCacheSettings(ContentReference contentReference, IEnumerable<GetChildrenReferenceResult> children, CacheSettings cacheSettings)
        {
            if (cacheSettings.SlidingExpiration == TimeSpan.Zero && cacheSettings.AbsoluteExpiration == default(DateTime))
                cacheSettings.AbsoluteExpiration = DateTime.Now.AddMinutes(20);
        }

        private CacheItemPolicy Policy(CacheSettings settings)
        {
            return settings.SlidingExpiration != TimeSpan.Zero
                ? new CacheItemPolicy { SlidingExpiration = settings.SlidingExpiration }
                : new CacheItemPolicy { AbsoluteExpiration = settings.AbsoluteExpiration };
        }

        protected void AddContentToCache(IContent content)
        {
            var settings = new CacheSettings();
            SetCacheSettings(content.ContentLink, null, settings);
            _cache.Set("content:" + content.ContentLink.ToReferenceWithoutVersion(), content, Policy(settings));
        }

        public virtual void ClearProviderPagesFromCache() { _cache = new MemoryCache("provider"); }

        public IContent GetContent(ContentReference contentLink)
        {
            var key = "content:" + contentLink.ToReferenceWithoutVersion();
            if (_cache.Get(key) is IContent cached) return cached;
            var content = LoadContent(contentLink, LanguageSelector.AutoDetect());
            if (content != null) AddContentToCache(content);
            return content;
        }

        public IList<GetChildrenReferenceResult> GetChildrenReferences(ContentReference contentLink)
        {
            var key = "children:" + contentLink.ToReferenceWithoutVersion();
            if (_cache.Get(key) is IList<GetChildrenReferenceResult> cached) return cached;
            var children = LoadChildrenReferencesAndTypes(contentLink, null, out bool languageSpecific);
            var settings = new CacheSettings();
            SetCacheSettings(contentLink, children, settings);
            _cache.Set(key, children, Policy(settings));
            return children;
        }
    }

    public interface IContentProviderManager
    {
        ProviderMap ProviderMap { get; }
        ContentProvider GetProvider(string providerName);
    }

    public class ProviderMap
    {
        private readonly ConcurrentDictionary<string, ContentProvider> _providers = new ConcurrentDictionary<string, ContentProvider>();
        public void AddProvider(ContentProvider provider) { _providers[provider.Name] = provider; }
        public ContentProvider GetProvider(string name) { return name != null && _providers.TryGetValue(name, out var p) ? p : null; }
        public IEnumerable<ContentProvider> Providers { get { return _providers.Values; } }
    }

    public class ContentProviderManager : IContentProviderManager
    {
        public ProviderMap ProviderMap { get; } = new ProviderMap();
        public ContentProvider GetProvider(string providerName) { return ProviderMap.GetProvider(providerName); }
    }

    public class MappedIdentity
    {
        public Uri ExternalIdentifier { get; set; }
        public ContentReference ContentLink { get; set; }
        public Guid ContentGuid { get; set; }

        public static Uri ConstructExternalIdentifier(string providerName, string path)
        {
            return new Uri("epi.cms.identity://" + providerName + "/" + path);
        }
    }

    /// <summary>Keeps a two-way map between external identifiers and content links, in memory.</summary>
    public class IdentityMappingService
    {
        private readonly object _lock = new object();
        private readonly Dictionary<Uri, MappedIdentity> _byUri = new Dictionary<Uri, MappedIdentity>();
        private readonly Dictionary<string, MappedIdentity> _byLink = new Dictionary<string, MappedIdentity>();

        public MappedIdentity Get(ContentReference contentLink)
        {
            lock (_lock) return _byLink.TryGetValue(contentLink.ToReferenceWithoutVersion().ToString(), out var m) ? m : null;
        }

        public MappedIdentity Get(Uri externalIdentifier, bool create)
        {
            lock (_lock)
            {
                if (_byUri.TryGetValue(externalIdentifier, out var found) || !create) return found;
                // New IDs here are counted from 1 across all providers and are lost when the
                // process ends, whereas the host keeps mappings in its database so a link stays
                // the same across restarts.
                var mapped = new MappedIdentity
                {
                    ExternalIdentifier = externalIdentifier,
                    ContentLink = new ContentReference(_byUri.Count + 1, 0, externalIdentifier.Host),
                    ContentGuid = Guid.NewGuid()
                };
                _byUri[externalIdentifier] = mapped;
                _byLink[mapped.ContentLink.ToString()] = mapped;
                return mapped;
            }
        }
    }

    public class ThumbnailManager
    {
        private readonly IBlobFactory _blobFactory;
        public ThumbnailManager(IBlobFactory blobFactory) { _blobFactory = blobFactory; }

        /// <summary>
        /// The descriptor is ignored and the source bytes are copied unchanged under a .jpg name,
        /// whereas the host's ThumbnailManager scales the image to the descriptor's width and
        /// height.
        /// </summary>
        public Blob CreateImageBlob(Blob sourceBlob, string propertyName, DataAnnotations.ImageDescriptorAttribute descriptor)
        {
            var blob = _blobFactory.CreateBlob(new Uri(sourceBlob.ID, "./"), "_" + propertyName + ".jpg");
            using (var stream = sourceBlob.OpenRead()) blob.Write(stream);
            return blob;
        }
    }
}

namespace EPiServer.Core.Internal
{
    /// <summary>In-memory repository of local content; provider content is read through its provider.</summary>
    public class ContentRepository : IContentRepository
    {
        private readonly ConcurrentDictionary<int, IContent> _local = new ConcurrentDictionary<int, IContent>();
        private readonly IContentProviderManager _providers;
        private int _nextId = 100;

        public ContentRepository(IContentProviderManager providers) { _providers = providers; }

        public T Get<T>(ContentReference contentLink) where T : IContentData
        {
            IContent content;
            if (!string.IsNullOrEmpty(contentLink.ProviderName))
                content = _providers.GetProvider(contentLink.ProviderName)?.GetContent(contentLink);
            else _local.TryGetValue(contentLink.ID, out content);
            if (content is T typed) return typed;
            // Content that exists but is not a T also throws ContentNotFoundException here; the
            // host throws TypeMismatchException in that case.
            throw new ContentNotFoundException(contentLink);
        }

        public IEnumerable<T> GetChildren<T>(ContentReference contentLink) where T : IContentData
        {
            var provider = _providers.ProviderMap.Providers.FirstOrDefault(p => p.EntryPoint == contentLink)
                ?? _providers.GetProvider(contentLink.ProviderName);
            var children = provider != null
                ? provider.GetChildrenReferences(contentLink).Select(c => provider.GetContent(c.ContentLink))
                : _local.Values.Where(c => c.ParentLink == contentLink).OrderBy(c => c.ContentLink.ID);
            return children.OfType<T>().ToList();
        }

        public IContent GetBySegment(ContentReference parentLink, string urlSegment, ILanguageSelector selector)
        {
            // The language selector is ignored, so any child with a matching RouteSegment is
            // returned without the host's language filtering.
            return GetChildren<IContent>(parentLink).FirstOrDefault(c =>
                string.Equals((c as IRoutable)?.RouteSegment, urlSegment, StringComparison.OrdinalIgnoreCase));
        }

        public T GetDefault<T>(ContentReference parentLink) where T : IContentData
        {
            // Only ParentLink is set here; the host's GetDefault also sets the content type and
            // the property defaults.
            var content = Activator.CreateInstance<T>();
            if (content is IContent c) c.ParentLink = parentLink;
            return content;
        }

        public ContentReference Save(IContent content, DataAccess.SaveAction action, AccessLevel access)
        {
            // The save action and access level are ignored: nothing is published or versioned, no
            // access check is made, and the returned link has no WorkID, whereas the host checks
            // the given access and returns a versioned link.
            if (ContentReference.IsNullOrEmpty(content.ContentLink))
            {
                content.ContentLink = new ContentReference(System.Threading.Interlocked.Increment(ref _nextId));
                content.ContentGuid = Guid.NewGuid();
            }
            _local[content.ContentLink.ID] = content;
            return content.ContentLink;
        }
    }
}

namespace EPiServer.DataAbstraction
{
    public class ContentType
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public Type ModelType { get; set; }
    }

    public interface IContentTypeRepository
    {
        ContentType Load(Type modelType);
    }

    public interface IContentTypeRepository<T> : IContentTypeRepository where T : ContentType { }

    public class ContentTypeRepository : IContentTypeRepository<ContentType>
    {
        private readonly ConcurrentDictionary<Type, ContentType> _types = new ConcurrentDictionary<Type, ContentType>();

        public ContentType Load(Type modelType)
        {
            // Any type gets a content type made on its first request; the host's Load returns null
            // for a type that is not registered.
            return _types.GetOrAdd(modelType, t => new ContentType { ID = _types.Count + 1, Name = t.Name, ModelType = t });
        }
    }

    public class TemplateModel
    {
        public string Name { get; set; }
        public bool Inherit { get; set; }
        public bool Default { get; set; }
        public bool AvailableWithoutTag { get; set; }
        public string Path { get; set; }
    }

    public class TemplateModelCollection
    {
        private readonly List<KeyValuePair<Type, TemplateModel>> _models = new List<KeyValuePair<Type, TemplateModel>>();

        public void Add(Type modelType, TemplateModel model) { _models.Add(new KeyValuePair<Type, TemplateModel>(modelType, model)); }

        /// <summary>The template registered for the type itself, else an inheritable one for its nearest base.</summary>
        public TemplateModel Find(Type type)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var match = _models.LastOrDefault(m => m.Key == t && (t == type || m.Value.Inherit));
                if (match.Value != null) return match.Value;
            }
            return null;
        }
    }
}

namespace EPiServer.Construction
{
    public interface IContentFactory
    {
        IContent CreateContent(ContentType contentType);
    }

    public class ContentFactory : IContentFactory
    {
        public IContent CreateContent(ContentType contentType)
        {
            // Only block-typed properties are filled in and ContentTypeID is left unset, whereas
            // the host's factory sets the ContentTypeID from the given content type.
            var content = (IContent)Activator.CreateInstance(contentType.ModelType);
            foreach (var property in contentType.ModelType.GetProperties())
                if (typeof(BlockData).IsAssignableFrom(property.PropertyType) && property.CanWrite)
                    property.SetValue(content, Activator.CreateInstance(property.PropertyType));
            return content;
        }
    }
}

namespace EPiServer.DataAnnotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ContentTypeAttribute : Attribute
    {
        public string GUID { get; set; }
        public bool AvailableInEditMode { get; set; } = true;
        public string GroupName { get; set; }
        public string DisplayName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ImageDescriptorAttribute : Attribute
    {
        public int Width { get; set; }
        public int Height { get; set; }
    }
}

namespace EPiServer.Framework.Blobs
{
    public class Blob
    {
        private byte[] _data = new byte[0];
        public Blob(Uri id) { ID = id; }
        public Uri ID { get; private set; }

        public virtual void Write(Stream data)
        {
            using (var copy = new MemoryStream()) { data.CopyTo(copy); _data = copy.ToArray(); }
        }

        public virtual Stream OpenRead() { return new MemoryStream(_data, false); }
    }

    public interface IBlobFactory
    {
        Blob CreateBlob(Uri container, string extension);
    }

    public class MemoryBlobFactory : IBlobFactory
    {
        public Blob CreateBlob(Uri container, string extension)
        {
            return new Blob(new Uri(container, Guid.NewGuid().ToString("N") + extension));
        }
    }
}
