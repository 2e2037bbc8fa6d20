/*
 * Lists SharePoint locations the current user may view, as key/value pairs: web applications in
 * the local farm, site collections in a web application, and the root web plus direct child webs
 * of a site collection. Each method is static and stands alone. The IDs GetWebApplication returns
 * are the form GetSites parses, and the site IDs GetSites returns are the form GetSubWebs parses.
 * Access checks test ViewListItems and ViewPages for the login name of the user in SPContext, even
 * where the enumeration itself runs elevated. GetSubSites also stores its result in the static
 * SubSites field, which is one value shared by every caller in the process.
 */
using Weltetia.Common.Utils;
using Weltetia.Data.Sources.Components.DataSourceResponse;
using Weltetia.Localization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using System.Collections.Generic;

namespace Weltetia.Data.Sources.Components.SPListHelpers
{
    public class SPOperationHelper
    {
        public Configuration.SPListDataSourceConfiguration Configuration { get; set; }
        /// <summary>
        /// Holds the list built by the last GetSubSites call and is replaced on each call.
        /// </summary>
        public static IList<KeyValuePair<string, string>> SubSites;
        public static IList<SPBasePermissions> CurrentUserPerm;

        public static IList<bool> DoesUserPermMask;

        /// <summary>
        /// This method returns the sub-web collection for given ParentSiteID
        /// </summary>
        /// <param name="siteID"></param>
        /// <returns></returns>
        public static IList<KeyValuePair<string, string>> GetSubWebs(string siteID)
        {
            string loginName;
            IList<KeyValuePair<string, string>> subSites = new List<KeyValuePair<string, string>>();
            string web = string.Empty;
            // A null or empty ID skips all work and returns an empty list. A non-empty value that
            // is not a GUID makes the Guid constructor throw.
            if (!string.IsNullOrEmpty(siteID))
            {
                // Elevation lets the code open the site and enumerate its webs whatever the
                // caller's rights. The per-web check below still tests the real user taken from
                // SPContext.
                SPSecurity.RunWithElevatedPrivileges(delegate()
                   {
                       using (SPSite site = new SPSite(new Guid(siteID)))
                        {
                            using (SPWeb rootWeb = site.OpenWeb())
                            {
                                // The path is made relative to the site collection by removing the
                                // site's server-relative URL. For example, site /sites/a and web
                                // /sites/a/team give /team. The root web leaves an empty string,
                                // which becomes /. The root web is added without any permission
                                // check.
                                web = rootWeb.ServerRelativeUrl.Replace(site.ServerRelativeUrl, "").Trim();
                                web = string.IsNullOrEmpty(web) ? "/" : web;
                                subSites.Add(new KeyValuePair<string, string>(rootWeb.ID.ToString(), web));
                                // Only direct children of the root web are visited, so deeper webs
                                // are not listed.
                                foreach (SPWeb subWeb in rootWeb.Webs)
                                {
                                    loginName = string.Empty;
                                    // The claims-adjusted login name is preferred. If building it
                                    // throws, the raw login name is used so the permission check
                                    // can still run.
                                    try
                                    {
                                        loginName = SharePointUtils.GetModifiedLoginName(SPContext.Current.Web.CurrentUser.LoginName, site.WebApplication.UseClaimsAuthentication);
                                    }
                                    catch (Exception)
                                    {
                                        loginName = SPContext.Current.Web.CurrentUser.LoginName;
                                    }
                                    if (subWeb.DoesUserHavePermissions(loginName, SPBasePermissions.ViewListItems | SPBasePermissions.ViewPages))
                                    {

                                        web = subWeb.ServerRelativeUrl.Replace(site.ServerRelativeUrl, "").Trim();
                                        web = string.IsNullOrEmpty(web) ? "/" : web;
                                        // Key is the web ID and value is its site-relative path.
                                        subSites.Add(new KeyValuePair<string, string>(subWeb.ID.ToString(), web));
                                    }
                                }
                            }
                        }
                   });
            }
            return subSites;
        }

