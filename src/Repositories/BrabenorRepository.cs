/*
 * Wraps the asset library's REST API in methods that build a request URL from the configured API
 * or portal base, fetch it with a bearer token, and return decoded JSON, raw bytes or a resolved
 * link. Each outgoing request is preceded by a token check through the settings repository. When
 * that check fails, the JSON methods fall back to an empty array or object, and the download and
 * link methods return null. Album listings are reduced to approved items, and public links are
 * found by reading the redirect target of an authenticated binary URL.
 */
using Brabenor.Episerver.Integration.Helpers;
using EPiServer.Data;
using EPiServer.ServiceLocation;
using System;
using System.Linq;
using System.Net;

namespace Brabenor.Episerver.Integration.Repositories
{
    /// <summary>
    /// Registered with the service locator under its own concrete type, so consumers resolve this
    /// class directly.
    /// </summary>
    [ServiceConfiguration(typeof(BrabenorRepository))]
    public class BrabenorRepository
    {
        private readonly BrabenorSettingsRepository _settingsRepository;
        public BrabenorRepository(BrabenorSettingsRepository settingsRepository) {
            _settingsRepository = settingsRepository;
        }

        /// <summary>
        /// Returns the decoded results property, or an empty JSON array when no response was
        /// obtained. Without a parent id the root tree is requested, and layer goes through
        /// unchanged as the depth query value.
        /// </summary>
        public object GetLibraryTree(string parentFolderId = null, int layer = 1) {
            string url = string.Empty;
            if (string.IsNullOrEmpty(parentFolderId)) {
                url = $"{Settings.CurrentSettings.ApiUrl}tree?layer={layer}&sortBy=name&sortDirection=ascending";
            }
            else {
                url = $"{Settings.CurrentSettings.ApiUrl}tree/{Escape(parentFolderId)}?layer={layer}&sortBy=name&sortDirection=ascending";
            }
            
            dynamic json = GetJson(url);
            if (json != null)
            {
                return json.results;
            }
            return JsonHelper.Decode("[]");
        }

        public object ListContent(string albumId) {
            string url = $"{Settings.CurrentSettings.ApiUrl}album/{Escape(albumId)}";
            dynamic json = GetJson(url);
            dynamic result;
            if (json != null && json.results != null) {
                result = json.results;
            }
            else { 
                result = JsonHelper.Decode("[]");
            }
            // The results are serialized and parsed again so that a JArray exists whatever dynamic
            // type came back. The JSONPath filter then keeps only elements whose approvalStatus is
            // exactly "Approved", so three items with one "Pending" yield two.
            return JsonHelper.Decode(Newtonsoft.Json.JsonConvert.SerializeObject(Newtonsoft.Json.Linq.JArray.Parse(Newtonsoft.Json.JsonConvert.SerializeObject(result))
                .SelectTokens("$.[?(@.approvalStatus=='Approved')]")));
        }

        public object GetContent(string scheme, string contentId) {
            // The scheme becomes the first path segment, so scheme "image" and id "42" request
            // {ApiUrl}image/42. Escaping turns a slash inside an id into %2F instead of an extra
            // segment.
            string url = $"{Settings.CurrentSettings.ApiUrl}{Escape(scheme)}/{Escape(contentId)}";
            return GetJson(url) ?? JsonHelper.Decode("{}");
        }

        public object GetFolderOrAlbum(string scheme, string id) {
            string url = $"{Settings.CurrentSettings.ApiUrl}info/{Escape(scheme)}/{Escape(id)}";
            return GetJson(url) ?? JsonHelper.Decode("{}");
        }

        public object Search(string keyword) {
            // The pipe-separated scheme list limits the search to these six asset types, and the
            // API is also asked for approved items only.
            string url = $"{Settings.CurrentSettings.ApiUrl}search?sortBy=name&approval=approved&keyword={Escape(keyword)}&scheme=image|video|audio|document|presentation|other";
            dynamic json = GetJson(url);
            if (json != null && json.results != null)
            {
                return json.results;
            }
            return JsonHelper.Decode("[]");
        }

        /// <summary>
        /// Returns null only when token validation fails. Exceptions thrown by the download or by
        /// decoding are not caught here.
        /// </summary>
        private object GetJson(string url)
        {
            if (!_settingsRepository.ValidateAccessToken())
            {
                return null;
            }

            using (var webClient = new WebClient()
            {
                Encoding = System.Text.Encoding.UTF8,
                Headers = { { "Authorization", $"Bearer {Settings.CurrentSettings.AccessToken}" } }
            })
            {
                return JsonHelper.Decode(webClient.DownloadString(url));
            }
        }

        public byte[] DownloadContent(string url)
        {
            if (!_settingsRepository.ValidateAccessToken())
            {
                return null;
            }

            using (var webClient = new WebClient()
            {
                Encoding = System.Text.Encoding.UTF8
            })
            {
                // The bearer token is attached only when the URL's scheme and server match the API or
                // portal base, so downloads from other hosts go out without it.
                if (IsLibraryUrl(url))
                {
                    webClient.Headers.Add("Authorization", $"Bearer {Settings.CurrentSettings.AccessToken}");
                }
                return webClient.DownloadData(url);
            }
        }

        private bool IsLibraryUrl(string url)
        {
            Uri target;
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out target))
            {
                return false;
            }
            foreach (var baseUrl in new[] { Settings.CurrentSettings.ApiUrl, Settings.CurrentSettings.PortalUrl })
            {
                Uri baseUri;
                // Only scheme, host and port are compared, ignoring path and case. A URL on the
                // same host but with a different port, or http instead of https, does not match.
                if (!string.IsNullOrEmpty(baseUrl) && Uri.TryCreate(baseUrl, UriKind.Absolute, out baseUri)
                    && Uri.Compare(target, baseUri, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        private static string Escape(string value)
        {
            // Null becomes an empty string, so a query parameter stays present but empty.
            return value == null ? string.Empty : Uri.EscapeDataString(value);
        }
        public string GetBrabenorPublicUrl(string url) {
            if (string.IsNullOrEmpty(url))
            {
                return url;
            }
            // The check is case-insensitive. URLs that lack "api_binary" or point to other hosts
            // are returned unchanged, and so are null or empty ones.
            if (!url.ToLower().Contains("api_binary") || !IsLibraryUrl(url))
            {
                return url;
            }
            if (!_settingsRepository.ValidateAccessToken())
            {
                return null;
            }
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);  
            request.Headers.Add("Authorization", $"Bearer {Settings.CurrentSettings.AccessToken}");
            // Redirects are not followed, so the Location header, which holds the public download
            // address, can be read. A response without that header yields null.
            request.AllowAutoRedirect = false;

            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            var downloadUrl = response.Headers["Location"];
            response.Close();
            return downloadUrl;
        }
        public string GetBrabenorAdvancePublicUrl(string contentId, string resize, string crop, string preset) {
            // Null arguments become empty query values. The URL always contains "api_binary", so
            // it is resolved only when PortalUrl passes the host check in IsLibraryUrl.
            string url = Settings.CurrentSettings.PortalUrl + "api_binary/v1/advance/image/" + Escape(contentId) + "/download?resize=" + Escape(resize) + "&crop=" + Escape(crop) + "&preset=" + Escape(preset);
            return GetBrabenorPublicUrl(url);
        }
        /// <summary>
        /// Being virtual, it lets a subclass supply different settings for every URL and token read
        /// above.
        /// </summary>
        public virtual BrabenorSettingsRepository Settings => _settingsRepository;
    }
}
