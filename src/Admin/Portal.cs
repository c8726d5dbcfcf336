/*
 * Admin page whose code only exposes the Brabenor settings to its markup. CurrentSettings loads
 * them from the injected repository on first read and keeps them in a field for the rest of the
 * request, so repeated reads reach the repository once.
 */
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;
using EPiServer.UI;
using EPiServer.UI.WebControls;
using EPiServer.Shell;
using EPiServer.Shell.Web.UI.WebControls;
using EPiServer.Shell.WebForms;
using EPiServer.Util;
using EPiServer.Web.Mvc.Html;
using EPiServer.Web.WebControls;
using Brabenor.Episerver.Integration.Repositories;

namespace Brabenor.Episerver.Integration.Admin
{
    public partial class Portal : Page
    {
        private BrabenorSettings _currentSettings;
        protected System.Web.UI.HtmlControls.HtmlForm form1;
        protected EPiServer.Shell.Web.UI.WebControls.ShellMenu ShellMenu1;
        public Injected<BrabenorSettingsRepository> SettingsRepository { get; set; }

        protected BrabenorSettings CurrentSettings
        {
            get
            {
                // If the repository returns null, the field stays null and the next read loads
                // again.
                return _currentSettings ?? (_currentSettings = SettingsRepository.Service.LoadSettings());
            }
        }
    }
}
