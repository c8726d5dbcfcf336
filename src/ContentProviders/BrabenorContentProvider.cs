/*
 * Presents folders, albums and media assets from a remote library as CMS content, building each
 * item on demand from JSON-like dynamic objects returned by BrabenorRepository. Every item is keyed
 * by an external identifier of the form scheme/id, which IdentityMappingService turns into a
 * stable ContentReference and Guid. Child listing and single loads both funnel into
 * CreateBrabenorContent, which picks a model type from the scheme, fills asset fields and adds the
 * result to the provider cache. Folders and albums are branch nodes, while every other scheme is a
 * leaf.
 */
using EPiServer;
using EPiServer.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using Brabenor.Episerver.Integration.Repositories;
using System.Dynamic;
using Brabenor.Episerver.Integration.Models;
using EPiServer.DataAbstraction;
using EPiServer.Security;
using System.Web;
using System.Web.Helpers;
using EPiServer.ServiceLocation;
using System.IO;
using System.Reflection;
using EPiServer.Core.Internal;
using EPiServer.Framework.Blobs;
using EPiServer.DataAnnotations;
using EPiServer.Web;
using EPiServer.Web.Routing;
using EPiServer.Construction;

namespace Brabenor.Episerver.Integration.ContentProviders
{
    public class BrabenorContentProvider : ContentProvider
    {
        /// <summary>
        /// Dependencies come in through the constructor and are only read afterwards; the provider
        /// keeps no mutable state of its own besides the base cache.
        /// </summary>
        private readonly ServiceAccessor<HttpContextBase> httpContextBase;
        private readonly IdentityMappingService identityMappingService;
        private readonly BrabenorRepository brabenorRepository;
        private readonly ThumbnailManager thumbnailManager;
        private readonly IBlobFactory blobFactory;
        private readonly IContentTypeRepository contentTypeRepository;
        private readonly IUrlSegmentGenerator urlSegmentGenerator;
        private readonly IContentFactory contentFactory;
        private readonly IContentRepository contentRepository;

        public BrabenorContentProvider(
            ServiceAccessor<HttpContextBase> _httpContextBase,
            IdentityMappingService _identityMappingService,
            BrabenorRepository _brabenorRepository,
            ThumbnailManager _thumbnailManager,
            IBlobFactory _blobFactory,
            IContentTypeRepository _contentTypeRepository,
            IUrlSegmentGenerator _urlSegmentGenerator,
            IContentFactory _contentFactory,
            IContentRepository _contentRepository)

        {
            httpContextBase = _httpContextBase;
            identityMappingService = _identityMappingService;
            brabenorRepository = _brabenorRepository;
            thumbnailManager = _thumbnailManager;
            blobFactory = _blobFactory;
            contentTypeRepository = _contentTypeRepository;
            urlSegmentGenerator = _urlSegmentGenerator;
            contentFactory = _contentFactory;
            contentRepository = _contentRepository;
        }

