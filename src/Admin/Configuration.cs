/*
 * Admin page that edits the stored connection settings for the Brabenor library and obtains OAuth2
 * tokens for it. Page_Load checks access first. On a first visit it fills the form from storage.
 * When an admin returns from authorization with a code and the state kept in the session, it swaps
 * that code for tokens, saves them and redirects back to the bare page. All handlers read and
 * change one settings object, loaded once per request through CurrentSettings, and SaveSettings
 * takes its connection values from the text boxes, so those boxes must hold the current values
 * before it runs.
 */
using EPiServer.Core;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Shell;
using EPiServer.UI;
using EPiServer.Shell.Web.UI.WebControls;
using EPiServer.Shell.WebForms;
using EPiServer.UI.WebControls;
using System;
using System.Text;
using Brabenor.Episerver.Integration.Helpers;
using System.Net;
using System.Collections.Specialized;
using Brabenor.Episerver.Integration.Repositories;
using System.Web.UI;

namespace Brabenor.Episerver.Integration.Admin
{
    public partial class Configuration : Page
    {
        /// <summary>
        /// Backing field for CurrentSettings; null until the first read in a request.
        /// </summary>
        private BrabenorSettings _currentSettings;
        protected System.Web.UI.HtmlControls.HtmlForm form1;
        protected EPiServer.Shell.Web.UI.WebControls.ShellMenu ShellMenu1;
        protected System.Web.UI.WebControls.Panel phMessage;
        protected System.Web.UI.WebControls.Literal litMessage;
        protected System.Web.UI.WebControls.Panel pnlRefresh;
        protected System.Web.UI.WebControls.Button btnRefresh;
        protected System.Web.UI.WebControls.Panel pnlConfig;
        protected System.Web.UI.HtmlControls.HtmlGenericControl pnlTokenSummary;
        protected System.Web.UI.HtmlControls.HtmlGenericControl fieldsetAuthenticate;
        protected System.Web.UI.WebControls.TextBox txtAppId;
        protected System.Web.UI.WebControls.TextBox txtAppSecret;
        protected System.Web.UI.WebControls.TextBox txtPortalUrl;
        protected System.Web.UI.WebControls.TextBox txtOAuth2Url;
        protected System.Web.UI.WebControls.TextBox txtApiUrl;
        protected System.Web.UI.WebControls.Button ButtonSaveSettings;
        protected System.Web.UI.WebControls.Button ButtonClear;
        public Injected<BrabenorSettingsRepository> SettingsRepository { get; set; }

        protected void Page_Load(object sender, EventArgs e)
        {
            ValidateAccess();

            // Only an admin returning with the state that this session sent exchanges the code.
            var exchangeCode = !String.IsNullOrEmpty(Request.QueryString["code"]) && PrincipalInfo.HasAdminAccess
                && Session[StateKey] != null && Request.QueryString["state"] == (string)Session[StateKey];

            // A first visit fills the form here, while an exchange fills it below; postbacks keep
            // the posted values in the boxes for the button handlers.
            if (!IsPostBack && !exchangeCode)
            {
                LoadSettings();
            }
            
            if (exchangeCode)
            {
                // Removing the state makes it single-use: reloading the callback address no longer
                // matches, and the next AuthorizeState read creates a new value.
                Session.Remove(StateKey);
                // The text boxes are filled from storage before SaveSettings reads them; otherwise
                // the connection settings would be saved as whatever the boxes hold on a
                // non-postback request.
                LoadSettings();
                // Form fields of the authorization-code grant; redirect_uri is this page's address
                // without its query, so the callback's code and state are not part of it.
                var requestParameters = new NameValueCollection()
                {
                    {"app_id", CurrentSettings.AppId},
                    {"app_secret", CurrentSettings.AppSecret},
                    {"redirect_uri", GetRedirectUri()},
                    {"grant_type", "authorization_code"},
                    {"code", Request.QueryString["code"]}
                };

                object result;
                using (var client = new WebClient())
                {
                    // OAuth2Url is joined to "api/oauth2/token" as plain text, so it must end in
                    // '/'. The JSON response is decoded into a dynamic object whose members
                    // SaveSettings reads.
                    result = JsonHelper.Decode(Encoding.UTF8.GetString(client.UploadValues(CurrentSettings.OAuth2Url + "api/oauth2/token", requestParameters)));
                }
                SaveSettings(result);
                // Redirecting to the page without its query drops the used code and state, so a
                // browser refresh does not repeat the exchange.
                Response.Redirect(Paths.ToResource(typeof(BrabenorSettings), "Admin/Configuration.aspx"));
            }
        }
        protected void ButtonSaveSettings_Click(object sender, EventArgs e)
        {
            // After saving, LoadSettings re-evaluates which panels show, for example the
            // authenticate fieldset once both app id and secret are set.
            SaveSettings();
            LoadSettings();
        }

