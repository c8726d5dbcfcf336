/*
 * Offers UrlHelper extensions for views that turn an internal URL, a content reference or a Url
 * into a public library link through BrabenorHelpers. The Url overloads first resolve the URL to
 * content with UrlResolver. The advance variants accept only a BrabenorImage and pass its BrabenorId
 * with resize and crop, leaving preset null. A null Url, or content of another type, gives an
 * empty string.
 */
using Brabenor;
using Brabenor.Episerver.Integration.Repositories;
using EPiServer;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Brabenor.Episerver.Integration.Models;
using Brabenor.Episerver.Integration;
using EPiServer.UI;

namespace Brabenor.Episerver.Integration.Helpers
{
    public static  class UrlHelpers
    {
        public static string BrabenorUrl(this System.Web.Mvc.UrlHelper helper, string internalUrl)
        {
            return BrabenorHelpers.ConvertToPublicUrl(internalUrl);
        }

        public static string BrabenorUrl(this System.Web.Mvc.UrlHelper helper, ContentReference contentReference, BrabenorUrlType brabenorUrlType = BrabenorUrlType.Preview)
        {
            return BrabenorHelpers.ConvertToPublicUrl(contentReference, brabenorUrlType);
        }

        public static string BrabenorUrl(this System.Web.Mvc.UrlHelper helper, Url url, BrabenorUrlType brabenorUrlType = BrabenorUrlType.Preview)
        {
            if (url == null)
            {
                return string.Empty;
            }

            // The as cast leaves null for any routed content that is not a BrabenorAsset, and that
            // null leads to the empty result below.
            var brabenorAsset = ServiceLocator.Current.GetInstance<UrlResolver>().Route(new UrlBuilder(url)) as BrabenorAsset;

            if(brabenorAsset != null)
            {
                return BrabenorHelpers.ConvertToPublicUrl(brabenorAsset.ToBrabenorInternalUrl(brabenorUrlType));
            }

            return string.Empty;
        }

        public static string BrabenorUrlAdvance(this System.Web.Mvc.UrlHelper helper, ContentReference contentReference, string resize = null, string crop = null)
        {
            // The content returned by ToBrabenorData has to be a BrabenorImage. Any other type, such
            // as a plain BrabenorAsset, gives an empty string.
            var brabenorAsset = contentReference.ToBrabenorData() as BrabenorImage;

            if (brabenorAsset != null)
            {
                // The resize and crop strings are passed through unchanged. Neither advance helper
                // ever sets preset.
                return BrabenorHelpers.ConvertToAdvancePublicUrl(brabenorAsset.BrabenorId, resize, crop, null);
            }

            return string.Empty;
        }

        public static string BrabenorUrlAdvance(this System.Web.Mvc.UrlHelper helper, Url url, string resize = null, string crop = null)
        {
            if (url == null)
            {
                return string.Empty;
            }

            // This is the same routing as in BrabenorUrl, but here the content has to be a
            // BrabenorImage, not just any BrabenorAsset.
            var brabenorAsset = ServiceLocator.Current.GetInstance<UrlResolver>().Route(new UrlBuilder(url)) as BrabenorImage;

            if (brabenorAsset != null)
            {
                return BrabenorHelpers.ConvertToAdvancePublicUrl(brabenorAsset.BrabenorId, resize, crop, null);
            }

            return string.Empty;
        }
    }
}
