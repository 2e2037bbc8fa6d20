/*
 * The licence store of one product: a farm persisted object whose id is the product's GUID and
 * whose name comes from the licensing globals. It keeps the product's licences and the install
 * record as serialised text; the installation times are the farm's, kept in the charts' store
 * for every product. Changes are held in memory until Save or SaveInstallFlag writes the objects
 * back to the farm; a product with no store (the empty GUID) keeps nothing.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint.Administration;
using Weltetia.Common;
using Weltetia.Common.Utils;
using Weltetia.Licensing.Base;
using Weltetia.Licensing.Globals;

namespace Weltetia.Licensing
{
    public class LicenseOperationHelper
    {
        private readonly LicenseStore store;
        private readonly LicenseStore timesStore;
        private readonly Dictionary<WeltetiaProductType, DateTime> installationTimes;

        public List<WeltetiaLicense> Licenses { get; private set; }

        /// <summary>
        /// The install record that the central administration's selection dialog reads.
        /// </summary>
        public WeltetiaInstall SelectionDialogInCA { get; set; }

        public LicenseOperationHelper(string productGuid)
        {
            store = Open(productGuid);
            timesStore = productGuid == WeltetiaLicensingPersistedObjectId.WeltetiaCharts ? store : Open(WeltetiaLicensingPersistedObjectId.WeltetiaCharts);

            Licenses = string.IsNullOrEmpty(store.LicenseDetails)
                ? new List<WeltetiaLicense>()
                : Utils.DeserializeObject<List<WeltetiaLicense>>(store.LicenseDetails);
            installationTimes = string.IsNullOrEmpty(timesStore.InstallationTimes)
                ? new Dictionary<WeltetiaProductType, DateTime>()
                : Utils.DeserializeObject<Dictionary<WeltetiaProductType, DateTime>>(timesStore.InstallationTimes);
            SelectionDialogInCA = string.IsNullOrEmpty(store.InstallFlag)
                ? new WeltetiaInstall()
                : Utils.DeserializeObject<WeltetiaInstall>(store.InstallFlag);
        }

        /// <summary>
        /// The recorded installation time of the product, or DateTime.MaxValue when none is recorded.
        /// </summary>
        public DateTime GetInstallationTime(WeltetiaProductType productType)
        {
            DateTime time;
            return installationTimes.TryGetValue(productType, out time) ? time : DateTime.MaxValue;
        }

        /// <summary>
        /// Records the installation time; true when it differs from the one recorded.
        /// </summary>
        public bool SetInstallationTime(WeltetiaProductType productType, DateTime installationTime)
        {
            if (GetInstallationTime(productType) == installationTime)
            {
                return false;
            }
            installationTimes[productType] = installationTime;
            return true;
        }

        /// <summary>
        /// True when no install record is stored yet, so that the caller saves the first one.
        /// </summary>
        public bool SetFreshInstallFlag()
        {
            return string.IsNullOrEmpty(store.InstallFlag);
        }

        public void Save()
        {
            store.LicenseDetails = Utils.SerializeObject(Licenses);
            timesStore.InstallationTimes = Utils.SerializeObject(installationTimes);
            if (store.Id != Guid.Empty)
            {
                store.Update();
            }
            if (timesStore != store)
            {
                timesStore.Update();
            }
        }

        public void Save(SPWebApplication webApp)
        {
            Save();
        }

        public void SaveInstallFlag()
        {
            store.InstallFlag = Utils.SerializeObject(SelectionDialogInCA);
            if (store.Id != Guid.Empty)
            {
                store.Update();
            }
        }

        public void SaveInstallFlag(SPWebApplication webApp)
        {
            SaveInstallFlag();
        }

        private static LicenseStore Open(string productGuid)
        {
            Guid id = new Guid(productGuid);
            return SPFarm.Local.GetObject(id) as LicenseStore ?? new LicenseStore(GetStoreName(productGuid), SPFarm.Local, id);
        }

        private static string GetStoreName(string productGuid)
        {
            switch (productGuid)
            {
                case WeltetiaLicensingPersistedObjectId.WeltetiaGrid:
                    return WeltetiaLicensingPersistedObjectName.WeltetiaGrid;
                case WeltetiaLicensingPersistedObjectId.WeltetiaFilter:
                    return WeltetiaLicensingPersistedObjectName.WeltetiaFilter;
                default:
                    return WeltetiaLicensingPersistedObjectName.WeltetiaCharts;
            }
        }

        /// <summary>
        /// Object stored in the farm's configuration store.
        /// </summary>
        private class LicenseStore : SPPersistedObject
        {
            [Persisted]
            public string LicenseDetails;
            [Persisted]
            public string InstallationTimes;
            [Persisted]
            public string InstallFlag;

            public LicenseStore() { }
            public LicenseStore(string name, SPPersistedObject parent, Guid id)
                : base(name, parent, id) { }
        }
    }
}