        /// <summary>
        /// This method returns the site collections for given Web Application ID
        /// </summary>
        /// <returns></returns>
        public static IList<KeyValuePair<string, string>> GetSubSites()
        {
            IList<KeyValuePair<string, string>> subSites = new List<KeyValuePair<string, string>>();
            SPWebApplication webApp = SPContext.Current.Site.WebApplication;

            foreach (SPSite site in SPContext.Current.Site.WebApplication.Sites)
            {
                // Turning the flag off makes an access-denied error throw instead of getting
                // SharePoint's own handling, so the catch below skips that site. The previous
                // value is kept so it can be restored.
                bool catchAccessDeniedException = SPSecurity.CatchAccessDeniedException;
                SPSecurity.CatchAccessDeniedException = false;
                try
                {
                    // Unlike GetSites, this check runs without elevation and uses the unmodified
                    // login name.
                    if (site.RootWeb.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser.LoginName, SPBasePermissions.ViewListItems | SPBasePermissions.ViewPages))
                    {
                        // The pair is URL first and ID second, the reverse order of GetSites.
                        subSites.Add(new KeyValuePair<string, string>(site.Url, site.ID.ToString()));
                    }
                }
                catch (Exception)
                {
                    continue;
                }
                finally
                {
                    SPSecurity.CatchAccessDeniedException = catchAccessDeniedException;
                    // finally still runs after continue, so every enumerated site is disposed and
                    // the flag is restored on every path.
                    site.Dispose();
                }

            }
            SubSites = subSites;
            return subSites;
        }

        /// <summary>
        /// This method returns the list of web applications available on the server
        /// </summary>
        /// <returns></returns>
        public static IList<WebApplications> GetWebApplication()
        {
            IList<WebApplications> webApplications = new List<WebApplications>();
            // Looks up the farm's SPWebService registered under an empty name. Enumeration below
            // runs elevated.
            SPWebService service = SPFarm.Local.Services.GetValue<SPWebService>("");
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                foreach (SPWebApplication webApp in service.WebApplications)
                {
                    // Each entry carries the application ID, its display name and its default-zone
                    // response URL.
                    webApplications.Add(new WebApplications(webApp.Id.ToString(), webApp.DisplayName, webApp.GetResponseUri(SPUrlZone.Default).ToString()));
                }
            });
            return webApplications;
        }

        public static IList<KeyValuePair<string, string>> GetSites(string webAppId)
        {
            string loginName;
            IList<KeyValuePair<string, string>> siteCollections = new List<KeyValuePair<string, string>>();
            // A null or empty ID returns an empty list. An ID that is not a GUID throws from the
            // Guid constructor.
            if (string.IsNullOrEmpty(webAppId))
                return siteCollections;

            Guid webAppGuid = new Guid(webAppId);
            SPWebApplication webApp = SPWebService.ContentService.WebApplications[webAppGuid];
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                foreach (SPSite site in webApp.Sites)
                {

                    // Both the site's and the global access-denied flags are switched off, so a
                    // failure surfaces as an exception and the catch drops that site. Both
                    // original values are restored in finally.
                    bool siteCatchAccessDeniedException = site.CatchAccessDeniedException;
                    bool catchAccessDeniedException = SPSecurity.CatchAccessDeniedException;
                    site.CatchAccessDeniedException = false;
                    SPSecurity.CatchAccessDeniedException = false;
                    try
                    {
                        loginName = string.Empty;
                        try
                        {
                            // Prefers the claims-adjusted login name and falls back to the raw one
                            // if building it throws.
                            loginName = SharePointUtils.GetModifiedLoginName(SPContext.Current.Web.CurrentUser.LoginName, site.WebApplication.UseClaimsAuthentication);
                        }
                        catch (Exception)
                        {
                            loginName = SPContext.Current.Web.CurrentUser.LoginName;
                        }
                        if (site.RootWeb.DoesUserHavePermissions(loginName, SPBasePermissions.ViewListItems | SPBasePermissions.ViewPages))
                        {
                            // Key is the site ID, which is the form GetSubWebs parses, and value
                            // is the site URL.
                            siteCollections.Add(new KeyValuePair<string, string>(site.ID.ToString(), site.Url));
                        }
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    finally
                    {
                        site.CatchAccessDeniedException = siteCatchAccessDeniedException;
                        SPSecurity.CatchAccessDeniedException = catchAccessDeniedException;
                        site.Dispose();
                    }
                }
            });

            return siteCollections;
        }
    }
}
