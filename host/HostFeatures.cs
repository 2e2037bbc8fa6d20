/*
 * Installs and activates the product's features as SharePoint does when the solution is
 * deployed: the farm feature (AdminFeatureReceiver: language settings, the trial's installation
 * time, install flags) and the site feature (FeatureReceiver: the charts' lists).
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Weltetia.Charts;
using Weltetia.Licensing;

namespace Weltetia.Host
{
    public static class HostFeatures
    {
        private static readonly Guid SiteFeatureId = new Guid("5d3c7a0e-2f4b-4c57-9d1e-8a6f0b2c4e91");

        public static void Activate(SPSite site)
        {
            SPFarm farm = SPFarm.Local;
            // The SharePoint build this host stands in for (2013: its pages load core.js from
            // _layouts without a language folder).
            farm.BuildVersion = new Version(15, 0, 0, 0);
            Version version = typeof(WeltetiaChartWebPart).Assembly.GetName().Version;
            if (farm.FeatureDefinitions[LicensingHelper.DataPartsFeatureID] == null)
            {
                farm.FeatureDefinitions.Add(new SPFeatureDefinition(LicensingHelper.DataPartsFeatureID, "WeltetiaChartsWP",
                    version, SPFeatureScope.Farm, typeof(AdminFeatureReceiver)));
                farm.FeatureDefinitions.Add(new SPFeatureDefinition(SiteFeatureId, "WeltetiaChartsSite",
                    version, SPFeatureScope.Site, typeof(FeatureReceiver)));
            }
            if (farm.Features[LicensingHelper.DataPartsFeatureID] == null)
            {
                farm.Features.Add(LicensingHelper.DataPartsFeatureID);
            }
            if (site.Features[SiteFeatureId] == null)
            {
                site.Features.Add(SiteFeatureId);
            }
        }
    }
}
