using System;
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
    }
}