        protected void btnRefresh_Click(object sender, EventArgs e)
        {
            // Only a provider registered under the "brabenor" key that is a
            // BrabenorContentProvider has its cached pages cleared; the form is then refilled from
            // storage, dropping unsaved edits.
            var provider = ServiceLocator.Current.GetInstance<IContentProviderManager>().GetProvider(BrabenorSettings.ProviderKey) as ContentProviders.BrabenorContentProvider;
            if (provider != null)
            {
                provider.ClearProviderPagesFromCache();
            }
            LoadSettings();
            ShowMessage("Cache cleared successfully.");
        }

        protected void ButtonClear_Click(object sender, EventArgs e)
        {
            ClearSettings();
            LoadSettings();
        }

        /// <summary>
        /// Loaded from the repository on first read and reused for the rest of the request, so
        /// every change the handlers make lands on this one object before it is saved.
        /// </summary>
        protected BrabenorSettings CurrentSettings
        {
            get
            {
                return _currentSettings ?? (_currentSettings = SettingsRepository.Service.LoadSettings());
            }
        }

        protected string TokenExpire
        {
            get
            {
                // Seconds left equal ExpiresIn minus the seconds since TokenCreated, truncated to
                // int. With ExpiresIn 3600 and a token made 1000.5 s ago, this gives 2599, shown
                // as "0 days 0 hours 43 minutes 19 seconds".
                var expire = (int)(CurrentSettings.ExpiresIn - DateTime.Now.Subtract(CurrentSettings.TokenCreated).TotalSeconds);
                var timeSpan = new TimeSpan(0, 0, expire);

                if (timeSpan.TotalMilliseconds < 0)
                {
                    return "Expired"; // negative value
                }

                return $"{timeSpan.Days} days {timeSpan.Hours} hours {timeSpan.Minutes} minutes {timeSpan.Seconds} seconds";
            }
        }

        protected string GetRedirectUri()
        {
            // Full URL of the current request up to its path, without query or fragment.
            return System.Web.HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Path);
        }

        /// <summary>
        /// Session key that holds the OAuth2 state value between the authorize request and the
        /// callback.
        /// </summary>
        private const string StateKey = "BrabenorOAuth2State";

        protected string AuthorizeState
        {
            get
            {
                // Creates a 32-hex-digit random value on the first read in a session and returns
                // that same value until Page_Load consumes it after a matching callback.
                return (string)(Session[StateKey] ?? (Session[StateKey] = Guid.NewGuid().ToString("N")));
            }
        }


