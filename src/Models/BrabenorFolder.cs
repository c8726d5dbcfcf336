/*
 * Declares the folder content type: a bare content folder that cannot be created from edit mode,
 * used by the initializer for the library's root.
 */
using EPiServer.DataAnnotations;
using EPiServer.Core;

namespace Brabenor.Episerver.Integration.Models
{
    [ContentType(
      GUID = "698cf367-f581-46f0-9d19-892f3301a3c3",
      AvailableInEditMode = false,
      GroupName = "brabenor",
      DisplayName = "Folder")]
    public class BrabenorFolder : ContentFolder
    {
        
    }
  
}
