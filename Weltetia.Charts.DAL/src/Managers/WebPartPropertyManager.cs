/*
 * Stores a chart's provider and chart configuration as JSON text in two string properties of a web
 * part on a SharePoint page, and reads them back. SaveChanges serializes an object and passes it
 * to SaveWebPart; GetChanges reads the text through GetWebPart and deserializes it. Both find the
 * page through GetWebPartPageURL, open it with a shared-scope SPLimitedWebPartManager and reach
 * WP_ProviderConfiguration and WP_ChartConfiguration by reflection, so the web part class must
 * expose properties with exactly those names. IsPageCheckedOut separately reports, as JSON text,
 * whether the current user may edit the page.
 */
using Weltetia.Charts.DAL.Charts;
using Weltetia.Charts.DAL.Providers;
using Weltetia.Common.Utils;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Web;
using System.Web.Caching;
using System.Web.UI.WebControls.WebParts;
using WebPart = Microsoft.SharePoint.WebPartPages.WebPart;

namespace Weltetia.Charts.DAL.Managers
{
    public static class WebPartPropertyManager
    {
        public enum ConfigurationType
        {
            ProviderConfiguration,
            ChartConfiguration
        }

        private const string ProviderConfigCookiePrefix = "CCSPProviderConfig-";
        public const string ChartConfigurationCookiePrefix = "CCSPChartConfiguration-";


        /// <summary>
        /// An object not of the type that Type names is ignored without error; the result is 0 in
        /// every case.
        /// </summary>
        public static int SaveChanges(object Configuration, ConfigurationType Type)
        {
            switch (Type)
            {
                case ConfigurationType.ProviderConfiguration:
                    {
                        var config = Configuration as ProviderConfiguration;
                        if (config != null)
                        {
                            var json = JsonConvert.SerializeObject(config);
                            SaveWebPart(config.WebPartId, json, ConfigurationType.ProviderConfiguration);
                        }
                        break;
                    }
                case ConfigurationType.ChartConfiguration:
                    {
                        var config = Configuration as ChartConfiguration;
                        if (config != null)
                        {
                            var json = JsonConvert.SerializeObject(config);
                            SaveWebPart(config.WebPartId, json, ConfigurationType.ChartConfiguration);
                        }
                        break;
                    }
            }

            return 0;
        }

        /// <summary>
        /// Returns null when the stored text is empty or Type matches no case; callers cast the
        /// result to the type Type names.
        /// </summary>
        public static object GetChanges(string WebPartId, ConfigurationType Type)
        {
            object configuration = null;
            var webpartConfig = string.Empty;
            switch (Type)
            {
                case ConfigurationType.ProviderConfiguration:
                    {
                        webpartConfig = GetWebPart(WebPartId, ConfigurationType.ProviderConfiguration);
                        if (!string.IsNullOrEmpty(webpartConfig))
                        {
                            // The requested id overwrites whatever WebPartId the JSON held; for
                            // charts ProviderName gets the same id too.
                            configuration = JsonConvert.DeserializeObject<ProviderConfiguration>(webpartConfig);
                            ((ProviderConfiguration)configuration).WebPartId = WebPartId;
                        }
                        break;
                    }
                case ConfigurationType.ChartConfiguration:
                    {
                        webpartConfig = GetWebPart(WebPartId, ConfigurationType.ChartConfiguration);
                        if (!string.IsNullOrEmpty(webpartConfig))
                        {
                            configuration = JsonConvert.DeserializeObject<ChartConfiguration>(webpartConfig);
                            ((ChartConfiguration)configuration).ProviderName = WebPartId;
                            ((ChartConfiguration)configuration).WebPartId = WebPartId;
                        }
                        break;
                    }
            }
            return configuration;


        }

