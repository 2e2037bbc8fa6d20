/*
 * Installs and activates the product's features as SharePoint does when the solution is
 * deployed. Until the charts part (001) builds, the farm feature's work is done here through the
 * product's own code: the language settings, the trial's installation time and the install record.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Weltetia.Common;
using Weltetia.Licensing;
using Weltetia.Localization;

namespace Weltetia.Host
{
    public static class HostFeatures
    {
        public static void Activate()
        {
            SPFarm farm = SPFarm.Local;
            if (farm.FeatureDefinitions[LicensingHelper.DataPartsFeatureID] == null)
            {
                farm.FeatureDefinitions.Add(new SPFeatureDefinition(LicensingHelper.DataPartsFeatureID, "WeltetiaChartsWP",
                    typeof(LicensingHelper).Assembly.GetName().Version, SPFeatureScope.Farm, null));
            }
            if (farm.Features[LicensingHelper.DataPartsFeatureID] != null)
            {
                return;
            }
            farm.Features.Add(LicensingHelper.DataPartsFeatureID);

            var languageSettings = new LanguageSettings();
            if (!languageSettings.IfObjectExist())
            {
                languageSettings.CreatePersistedObject();
            }
            LicensingHelper.SetInstallationTime(WeltetiaProductType.WeltetiaCharts, DateTime.Now, SPAdministrationWebApplication.Local);
            LicensingHelper.SetFreshInstallFlag(WeltetiaProductType.WeltetiaCharts, SPAdministrationWebApplication.Local, true, false);
        }
    }
}
