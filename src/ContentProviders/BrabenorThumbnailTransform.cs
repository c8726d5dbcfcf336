/*
 * Registered as a singleton IModelTransform. It runs on structure-tree models built for the editor
 * and copies a library asset's thumbnail link into the model's ThumbnailUrl, so the tree shows the
 * remote image. Any other content passes through unchanged.
 */
using Brabenor.Episerver.Integration.Models;
using Brabenor.Episerver.Integration.Repositories;
using EPiServer.Cms.Shell.UI.Rest.Models;
using EPiServer.Cms.Shell.UI.Rest.Models.Transforms;
using EPiServer.Core;
using EPiServer.Framework.Blobs;
using EPiServer.ServiceLocation;
using EPiServer.Shell.ObjectEditing;
using EPiServer.Shell.ObjectEditing.EditorDescriptors;
using System.Web;
namespace Brabenor.Episerver.Integration.ContentProviders
{
    [ServiceConfiguration(typeof(IModelTransform), Lifecycle = ServiceInstanceScope.Singleton)]
    public class BrabenorThumbnailTransform : TransformBase<StructureStoreContentDataModel>
    {        
        public override void TransformInstance(IContent source, StructureStoreContentDataModel target, IModelTransformContext context)
        {
            var asset = source as BrabenorAsset;

            if (asset != null)
            {
                target.ThumbnailUrl = asset.Url.Thumbnail;
            }
        }
    }
}
