/*
 * Defines the media content type for a library asset. It cannot be created from edit mode. It
 * carries the library's id, scheme, tags, keywords, link set and a text-area description.
 * Thumbnail has no storage of its own: reading or writing it goes straight to the BinaryData blob,
 * and an image descriptor width of 48 is attached.
 */
using EPiServer.DataAnnotations;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Brabenor.Episerver.Integration.Models
{
    [ContentType(
      GUID = "199b527b-3f8e-48e5-bf9c-4069a95e18c2",
      AvailableInEditMode = false,
      GroupName = "brabenor",
      DisplayName = "Asset")]
    public class BrabenorAsset : EPiServer.Core.MediaData
    {
        /// <summary>
        /// The Display orders from 0 to 40 set the order of these properties on the editor's form;
        /// gaps between the values leave room to insert new ones.
        /// </summary>
        [Display(Order = 0)]
        public virtual string BrabenorId { get; set; }

        [Display(Order = 5)]
        public virtual string Scheme { get; set; }

        [Display(Order = 10)]
        public virtual IList<string> Tag { get; set; }

        [Display(Order = 20)]
        public virtual IList<string> Keyword { get; set; }

        [Display(Order = 30)]
        public virtual BrabenorUrl Url { get; set; }

        [Display(Order = 40)]
        [UIHint(EPiServer.Core.UIHint.Textarea)]
        public virtual string Description { get; set; }

        [ImageDescriptor(Width = 48)]
        public override EPiServer.Framework.Blobs.Blob Thumbnail
        {
            get
            {
                return BinaryData;
            }
            set
            {
                BinaryData = value;
            }
        }
    }
}
