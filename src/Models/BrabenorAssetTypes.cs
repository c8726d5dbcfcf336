/*
 * Defines the content types for remote assets. Presentation, Image, Document, Audio and Video
 * subclass BrabenorAsset and add no members, so they differ only by type. BrabenorUrl is a block
 * that holds the URL strings for an asset's renditions and links. Every type here is hidden from
 * edit mode and grouped under "brabenor".
 */
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAnnotations;
using EPiServer.Framework;
using EPiServer.Framework.Blobs;
using EPiServer.Framework.DataAnnotations;
using EPiServer.Framework.Web;
using System.ComponentModel.DataAnnotations;

namespace Brabenor.Episerver.Integration.Models
{
    /// <summary>
    /// The GUID is the content type's identity in the CMS, so changing it makes the CMS treat this
    /// as a different type.
    /// </summary>
    [ContentType(
        GUID = "F7C9EB9E-E9CC-41A2-B0A5-A1930EF5ED6C",
        AvailableInEditMode = false,
        GroupName = "brabenor",
        DisplayName = "Presentation")]
    public class BrabenorPresentation : BrabenorAsset { }

    [ContentType(
        GUID = "C7C85E2E-0AEB-4172-97F1-9C42E5A696FA",
        AvailableInEditMode = false,
        GroupName = "brabenor",
        DisplayName = "Image")]
    public class BrabenorImage : BrabenorAsset { }

    [ContentType(
        GUID = "10B50D6F-93C6-49C8-878B-5BAEC1263D3E",
        AvailableInEditMode = false,
        GroupName = "brabenor",
        DisplayName = "Document")]
    public class BrabenorDocument : BrabenorAsset { }

    /// <summary>
    /// The download handler reads Download from this block and answers 404 when it is empty.
    /// </summary>
    [ContentType(
        GUID = "D1391C4D-545C-4443-9153-A60B7E8A4FE1",
        AvailableInEditMode = false,
        GroupName = "brabenor",
        DisplayName = "Url")]
    public class BrabenorUrl : BlockData
    {

        /// <summary>
        /// The textarea hint gives each URL a multi-line editor, which suits long URL strings.
        /// </summary>
        [UIHint("textarea")]
        public virtual string Thumbnail { get; set; }

        [UIHint("textarea")]
        public virtual string Preview { get; set; }

        [UIHint("textarea")]
        public virtual string Detail { get; set; }

        [UIHint("textarea")]
        public virtual string Download { get; set; }

        [UIHint("textarea")]
        public virtual string Metadata { get; set; }

        [UIHint("textarea")]
        public virtual string HighJPG { get; set; }

        [UIHint("textarea")]
        public virtual string PNG { get; set; }

        [UIHint("textarea")]
        public virtual string LowJPG { get; set; }

        [UIHint("textarea")]
        public virtual string Play { get; set; }
    }

    [ContentType(
        GUID = "64D0795D-3D9A-4AA4-AC95-66CA7283A273",
        AvailableInEditMode = false,
        GroupName = "brabenor",
        DisplayName = "Audio")]
    public class BrabenorAudio : BrabenorAsset { }

    [ContentType(
        GUID = "C53D9B57-ED23-4112-870D-01D50AD94815",
        AvailableInEditMode = false,
        GroupName = "brabenor",
        DisplayName = "Video")]
    public class BrabenorVideo : BrabenorAsset { }
}
