/*
 * Tells whether a login name is among the site administrators of the web opened from a site URL,
 * checking under elevated privileges.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Weltetia.Common.Utils.Extension;

namespace Weltetia.Charts.DAL.Helpers
{
    internal static class UserService
    {
        internal static bool IfUserIsAdmin(string loginName, string siteUrl)
        {
            bool ifUserIsAdmin = false;
            try
            {
                SPSecurity.RunWithElevatedPrivileges(() =>
                {
                    // The SPSite is created inside the elevated delegate so that it opens with the
                    // elevated identity; both objects are disposed before the delegate returns.
                    using (SPSite site = new SPSite(siteUrl))
                    {
                        using (SPWeb web = site.OpenWeb())
                        {
                            ifUserIsAdmin = web.SiteAdministrators.Contains(loginName);
                        }
                    }
                });
            }
            catch (Exception)
            {
            }
            // Any exception in the check, including one from opening the site, is swallowed and
            // leaves the result false.
            return ifUserIsAdmin;
        }
    }
}
