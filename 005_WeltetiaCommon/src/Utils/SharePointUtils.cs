using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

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
    }
}
