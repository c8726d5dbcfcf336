/*
 * Registers the Brabenor library as a media repository in the CMS asset UI. It lists BrabenorAsset
 * items, navigates through BrabenorFolder and BrabenorAlbum, and takes its key, name and search
 * area from BrabenorSettings. Its single root is the entry point of the content provider
 * registered under that key, looked up through the injected provider manager.
 */
using Brabenor.Episerver.Integration.Models;
using EPiServer.Cms.Shell.UI.UIDescriptors;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using EPiServer.Shell;
using System;
using System.Collections.Generic;

namespace Brabenor.Episerver.Integration.UI
{
    [ServiceConfiguration(typeof(IContentRepositoryDescriptor))]
    public class BrabenorRepositoryDescriptor : MediaRepositoryDescriptor
    {
        private readonly IContentProviderManager _providerManager;

        public BrabenorRepositoryDescriptor(IContentProviderManager providerManager)
        {
            _providerManager = providerManager;
        }

        public static string ProvideKeyValue
        {
            get { return BrabenorSettings.ProviderKey; }
        }

        public static string RepositoryKey
        {
            get { return BrabenorSettings.ProviderKey; }
        }

        override public string SearchArea => BrabenorSettings.SearchArea;
        override public string Key => RepositoryKey;
        override public string Name => BrabenorSettings.ProviderName;
        override public IEnumerable<Type> ContainedTypes => new Type[] { typeof(BrabenorAsset) };
        override public IEnumerable<Type> MainNavigationTypes => new Type[] { typeof(BrabenorFolder), typeof(BrabenorAlbum) };
        override public int SortOrder => 400;
        public bool ChangeContextOnItemSelection => true;
        public bool EnableContextualContent => true;

        /// <summary>
        /// Looked up on each read, so the root always reflects the provider's current entry point.
        /// </summary>
        override public IEnumerable<ContentReference> Roots => new[]
        {
            _providerManager.GetProvider(BrabenorSettings.ProviderKey).EntryPoint
        };

        /// <summary>
        /// Contextual content is not offered for the root page, the waste basket, the global block
        /// folder or the start page.
        /// </summary>
        override public IEnumerable<string> PreventContextualContentFor => new[] {
            ContentReference.RootPage.ToString(),
            ContentReference.WasteBasket.ToString(),
            ContentReference.GlobalBlockFolder.ToString(),
            ContentReference.StartPage.ToString()
        };
    }
}
