/*
 * Wraps permission checks against the current SharePoint request context and gives a list its own,
 * emptied set of role assignments. Every method reads SPContext.Current or the list's parent web,
 * so they only work inside a SharePoint request.
 */
using Microsoft.SharePoint;



namespace Weltetia.Common.Security
{
    public static class SecurityManager
    {
        #region Public Static Methods

        /// <summary>
        /// Tests only the EditListItems right on the current web.
        /// </summary>
        public static bool HasPermissions()
        {
            var web = SPContext.Current.Web;

            return web.DoesUserHavePermissions(SPBasePermissions.EditListItems);
        }

        public static bool IsSiteAdmin()
        {
            return SPContext.Current.Web.UserIsSiteAdmin;
        }

        /// <summary>
        /// Checks admin rights on the root web of the current site collection, not on the current
        /// web.
        /// </summary>
        public static bool IsRootAdmin()
        {
            return SPContext.Current.Site.RootWeb.UserIsSiteAdmin;
        }

        /// <summary>
        /// Does nothing to a list that already has unique permissions. Otherwise it breaks
        /// inheritance, copying the parent's assignments, and then removes every copied assignment.
        /// It restores both AllowUnsafeUpdates flags afterwards.
        /// </summary>
        public static void ApplyListSecurity(SPList list)
        {
            if (!list.HasUniqueRoleAssignments)
            {
                bool allowUnSafeUpdate = list.ParentWeb.Site.AllowUnsafeUpdates;
                bool allowUnSafeUpdateWeb = list.ParentWeb.AllowUnsafeUpdates;
                list.ParentWeb.Site.AllowUnsafeUpdates = true;
                list.ParentWeb.AllowUnsafeUpdates = true;
                list.BreakRoleInheritance(true);
                // Removes by index from the end so that the remaining indices stay valid as the
                // collection shrinks.
                for (int i = list.RoleAssignments.Count - 1; i >= 0; i--)
                {
                    list.ParentWeb.Site.AllowUnsafeUpdates = true;
                    list.ParentWeb.AllowUnsafeUpdates = true;
                    list.RoleAssignments.Remove(i);
                }

                list.ParentWeb.AllowUnsafeUpdates = allowUnSafeUpdateWeb;
                list.ParentWeb.Site.AllowUnsafeUpdates = allowUnSafeUpdate;
            }
        }

        #endregion
    }
}