        /// <summary>
        /// Resolves a CMS link back to its remote item; returns null when the link has no mapping
        /// or the repository finds nothing.
        /// </summary>
        protected override IContent LoadContent(ContentReference contentLink, ILanguageSelector languageSelector)
        {
            var mappedIdentity = identityMappingService.Get(contentLink);
            if (mappedIdentity == null)
            {
                return null;
            }

            // The scheme decides both which repository call is used and which model type is built.
            var brabenorIdentifier = mappedIdentity.ToBrabenorIndentifier();

            if (brabenorIdentifier.Scheme == BrabenorScheme.folder.ToString() ||
                brabenorIdentifier.Scheme == BrabenorScheme.album.ToString())
            {
                dynamic brabenorObject;

                // When the identifier already carries a name, a folder or album is rebuilt from
                // the identifier alone, so no remote request is made.
                if (!string.IsNullOrEmpty(brabenorIdentifier.Name))
                {
                    brabenorObject = new ExpandoObject();
                    brabenorObject.name = brabenorIdentifier.Name;
                    brabenorObject.scheme = brabenorIdentifier.Scheme;
                    brabenorObject.id = brabenorIdentifier.Id;
                }
                else
                {
                    brabenorObject = brabenorRepository.GetFolderOrAlbum(brabenorIdentifier.Scheme, brabenorIdentifier.Id);
                }

                if (brabenorObject != null)
                {
                    // Passing the existing mapping keeps the loaded item on the same ContentLink
                    // and Guid it was listed with.
                    return CreateBrabenorContent(EntryPoint, brabenorObject, mappedIdentity);
                }
            }
            else
            {
                // Any scheme other than folder or album, including unknown ones, is fetched as a
                // single content item.
                var brabenorObject = brabenorRepository.GetContent(brabenorIdentifier.Scheme, brabenorIdentifier.Id);

                if (brabenorObject != null)
                {
                    return CreateBrabenorContent(EntryPoint, brabenorObject, mappedIdentity);
                }
            }

            return null;
        }
        /// <summary>
        /// Lists children without language variants. The entry point shows the library's top level,
        /// a folder shows one level of its subtree, and an album lists its assets. Any other scheme
        /// yields an empty list.
        /// </summary>
        protected override IList<GetChildrenReferenceResult> LoadChildrenReferencesAndTypes(ContentReference contentLink, string languageID, out bool languageSpecific)
        {
            languageSpecific = false;

            var childResults = new List<GetChildrenReferenceResult>();

            dynamic brabenorChildren = null;

            if (contentLink == EntryPoint)
            {
                brabenorChildren = brabenorRepository.GetLibraryTree(parentFolderId: null, layer: 1);
            }
            else
            {
                var mappedIdentity = identityMappingService.Get(contentLink);

                if (mappedIdentity != null)
                {
                    var brabenorIdentifier = mappedIdentity.ToBrabenorIndentifier();

                    if (brabenorIdentifier.Scheme == BrabenorScheme.folder.ToString())
                    {
                        brabenorChildren = brabenorRepository.GetLibraryTree(parentFolderId: brabenorIdentifier.Id, layer: 1);
                    }
                    else if (brabenorIdentifier.Scheme == BrabenorScheme.album.ToString())
                    {
                        brabenorChildren = brabenorRepository.ListContent(albumId: brabenorIdentifier.Id);
                    }
                }
            }

            if (brabenorChildren != null)
            {

                foreach (dynamic childObject in brabenorChildren)
                {
                    dynamic scheme = childObject.scheme;

                    // Creating the mapping here gives a child its ContentLink the first time it is
                    // seen, and the same one on every later listing.
                    MappedIdentity mappedIdentityChild = CreateBrabenorMappedIdentity(childObject);

                    // Only folders and albums are reported as non-leaf, so the tree offers
                    // expansion for those alone.
                    childResults.Add(new GetChildrenReferenceResult()
                    {
                        ContentLink = mappedIdentityChild.ContentLink,

                        IsLeafNode = !(scheme == BrabenorScheme.folder.ToString() || scheme == BrabenorScheme.album.ToString()),

                        ModelType = GetModelType(scheme)
                    });

                    // The child is also built and cached now, with the listed folder or album as its
                    // parent. The remote data already fetched for the listing is reused instead of
                    // fetched again on load.
                    CreateBrabenorContent(contentLink, childObject);
                }
            }

            return childResults;
        }

        protected override void SetCacheSettings(ContentReference contentReference, IEnumerable<GetChildrenReferenceResult> children, CacheSettings cacheSettings)
        {
            // Turning off sliding expiration means reads do not extend an entry's lifetime; the
            // base method then applies its own settings.
            cacheSettings.SlidingExpiration = System.Web.Caching.Cache.NoSlidingExpiration;

            base.SetCacheSettings(contentReference, children, cacheSettings);
        }
        /// <summary>
        /// Only Search is declared, so the CMS gets no create, edit or delete capability from this
        /// provider.
        /// </summary>
        public override ContentProviderCapabilities ProviderCapabilities => ContentProviderCapabilities.Search;
        
