/*
 * Turns library content into public asset links. Each ConvertToPublicUrl overload reduces its
 * input to an internal library URL and passes it to BrabenorRepository.GetBrabenorPublicUrl.
 * ConvertToAdvancePublicUrl instead passes a content id with resize, crop and preset options to
 * the repository. Every overload takes the repository from the service locator.
 */
using Brabenor.Episerver.Integration.Models;
using Brabenor.Episerver.Integration.Repositories;
using EPiServer;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using EPiServer.Web.Routing;

namespace Brabenor.Episerver.Integration.Helpers
{
    public class BrabenorHelpers
    {
        public static string ConvertToPublicUrl(string internalUrl)
        {
            return ServiceLocator.Current.GetInstance<BrabenorRepository>().GetBrabenorPublicUrl(internalUrl);
        }

        public static string ConvertToPublicUrl(ContentReference contentReference, BrabenorUrlType brabenorUrlType = BrabenorUrlType.Preview)
        {
            string brabenorUrl = string.Empty;

            // A null reference yields an empty string without calling the repository.
            if (contentReference != null)
            {
                brabenorUrl = ConvertToPublicUrl(contentReference.ToBrabenorInternalUrl(brabenorUrlType));
            }

            return brabenorUrl;
        }

        public static string ConvertToPublicUrl(BrabenorAsset brabenorAsset, BrabenorUrlType brabenorUrlType = BrabenorUrlType.Preview)
        {            
            // Unlike the reference overload, there is no null check here.
            return ConvertToPublicUrl(brabenorAsset.ToBrabenorInternalUrl(brabenorUrlType));
        }

        public static string ConvertToPublicUrl(Url url, BrabenorUrlType brabenorUrlType = BrabenorUrlType.Preview)
        {
            // Routes the URL through UrlResolver to its content and casts the result to
            // BrabenorAsset before using the asset overload.
            return ConvertToPublicUrl(ServiceLocator.Current.GetInstance<UrlResolver>().Route(new UrlBuilder(url)) as BrabenorAsset, brabenorUrlType);
        }

        public static string ConvertToAdvancePublicUrl(string contentId, string resize = null, string crop = null, string preset = null)
        {
            return ServiceLocator.Current.GetInstance<BrabenorRepository>().GetBrabenorAdvancePublicUrl(contentId, resize, crop, preset);
        }
    }
}
