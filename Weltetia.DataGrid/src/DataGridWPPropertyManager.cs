/*
 * Reads and writes data grid web part settings stored as strings in the page's shared web part
 * personalization. Each read or write locates the page with GetWebPartPageURL and reopens the
 * current site collection. It then gets an SPLimitedWebPartManager for that page and acts on the
 * part with the given ID. AllowUnsafeUpdates and, for writes, the global
 * CatchAccessDeniedException flag are restored afterwards. SaveChanges and GetChanges choose
 * between the data source and grid configuration strings, while SaveThemeName rewrites the theme
 * in every grid part on the page. IsPageCheckedOut returns a small JSON string describing the
 * page's check-out state relative to the current user.
 */
using System;
using System.Linq;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using System.Web;
using System.Security.Principal;
using System.Security.Permissions;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Weltetia.Common.Utils;

namespace Weltetia.DataGrid
{
    /// <summary>
    /// Property Manager
    /// </summary>
    public static class DataGridWPPropertyManager
    {
        private const string DataSourceConfigurationCookiePrefix = "CCDSConfig-";
        private const string GridConfigurationCookiePrefix = "CCGridConfig-";

        /// <summary>
        /// Selects which of the two configuration strings on the web part a call reads or writes.
        /// </summary>
        public enum ConfigurationType
        {
            DataSourceConfiguration,
            GridConfiguration
        }

        /// <summary>
        /// Writes only when both the ID and the configuration are non-empty, so an empty value
        /// never clears a stored setting. A Type outside the two members does nothing.
        /// </summary>
        public static void SaveChanges(string WebPartId, string Configuration, ConfigurationType Type)
        {
            if (Type == ConfigurationType.DataSourceConfiguration)
            {
                if (!string.IsNullOrEmpty(Configuration) && !string.IsNullOrEmpty(WebPartId))
                {
                    SaveWebPart(WebPartId, Configuration, ConfigurationType.DataSourceConfiguration);
                }
            }
            else if (Type == ConfigurationType.GridConfiguration)
            {
                if (!string.IsNullOrEmpty(Configuration) && !string.IsNullOrEmpty(WebPartId))
                {
                    SaveWebPart(WebPartId, Configuration, ConfigurationType.GridConfiguration);
                }
            }
        }

        /// <summary>
        /// Returns an empty string when Type matches neither member, otherwise whatever GetWebPart
        /// finds.
        /// </summary>
        public static string GetChanges(string WebPartId, ConfigurationType Type)
        {
            string Configuration = string.Empty;

            if (Type == ConfigurationType.DataSourceConfiguration)
            {
                Configuration = GetWebPart(WebPartId, ConfigurationType.DataSourceConfiguration);
            }
            else if (Type == ConfigurationType.GridConfiguration)
            {
                Configuration = GetWebPart(WebPartId, ConfigurationType.GridConfiguration);
            }

            return Configuration;
        }

