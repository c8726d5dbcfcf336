/*
 * Adds a "Brabenor" component, built on the media component, to the default asset-pane group in
 * the content category, passing the Brabenor repository key as its repositoryKey setting.
 */
using EPiServer.Shell.ViewComposition;

namespace Brabenor.Episerver.Integration.UI
{
    [Component]
    public class BrabenorComponent : ComponentDefinitionBase
    {
        public BrabenorComponent() : base("epi-cms/component/Media")
        {
            Categories = new[] { "content" };
            Title = "Brabenor";
            Description = "Brabenor Library";
            SortOrder = 1000;
            PlugInAreas = new[] { "/episerver/cms/assets/defaultgroup" };

            Settings.Add(new Setting("repositoryKey", BrabenorRepositoryDescriptor.RepositoryKey));
        }
    }
}
