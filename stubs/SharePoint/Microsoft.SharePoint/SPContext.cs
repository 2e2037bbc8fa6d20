// Stand-in for the SharePoint host: part of the SharePoint stand-in, not the real product.
// Request context (set by the host), elevation, permissions and the common exception.
using System;
using System.Web;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// The site, web and user of the current request. The host sets it: SPContext.Current =
    /// new SPContext(web) (user from the WELTETIA_USER setting) or new SPContext(web, user)
    /// (null user: anonymous). Inside an HTTP request it is kept in HttpContext.Items, else
    /// process-wide (start-up work such as feature activation, tests).
    /// </summary>
    public sealed class SPContext
    {
        private const string ItemKey = "Microsoft.SharePoint.SPContext";
        private static SPContext processContext;

        private readonly bool hasUser;
        private readonly SPUser user;

        public SPContext(SPWeb web)
        {
            if (web == null)
                throw new ArgumentNullException("web");
            Web = web;
        }

        public SPContext(SPWeb web, SPUser user)
            : this(web)
        {
            hasUser = true;
            this.user = user;
        }

        public static SPContext Current
        {
            get
            {
                HttpContext http = HttpContext.Current;
                SPContext context = http == null ? null : http.Items[ItemKey] as SPContext;
                return context ?? processContext;
            }
            set
            {
                HttpContext http = HttpContext.Current;
                if (http != null)
                    http.Items[ItemKey] = value;
                else
                    processContext = value;
            }
        }

        public SPWeb Web { get; private set; }

        public SPSite Site
        {
            get { return Web.Site; }
        }

        /// <summary>The user of the request: the one given, else the default user of the setting.</summary>
        internal SPUser User
        {
            get { return hasUser ? user : Web.Site.EnsureDefaultUser(); }
        }

        /// <summary>The current user wherever a web asks for it.</summary>
        internal static SPUser CurrentUserFor(SPSite site)
        {
            SPContext context = Current;
            SPUser contextUser = context == null ? site.EnsureDefaultUser() : context.User;
            return contextUser == null ? null : site.EnsureUser(contextUser.LoginName, contextUser.Name, contextUser.Email);
        }
    }

    /// <summary>The context BDC and other service applications are reached through: a site collection.</summary>
    public sealed class SPServiceContext
    {
        private SPServiceContext(SPSite site)
        {
            Site = site;
        }

        public static SPServiceContext Current
        {
            get { return SPContext.Current == null ? null : new SPServiceContext(SPContext.Current.Site); }
        }

        internal SPSite Site { get; private set; }

        public static SPServiceContext GetContext(SPSite site)
        {
            return new SPServiceContext(site);
        }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        /// <summary>Runs the code; in this stand-in every caller already has full rights.</summary>
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            if (secureCode == null)
                throw new ArgumentNullException("secureCode");
            secureCode();
        }

        public static bool CatchAccessDeniedException { get; set; }
    }

    [Flags]
    public enum SPBasePermissions : ulong
    {
        EmptyMask = 0,
        ViewListItems = 0x1,
        AddListItems = 0x2,
        EditListItems = 0x4,
        DeleteListItems = 0x8,
        ApproveItems = 0x10,
        OpenItems = 0x20,
        ViewVersions = 0x40,
        DeleteVersions = 0x80,
        ManageLists = 0x800,
        ViewFormPages = 0x1000,
        Open = 0x10000,
        ViewPages = 0x20000,
        AddAndCustomizePages = 0x40000,
        ManageWeb = 0x40000000,
        FullMask = ulong.MaxValue
    }

    public class SPException : Exception
    {
        public SPException()
        {
        }

        public SPException(string message) : base(message)
        {
        }

        public SPException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    internal static class SPPermissionCheck
    {
        private const SPBasePermissions AnonymousRights =
            SPBasePermissions.ViewListItems | SPBasePermissions.OpenItems | SPBasePermissions.ViewFormPages | SPBasePermissions.Open | SPBasePermissions.ViewPages;

        // Signed-in users have every right; anonymous users may only read.
        internal static bool Has(SPUser user, SPBasePermissions permissions)
        {
            return user != null || (permissions & ~AnonymousRights) == 0;
        }

        internal static void Check(SPUser user, SPBasePermissions permissions)
        {
            if (!Has(user, permissions))
                throw new UnauthorizedAccessException(string.Format("Access denied: {0} is needed.", permissions));
        }
    }
}