        private static string GetWebPart(string WebPartId, ConfigurationType ConfigType)
        {
            var webPartConfig = string.Empty;
            var pageURL = GetWebPartPageURL();
            if (pageURL.Contains("/FCJSExporter.aspx?"))
            {
                pageURL = HttpUtility.UrlDecode(pageURL.Split('&')[1].Split('=')[1].Split(',')[0]).Split(',')[0].Split(new char[] { ':' }, 2)[1].Replace("\"", "");
            }

            using (SPSite site = new SPSite(SPContext.Current.Site.ID))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    bool allow = web.AllowUnsafeUpdates;
                    web.AllowUnsafeUpdates = true;
                    try
                    {
                        using (SPLimitedWebPartManager xWebPartManager = web.GetLimitedWebPartManager(URLHelper.GetRelativeURL(pageURL), PersonalizationScope.Shared))
                        {
                            using (SPWeb webpartWeb = xWebPartManager.Web)
                            {
                                WebPart webPartToUpdate = xWebPartManager.WebParts[WebPartId] as WebPart;
                                if (webPartToUpdate != null)
                                {
                                    switch (ConfigType)
                                    {
                                        case ConfigurationType.ProviderConfiguration:
                                            // GetProperty gives null when the type has no such
                                            // property, making GetValue throw; a non-string value
                                            // becomes null through the as cast.
                                            webPartConfig = (webPartToUpdate.GetType().GetProperty("WP_ProviderConfiguration").GetValue(webPartToUpdate, null) as string);
                                            break;
                                        case ConfigurationType.ChartConfiguration:
                                            webPartConfig = (webPartToUpdate.GetType().GetProperty("WP_ChartConfiguration").GetValue(webPartToUpdate, null) as string);
                                            break;
                                    }
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Restored in finally, so a failed lookup still leaves the web's setting
                        // as it was.
                        web.AllowUnsafeUpdates = allow;
                    }
                }
            }

            return webPartConfig;
        }

        /// <summary>
        /// An id not on the page gives a null web part, and the reflection call in SetProperty then
        /// throws.
        /// </summary>
        private static void SaveWebPart(string WebPartId, string Value, ConfigurationType ConfigType)
        {
            var pageURL = GetWebPartPageURL();

            bool oldCatch = SPSecurity.CatchAccessDeniedException;
            using (SPSite site = new SPSite(SPContext.Current.Site.ID))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    bool allow = web.AllowUnsafeUpdates;
                    web.AllowUnsafeUpdates = true;
                    // With this off, an access-denied failure reaches the caller as an exception
                    // instead of SharePoint's own access-denied handling; the old value returns in
                    // finally.
                    SPSecurity.CatchAccessDeniedException = false;

                    try
                    {
                        using (SPLimitedWebPartManager xWebPartManager = web.GetLimitedWebPartManager(URLHelper.GetRelativeURL(pageURL), PersonalizationScope.Shared))
                        {
                            using (SPWeb webpartWeb = xWebPartManager.Web)
                            {
                                WebPart webPartToUpdate = xWebPartManager.WebParts[WebPartId] as WebPart;
                                webPartToUpdate = SetProperty(webPartToUpdate, Value, ConfigType);
                                xWebPartManager.SaveChanges(webPartToUpdate);
                            }
                        }
                    }
                    finally
                    {
                        web.AllowUnsafeUpdates = allow;
                        SPSecurity.CatchAccessDeniedException = oldCatch;
                    }
                }
            }
        }

        /// <summary>
        /// Sets the property on the web part's runtime type; a ConfigType outside the two cases
        /// leaves the web part unchanged.
        /// </summary>
        private static WebPart SetProperty(WebPart webPart, string Value, ConfigurationType ConfigType)
        {
            switch (ConfigType)
            {
                case ConfigurationType.ProviderConfiguration:
                    webPart.GetType().GetProperty("WP_ProviderConfiguration").SetValue(webPart, Value, null);
                    break;
                case ConfigurationType.ChartConfiguration:
                    webPart.GetType().GetProperty("WP_ChartConfiguration").SetValue(webPart, Value, null);
                    break;
            }
            return webPart;
        }

        /// <summary>
        /// IsPageCheckedOut is false only when the page's list forces checkout and the page is
        /// either not checked out or checked out by another user; everything else, including a
        /// swallowed exception, gives true.
        /// </summary>
        public static string IsPageCheckedOut()
        {
            var oldCatch = SPSecurity.CatchAccessDeniedException;
            // Doubled braces are literal braces for string.Format; the user slot sits inside
            // quotes, so "null" arrives as text, not a JSON null.
            var result = @"{{""IsPageCheckedOut"":{0},""CheckedOutUser"":""{1}""}}";
            SPFile file;
            try
            {
                SPSecurity.CatchAccessDeniedException = false;
                file = SPContext.Current.Web.GetFile(System.Web.HttpContext.Current.Request.Url.AbsolutePath);
                if (file.Exists && file.Item != null && file.Item.ParentList.ForceCheckout)
                {
                    if (file.CheckOutType == SPFile.SPCheckOutType.None)
                    {
                        return string.Format(result, "false", "null");
                    }
                    var currentUserSid = SPContext.Current.Web.CurrentUser.Sid;
                    var checkOutUserSid = file.CheckedOutByUser.Sid;
                    if (currentUserSid != checkOutUserSid)
                        return string.Format(result, "false", file.CheckedOutByUser.LoginName.Replace("\\", "\\\\\\\\"));
                }
            }
            catch
            {
            }
            finally
            {
                SPSecurity.CatchAccessDeniedException = oldCatch;
            }
            return string.Format(result, "true", "null");
        }

        /// <summary>
        /// Order of preference is the HostURL request value, then pageURL, then the request's own
        /// URI; the indexer searches query string, form, cookies and server variables.
        /// </summary>
        public static string GetWebPartPageURL()
        {
            var pageURL = HttpContext.Current.Request["HostURL"];
            pageURL = (pageURL == null) ? HttpContext.Current.Request["pageURL"] : pageURL;
            pageURL = (pageURL == null) ? HttpContext.Current.Request.Url.AbsoluteUri : pageURL;
            return Uri.UnescapeDataString(pageURL);
        }

    }
}
