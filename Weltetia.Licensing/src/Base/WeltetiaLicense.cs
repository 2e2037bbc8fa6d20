/*
 * A licence record for one server, with its key, its parsed product, licence, server and
 * trial-period values, and its surrender details. The keyed constructor validates the key against
 * an identifier derived from the farm ID and takes the first parsed entry. The ParseKey
 * constructor maps an already-parsed entry without validating it. The string-label constructor
 * maps display labels, sets no issue date or WFE count, and fixes the trial period at NeverExpire.
 * Dates and counts are kept as strings.
 */
using System;
using System.Security;
using Weltetia.Licensing.Validator;
using Weltetia.Localization;
using Weltetia.Common;
using Weltetia.Common.Utils;

namespace Weltetia.Licensing.Base
{
    public class WeltetiaLicense
    {
        public WeltetiaProductType ProductType { get; set; }
        public string LicenseIssueDate { get; set; }
        public string WFECount { get; set; }
        public string ActivationDate { get; set; }
        public string ExpirationDate { get; set; }
        public string ServerName { get; set; }
        public string ServerId { get; set; }
        public string LicenseKey { get; set; }

        public WeltetiaLicenseType CollabLicenseType { get; set; }
        public WeltetiaServerType ServerType { get; set; }
        public WeltetiaTrialPeriod CollabTrialPeriod { get; set; }

        public bool IsLicenseImported { get; set; }
        public bool IsTrialExpired { get; set; }

        /// <summary>
        /// No constructor here sets IsSurrendered, SurrenderId or SurrenderDate, so a caller has to
        /// assign them.
        /// </summary>
        public bool IsSurrendered { get; set; }
        public string SurrenderId { get; set; }
        public string SurrenderDate { get; set; }

        public WeltetiaLicense()
        {
        }

        public WeltetiaLicense(string LicenseKey, string ServerName, string ServerGuid, bool IsImported, string ActivationDate)
        {
            this.LicenseKey = LicenseKey;
            this.ServerName = ServerName;
            this.ServerId = ServerGuid;
            this.IsLicenseImported = IsImported;
            this.ActivationDate = ActivationDate;
            // The MD5 hash of the farm ID string goes to the Guid string constructor, which throws
            // FormatException if the hash text is not a valid Guid format. Only parsed[0] is read,
            // so an empty result array throws IndexOutOfRangeException here.
            ParseKey[] parsed = new clsValidator(new Guid(EncryptionHelper.GetMd5Hash(SharePointUtils.GetFarmID().ToString()))).ValidateKey(LicenseKey);
            // Enum casts don't check range, so a parsed number with no matching member is stored
            // as it is.
            this.ProductType = (WeltetiaProductType)parsed[0].ProductType;
            this.CollabLicenseType = (WeltetiaLicenseType)parsed[0].LicenseType;
            this.ServerType = (WeltetiaServerType)parsed[0].ServerType;
            this.CollabTrialPeriod = (WeltetiaTrialPeriod)parsed[0].TrialPeriod;
            this.LicenseIssueDate = LicensingHelper.GetFormattedDate(parsed[0].LicenseIssueDate);
            this.WFECount = parsed[0].WFECount.ToString();
        }

        /// <summary>
        /// Does the same field mapping as the keyed constructor but skips validation, so the caller
        /// must pass an entry that was already checked.
        /// </summary>
        public WeltetiaLicense(string LicenseKey, string ServerName, string ServerGuid, bool IsImported, string ActivationDate, ParseKey parsed)
        {
            this.LicenseKey = LicenseKey;
            this.ServerName = ServerName;
            this.ServerId = ServerGuid;
            this.IsLicenseImported = IsImported;
            this.ActivationDate = ActivationDate;
            this.ProductType = (WeltetiaProductType)parsed.ProductType;
            this.CollabLicenseType = (WeltetiaLicenseType)parsed.LicenseType;
            this.ServerType = (WeltetiaServerType)parsed.ServerType;
            this.CollabTrialPeriod = (WeltetiaTrialPeriod)parsed.TrialPeriod;
            this.LicenseIssueDate = LicensingHelper.GetFormattedDate(parsed.LicenseIssueDate);
            this.WFECount = parsed.WFECount.ToString();
        }

        public WeltetiaLicense(string LicenseKey, string ServerName, string ServerGuid, bool IsImported, string ActivationDate, string productType, string licenseType, string serverType, string trialPeriod)
        {
            this.LicenseKey = LicenseKey;
            this.ServerName = ServerName;
            this.ServerId = ServerGuid;
            this.IsLicenseImported = IsImported;
            this.ActivationDate = ActivationDate;
            // Only "WeltetiaCharts" is recognised; any other product string leaves ProductType at
            // zero.
            if (productType == "WeltetiaCharts")
                this.ProductType = WeltetiaProductType.WeltetiaCharts;
            // The label "Standard" maps to Licensed, not to the Standard member, and "Preview"
            // maps to Trial. Any other label leaves CollabLicenseType at 0, which no member of the
            // enum defines.
            switch (licenseType)
            {
                case "Standard":
                    this.CollabLicenseType = WeltetiaLicenseType.Licensed;
                    break;
                case "Preview":
                    this.CollabLicenseType = WeltetiaLicenseType.Trial;
                    break;
            }
            // A label other than these two leaves ServerType at 0, and no member is 0. WebFrontEnd
            // can't be reached from a label.
            switch (serverType)
            {
                case "Production Server":
                    this.ServerType = WeltetiaServerType.Production;
                    break;
                case "Development Server":
                    this.ServerType = WeltetiaServerType.Development;
                    break;
            }
            this.CollabTrialPeriod = WeltetiaTrialPeriod.NeverExpire;
        }
    }
}
