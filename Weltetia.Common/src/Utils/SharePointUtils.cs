using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Server.UserProfiles;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI.WebControls.WebParts;

namespace Weltetia.Common.Utils
{
    public static class SharePointUtils
    {
        public static Guid GetFarmID()
        {
            return SPFarm.Local.Id;
        }

        /// <summary>
        /// The version of the installed feature definition, or null when the farm has none.
        /// </summary>
        public static Version GetFeatureVersion(Guid featureId)
        {
            SPFeatureDefinition definition = SPFarm.Local.FeatureDefinitions[featureId];
            return definition == null ? null : definition.Version;
        }

        /// <summary>
        /// The login name in the form the web application knows its users by: claims encoded
        /// ("i:0#.w|domain\user") under claims authentication, plain ("domain\user") otherwise.
        /// </summary>
        public static string GetModifiedLoginName(string loginName, bool useClaimsAuthentication)
        {
            int separator = loginName.IndexOf('|');
            string plainName = separator < 0 ? loginName : loginName.Substring(separator + 1);
            return useClaimsAuthentication ? (separator < 0 ? "i:0#.w|" + plainName : loginName) : plainName;
        }

        public static bool IsExternalList(this SPList list)
        {
            return list.HasExternalDataSource;
        }

        public static bool IsDocumentLibrary(this SPList list)
        {
            return list.BaseType == SPBaseType.DocumentLibrary;
        }

        /// <summary>
        /// The path of a file in a SharePoint folder (_layouts, _CONTROLTEMPLATES) as the farm
        /// serves it: this farm keeps the folder's files directly in it, with no version folder.
        /// </summary>
        public static string UpdatePath(string path, string folder)
        {
            return path;
        }

        /// <summary>
        /// The URL of the current request's web.
        /// </summary>
        public static string GetCurrentWebSiteUrl()
        {
            return SPContext.Current.Web.Url;
        }

        /// <summary>
        /// The server-relative URL of a page, as the web part pages are found by.
        /// </summary>
        public static string GetPageURL(string url)
        {
            return URLHelper.GetRelativeURL(url);
        }

        /// <summary>
        /// Whether the current user may edit the page at this path, as the wizard reads it:
        /// {"IsPageCheckedOut":false,"CheckedOutUser":"..."} when another user has it checked out.
        /// </summary>
        public static string GetPageCheckoutInfo(string pageUrl)
        {
            bool catchAccessDeniedException = SPSecurity.CatchAccessDeniedException;
            string jsonFormat = "{{\"IsPageCheckedOut\":{0},\"CheckedOutUser\":\"{1}\"}}";
            try
            {
                SPSecurity.CatchAccessDeniedException = false;
                SPFile file = SPContext.Current.Web.GetFile(pageUrl);
                if (file.Exists && file.Item != null && file.Item.ParentList.ForceCheckout)
                {
                    if (file.CheckOutType == SPFile.SPCheckOutType.None)
                        return string.Format(jsonFormat, "false", "null");
                    if (SPContext.Current.Web.CurrentUser.Sid != file.CheckedOutByUser.Sid)
                        return string.Format(jsonFormat, "false", file.CheckedOutByUser.LoginName.Replace("\\", "\\\\\\\\"));
                }
            }
            catch { }
            finally
            {
                SPSecurity.CatchAccessDeniedException = catchAccessDeniedException;
            }
            return string.Format(jsonFormat, "true", "null");
        }

        public static Version GetSharePointVersion()
        {
            return SPFarm.Local.BuildVersion;
        }

        /// <summary>
        /// The title of the web part with this id on the page.
        /// </summary>
        public static string GetWebPartTitle(string pageUrl, string webPartId)
        {
            using (SPLimitedWebPartManager manager = SPContext.Current.Web.GetLimitedWebPartManager(URLHelper.GetRelativeURL(pageUrl), PersonalizationScope.Shared))
            {
                System.Web.UI.WebControls.WebParts.WebPart webPart = manager.WebParts[webPartId];
                return webPart == null ? string.Empty : webPart.Title;
            }
        }

        /// <summary>
        /// The web parts on the page.
        /// </summary>
        public static List<System.Web.UI.WebControls.WebParts.WebPart> GetWebPartsInPage(string pageUrl)
        {
            using (SPLimitedWebPartManager manager = SPContext.Current.Web.GetLimitedWebPartManager(URLHelper.GetRelativeURL(pageUrl), PersonalizationScope.Shared))
            {
                return manager.WebParts.Cast<System.Web.UI.WebControls.WebParts.WebPart>().ToList();
            }
        }

        /// <summary>
        /// The properties of the farm's user profiles (those GetUserProperty reads).
        /// </summary>
        public static IEnumerable<string> GetUserProfileProperties()
        {
            UserProfileManager manager = new UserProfileManager(SPServiceContext.GetContext(SPContext.Current.Site));
            return manager.Properties.Cast<Property>().Select(p => p.Name).ToList();
        }

        /// <summary>
        /// A property of the user's profile; empty when the user has no profile or the profile
        /// no value for the property.
        /// </summary>
        public static string GetUserProperty(string loginName, string propertyName)
        {
            UserProfileManager manager = new UserProfileManager(SPServiceContext.GetContext(SPContext.Current.Site));
            object value = manager.UserExists(loginName) ? manager.GetUserProfile(loginName)[propertyName].Value : null;
            return value == null ? string.Empty : value.ToString();
        }
    }
}
