/*
 * Declares the album content type: a plain content folder with no added properties that cannot be
 * created from edit mode.
 */
using EPiServer.DataAnnotations;
using EPiServer.Core;

namespace Brabenor.Episerver.Integration.Models
{
    [ContentType(
      GUID = "4e9c9929-d231-483f-95cd-046edfa93fca",
      AvailableInEditMode = false,
      GroupName = "brabenor",
      DisplayName = "Album")]
    public class BrabenorAlbum : ContentFolder
    {
        
    }
  
}
