/*
 * Supplies the CMS shell with one global-menu entry, "Brabenor", linking to the Configuration.aspx
 * resource of the module holding BrabenorSettings; the MenuProvider attribute lets the shell discover
 * this class.
 */
using EPiServer.Shell.Navigation;
using System.Collections.Generic;
using System.Web.Routing;

namespace Brabenor.Episerver.Integration.UI
{
    [MenuProvider]
    public class Navigation : IMenuProvider
    {
        /// <summary>
        /// The "/global" prefix places the entry in the global menu bar.
        /// </summary>
        private const string BrabenorMenuPath = "/global/brabenor";
        public IEnumerable<MenuItem> GetMenuItems()
        {
            var menuItems = new List<MenuItem>();

            var section = new UrlMenuItem("Brabenor", BrabenorMenuPath, EPiServer.Shell.Paths.ToResource(typeof(BrabenorSettings), "Admin/Configuration.aspx"))
            {
                SortIndex = 1010,
                IsAvailable = (request) =>
                {
                    // Checked per request, so users without admin or editor access never see the
                    // entry.
                    return EPiServer.Security.PrincipalInfo.HasAdminAccess || EPiServer.Security.PrincipalInfo.HasEditorAccess;
                }
            };
            menuItems.Add(section);

            return menuItems;
        }
    }
}