        /// <summary>
        /// Builds the content with identity and security first, then copies remote fields onto
        /// asset types, and finally caches it. Callers that omit existingMappedIdentity get one
        /// created from scheme and id.
        /// </summary>
        public IContent CreateBrabenorContent(ContentReference parentLink, dynamic brabenorContent, MappedIdentity existingMappedIdentity = null)
        {
            IContent content = CreateAndAssignIdentity(parentLink, brabenorContent, existingMappedIdentity);

            var modelType = GetModelType(brabenorContent.scheme);

            // Asset fields are filled only when the model type is BrabenorAsset itself or inherits
            // from it directly; a deeper subclass would not match BaseType.
            if (modelType == typeof(BrabenorAsset) || modelType.BaseType == typeof(BrabenorAsset))
            {
                var brabenorAsset = (BrabenorAsset)content;
                brabenorAsset.BrabenorId = brabenorContent.id;
                brabenorAsset.Scheme = brabenorContent.scheme;
                brabenorAsset.Description = brabenorContent.description;
                // Tag and keyword are cast to DynamicJsonArray, so the remote object must supply
                // them as JSON arrays for the cast to succeed.
                brabenorAsset.Tag = ((DynamicJsonArray)brabenorContent.tag).ToList();
                brabenorAsset.Keyword = ((DynamicJsonArray)brabenorContent.keyword).ToList();

                // The thumbnail link is derived from the preview link rather than read from the
                // remote data.
                brabenorAsset.Url.Thumbnail = GenerateThumbnailUrl(brabenorContent.url.directUrlPreview);
                brabenorAsset.Url.Preview = brabenorContent.url.directUrlPreview;
                brabenorAsset.Url.Play = brabenorContent.url.play;
                brabenorAsset.Url.Download = brabenorContent.url.directUrlOriginal;
                brabenorAsset.Url.Metadata = brabenorContent.url.metadata;
                brabenorAsset.Url.HighJPG = brabenorContent.url.HighJPG;
                brabenorAsset.Url.PNG = brabenorContent.url.PNG;
                brabenorAsset.Url.Detail = brabenorContent.url.detail;
                brabenorAsset.Url.LowJPG = brabenorContent.url.LowJPG;
            }

            base.AddContentToCache(content);

            return content;
        }

        /// <summary>
        /// Replaces the last path segment with 48. For example "x/y/preview" becomes "x/y/48". A
        /// URL without any slash makes LastIndexOf return -1, and Substring then throws.
        /// </summary>
        private string GenerateThumbnailUrl(string url)
        {
            return url.Substring(0, url.LastIndexOf('/')) + "/48";
        }

        /// <summary>
        /// Builds an external identifier under provider "brabenor" with path scheme/id, for example
        /// "image/42". Passing create: true makes the service allocate a mapping when none exists,
        /// so repeated calls for one item return the same ContentLink.
        /// </summary>
        private MappedIdentity CreateBrabenorMappedIdentity(dynamic brabenorAsset)
        {
            var provider = "brabenor";
            var idFormat = "{0}/{1}";
            var identifier = MappedIdentity.ConstructExternalIdentifier(provider, string.Format(idFormat, brabenorAsset.scheme, brabenorAsset.id));
            return identityMappingService.Get(identifier, create: true);
        }

