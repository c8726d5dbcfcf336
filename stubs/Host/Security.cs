// Stand-in for the CMS host: access levels, access-control lists and the current principal's
// roles. Roles come from appSettings "roles:{user name}" (comma separated). It is not the host;
// it lets the add-on's own code run.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Web;
using EPiServer.Core;

namespace EPiServer.Security
{
    [Flags]
    public enum AccessLevel
    {
        NoAccess = 0, Read = 1, Create = 2, Edit = 4, Delete = 8, Publish = 16, Administer = 32, FullAccess = 63
    }

    public class AccessControlEntry
    {
        public AccessControlEntry(string name, AccessLevel access) { Name = name; Access = access; }
        public string Name { get; }
        public AccessLevel Access { get; }
    }

    public class ContentAccessControlList : IContentSecurityDescriptor
    {
        private readonly List<AccessControlEntry> _entries = new List<AccessControlEntry>();
        public void AddEntry(AccessControlEntry entry) { _entries.Add(entry); }
        public IEnumerable<AccessControlEntry> Entries => _entries;
    }

    public static class EveryoneRole
    {
        public const string RoleName = "Everyone";
    }

    public static class PrincipalInfo
    {
        public static IPrincipal CurrentPrincipal => HttpContext.Current?.User ?? Thread.CurrentPrincipal;

        internal static bool IsIn(params string[] roles)
        {
            var principal = CurrentPrincipal;
            return principal != null && roles.Any(principal.IsInRole);
        }

        public static bool HasAdminAccess => IsIn("WebAdmins", "Administrators");

        public static bool HasEditorAccess => IsIn("WebEditors", "WebAdmins", "Administrators");
    }

    public static class ContentSecurityExtensions
    {
        public static bool QueryDistinctAccess(this IContent content, AccessLevel access)
        {
            var descriptor = (content as IContentSecurable)?.GetContentSecurityDescriptor();
            if (descriptor == null) return true;
            // Entries match only the Everyone name or a role of the principal; an entry naming a
            // user is never matched against the user name, though the host's access lists can hold
            // user entries.
            var granted = descriptor.Entries
                .Where(e => e.Name == EveryoneRole.RoleName || PrincipalInfo.IsIn(e.Name))
                .Aggregate(AccessLevel.NoAccess, (level, e) => level | e.Access);
            return (granted & access) == access;
        }
    }

    /// <summary>Gives the signed-in user the roles named in appSettings "roles:{user name}".</summary>
    public class RoleModule : IHttpModule
    {
        public void Init(HttpApplication application)
        {
            application.PostAuthenticateRequest += (sender, e) =>
            {
                var user = application.Context.User;
                if (user?.Identity == null || !user.Identity.IsAuthenticated) return;
                var roles = (ConfigurationManager.AppSettings["roles:" + user.Identity.Name] ?? "")
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(r => r.Trim()).ToArray();
                application.Context.User = new GenericPrincipal(user.Identity, roles);
            };
        }

        public void Dispose() { }
    }
}
