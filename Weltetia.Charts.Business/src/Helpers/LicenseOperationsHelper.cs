/*
 * Loads licence records kept as one serialised string in a farm-wide persisted object, which is
 * identified by the GUID given to the constructor. The constructor fetches that object from the
 * local farm's configuration store. GetAllLicense turns its text into WeltetiaLicense records, or
 * gives an empty list when the object or its text is missing.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint.Administration;
using Weltetia.Common.Utils;

namespace Weltetia.Charts.Business.Helpers
{
    /// <summary>
    /// One licence record in the serialised list; every field except the import flag is kept as
    /// text.
    /// </summary>
    public class WeltetiaLicense
    {
        public string ActivationDate;
        public string ServerName;
        public string ServerId;
        public string LicenseKey;
        public string LicenseType;
        public string TrialPeriod;
        public string LicenseIssuedFor;
        public bool IsLicenseImported;
    }

    public class LicenseOperationsHelper
    {
        Guid id;
        WeltetiaSPPersistedObject LicenseObject;

        public LicenseOperationsHelper(Guid id)
        {
            this.id = id;
            // The cast gives null when the farm has no object with this id, a case GetAllLicense
            // handles.
            LicenseObject =
                (WeltetiaSPPersistedObject)SPFarm.Local.GetObject(this.id);
        }

        public IList<WeltetiaLicense> GetAllLicense()
        {
            IList<WeltetiaLicense> licenses = null;
            if (LicenseObject != null)
            {
                if (String.IsNullOrEmpty(LicenseObject.LicenseDetails))
                    licenses = new List<WeltetiaLicense>();
                else
                    licenses = Utils.DeserializeObject<List<WeltetiaLicense>>(LicenseObject.LicenseDetails);
            }
            else
            {
                // When nothing is stored, a new object with the name "WeltetiaKeys" and the same id
                // is created under the farm and kept in the field, and an empty list is returned.
                LicenseObject = new WeltetiaSPPersistedObject(SPFarm.Local, id);
                licenses = new List<WeltetiaLicense>();
            }
            return licenses;
        }

        /// <summary>
        /// Object Stored in SharePoint Configuration database under Weltetia's Object Cache
        /// </summary>
        private class WeltetiaSPPersistedObject : SPPersistedObject
        {
            /// <summary>
            /// Only fields marked Persisted are saved with the object, so the whole licence list
            /// lives in this one string.
            /// </summary>
            [Persisted]
            public string LicenseDetails;
            /// <summary>
            /// SharePoint needs the parameterless constructor to rebuild the object when it reads
            /// it from the store.
            /// </summary>
            public WeltetiaSPPersistedObject() { }
            public WeltetiaSPPersistedObject(SPPersistedObject parent, Guid id)
                : base("WeltetiaKeys", parent, id) { }
        }
    }
}