        /// <summary>
        /// Empties the form and the stored settings, tokens included, and saves them at once.
        /// Because AppId is now empty, the authenticate fieldset is hidden.
        /// </summary>
        private void ClearSettings()
        {
            txtPortalUrl.Text = string.Empty;
            txtAppId.Text = string.Empty;
            txtAppSecret.Text = string.Empty;
            txtApiUrl.Text = string.Empty;
            txtOAuth2Url.Text = string.Empty;

            CurrentSettings.AppId = string.Empty;
            CurrentSettings.AppSecret = string.Empty;
            CurrentSettings.PortalUrl = string.Empty;
            CurrentSettings.OAuth2Url = string.Empty;
            CurrentSettings.ApiUrl = string.Empty;
            CurrentSettings.AccessToken = string.Empty;
            CurrentSettings.RefreshToken = string.Empty;
            CurrentSettings.TokenType = string.Empty;
            CurrentSettings.ExpiresIn = 0;
            CurrentSettings.TokenCreated = DateTime.Now;
            SettingsRepository.Service.SaveSettings(CurrentSettings);

            fieldsetAuthenticate.Visible = !String.IsNullOrEmpty(CurrentSettings.AppId) && !String.IsNullOrEmpty(CurrentSettings.AppSecret);

            ShowMessage("Configuration cleared.");
        }

        /// <summary>
        /// Copies the trimmed text box values into the settings. When a token response is given, it
        /// also copies that response's accessToken, refreshToken, tokenType and expiresIn members
        /// and stamps TokenCreated, which TokenExpire counts from. Without a response, the stored
        /// tokens are kept.
        /// </summary>
        private void SaveSettings(dynamic result = null)
        {
            CurrentSettings.PortalUrl = txtPortalUrl.Text?.Trim();
            CurrentSettings.AppId = txtAppId.Text?.Trim();
            CurrentSettings.AppSecret = txtAppSecret.Text?.Trim();
            CurrentSettings.OAuth2Url = txtOAuth2Url.Text?.Trim();
            CurrentSettings.ApiUrl = txtApiUrl.Text?.Trim();

            if (result != null)
            {
                CurrentSettings.AccessToken = result.accessToken;
                CurrentSettings.RefreshToken = result.refreshToken;
                CurrentSettings.TokenType = result.tokenType;
                // Convert.ToInt64 accepts whatever numeric type the JSON decoder produced for
                // expiresIn.
                CurrentSettings.ExpiresIn = Convert.ToInt64(result.expiresIn);
                CurrentSettings.TokenCreated = DateTime.Now;
            }
            SettingsRepository.Service.SaveSettings(CurrentSettings);

            ShowMessage("Configuration saved.");
        }

        private void LoadSettings()
        {
            txtPortalUrl.Text = CurrentSettings.PortalUrl;
            txtApiUrl.Text = CurrentSettings.ApiUrl;
            txtOAuth2Url.Text = CurrentSettings.OAuth2Url;

            txtAppId.Text = CurrentSettings.AppId;
            txtAppSecret.Text = CurrentSettings.AppSecret;

            // The authenticate fieldset needs both app id and secret; the token summary and the
            // refresh panel need an app id and an access token.
            fieldsetAuthenticate.Visible = !String.IsNullOrEmpty(CurrentSettings.AppId) && !String.IsNullOrEmpty(CurrentSettings.AppSecret);
            pnlTokenSummary.Visible = !String.IsNullOrEmpty(CurrentSettings.AppId) && !String.IsNullOrEmpty(CurrentSettings.AccessToken);
            pnlRefresh.Visible = !String.IsNullOrEmpty(CurrentSettings.AppId) && !String.IsNullOrEmpty(CurrentSettings.AccessToken);
        }

        /// <summary>
        /// Users with neither editor nor admin access are sent to login with this path as the
        /// return URL; editors without admin access keep the page, but the configuration panel is
        /// hidden.
        /// </summary>
        private void ValidateAccess()
        {
            if (!PrincipalInfo.HasEditorAccess && !PrincipalInfo.HasAdminAccess)
            {
                Response.Redirect("~/Util/login.aspx?ReturnUrl=" + Request.Path);
            }

            if (!PrincipalInfo.HasAdminAccess)
            {
                // disable section if you don't have access
                pnlConfig.Visible = false;
            }
        }

        protected void ShowMessage(string message)
        {
            litMessage.Text = message;
            phMessage.Visible = true;
        }
    }
}
