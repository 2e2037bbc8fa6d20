/*
 * Reads and writes the filters configuration JSON stored on a filters web part. The page is taken
 * from the request through GetWebPartPageURL, and the page's web part manager is opened in shared
 * scope. Saving lifts the web's unsafe-update guard and turns off SharePoint's access-denied
 * redirect for the duration, then restores both in a finally block. This way an update or an
 * access failure surfaces as an exception.
 */
using System;
using System.Web;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using Weltetia.Common.Utils;

namespace Weltetia.DashboardFilters
{
    /// <summary>
    /// Reads and saves the filters web part's stored properties on the page the request names.
    /// </summary>
    public static class DashboardFiltersWPPropertyManager
    {
        public static string GetChanges(string WebPartId)
        {
            using (SPSite currentSite = new SPSite(SPContext.Current.Site.ID))
            {
                using (SPWeb spWeb = currentSite.OpenWeb())
                {
                    using (SPLimitedWebPartManager manager = spWeb.GetLimitedWebPartManager(URLHelper.GetRelativeURL(GetWebPartPageURL()), PersonalizationScope.Shared))
                    {
                        // An id that is missing, or that belongs to a web part of another type,
                        // gives an empty string.
                        var webPart = manager.WebParts[WebPartId] as WeltetiaDashboardFiltersWebPart;
                        return webPart == null ? string.Empty : webPart.WP_DashboardFiltersConfiguration;
                    }
                }
            }
        }

        public static void SaveChanges(string WebPartId, string Configuration)
        {
            bool CatchAccessDeniedException = SPSecurity.CatchAccessDeniedException;
            using (SPSite currentSite = new SPSite(SPContext.Current.Site.ID))
            {
                using (SPWeb spWeb = currentSite.OpenWeb())
                {
                    // AllowUnsafeUpdates lets the save run on a GET request. With
                    // CatchAccessDeniedException off, a permission failure throws instead of
                    // redirecting. Both values are restored even when the save fails.
                    bool RestoreValue = spWeb.AllowUnsafeUpdates;
                    spWeb.AllowUnsafeUpdates = true;
                    SPSecurity.CatchAccessDeniedException = false;
                    try
                    {
                        using (SPLimitedWebPartManager manager = spWeb.GetLimitedWebPartManager(URLHelper.GetRelativeURL(GetWebPartPageURL()), PersonalizationScope.Shared))
                        {
                            // A filters web part with this id is expected to exist on the page.
                            var webPart = manager.WebParts[WebPartId] as WeltetiaDashboardFiltersWebPart;
                            webPart.WP_DashboardFiltersConfiguration = Configuration;
                            try
                            {
                                manager.SaveChanges(webPart);
                            }
                            catch (Exception ex)
                            {
                                // Only the message is carried over into
                                // WeltetiaDashboardFiltersException. The original exception is not
                                // attached as its inner exception.
                                throw new WeltetiaDashboardFiltersException(ex.Message);
                            }
                        }
                    }
                    finally
                    {
                        spWeb.AllowUnsafeUpdates = RestoreValue;
                        SPSecurity.CatchAccessDeniedException = CatchAccessDeniedException;
                    }
                }
            }
        }

        public static string IsPageCheckedOut()
        {
            // This checks the path of the current request itself, not the page found by
            // GetWebPartPageURL.
            return SharePointUtils.GetPageCheckoutInfo(HttpContext.Current.Request.Url.AbsolutePath);
        }

        public static string GetWebPartPageURL()
        {
            // The HostURL value wins, then pageURL, then the request's own URL. The Request
            // indexer looks through the query string, form, cookies and server variables. The
            // chosen value is unescaped before being made server-relative.
            string pageURL = HttpContext.Current.Request["HostURL"];
            pageURL = (pageURL == null) ? HttpContext.Current.Request["pageURL"] : pageURL;
            pageURL = (pageURL == null) ? HttpContext.Current.Request.Url.AbsoluteUri : pageURL;
            return Uri.UnescapeDataString(pageURL);
        }
    }
}
