/*
 * Feeds remote assets into the CMS shell's media search. Search passes the editor's query text to
 * BrabenorRepository.Search and walks the dynamic result. Each item becomes content through the
 * provider registered as "brabenor", under its EntryPoint, and the base class turns that content
 * into a search result entry. Results are produced lazily with yield return, so the remote search
 * runs only when the shell enumerates them.
 */
using System.Collections;
using System.Collections.Generic;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Localization;
using EPiServer.Globalization;
using EPiServer.ServiceLocation;
using EPiServer.Shell.Search;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Brabenor.Episerver.Integration.ContentProviders;
using Brabenor.Episerver.Integration.Helpers;
using Brabenor.Episerver.Integration.Models;
using Brabenor.Episerver.Integration.Repositories;
using EPiServer.Shell;

namespace Brabenor.Episerver.Integration.SearchProviders
{
    /// <summary>
    /// The attribute registers the class with the shell's search system.
    /// </summary>
    [SearchProvider]
    public class BrabenorSearchProvider : EPiServer.Cms.Shell.Search.ContentSearchProviderBase<BrabenorAsset, ContentType>
    {
        private readonly BrabenorRepository brabenorRepository;
        private readonly BrabenorContentProvider brabenorContentProvider;
        private readonly IdentityMappingService identityMappingService;

        public BrabenorSearchProvider(
            LocalizationService _localizationService,
            ISiteDefinitionResolver _siteDefinitionResolver,
            IContentTypeRepository<ContentType> _contentTypeRepository,
            EditUrlResolver _editUrlResolver,
            ServiceAccessor<SiteDefinition> _currentSiteDefinition,
            LanguageResolver _languageResolver,
            UrlResolver _urlResolver,
            TemplateResolver _templateResolver,
            UIDescriptorRegistry _uiDescriptorRegistry,
            BrabenorRepository _brabenorRepository,
            IContentProviderManager _contentProviderManager,
            IdentityMappingService _identityMappingService)
            : base(
                _localizationService,
                _siteDefinitionResolver,
                _contentTypeRepository,
                _editUrlResolver,
                _currentSiteDefinition,
                _languageResolver,
                _urlResolver,
                _templateResolver,
                _uiDescriptorRegistry
            )
        {
            this.brabenorRepository = _brabenorRepository;
            this.identityMappingService = _identityMappingService;
            // The provider registered under "brabenor" must be a BrabenorContentProvider, otherwise
            // the cast leaves this field null, and Search calls through it.
            this.brabenorContentProvider = _contentProviderManager.GetProvider("brabenor") as BrabenorContentProvider;
        }

        public override IEnumerable<SearchResult> Search(Query query)
        {
            // The result is dynamic and is enumerated item by item; a null result simply yields no
            // hits.
            dynamic searchResult = this.brabenorRepository.Search(query.SearchQuery);

            if (searchResult != null)
            {
                foreach (var result in searchResult)
                {
                    // Creating content under the provider's entry point gives each remote item a
                    // content reference that the base class can build edit and preview links from.
                    var brabenorContent = this.brabenorContentProvider.CreateBrabenorContent(this.brabenorContentProvider.EntryPoint, result);
                    yield return this.CreateSearchResult(brabenorContent);
                }
            }
        }

        /// <summary>
        /// These values decide which shell search area and category list this provider's hits, and
        /// which icon they show.
        /// </summary>
        public override string Area { get { return "CMS/files"; } }
        public override string Category { get { return "media"; } }
        protected override string IconCssClass { get { return "icon-brabenor-asset"; } }
    }
}
