/*
 * Supplies SharePoint navigation data (web applications, site collections and the subwebs of a
 * site) as simple lists for tree views, and maps a configuration's EntityScope text to an
 * eScopeTypes value. The methods do not call each other: each one opens its own SharePoint
 * objects, reads the current user from SPContext, keeps only the entries that user may view, and
 * returns a new list. A caller can chain them, first GetWebApplication, then GetSites with a web
 * application ID, then GetSubWebs with a site collection ID.
 */
using Weltetia.Charts.Business.ProviderResponse;
using Weltetia.Charts.DAL.Operations;
using Weltetia.Charts.DAL.Providers;
using Weltetia.Charts.Logs;
using Weltetia.Common.Utils;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Taxonomy;
using System;
using System.Collections.Generic;

namespace Weltetia.Charts.Business.Helpers
{
    /// <summary>
    /// Instances carry a provider configuration and a parameter list, but every lookup method is
    /// static and reads none of this instance state.
    /// </summary>
    public class SPOperationHelper
    {
        public ProviderConfiguration Configuration { get; set; }
        public IList<Parameter> Parameters { get; set; }
        public SPOperationHelper(ProviderConfiguration configuration)
        {
            Configuration = configuration;
            // Parameters starts as an empty list rather than null, so callers can add to it
            // straight away.
            Parameters = new List<Parameter>();

        }

        public static IList<SPOperationEntity> subSites;
        public static IList<Microsoft.SharePoint.SPBasePermissions> currentUserPerm;
        public static IList<bool> doesUserPermMask;

        #region GetSubWebsSiteUrl
        //GetSubSites
        public static IList<SubSite> GetSubWebs(string siteID)
        {

            string loginName;
            IList<SubSite> subSites = new List<SubSite>();
            string webUrl = string.Empty;
            // An empty or null siteID skips all lookups and returns an empty list; a non-empty
            // value that is not a GUID makes the Guid constructor throw a FormatException.
            if (!string.IsNullOrEmpty(siteID))
            {
                // Privileges are elevated to open the site, but the permission checks below still
                // test the login name of the user in SPContext.Current.
                Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(delegate ()
                {
                    using (Microsoft.SharePoint.SPSite spSite = new Microsoft.SharePoint.SPSite(new System.Guid(siteID)))
                    using (Microsoft.SharePoint.SPWeb rootWeb = spSite.OpenWeb())
                    {

                        // The site collection path is stripped from the root web path, so a root
                        // web at "/sites/a" in site "/sites/a" yields "", which becomes "/".
                        webUrl = rootWeb.ServerRelativeUrl.Replace(spSite.ServerRelativeUrl, "").Trim();
                        webUrl = String.IsNullOrEmpty(webUrl) ? "/" : webUrl;
                        // The root web is added without a permission check, so the list always
                        // holds at least this entry when a siteID is given.
                        subSites.Add(new SubSite(rootWeb.ID.ToString(), webUrl));

                        // Only the direct children in rootWeb.Webs are visited, and the using
                        // block disposes each child SPWeb after its iteration.
                        foreach (Microsoft.SharePoint.SPWeb web in rootWeb.Webs)
                        using (web)
                        {
                            loginName = string.Empty;
                            try
                            {
                                // The login name is first adjusted for claims authentication; if
                                // that call throws, the plain login name is used instead.
                                loginName = SharePointUtils.GetModifiedLoginName(Microsoft.SharePoint.SPContext.Current.Web.CurrentUser.LoginName, spSite.WebApplication.UseClaimsAuthentication);
                            }
                            catch (Exception)
                            {
                                loginName = Microsoft.SharePoint.SPContext.Current.Web.CurrentUser.LoginName;
                            }
                            // A subweb is listed only when the user has both ViewListItems and
                            // ViewPages on it.
                            if (web.DoesUserHavePermissions(loginName, Microsoft.SharePoint.SPBasePermissions.ViewListItems | Microsoft.SharePoint.SPBasePermissions.ViewPages))
                            {
                                // For site "/sites/a" and web "/sites/a/team", the first 8
                                // characters are removed and "/team" remains; for a root site "/",
                                // TrimEnd leaves length 0, so the full path is kept.
                                webUrl = web.ServerRelativeUrl.Substring(spSite.ServerRelativeUrl.TrimEnd('/').Length).Trim();
                                webUrl = String.IsNullOrEmpty(webUrl) ? "/" : webUrl;
                                subSites.Add(new SubSite(web.ID.ToString(), webUrl));
                            }
                        }
                    }
                });
            }
            return subSites;
        }