        /// <summary>
        /// Returns an empty string when the part found under that ID is not a
        /// WeltetiaDataGridWebPart.
        /// </summary>
        private static string GetWebPart(string WebPartId, ConfigurationType ConfigType)
        {
            string Configuration = string.Empty;
            string WebPageURL = GetWebPartPageURL();

            // For requests through the exporter page, the page address is taken from the query
            // string. The code takes the second &-separated parameter's value and the text before
            // its first comma, then URL-decodes it. It then keeps the text after the first colon
            // and strips double quotes. If any of these pieces is missing, the indexing throws.
            if (WebPageURL.Contains("/FCJSExporter.aspx?"))
            { WebPageURL = HttpUtility.UrlDecode(WebPageURL.Split('&')[1].Split('=')[1].Split(',')[0]).Split(',')[0].Split(new char[] { ':' }, 2)[1].Replace("\"", ""); }

            // A new SPSite opened from the context site's ID is used rather than the context
            // objects, and the using block disposes it.
            using (SPSite currentSite = new SPSite(SPContext.Current.Site.ID))
            {
                using (SPWeb spWeb =currentSite.OpenWeb())
                {
                    // AllowUnsafeUpdates is switched on for the lookup, and its prior value is
                    // restored in finally even when an exception escapes.
                    bool RestoreValue = spWeb.AllowUnsafeUpdates;
                    spWeb.AllowUnsafeUpdates = true;

                    try
                    {
                        using (SPLimitedWebPartManager manager =  spWeb.GetLimitedWebPartManager(URLHelper.GetRelativeURL(WebPageURL), PersonalizationScope.Shared))
                        {
                            using (SPWeb web = manager.Web)
                            {
                                if (manager.WebParts[WebPartId] is WeltetiaDataGridWebPart dataGridWebPart)
                                {
                                    switch (ConfigType)
                                    {
                                        case ConfigurationType.DataSourceConfiguration:
                                            // Returns the stored string as is, which may be null
                                            // if the part never had it set.
                                            Configuration = dataGridWebPart.WP_DataSourceConfiguration;
                                            break;
                                        case ConfigurationType.GridConfiguration:
                                            Configuration = dataGridWebPart.WP_GridConfiguration;
                                            break;
                                    }
                                }
                            }
                        }
                    }
                    finally
                    {
                        spWeb.AllowUnsafeUpdates = RestoreValue;
                    }
                }
            }
            return Configuration;
        }

