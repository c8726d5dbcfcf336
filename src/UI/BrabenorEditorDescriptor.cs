/*
 * Gives ContentReference properties that carry the "brabenor" UI hint a client-side asset selector
 * limited to BrabenorAsset, and passes the "brabenor" repository key to it through the editor
 * configuration.
 */
using Brabenor.Episerver.Integration.Models;
using EPiServer.Core;
using EPiServer.Shell.ObjectEditing.EditorDescriptors;

namespace Brabenor.Episerver.Integration.UI
{
    [EditorDescriptorRegistration(TargetType = typeof(ContentReference), UIHint = BrabenorSettings.ProviderKey)]
    public class BrabenorEditorDescriptor : ContentReferenceEditorDescriptor<BrabenorAsset>
    {
        public BrabenorEditorDescriptor()
        {
            ClientEditingClass = "brabenor/editors/BrabenorAssetSelector";
            EditorConfiguration["repositoryKey"] = RepositoryKey;
        }

        public override string RepositoryKey => BrabenorSettings.ProviderKey;
    }
}
