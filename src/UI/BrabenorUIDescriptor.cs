/*
 * Registers edit-mode icons and views for the Brabenor content types. Folders and albums open in
 * the form editing view, and assets open in the "view" view with an empty list of disabled views.
 * Images, videos and audio set only their icon class.
 */
using Brabenor.Episerver.Integration.Models;
using EPiServer.Core;
using EPiServer.Shell;
using System.Web;

namespace Brabenor.Episerver.Integration.UI
{
    [UIDescriptorRegistration]
    public class BrabenorFolderUIDescriptor : UIDescriptor<BrabenorFolder>
    {
        /// <summary>
        /// The base constructor argument is the icon CSS class.
        /// </summary>
        public BrabenorFolderUIDescriptor() : base("icon-brabenor-folder")
        {
            DefaultView = "formedit";
        }
    }

    [UIDescriptorRegistration]
    public class BrabenorAlbumUIDescriptor : UIDescriptor<BrabenorAlbum>
    {
        public BrabenorAlbumUIDescriptor() : base("icon-brabenor-album")
        {
            DefaultView = "formedit";
        }
    }

    [UIDescriptorRegistration]
    public class BrabenorAssetUIDescriptor : UIDescriptor<BrabenorAsset>
    {
        public BrabenorAssetUIDescriptor() : base("icon-brabenor-asset")
        {
            DefaultView = "view";
            // An empty list leaves every view available for assets.
            DisabledViews = new string[] { };
        }
    }

    [UIDescriptorRegistration]
    public class BrabenorImageUIDescriptor : UIDescriptor<BrabenorImage>
    {
        public BrabenorImageUIDescriptor() : base("icon-brabenor-image")
        {

        }
    }

    [UIDescriptorRegistration]
    public class BrabenorVideoUIDescriptor : UIDescriptor<BrabenorVideo>
    {
        public BrabenorVideoUIDescriptor() : base("icon-brabenor-video")
        {

        }
    }

    [UIDescriptorRegistration]
    public class BrabenorAudioUIDescriptor : UIDescriptor<BrabenorAudio>
    {
        public BrabenorAudioUIDescriptor() : base("icon-brabenor-audio")
        {

        }
    }
}
