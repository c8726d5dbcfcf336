/*
 * Keeps one settings record in the EPiServer dynamic data store and renews its OAuth2 access token
 * once it has expired. Reading CurrentSettings goes to the store every time through LoadSettings,
 * which returns the first stored record or creates and saves an empty one. SaveSettings writes
 * under the Id of the record already in the store. ValidateAccessToken compares the token's age
 * with ExpiresIn. When the token has expired, it posts the refresh token to the OAuth2 endpoint
 * and saves the returned values through SaveSettings.
 */
using EPiServer.Data.Dynamic;
using Brabenor.Episerver.Integration.Helpers;

namespace Brabenor.Episerver.Integration.Repositories
{
    using System;
    using EPiServer.Core;
    using System.Linq;

    public class BrabenorSettingsRepository
    {
        private BrabenorSettings _currentSettings;

        public virtual BrabenorSettings CurrentSettings
        {
            // Every read goes through LoadSettings, so it returns what is in the store, not the
            // value last assigned through the setter.
            get { return this.LoadSettings(); }
            set { this._currentSettings = value; }
        }

        private DynamicDataStore GetStore()
        {
            return typeof(BrabenorSettings).GetStore();
        }

        public virtual bool SaveSettings(BrabenorSettings settings)
        {
            try
            {
                // Saves under the Id of the record currently stored; if the store is empty,
                // reading CurrentSettings here first creates and saves a blank record.
                this.GetStore().Save(settings, CurrentSettings.Id);
                this._currentSettings = settings;
            }
            catch (Exception)
            {
                // Any exception from the store is swallowed and reported only as false.
                return false;
            }

            return true;
        }

        public virtual BrabenorSettings LoadSettings()
        {
            //Load existing settings
            var loadedSettings = this.GetStore().Items<BrabenorSettings>().FirstOrDefault();
            if (loadedSettings != null)
            {
                return loadedSettings;
            }

            //Else create new settings and return
            var settings = new BrabenorSettings();
            // Saving the new empty record lets later loads find it and gives SaveSettings an Id to
            // write under.
            this.GetStore().Save(settings);
            return settings;
        }

        public virtual bool ValidateAccessToken()
        {
            if (string.IsNullOrEmpty(this.CurrentSettings.AccessToken))
                return false;

            // Example: a token created 3600 seconds ago with ExpiresIn 3600 triggers renewal,
            // because the comparison is greater-or-equal.
            if (System.DateTime.Now.Subtract(this.CurrentSettings.TokenCreated).TotalSeconds >= this.CurrentSettings.ExpiresIn)
            {
                byte[] response;
                using (System.Net.WebClient client = new System.Net.WebClient())
                {
                    // The token path is appended directly to OAuth2Url, so the stored URL must end
                    // with a slash.
                    response = client.UploadValues(
                        this.CurrentSettings.OAuth2Url + "api/oauth2/token",
                        new System.Collections.Specialized.NameValueCollection
                        {
                            {"app_id", this.CurrentSettings.AppId},
                            {"app_secret", this.CurrentSettings.AppSecret},
                            {"grant_type", "refresh_token"},
                            {"refresh_token", this.CurrentSettings.RefreshToken}
                        });
                }

                dynamic json = JsonHelper.Decode(System.Text.Encoding.UTF8.GetString(response));

                // Each CurrentSettings read reloads from the store, so one loaded instance is
                // taken, updated and then saved as a whole.
                var settings = CurrentSettings;
                settings.AccessToken = json.accessToken;
                settings.RefreshToken = json.refreshToken;
                settings.TokenType = json.tokenType;
                settings.ExpiresIn = Convert.ToInt64(json.expiresIn);
                // Resetting the creation time restarts the expiry clock that the check above
                // measures against.
                settings.TokenCreated = System.DateTime.Now;

                // A renewal that cannot be saved makes the check fail.
                return this.SaveSettings(settings);
            }

            // Without a renewal, the result is true whenever an access token is present.
            return true;
        }
    }
}