        private static void SaveWebPart(string WebPartId, string Value, ConfigurationType ConfigType)
        {
            string WebPageURL = GetWebPartPageURL();
            bool CatchAccessDeniedException = SPSecurity.CatchAccessDeniedException;

            using (SPSite currentSite = new SPSite(SPContext.Current.Site.ID))
            {
                using (SPWeb spWeb = currentSite.OpenWeb())
                {
                    bool RestoreValue = spWeb.AllowUnsafeUpdates;
                    spWeb.AllowUnsafeUpdates = true;
                    // With the access-denied flag off, a permission failure surfaces as an
                    // exception instead of SharePoint's own handling. The original flag and
                    // AllowUnsafeUpdates are restored in finally.
                    SPSecurity.CatchAccessDeniedException = false;

                    try
                    {
                        using (SPLimitedWebPartManager manager = spWeb.GetLimitedWebPartManager(URLHelper.GetRelativeURL(WebPageURL), PersonalizationScope.Shared))
                        {
                            using (SPWeb web = manager.Web)
                            {
                                // The switch assigns one of the two configuration strings, then
                                // SaveChanges persists the part to shared personalization.
                                var dataGridWebPart = manager.WebParts[WebPartId] as WeltetiaDataGridWebPart;

                                switch (ConfigType)
                                {
                                    case ConfigurationType.DataSourceConfiguration:
                                        dataGridWebPart.WP_DataSourceConfiguration = Value;
                                        break;
                                    case ConfigurationType.GridConfiguration:
                                        dataGridWebPart.WP_GridConfiguration = Value;
                                        break;
                                }
                                try
                                {
                                    manager.SaveChanges(dataGridWebPart);
                                }

                                catch (Exception ex)
                                {
                                    // Any save failure is rethrown as WeltetiaDataGridException
                                    // carrying only the original message; the inner exception is
                                    // not attached.
                                    throw new WeltetiaDataGridException(ex.Message);
                                }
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

        public static void SaveThemeName(string themeName)
        {
            string WebPageURL = GetWebPartPageURL();
            bool CatchAccessDeniedException = SPSecurity.CatchAccessDeniedException;
            using (SPSite currentSite = new SPSite(SPContext.Current.Site.ID))
            {
                using (SPWeb spWeb = currentSite.OpenWeb())
                {
                    bool RestoreValue = spWeb.AllowUnsafeUpdates;
                    try
                    {
                        spWeb.AllowUnsafeUpdates = true;
                        SPSecurity.CatchAccessDeniedException = false;

                        using (SPLimitedWebPartManager manager = spWeb.GetLimitedWebPartManager(URLHelper.GetRelativeURL(WebPageURL), PersonalizationScope.Shared))
                        {
                            // Each grid part with a non-empty grid configuration is deserialized,
                            // given the new SelectedTheme, reserialized and saved one at a time.
                            // Parts with empty configuration are left untouched. An exception on
                            // one part ends the loop, and parts saved before it keep the new
                            // theme.
                            SPLimitedWebPartCollection collWebParts = manager.WebParts;
                            for (int i = 0; i < collWebParts.Count; i++)
                            {
                                if (collWebParts[i] is WeltetiaDataGridWebPart dataGridWebPart)
                                {
                                    if (!string.IsNullOrEmpty(dataGridWebPart.WP_GridConfiguration))
                                    {
                                        DataGridConfiguration config = Newtonsoft.Json.JsonConvert.DeserializeObject<DataGridConfiguration>(dataGridWebPart.WP_GridConfiguration);
                                        config.SelectedTheme = themeName;
                                        dataGridWebPart.WP_GridConfiguration = Newtonsoft.Json.JsonConvert.SerializeObject(config);
                                        manager.SaveChanges((System.Web.UI.WebControls.WebParts.WebPart)dataGridWebPart);
                                    }
                                }
                            }

                        }
                    }
                    finally
                    {
                        SPSecurity.CatchAccessDeniedException = CatchAccessDeniedException;
                        spWeb.AllowUnsafeUpdates = RestoreValue;
                    }
                }
            }
        }

        public static string IsPageCheckedOut()
        {
            bool CatchAccessDeniedException = SPSecurity.CatchAccessDeniedException;
            // CheckedOutUser is always written inside quotes, so the placeholder null arrives as
            // the text "null", not a JSON null.
            string jsonFormat = "{{\"IsPageCheckedOut\":{0},\"CheckedOutUser\":\"{1}\"}}";

            try
            {
                SPSecurity.CatchAccessDeniedException = false;
                var fileToCheck = SPContext.Current.Web.GetFile(HttpContext.Current.Request.Url.AbsolutePath);
                // Only files in lists that force check-out are examined. A missing file, a file
                // without a list item, or a list without forced check-out falls through to the
                // true result.
                if (fileToCheck.Exists && fileToCheck.Item != null && fileToCheck.Item.ParentList.ForceCheckout)
                {
                    // A file that is not checked out gives false.
                    if (fileToCheck.CheckOutType == SPFile.SPCheckOutType.None)
                    { return string.Format(jsonFormat, "false", "null"); }
                    else
                    {
                        var currentUserSid = SPContext.Current.Web.CurrentUser.Sid;
                        var fileCheckedOutSid = fileToCheck.CheckedOutByUser.Sid;
                        // A check-out by another user, compared by SID, gives false with that
                        // user's login name. Each backslash in the name becomes four.
                        if (currentUserSid != fileCheckedOutSid)
                        {
                            return string.Format(jsonFormat, "false", fileToCheck.CheckedOutByUser.LoginName.Replace("\\", "\\\\\\\\"));
                        }
                    }
                }
            }
            catch { }
            finally
            {
                // Any exception is swallowed by the empty catch, so errors also end in the true
                // result. The flag is restored in every case.
                SPSecurity.CatchAccessDeniedException = CatchAccessDeniedException;
            }

            // Reached when the current user holds the check-out, when no check applies, or after
            // an exception.
            return string.Format(jsonFormat, "true", "null");
        }

        /// <summary>
        /// Takes the page address from the HostURL request value, else pageURL, else the request's
        /// own absolute URI. The last fallback is never null. The chosen value is then
        /// percent-unescaped.
        /// </summary>
        public static string GetWebPartPageURL()
        {
            string pageURL = HttpContext.Current.Request["HostURL"];
            pageURL = (pageURL == null) ? HttpContext.Current.Request["pageURL"] : pageURL;
            pageURL = (pageURL == null) ? HttpContext.Current.Request.Url.AbsoluteUri : pageURL;
            return Uri.UnescapeDataString(pageURL);
        }
    }
}
