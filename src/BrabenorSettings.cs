/*
 * Record kept in the EPiServer Dynamic Data Store that holds the Brabenor connection settings and
 * the current OAuth2 token; the attribute has the store created and remapped to the class
 * automatically. The setters of the five connection strings trim their input and keep null as
 * null. ExpiresIn is a lifetime in seconds counted from TokenCreated.
 */
using System;
using EPiServer.Data;
using EPiServer.Data.Dynamic;

namespace Brabenor.Episerver.Integration
{
    [EPiServerDataStore(AutomaticallyRemapStore = true, AutomaticallyCreateStore = true)]
    public class BrabenorSettings
    {
        /// <summary>
        /// Key shared by the content provider lookup, the repository descriptor and the editor UI
        /// hint.
        /// </summary>
        public const string ProviderKey = "brabenor";
        public const string ProviderName = "Brabenor Library";
        public const string SearchArea = "CMS/files";

        public Identity Id { get; set; }
        private string _PortalUrl;
        public string PortalUrl { 
            get
            {
                return _PortalUrl;
            }
            set
            {
                _PortalUrl = value?.Trim();
            }
        }
        private string _ApiUrl;
        public string ApiUrl {
            get
            {
                return _ApiUrl;
            }
            set
            {
                _ApiUrl = value?.Trim();
            }
        }
        private string _OAuth2Url;
        public string OAuth2Url {
            get
            {
                return _OAuth2Url;
            }
            set
            {
                _OAuth2Url = value?.Trim();
            }
        }
        private string _AppId;
        public string AppId {
            get
            {
                return _AppId;
            }
            set
            {
                _AppId = value?.Trim();
            }
        }
        private string _AppSecret;
        public string AppSecret {
            get
            {
                return _AppSecret;
            }
            set
            {
                _AppSecret = value?.Trim();
            }
        }
        /// <summary>
        /// Token fields are stored exactly as given, without trimming.
        /// </summary>
        public string TokenType { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public DateTime TokenCreated { get; set; }
        public long ExpiresIn { get; set; }
    }
}