        /// <summary>
        /// Creates an empty instance of the CMS content type registered for the model type and
        /// stamps it with the mapped Guid and link, the given parent, and the remote name. The
        /// route segment is generated from that name.
        /// </summary>
        private IContent CreateAndAssignIdentity(ContentReference parentLink, dynamic brabenorContent, MappedIdentity existingMappedIdentity)
        {
            var mappedIdentity = existingMappedIdentity ?? CreateBrabenorMappedIdentity(brabenorContent);

            //Load and create the type-safe content to CMS
            Type modelType = GetModelType(brabenorContent.scheme);

            var contentType = contentTypeRepository.Load(modelType);

            var content = contentFactory.CreateContent(contentType);

            content.ContentTypeID = contentType.ID;
            content.ContentGuid = mappedIdentity.ContentGuid;
            content.ContentLink = mappedIdentity.ContentLink;
            content.ParentLink = parentLink;
            content.Name = brabenorContent.name;
            ((IRoutable)content).RouteSegment = urlSegmentGenerator.Create(content.Name);

            // Adds read access for everyone, full access for the two admin groups, and edit and
            // publish rights for WebEditors to the item's descriptor.
            var securable = content as IContentSecurable;
            var securityDescriptor = securable.GetContentSecurityDescriptor();
            securityDescriptor.AddEntry(new AccessControlEntry(EveryoneRole.RoleName, AccessLevel.Read));
            securityDescriptor.AddEntry(new AccessControlEntry("Administrators", AccessLevel.FullAccess));
            securityDescriptor.AddEntry(new AccessControlEntry("WebAdmins", AccessLevel.FullAccess));
            securityDescriptor.AddEntry(new AccessControlEntry("WebEditors", AccessLevel.Read | AccessLevel.Create | AccessLevel.Edit | AccessLevel.Delete | AccessLevel.Publish));

            //Hack, set the status as published to be able to view images
            var versionable = content as IVersionable;
            if (versionable != null)
            {
                // Items are marked published at creation because they never go through a CMS
                // publishing step.
                versionable.Status = VersionStatus.Published;
            }

            //Hack, set changed date since it not being set will generate errors
            var trackable = content as IChangeTrackable;
            if (trackable != null)
            {
                // The changed date is set to the moment of building, so it changes each time the
                // item is rebuilt rather than tracking remote edits.
                trackable.Changed = DateTime.Now;
            }

            return content;
        }

        /// <summary>
        /// Maps a scheme string to its model type by comparing against the BrabenorScheme enum
        /// names. Any unrecognised or null scheme falls back to the generic BrabenorAsset.
        /// </summary>
        private Type GetModelType(string scheme)
        {
            if (scheme == BrabenorScheme.folder.ToString())
            {
                return typeof(BrabenorFolder);
            }
            else if (scheme == BrabenorScheme.album.ToString())
            {
                return typeof(BrabenorAlbum);
            }
            else if (scheme == BrabenorScheme.image.ToString())
            {
                return typeof(BrabenorImage);
            }
            else if (scheme == BrabenorScheme.video.ToString())
            {
                return typeof(BrabenorVideo);
            }
            else if (scheme == BrabenorScheme.audio.ToString())
            {
                return typeof(BrabenorAudio);
            }
            else if (scheme == BrabenorScheme.document.ToString())
            {
                return typeof(BrabenorDocument);
            }
            else if (scheme == BrabenorScheme.presentation.ToString())
            {
                return typeof(BrabenorPresentation);
            }

            return typeof(BrabenorAsset);
        }

        /// <summary>
        /// Returns null when the asset has no thumbnail URL. Otherwise it downloads the bytes and
        /// writes them to a .jpg blob in the asset's own binary container.
        /// </summary>
        private Blob CreateThumbnail(BrabenorAsset brabenorAsset)
        {
            if(string.IsNullOrEmpty(brabenorAsset.Url.Thumbnail))
            {
                return null;
            }

            var thumbnailImage = brabenorRepository.DownloadContent(brabenorAsset.Url.Thumbnail);

            Blob blob = blobFactory.CreateBlob(brabenorAsset.BinaryDataContainer, ".jpg");

            using (MemoryStream memoryStream = new MemoryStream(thumbnailImage))
            {
                blob.Write(memoryStream);
            }

            // The ImageDescriptorAttribute on the asset's Thumbnail property supplies the size
            // that ThumbnailManager uses when producing the final image blob.
            var descriptorAttribute = brabenorAsset
                .GetType()
                .GetProperty("Thumbnail")
                .GetCustomAttribute<ImageDescriptorAttribute>();

            return thumbnailManager.CreateImageBlob(blob, "Thumbnail", descriptorAttribute); 
        }
    }
}
