/*
 * Extension methods that turn content provider identities and content references into Brabenor
 * data. A mapped identity is split into scheme, id and optional name. A content reference is
 * loaded as a BrabenorAsset through the content repository, and the asset URL for a requested type
 * is then picked from that asset's Url object. ToList turns a decoded JSON array into strings.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web;
using System.Web.Helpers;
using Brabenor.Episerver.Integration.ContentProviders;
using Brabenor.Episerver.Integration.Models;
using EPiServer.Core;
using EPiServer.Core.Internal;
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;
using Newtonsoft.Json;

namespace Brabenor.Episerver.Integration
{
    public static class BrabenorExtentions
    {
        public static BrabenorIdentifier ToBrabenorIndentifier(this MappedIdentity mappedIdentity)
        {
            var brabenorIdentity = mappedIdentity.ExternalIdentifier.ToString().Split(new[]{'/'}, System.StringSplitOptions.RemoveEmptyEntries);

            return new BrabenorIdentifier
            {
                Scheme = brabenorIdentity[2],
                Id = brabenorIdentity[3],
                Name = brabenorIdentity.Length >= 5 ? brabenorIdentity[4] : null
            };
        }

        public static BrabenorAsset ToBrabenorData(this ContentReference contentReference)
        {
            // The repository is resolved before the null check; a null reference returns null
            // without loading anything.
            var contentRepository = ServiceLocator.Current.GetInstance<ContentRepository>();
            if (contentReference != null)
            {
                return contentRepository.Get<BrabenorAsset>(contentReference);
            }
            return null;
        }

        public static string ToBrabenorInternalUrl(this BrabenorAsset brabenorAsset, BrabenorUrlType brabenorUrlType)
        {
            var url = string.Empty;
            // Each named type picks its own Url member; Preview and any other value fall to the
            // default branch and return the preview URL.
            switch (brabenorUrlType)
            {
                case BrabenorUrlType.Detail:
                    url = brabenorAsset.Url.Detail;
                    break;
                case BrabenorUrlType.Download:
                    url = brabenorAsset.Url.Download;
                    break;
                case BrabenorUrlType.HighJPG:
                    url = brabenorAsset.Url.HighJPG;
                    break;
                case BrabenorUrlType.LowJPG:
                    url = brabenorAsset.Url.LowJPG;
                    break;
                case BrabenorUrlType.Metadata:
                    url = brabenorAsset.Url.Metadata;
                    break;
                case BrabenorUrlType.Play:
                    url = brabenorAsset.Url.Play;
                    break;
                case BrabenorUrlType.PNG:
                    url = brabenorAsset.Url.PNG;
                    break;
                default:
                    url = brabenorAsset.Url.Preview;
                    break;
            }
            return url;
        }

        public static string ToBrabenorInternalUrl(this ContentReference contentReference, BrabenorUrlType brabenorUrlType)
        {
            var brabenorAsset = ToBrabenorData(contentReference);
            // A null reference yields an empty string rather than null.
            if (brabenorAsset == null)
            {
                return string.Empty;
            }
            return ToBrabenorInternalUrl(brabenorAsset, brabenorUrlType);
        }

        public static List<string> ToList(this DynamicJsonArray dynamicJsonArray)
        {
            var stringArray = new List<string>();
            // A null array yields an empty list; each item is converted with ToString.
            if (dynamicJsonArray != null)
            {
                foreach (var item in dynamicJsonArray)
                {
                    stringArray.Add(item.ToString());
                }
            }

            return stringArray;
        }
    }
}
