/*
 * Two enums: kinds of asset library items, and kinds of links an asset exposes.
 */
namespace Brabenor.Episerver.Integration.Models
{
    /// <summary>
    /// Underlying values follow declaration order, from 0 for folder to 7 for other.
    /// </summary>
    public enum BrabenorScheme
    {
        folder,
        album,
        image,
        video,
        audio,
        document,
        presentation,
        other,
    }

    public enum BrabenorUrlType
    {
        Preview,
        Detail,
        Download,
        Metadata,
        HighJPG,
        PNG,
        LowJPG,
        Play
    }
}