        /// <summary>
        /// This method runs without elevation and uses the unmodified login name, so it lists every
        /// site collection in the current web application whose root web the user can view.
        /// </summary>
        public static IList<SPOperationEntity> GetSubSites()
        {

            IList<SPOperationEntity> subSites = new List<SPOperationEntity>();

            var webApplication = Microsoft.SharePoint.SPContext.Current.Site.WebApplication;
            var site = Microsoft.SharePoint.SPContext.Current.Site;
            foreach (Microsoft.SharePoint.SPSite siteCollection in site.WebApplication.Sites)
            {
                bool catchAccessDeniedException = Microsoft.SharePoint.SPSecurity.CatchAccessDeniedException;
                // Setting the flag to false makes an access-denied error throw an exception here
                // instead of being handled by SharePoint, so the catch below can log it and skip
                // the site.
                Microsoft.SharePoint.SPSecurity.CatchAccessDeniedException = false;
                try
                {
                    if (siteCollection.RootWeb.DoesUserHavePermissions(Microsoft.SharePoint.SPContext.Current.Web.CurrentUser.LoginName, Microsoft.SharePoint.SPBasePermissions.ViewListItems | Microsoft.SharePoint.SPBasePermissions.ViewPages))
                    {
                        subSites.Add(new SPOperationEntity(siteCollection.Url, siteCollection.ID.ToString()));
                    }
                }
                catch (Exception exc)
                {
                    LogManager.LogException(exc, "Ignoring: " + siteCollection.RootWeb.Url, "", "GetSubSites");
                    continue;
                }
                finally
                {
                    // The saved flag is restored on every iteration, including after an exception,
                    // and each enumerated SPSite is disposed.
                    Microsoft.SharePoint.SPSecurity.CatchAccessDeniedException = catchAccessDeniedException;
                    siteCollection.Dispose();
                }
            }

            return subSites;
        }
        #endregion

        //To Get Web Applications
        #region Web Applications for TreeView
        public static IList<WebApplications> GetWebApplication()
        {

            IList<WebApplications> webApplications = new List<WebApplications>();
            SPWebService webService;


            // An empty name passed to GetValue selects the farm's SPWebService, whose
            // WebApplications are enumerated below.
            webService = SPFarm.Local.Services.GetValue<SPWebService>("");


            Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                foreach (SPWebApplication webApp in webService.WebApplications)
                {
                    // Each entry stores the web application ID, its display name and its URL for
                    // the Default zone.
                    webApplications.Add(new WebApplications(webApp.Id.ToString(), webApp.DisplayName, webApp.GetResponseUri(SPUrlZone.Default).ToString()));
                }
            });
            return webApplications;
        }
        #endregion
        #region GetSiteByWebAppId
        //GetSites By WebappId
        public static IList<SiteCollection> GetSites(string webAppId)
        {

            string loginName;
            IList<SiteCollection> siteCollections = new List<SiteCollection>();
            // An empty webAppId returns the empty list before any GUID parsing or SharePoint
            // lookup.
            if (string.IsNullOrEmpty(webAppId))
            {
                return siteCollections;
            }

            var newId = new Guid(webAppId);
            SPWebApplication webApp = SPWebService.ContentService.WebApplications[newId];
            Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                foreach (Microsoft.SharePoint.SPSite siteCollection in webApp.Sites)
                {
                    // Both the site-level and the global CatchAccessDeniedException values are
                    // saved and then cleared, so a denied site throws and is logged rather than
                    // handled by SharePoint; the finally block restores both values.
                    bool catchAccessDeniedException = siteCollection.CatchAccessDeniedException;
                    bool spsCatchAccessDeniedException = Microsoft.SharePoint.SPSecurity.CatchAccessDeniedException;
                    siteCollection.CatchAccessDeniedException = false;
                    Microsoft.SharePoint.SPSecurity.CatchAccessDeniedException = false;
                    try
                    {
                        loginName = string.Empty;
                        try
                        {
                            loginName = SharePointUtils.GetModifiedLoginName(Microsoft.SharePoint.SPContext.Current.Web.CurrentUser.LoginName, siteCollection.WebApplication.UseClaimsAuthentication);
                        }
                        catch (Exception)
                        {
                            loginName = Microsoft.SharePoint.SPContext.Current.Web.CurrentUser.LoginName;
                        }
                        // A site collection is listed only if the user has ViewListItems and
                        // ViewPages on its root web.
                        if (siteCollection.RootWeb.DoesUserHavePermissions(loginName, Microsoft.SharePoint.SPBasePermissions.ViewListItems | Microsoft.SharePoint.SPBasePermissions.ViewPages))
                        {
                            siteCollections.Add(new SiteCollection(siteCollection.ID.ToString(), siteCollection.Url));
                        }
                    }
                    catch (Exception exc)
                    {
                        LogManager.LogException(exc, "Ignoring: " + siteCollection.Url, "", "GetSites");
                        continue;
                    }
                    finally
                    {
                        siteCollection.CatchAccessDeniedException = catchAccessDeniedException;
                        Microsoft.SharePoint.SPSecurity.CatchAccessDeniedException = spsCatchAccessDeniedException;
                        siteCollection.Dispose();
                    }
                }
            });
            return siteCollections;
        }
        #endregion
        #region GetScopeTypes
        /// <summary>
        /// To Get Scope Types
        /// </summary>
        /// <param name="Configuration"></param>
        /// <returns></returns>
        public static eScopeTypes GetScopeType(ProviderConfiguration Configuration)
        {
            // A null or empty EntityScope maps to Others.
            if (string.IsNullOrEmpty(Configuration.EntityScope))
            {
                return eScopeTypes.Others;
            }
            // Enum.Parse is case-sensitive here and throws ArgumentException when the text matches
            // no eScopeTypes name or numeric value.
            return (eScopeTypes)Enum.Parse(typeof(eScopeTypes), Configuration.EntityScope);
        }
        #endregion
    }
}
