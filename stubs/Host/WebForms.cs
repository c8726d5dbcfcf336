// Stand-in for the CMS host's Web Forms bases and its sign-in page (~/Util/login.aspx): users and
// passwords come from the site's forms-authentication credentials. It is not the host, and no
// real sign-in service; it lets the add-on's own pages run.
using System.Web;
using System.Web.Security;
using System.Web.UI;

namespace EPiServer.UI
{
    public class SystemPageBase : Page { }
}

namespace EPiServer.UI.WebControls
{
    public class ToolButton : System.Web.UI.WebControls.Button { }
}

namespace EPiServer.Shell.WebForms
{
    public class WebFormsBase : Page { }
}

namespace EPiServer.Util
{
    /// <summary>Signs in a user of the site's credentials and returns to ReturnUrl.</summary>
    public class LoginPage : Page
    {
        private string _error;

        protected override void OnLoad(System.EventArgs e)
        {
            var user = Request.Form["username"];
#pragma warning disable 618
            if (IsPostBack || user != null)
                if (FormsAuthentication.Authenticate(user, Request.Form["password"])) FormsAuthentication.RedirectFromLoginPage(user, false);
                else _error = "Unknown user name or password.";
#pragma warning restore 618
        }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<html><body><form method=\"post\"><p>{0}</p>", HttpUtility.HtmlEncode(_error));
            writer.Write("<input name=\"username\" placeholder=\"User name\" /> <input name=\"password\" type=\"password\" /> <button type=\"submit\">Sign in</button></form></body></html>");
        }
    }
}
