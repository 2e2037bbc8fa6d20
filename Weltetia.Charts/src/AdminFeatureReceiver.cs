/*
 * Runs when the feature is activated. It makes sure the stored language settings exist and records
 * the install time on the local Central Administration web application. It then sets fresh-install
 * flags according to licence counts. If the ChartsLib store is empty, licences from an older store
 * named by a fixed GUID are copied in under "WeltetiaCharts". The other receiver hooks do nothing.
 */
using System;
using System.Security.Permissions;
using Weltetia.Charts.Business.Helpers;
using Weltetia.Licensing;
using Weltetia.Common;
using Weltetia.Licensing.Base;
using Weltetia.Localization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using Weltetia.Charts;


namespace Weltetia.Charts
{
    public class AdminFeatureReceiver : SPFeatureReceiver
    {
        public Type GetWebPartType()
        {
            return typeof(WeltetiaChartWebPart);
        }

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            var langSettings = new LanguageSettings();
            // The settings are created only when missing, so reactivating keeps the settings that
            // already exist.
            if (!langSettings.IfObjectExist())
            {
                langSettings.CreatePersistedObject();
            }

            // Written on every activation using local time, so each reactivation moves the
            // recorded install time forward.
            LicensingHelper.SetInstallationTime(WeltetiaProductType.WeltetiaCharts, DateTime.Now, SPAdministrationWebApplication.Local);
            // The flag is first set with (true, false). The branches below may set it again with
            // other values after the licence checks.
            LicensingHelper.SetFreshInstallFlag(WeltetiaProductType.WeltetiaCharts, SPAdministrationWebApplication.Local
                                                        , true, false);

            int licenseCount = LicensingHelper.GetWeltetiaLicenseCount(WeltetiaProductType.WeltetiaCharts);
            // The import step runs only when ChartsLib has no licences, so a later activation
            // skips it once licences are present.
            if (licenseCount == 0)
            {
                var licenseHelper =
                    new LicenseOperationsHelper(new Guid("73216637-01C1-4A6D-8864-D0C87A01FC2D"));

                var allChartsLicenses = licenseHelper.GetAllLicense();

                // licenseCount now holds the older store's count. For example, if two licences are
                // found, the count becomes 2, both are imported, and control goes to the else
                // chain below.
                licenseCount = allChartsLicenses.Count;
                foreach (var chartLic in allChartsLicenses)
                {
                    LicensingHelper.ImportLicense(chartLic.LicenseKey, chartLic.ServerName
                                                              , chartLic.ServerId, chartLic.IsLicenseImported,
                                                              chartLic.ActivationDate, "WeltetiaCharts",
                                                              chartLic.LicenseType, chartLic.LicenseIssuedFor,
                                                              chartLic.TrialPeriod, SPAdministrationWebApplication.Local);

                }
            }

            // Zero here means neither store held a licence, so ChartsLib's flag is set again with
            // (false, false).
            if (licenseCount == 0)
            {
                LicensingHelper.SetFreshInstallFlag(WeltetiaProductType.WeltetiaCharts
                                                    , SPAdministrationWebApplication.Local
                                                    , false, false);
            }
            else
                if (licenseCount > 0 &&
                    LicensingHelper.IsTrialOrStandard(
                        LicensingHelper.GetLatestLicense(WeltetiaProductType.WeltetiaCharts)))
                {
                    LicensingHelper.SetFreshInstallFlag(WeltetiaProductType.WeltetiaCharts
                                                        , SPAdministrationWebApplication.Local
                                                        , false, true);
                }
                else if (LicensingHelper.GetWeltetiaLicenseCount(WeltetiaProductType.WeltetiaCharts) > 0 && LicensingHelper.GetWeltetiaLicenseCount(WeltetiaProductType.WeltetiaFilter) == 0)
                {
                    LicensingHelper.SetFreshInstallFlag(WeltetiaProductType.WeltetiaFilter
                                                        , SPAdministrationWebApplication.Local
                                                        , false, true);

                }
                else if (LicensingHelper.GetWeltetiaLicenseCount(WeltetiaProductType.WeltetiaCharts) > 0 && LicensingHelper.GetWeltetiaLicenseCount(WeltetiaProductType.WeltetiaFilter) > 0
                    && LicensingHelper.GetWeltetiaLicenseCount(WeltetiaProductType.WeltetiaDataGrid) == 0)
                {
                    LicensingHelper.SetFreshInstallFlag(WeltetiaProductType.WeltetiaDataGrid
                                                        , SPAdministrationWebApplication.Local
                                                        , false, true);

                }

        }

        /// <summary>
        /// Deactivating leaves the settings, install time and licences set during activation
        /// unchanged.
        /// </summary>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
        }

        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }

    }
}
