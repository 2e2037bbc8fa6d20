/*
 * Stores, validates and reports license keys for three add-on products, each kept in its own store
 * that a LicenseOperationHelper opens by product GUID. Adding a key runs CheckLicense first; then
 * a validator bound to the farm splits the key into one or more parsed keys, and each one becomes
 * a WeltetiaLicense whose expiry is its issue date plus its trial days before it is appended and
 * saved. CheckServerStatus picks the newest license for a server, matched by raw or hashed server
 * id, and turns it into a status. GetAllServerInformations, GetWizardEvaluationTitle and
 * GetServerLicenseStatus turn that status into labels, messages or codes. Dates pass between
 * methods as pipe-delimited strings that the GetFormattedDate overloads write and read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Weltetia.Licensing.Globals;
using Weltetia.Common;
using Weltetia.Common.Utils;
using Weltetia.Licensing.Base;
using System.Resources;
using System.Collections;
using System.Security;
using Microsoft.SharePoint.Administration;
using Weltetia.Localization;
using Weltetia.Licensing.Validator;
using WeltetiaProductType = Weltetia.Common.WeltetiaProductType;

namespace Weltetia.Licensing
{
    /// <summary>
    /// Holds no per-call state: every method opens a fresh LicenseOperationHelper for the product
    /// it needs, so changes made to a loaded license are lost unless that same helper's Save runs.
    /// The only shared state is the three static LanguageSettings fields below.
    /// </summary>
    public static class LicensingHelper
    {
        /// <summary>
        /// Built-in keys. IsPrivateKeysActivated compares them without regard to case to decide
        /// whether a key row is hidden or a message counts as the pro-trial variant.
        /// SetFreshInstallFlag adds three of them automatically, one per product.
        /// </summary>
        public const string CCSPFreeLicenseKeyV3 = "3911AL6CENZ2PWBEG7M0IMXP7CS4O899JMHEEIM";
        public const string CCSPProLicenseKeyV3 = "254L85ADB6ZS47AYV8B25L270YE4B0BDL2AACWU";
        public const string WeltetiaGridFreeLicenseKeyV4 = "1HSQ3CZPDZWOHAKAKQCMOBLU43U6N1K1BDNYJRNVLH6OATH0Y5NP";
        public const string WeltetiaGridProLicenseKeyV4 = "0HY0CG88C5607QRPJPX0PC4Y8KBP017VYXLBUF9NH209PBNL5MVT";
        public const string WeltetiaGridAndFilterProLicenseKeyV4 = "1GC6FZ27GLO61LWSGTSB9KV8RC65CSW7T2K71BQFXFKSWBSKM6O2";

        public const string WeltetiaFilterProLicenseKeyV4 = "0B4XKSEG2HJWJKK95RZIPPAEZH02376FY9BQ9CWV9L39MH0D6UAD";

        public const string WeltetiaChartFreeLicenseKeyV4 = "1S5DPX6E6IOZ4C0287AX1VJ8KL4QAL729HP2XJ9P6SQIIJ079QN0";
        public const string WeltetiaChartProLicenseKeyV4 = "09KYBCHH026VYCJ8N89ND5XQGU0S4Y6GCEWLAZ6076U8UR6CAV16";

        /// <summary>
        /// Added by SetFreshInstallFlag for WeltetiaCharts. It appears in the hide list of
        /// GetAllServerInformations but not in the pro-trial list of GetWizardEvaluationTitle, so a
        /// license with this key gets the plain pro message there.
        /// </summary>
        public const string DataPartsProKey = "06VF8YWGS2VXJNM5D0MP3W1JV5NV01NE0N5E5HZ1NB0W5P3KCZHH";

        /// <summary>
        /// All three instances are built with the same fixed value 1033. languageSettings supplies
        /// every common string in this class, while the DataGrid and Filter instances are read only
        /// for the product-specific "LicenseExpired" text in GetTrialMessage.
        /// </summary>
        private static LanguageSettings languageSettings = new LanguageSettings(1033);
        private static LanguageSettings LanguageSettingsDataGrid = new LanguageSettings(1033, Weltetia.Common.WeltetiaProductType.WeltetiaDataGrid);
        private static LanguageSettings LanguageSettingsFilter = new LanguageSettings(1033, Weltetia.Common.WeltetiaProductType.WeltetiaFilter);

        /// <summary>
        /// Licensing Version
        /// </summary>
        public static Version GetVersion
        {
            get
            {
                // Passes the validator library's LicenseVersion straight through; no value is
                // cached here.
                return Validator.LicenseVersion.GetVersion;
            }
        }

        /// <summary>
        /// Get DataParts feature id
        /// </summary>
        public static Guid DataPartsFeatureID
        {
            get
            {
                // A new Guid is parsed from the constant text on every read.
                // GetAllServerInformations uses it to look up the feature version it reports in
                // the meta block.
                return new Guid("9D89AAB7-508E-40D0-9EAA-CF94EFB50B96");
            }
        }

        #region AddLicense

        /// <summary>
        /// Adds a built-in key without the duplicate checks of CheckLicense; only
        /// SetFreshInstallFlag calls it, once per farm server. Each parsed key becomes a license
        /// issued and activated at ActivationDate, expiring ActivationDate plus its trial days, and
        /// is saved to its own product's store. ExpireDate reports the last computed expiry; if the
        /// validator yields no parsed keys it stays at the fallback of now plus two months.
        /// Example: a Days30 key activated now gives an expiry 30 days from now.
        /// </summary>
        private static void AddLicense(string Key, string ServerName, string ServerGuid, DateTime ActivationDate, out string ExpireDate)
        {
            int TrialDays = 0;
            // The pipe-delimited text is used both as the activation value passed to the
            // constructor and as the issue date.
            string SubDate = GetFormattedDate(ActivationDate);
            DateTime ExpDate = DateTime.Now.AddMonths(2);

            Guid farmId = SharePointUtils.GetFarmID();
            // The hash of the farm id is parsed back into a Guid, so GetMd5Hash must return text
            // that the Guid constructor accepts or this line throws. The same construction appears
            // in every method that validates or surrenders keys, which ties a key to one farm.
            var clsValidator = new clsValidator(new Guid(EncryptionHelper.GetMd5Hash(farmId.ToString())));

            // A single key can yield several parsed keys, each with its own ProductType, so one
            // key may write licenses into more than one product store.
            foreach (var parsedKey in clsValidator.ValidateKey(Key))
            {
                var License = new WeltetiaLicense(Key, ServerName, ServerGuid, false, SubDate,parsedKey);
                License.LicenseIssueDate = SubDate;
                TrialDays = GetTrialDays(License);
                ExpDate = ActivationDate.AddDays(TrialDays);
                License.ExpirationDate = GetFormattedDate(ExpDate);

                // The collection initializer calls Add on the Licenses collection the helper
                // already holds, so the new license is appended to the stored ones instead of
                // replacing them before Save writes the store.
                var licenseOperationHelper = new LicenseOperationHelper(GetProductGUID(parsedKey.ProductType)) { Licenses = { License } };
                licenseOperationHelper.Save();
            }
            // Only the expiry of the last parsed key survives, because ExpDate is overwritten on
            // each pass of the loop.
            ExpireDate = GetFormattedDate(ExpDate);
        }

        /// <summary>
        /// Public entry for adding a key typed or pasted by a user. CheckLicense decides the
        /// branch: Valid and No_ServerID keys are saved and a success response is returned, while
        /// invalid, surrendered, repeated or otherwise rejected keys return a failure response and
        /// nothing is saved. Only the Valid branch also resets the fresh-install record afterwards.
        /// </summary>
        public static WeltetiaLicenseResponse AddLicense(string Key, string ServerName, string ServerGuid, bool IsImported, string ActivationDate)
        {
            int TrialDays = 0;

            // Must run before anything is saved: it is the only place that rejects a key already
            // present in the store, so skipping it would let the same key be stored twice.
            WeltetiaLicenseStatus status = CheckLicense(Key, ServerGuid);

            var farmId = SharePointUtils.GetFarmID();
            var LicenseValidator = new clsValidator(new Guid(EncryptionHelper.GetMd5Hash(farmId.ToString())));
            WeltetiaLicense License;
            
            switch (status)
            {
                case WeltetiaLicenseStatus.Valid:

                    foreach (var parsedKey in LicenseValidator.ValidateKey(Key))
                    {
                        // For CCSP free and pro use cases there is no action regarding date or trial period
                        License = new WeltetiaLicense(Key, ServerName, ServerGuid, false, ActivationDate, parsedKey);

                        // Only these three types get a computed expiry here; Licensed and Standard
                        // keys keep whatever expiry the WeltetiaLicense constructor gave them.
                        if (License.CollabLicenseType == WeltetiaLicenseType.Review || License.CollabLicenseType == WeltetiaLicenseType.Trial || License.CollabLicenseType == WeltetiaLicenseType.Professional)
                        {
                            TrialDays = GetTrialDays(License);

                            // NeverExpire keys are left without a computed expiry even though
                            // GetTrialDays would give them 18250 days.
                            if (License.CollabTrialPeriod != WeltetiaTrialPeriod.NeverExpire)
                            {
                                // Set activation date to current date if the value provided is null.
                                if (string.IsNullOrEmpty(License.LicenseIssueDate))
                                {
                                    License.ExpirationDate = GetFormattedDate(DateTime.Now.AddDays(TrialDays));
                                }
                                else
                                {
                                    // The issue date may be pipe-delimited or ordinary date text;
                                    // it is parsed, moved forward and written back in pipe form.
                                    // Example: issued 10 days ago with Days15 gives an expiry 5
                                    // days from now.
                                    License.ExpirationDate = GetFormattedDate(GetFormattedDate(License.LicenseIssueDate).AddDays(TrialDays));
                                }
                            }

                        }
                        var licenseOperationHelper = new LicenseOperationHelper(GetProductGUID(parsedKey.ProductType)) { Licenses = { License } };
                        licenseOperationHelper.Save();
                        // Replaces the stored install record with one whose ProExpireDate is
                        // empty, saved through the default SaveInstallFlag overload because webApp
                        // is null.
                        SetFreshInstallFlagToNull((WeltetiaProductType)parsedKey.ProductType, null, "");
                    }
                    return (new WeltetiaLicenseResponse(true, "License key has been added successfully."));

                // CheckLicense returns this status when the first parsed key has LicenseType 4.
                // Unlike the Valid branch, every license here gets an expiry whatever its type or
                // trial period.
                case WeltetiaLicenseStatus.No_ServerID:

                    foreach (var parsedKey in LicenseValidator.ValidateKey(Key))
                    {
                        License = new WeltetiaLicense(Key, ServerName, ServerGuid, false, ActivationDate, parsedKey);

                        TrialDays = GetTrialDays(License);
                        // Set activation date to current date if the value provided is null.
                        if (string.IsNullOrEmpty(License.LicenseIssueDate))
                        {
                            License.ExpirationDate = GetFormattedDate(DateTime.Now.AddDays(TrialDays));
                        }
                        else
                        {
                            License.ExpirationDate = GetFormattedDate(GetFormattedDate(License.LicenseIssueDate).AddDays(TrialDays));
                        }
                        var licenseOperationHelper = new LicenseOperationHelper(GetProductGUID(parsedKey.ProductType)) { Licenses = { License } };
                        licenseOperationHelper.Save();
                    }

                    // TrialDays is the value from the last parsed key, so with several parsed keys
                    // the message shows only that one's period.
                    return (new WeltetiaLicenseResponse(true, "Your temporary license key has been added successfully but this license key will be valid for " + TrialDays + " days only, please send your unique Weltetia Installation ID to <a href='mailto:sales@vendor.example'>sales@vendor.example</a> to get the permanent license key."));

                case WeltetiaLicenseStatus.InvalidKey:
                    return (new WeltetiaLicenseResponse(false, "Invalid license key, please check the key and try again."));
                case WeltetiaLicenseStatus.SurrenderedKey:
                    return (new WeltetiaLicenseResponse(false, "This key is already surrendered, please use a different key."));
                case WeltetiaLicenseStatus.RepeatKey:
                    return (new WeltetiaLicenseResponse(false, "This license key you entered has already been used, please enter a different key."));
                // Covers any status not listed above.
                default:
                    return (new WeltetiaLicenseResponse(false, "The requested operation could not be completed. Please contact your administrator if the problem persists."));
            }
        }

        /// <summary>
        /// Stores a license rebuilt from its separate text fields, with no key validation and no
        /// duplicate check, and saves the product store to the given web application. The product
        /// store is chosen from the ProductType the constructor derives from those fields.
        /// </summary>
        public static void ImportLicense(string Key, string ServerName, string ServerGuid, bool IsImported, string ActivationDate, string productType, string licenseType, string serverType, string trialPeriod, SPWebApplication webApp)
        {
            var License = new WeltetiaLicense(Key, ServerName, ServerGuid, false, ActivationDate,productType,licenseType,serverType,trialPeriod);
            var licenseOperationHelper = new LicenseOperationHelper(GetProductGUID(License.ProductType)) { Licenses = { License } };
            licenseOperationHelper.Save(webApp);
        }

        #endregion

        #region GetLicenseDetails

        /// <summary>
        /// Get all licenses and installation id and installation date and version
        /// </summary>
        /// <returns>JSON string containing all license infos</returns>
        public static string GetAllServerInformations()
        {
            // The helper is opened on the WeltetiaCharts store only to read the installation time
            // for the meta block; per-server licenses are read for every product through
            // GetLatestLicense.
            var licenseHelper = new LicenseOperationHelper(GetProductGUID(WeltetiaProductType.WeltetiaCharts));
            var serverInformations = new List<Array>();
            var metaInfo = new LicensingMetaInfo();
            try
            {
                // The delegate runs under the application pool identity, which is what lets it
                // read SPFarm.Local.Servers and the license stores whatever the caller's own
                // rights are.
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    string Status = string.Empty;
                    string TrialDays = string.Empty;
                    string ProductName = string.Empty;
                    string LicenseKey = string.Empty;
                    string LicenseValue = string.Empty;
                    string serverId = string.Empty;
                    string surrenderDate = string.Empty;
                    string issueDate = string.Empty;

                    SPServerCollection Servers = SPFarm.Local.Servers;

                    // Update meta information
                    metaInfo.InstallationID = Weltetia.Common.Utils.EncryptionHelper.GetMd5Hash((SPFarm.Local.Id.ToString()));
                    metaInfo.InstallationDate = licenseHelper.GetInstallationTime(WeltetiaProductType.WeltetiaCharts).ToString("dd MMM yyyy");
                    var version = SharePointUtils.GetFeatureVersion(DataPartsFeatureID);
                    // An empty string is sent when the feature version can't be read.
                    metaInfo.Version = version == null ? "" : version.ToString();

                    WeltetiaServerStatus serverStatus = WeltetiaServerStatus.Standard;

                    if (Servers != null && Servers.Count > 0)
                    {
                        foreach (SPServer server in Servers)
                        {
                            // Check if the server is web front-end or application server.
                            if (server.Role != SPServerRole.Invalid)
                            {
                                serverId = server.Id.ToString();

                                bool licenseFound = false;
                                // At most one row per product is added for each server: the newest
                                // license for that server id, raw or hashed.
                                foreach (WeltetiaProductType productType in Weltetia.Common.Utils.Utils.EnumGetValues<WeltetiaProductType>())
                                {
                                    WeltetiaLicense License = null;
                                    License = GetLatestLicense(serverId, productType);
                                    
                                    if (License != null)
                                    {
                                        serverStatus = CheckServerStatus(serverId, productType);


                                        // The order of these checks matters. A Licensed status on
                                        // a surrendered license (the grace period SurrenderLicense
                                        // grants) skips the first case and falls through to the
                                        // final branch, which shows the days left wrapped as
                                        // "Surrendered (...)". OnTrial, OnReview and
                                        // OnExtendedTrial also reach that branch and show a day
                                        // count.
                                        if (serverStatus == WeltetiaServerStatus.Licensed && !License.IsSurrendered)
                                        {
                                            Status = "Licensed";
                                        }
                                        else if (serverStatus == WeltetiaServerStatus.TrialExpired || serverStatus == WeltetiaServerStatus.LicenseExpired)
                                        {
                                            Status = "Expired";
                                        }
                                        else if (serverStatus == WeltetiaServerStatus.Surrendered)
                                        {
                                            Status = "Expired after surrender";
                                        }
                                        else if (serverStatus == WeltetiaServerStatus.No_ServerID_Expired)
                                        {
                                            Status = "Temporary license expired";
                                        }
                                        else if (serverStatus == WeltetiaServerStatus.Standard)
                                        {
                                            Status = "Expired";
                                        }
                                        else
                                        {
                                            if (!string.IsNullOrEmpty(License.ExpirationDate))
                                            {
                                                // Days counts whole days, so one is added to round
                                                // up. Example: an expiry 2.5 days away gives 2 + 1 =
                                                // 3, shown as "3 days left"; one 0.5 days away gives
                                                // 0 + 1 = 1, shown as "1 day left".
                                                int DaysLeft = GetFormattedDate(License.ExpirationDate).Subtract(DateTime.Now).Days + 1;

                                                if (DaysLeft > 1)
                                                {
                                                    Status = DaysLeft.ToString() + " days left";
                                                }
                                                else
                                                {
                                                    Status = DaysLeft.ToString() + " day left";
                                                }
                                            }
                                            else
                                            {
                                                Status = "";
                                            }

                                            if (serverStatus == WeltetiaServerStatus.Licensed && License.IsSurrendered)
                                            {
                                                Status = string.Format("Surrendered ({0})", Status);
                                            }
                                        }

                                        // Only these types show a trial length, rendered as
                                        // GetTrialDays plus " days".
                                        if (License.CollabLicenseType == WeltetiaLicenseType.Review || License.CollabLicenseType == WeltetiaLicenseType.Trial || License.CollabLicenseType == WeltetiaLicenseType.No_ServerID)
                                        {
                                            TrialDays = GetTrialDays(License) + " days";
                                        }

                                        // For an active Professional license this replaces
                                        // whatever Status the status mapping above produced, using
                                        // the expiry date itself.
                                        if (License.CollabLicenseType == WeltetiaLicenseType.Professional && !License.IsSurrendered && !string.IsNullOrEmpty(License.ExpirationDate))
                                        {
                                            if (DateTime.Now >= GetFormattedDate(License.ExpirationDate))
                                            {
                                                Status = "Expired";
                                            }
                                            else
                                            {
                                                int DaysLeft = GetFormattedDate(License.ExpirationDate).Subtract(DateTime.Now).Days + 1;
                                                Status = "";
                                                if (DaysLeft > 0)
                                                {
                                                    // DateDifference breaks the remaining time into
                                                    // years, months and days. Example: a gap of one
                                                    // year, two months and three days shows "1 year(s) 2
                                                    // month(s) and 3 day(s) Left".
                                                    Status = DateDifference(DateTime.Now, GetFormattedDate(License.ExpirationDate)) + " Left";
                                                }
                                                else if (DaysLeft < 0)
                                                {
                                                    Status = "Expired";
                                                }
                                            }
                                        }

                                        // ProductName is not reset for an unlisted product, so
                                        // such a row keeps the previous row's name.
                                        switch (License.ProductType)
                                        {
                                            case WeltetiaProductType.WeltetiaCharts:
                                                ProductName = "Weltetia Charts for SharePoint";
                                                break;
                                            case WeltetiaProductType.WeltetiaDataGrid:
                                                ProductName = "Weltetia Data Grid for SharePoint";
                                                break;
                                            case WeltetiaProductType.WeltetiaFilter:
                                                ProductName = "Filter for Weltetia Dashboard";
                                                break;
                                        }

                                        // A server whose status is Standard is labelled "Standard"
                                        // whatever the license type; otherwise the label comes
                                        // from the license type.
                                        if (serverStatus != WeltetiaServerStatus.Standard)
                                        {
                                            switch (License.CollabLicenseType)
                                            {
                                                case WeltetiaLicenseType.Professional:
                                                    LicenseKey = "Pro";
                                                    break;
                                                case WeltetiaLicenseType.Licensed:
                                                    LicenseKey = "Perpetual";
                                                    break;
                                                case WeltetiaLicenseType.Review:
                                                    LicenseKey = "Review";
                                                    break;
                                                case WeltetiaLicenseType.Trial:
                                                    LicenseKey = "Extended Trial";
                                                    break;
                                                case WeltetiaLicenseType.No_ServerID:
                                                    LicenseKey = "Trial License";
                                                    break;
                                            }
                                        }
                                        else
                                        {
                                            LicenseKey = "Standard";
                                        }

                                        if (!string.IsNullOrEmpty(License.SurrenderDate))
                                        {
                                            // Stored dates may be pipe-delimited or ordinary text;
                                            // the display always uses "MMM dd, yyyy".
                                            surrenderDate = GetFormattedDate(License.SurrenderDate).ToString("MMM dd, yyyy");
                                        }
                                        else
                                        {
                                            surrenderDate = string.Empty;
                                        }
                                        LicenseValue = License.ActivationDate;
                                        if (!string.IsNullOrEmpty(License.LicenseIssueDate))
                                        {
                                            issueDate = GetFormattedDate(License.LicenseIssueDate).ToString("MMM dd, yyyy");
                                        }
                                        var formattedActivationDate = GetFormattedDate(LicenseValue);
                                        if (!string.IsNullOrEmpty(LicenseValue))
                                        {
                                            LicenseValue = formattedActivationDate.ToString("MMM dd, yyyy");
                                        }

                                        // Disable change button if key is private key.
                                        bool isDisabled = IsPrivateKeysActivated(new[]
                                        {
                                            LicensingHelper.WeltetiaFilterProLicenseKeyV4,
                                            LicensingHelper.WeltetiaGridAndFilterProLicenseKeyV4,
                                            LicensingHelper.CCSPFreeLicenseKeyV3,
                                            LicensingHelper.CCSPProLicenseKeyV3,
                                            LicensingHelper.WeltetiaGridFreeLicenseKeyV4,
                                            LicensingHelper.WeltetiaGridProLicenseKeyV4,
                                            LicensingHelper.DataPartsProKey
                                        }, License.LicenseKey);
                                        // Will hide Pro keys for Standard clients
                                        if (License.CollabLicenseType == WeltetiaLicenseType.Standard || serverStatus == WeltetiaServerStatus.Standard)
                                        {
                                            // Built-in keys and Standard licenses or servers are
                                            // marked disabled, which blanks the key column and
                                            // sets the last column to "DisabledMore|true".
                                            isDisabled = true;
                                        }

                                        // Row layout, in this order: product name, server type,
                                        // license label, activation date, status,
                                        // "serverName|serverId", key (empty when disabled), trial
                                        // length, surrender id, surrender date, issue date,
                                        // disabled flag. Readers of the result must accept the
                                        // shorter six-column row below as well.
                                        serverInformations.Add(
                                            new[] { ProductName, License.ServerType.ToString(), LicenseKey, LicenseValue, Status, string.Format("{0}|{1}", server.Name, serverId), 
                                            isDisabled ? string.Empty : License.LicenseKey, TrialDays, License.SurrenderId, surrenderDate, issueDate, string.Format("DisabledMore|{0}", isDisabled.ToString().ToLower()) });
                                        licenseFound = true;
                                    }
                                }
                                if (!licenseFound)
                                {
                                    // A server with no license for any product still gets a row,
                                    // with only the "serverName|serverId" column filled, so it
                                    // stays visible in the list.
                                    serverInformations.Add(
                                            new[] { "", "", "", "", "", string.Format("{0}|{1}", server.Name, serverId) });
                                }
                            }
                        }
                    }
                });

                // The outer object text is assembled by hand around two serialized parts, the row
                // list and the meta block, and that whole text is then itself passed to
                // SerializeObject before being returned.
                return Weltetia.Common.Utils.Utils.SerializeObject("{success: \"true\", msg: "
                    + Weltetia.Common.Utils.Utils.SerializeObject(serverInformations) +
                    ", meta: " + Weltetia.Common.Utils.Utils.SerializeObject(metaInfo) + "}");
            }
            catch (Exception ex)
            {
                // Any exception from enumeration, parsing or saving ends up here, and its message
                // is placed between the quotes as it is.
                return Weltetia.Common.Utils.Utils.SerializeObject("{success: \"false\", msg: \"" + ex.Message + "\"}");
            }
        }

        /// <summary>
        /// Matches a key against a list ordinally and without regard to case. Example: a built-in
        /// key typed in lower case still counts as a match.
        /// </summary>
        private static bool IsPrivateKeysActivated(string[] keys, string key)
        {
            return keys.Contains(key, StringComparer.OrdinalIgnoreCase);
        }


        /// <summary>
        /// Get License Information based on sever id and product type
        /// </summary>
        /// <param name="ServerID">Sever Id</param>
        /// <param name="ProductType">Product Type</param>
        /// <returns>List WeltetiaLicense</returns>
        public static IList<WeltetiaLicense> GetLicenseByServerId(string ServerID, WeltetiaProductType ProductType)
        {
            var licenseHelper = new LicenseOperationHelper(GetProductGUID(ProductType));
            // Unlike the other lookups, this one matches only the id exactly as given, not its
            // hashed form, so licenses added by SetFreshInstallFlag under hashed ids are not
            // returned for a raw id.
            var licenses = licenseHelper.Licenses.Where(l => l.ServerId.Equals(ServerID)).ToList();
            return licenses;
        }

        /// <summary>
        /// Return the server type of the current license on sever
        /// </summary>
        /// <param name="ServerID">Serever Id</param>
        /// <param name="productType">Weltetia product type</param>
        /// <returns>WeltetiaServerType</returns>
        public static WeltetiaServerType CheckServerType(string ServerID, WeltetiaProductType productType)
        {
            // SetFreshInstallFlag stores hashed server ids while user-added keys carry the id as
            // given, so both forms are matched. The newest license by activation date decides the
            // type; the extra text only enriches the exception message when a date can't be
            // parsed. A server with no license counts as Development.
            var encryptedID = EncryptionHelper.GetMd5Hash(ServerID);
            var licenseHelper = new LicenseOperationHelper(GetProductGUID(productType));
            var licenses = licenseHelper.Licenses.Where(l => l.ServerId.Equals(ServerID) || l.ServerId.Equals(encryptedID))
                .OrderByDescending(l => GetFormattedDate(l.ActivationDate, l.LicenseKey + "|" + l.ServerId + "|" + l.ServerName)).ToList();

            if (licenses != null && licenses.Count > 0)
            {
                return licenses.First().ServerType;
            }

            return WeltetiaServerType.Development;
        }

        /// <summary>
        /// Check current sever status
        /// </summary>
        /// <param name="ServerID">Server Guid</param>
        /// <param name="productType">Weltetia product type</param>
        /// <returns>WeltetiaServerStatus enum</returns>
        public static WeltetiaServerStatus CheckServerStatus(string ServerID, WeltetiaProductType productType)
        {
            // The newest license for the server, matched by raw or hashed id, decides the status.
            // A surrendered license stays Licensed until its expiry and is Surrendered after that.
            // Standard licenses count as TrialExpired. The four time-limited types expire once now
            // reaches their expiry; any other type is Licensed. A server with no license is
            // OnTrial for 30 days from the recorded installation time.
            var encryptedID = EncryptionHelper.GetMd5Hash(ServerID);
            var licenseHelper = new LicenseOperationHelper(GetProductGUID(productType));
            var licenses = licenseHelper.Licenses.Where(l => l.ServerId.Equals(ServerID) || l.ServerId.Equals(encryptedID))
                .OrderByDescending(l => GetFormattedDate(l.ActivationDate, l.LicenseKey + "|" + l.ServerId + "|" + l.ServerName));

            if (licenses != null && licenses.Count() > 0)
            {
                var license = licenses.First();

                if (license.IsSurrendered)
                {
                    if (!string.IsNullOrEmpty(license.ExpirationDate) && GetFormattedDate(license.ExpirationDate) > DateTime.Now)
                    {
                        return WeltetiaServerStatus.Licensed;
                    }

                    return WeltetiaServerStatus.Surrendered;
                }
                else if (license.CollabLicenseType == WeltetiaLicenseType.Standard)
                {
                    return WeltetiaServerStatus.TrialExpired;
                }
                else if (license.CollabLicenseType == WeltetiaLicenseType.Professional || license.CollabLicenseType == WeltetiaLicenseType.Review || license.CollabLicenseType == WeltetiaLicenseType.Trial || license.CollabLicenseType == WeltetiaLicenseType.No_ServerID)
                {
                    if (string.IsNullOrEmpty(license.ExpirationDate))
                    {
                        // Installation time is always read from the WeltetiaCharts entry, whichever
                        // product store this helper opened. DateTime.MaxValue means no time was
                        // recorded.
                        var installationTime = licenseHelper.GetInstallationTime(WeltetiaProductType.WeltetiaCharts);
                        if (installationTime != DateTime.MaxValue && license.CollabTrialPeriod != WeltetiaTrialPeriod.NeverExpire)
                        {
                            // The derived expiry lives only on this in-memory copy; nothing in
                            // this method saves it, so it is worked out again on every call.
                            license.ExpirationDate = GetFormattedDate(installationTime.AddDays(GetTrialDays(license)));
                        }
                    }

                    // Uses >=, so a license expiring this very second already counts as expired.
                    if (DateTime.Now >= GetFormattedDate(license.ExpirationDate))
                    {
                        return WeltetiaServerStatus.TrialExpired;
                    }
                    else
                    {
                        switch (license.CollabLicenseType)
                        {
                            case WeltetiaLicenseType.No_ServerID:
                                return WeltetiaServerStatus.Licensed;
                            case WeltetiaLicenseType.Review:
                                return WeltetiaServerStatus.OnReview;
                            case WeltetiaLicenseType.Professional:
                                return WeltetiaServerStatus.Licensed;
                            default:
                                // Trial is the only type left here, so this amounts to Trial
                                // mapping to OnExtendedTrial.
                                return WeltetiaServerStatus.OnExtendedTrial;
                        }
                    }
                }
                else
                {
                    return WeltetiaServerStatus.Licensed;
                }
            }
            else
            {
                var installationTime = licenseHelper.GetInstallationTime(WeltetiaProductType.WeltetiaCharts);
                if (installationTime != DateTime.MaxValue)
                {
                    // Days counts whole days only. Example: installed 31 days ago gives 31 > 30,
                    // so TrialExpired; installed 30 days and 20 hours ago gives 30, so the server
                    // stays OnTrial.
                    if (DateTime.Now.Subtract(installationTime).Days > 30)
                    {
                        return WeltetiaServerStatus.TrialExpired;
                    }
                }
            }

            return WeltetiaServerStatus.OnTrial;
        }

        /// <summary>
        /// Check if the server is licensed
        /// </summary>
        /// <param name="CurrentServerType">Current Server Type enum</param>
        /// <param name="CurrentServerStatus">Current Server Status enum</param>
        /// <returns>int(0 - Licensed; 1 - Not Licensed; 2 - No Checking)</returns>
        public static int GetServerLicenseStatus(WeltetiaServerType CurrentServerType, WeltetiaServerStatus CurrentServerStatus)
        {
            // Maps a status and a server type to the documented codes. Every active status gives 0
            // on a web front-end and 2 on any other server type; every other status, including
            // expired and surrendered, gives 1 whatever the server type.
            switch (CurrentServerStatus)
            {
                case WeltetiaServerStatus.Licensed:
                case WeltetiaServerStatus.OnExtendedTrial:
                case WeltetiaServerStatus.OnReview:
                case WeltetiaServerStatus.OnTrial:
                case WeltetiaServerStatus.No_ServerID:
                    if (CurrentServerType == WeltetiaServerType.WebFrontEnd)
                    {
                        return 0;
                    }
                    else
                    {
                        return 2;
                    }
                default:
                    return 1;
            }
        }

        /// <summary>
        /// Determine whether the license is expired or valid
        /// </summary>
        /// <param name="serverStatus">WeltetiaServerStatus enum</param>
        /// <returns>true/false</returns>
        public static bool isLicenseExpired(WeltetiaServerStatus serverStatus)
        {
            // The local holds the return value and becomes true only for the four expired or
            // surrendered statuses; every other status returns false.
            bool isLicensed = false;
            switch (serverStatus)
            {
                case WeltetiaServerStatus.Surrendered:
                case WeltetiaServerStatus.TrialExpired:
                case WeltetiaServerStatus.LicenseExpired:
                case WeltetiaServerStatus.No_ServerID_Expired:
                    isLicensed = true;
                    break;
            }

            return isLicensed;
        }

        /// <summary>
        /// Builds the evaluation text for the wizard. With no license it counts 30 days from the
        /// recorded installation time. Licensed and Standard licenses show nothing. Otherwise it
        /// takes the days left until expiry: web front-end and Development servers go through
        /// GetTrialMessage, which stays silent above 15 days, while any other server type always
        /// gets a titled day-count message, even when the count is zero or negative.
        /// </summary>
        public static string GetWizardEvaluationTitle(string ServerID, WeltetiaProductType productType)
        {
            var licenseHelper = new LicenseOperationHelper(GetProductGUID(productType));
            var License = GetLatestLicense(ServerID, productType);
            var installationTime = licenseHelper.GetInstallationTime(WeltetiaProductType.WeltetiaCharts);
            var Title = string.Empty;
            // The default of 30 is kept when a license has no expiry.
            int DaysLeft = 30;

            if (License == null)
            {
                if (installationTime != DateTime.MaxValue)
                {
                    // Example: installed 12 days ago gives 18, for which GetTrialMessage returns
                    // nothing; installed 20 days ago gives 10, which shows the development-server
                    // message because the last argument is true.
                    DaysLeft = 30 - DateTime.Now.Subtract(installationTime).Days;
                    return GetTrialMessage(productType, DaysLeft, true, true);
                }
                else
                {
                    // With no license and no recorded installation time, the localized read-error
                    // text is returned.
                    return languageSettings.GetLocalizedCommonString("LicenseReadError");
                }
            }

            if (License.CollabLicenseType == WeltetiaLicenseType.Licensed || License.CollabLicenseType == WeltetiaLicenseType.Standard)
            {
                return string.Empty;
            }

            switch (License.CollabLicenseType)
            {
                case WeltetiaLicenseType.Trial:
                    Title = languageSettings.GetLocalizedCommonString("LicenseTrialVersion");
                    break;
                case WeltetiaLicenseType.Review:
                    Title = languageSettings.GetLocalizedCommonString("LicenseReviewVersion");
                    break;

                case WeltetiaLicenseType.No_ServerID:
                    Title = languageSettings.GetLocalizedCommonString("LicenseTemporaryVersion");
                    break;
                default:
                    Title = "";
                    break;
            }

            if (!string.IsNullOrEmpty(License.ExpirationDate) && License.CollabLicenseType != WeltetiaLicenseType.Licensed)
            {
                // Rounded up as in GetAllServerInformations: an expiry 4.2 days away gives 4 + 1 =
                // 5.
                DaysLeft = GetFormattedDate(License.ExpirationDate).Subtract(DateTime.Now).Days + 1;

                // Re-reads the stores through CheckServerStatus; a Standard result forces the
                // expired message path.
                if (CheckServerStatus(ServerID, productType) == WeltetiaServerStatus.Standard)
                {
                    DaysLeft = 0;
                }
            }

            if (License.ServerType == WeltetiaServerType.WebFrontEnd || License.ServerType == WeltetiaServerType.Development)
            {
                // The same list as the hide list in GetAllServerInformations but without
                // DataPartsProKey.
                bool isProTrial = IsPrivateKeysActivated(new[]
                                        {
                                            LicensingHelper.WeltetiaFilterProLicenseKeyV4,
                                            LicensingHelper.WeltetiaGridAndFilterProLicenseKeyV4,
                                            LicensingHelper.CCSPFreeLicenseKeyV3,
                                            LicensingHelper.CCSPProLicenseKeyV3,
                                            LicensingHelper.WeltetiaGridFreeLicenseKeyV4,
                                            LicensingHelper.WeltetiaGridProLicenseKeyV4
                                        }, License.LicenseKey);
                // isDevelopmentVer is true only for Development servers, so web front-ends get the
                // pro or pro-trial wording.
                return GetTrialMessage(productType, DaysLeft, isProTrial, (License.ServerType == WeltetiaServerType.Development ? true : false));
            }
            else
            {
                // Title is empty for Professional, so that type gets the day count with no version
                // title.
                if (DaysLeft == 1)
                {
                    return string.Format(languageSettings.GetLocalizedCommonString("LicenseOneDayLeft"), Title, DaysLeft);
                }
                else
                {
                    return string.Format(languageSettings.GetLocalizedCommonString("LicenseSomeDaysLeft"), Title, DaysLeft);
                }
            }
        }

        /// <summary>
        /// Chooses the text by remaining days: above 15 it returns nothing; from 1 to 15 it returns
        /// one of three day-count messages picked by isDevelopmentVer first, then isProTrial; at 0
        /// or below it returns the product's own expired text. Results pass through
        /// SecurityElement.Escape, so characters such as &lt; and &amp; come back as XML entities.
        /// Example: 7 days on a non-development server with isProTrial true gives the pro-trial
        /// text formatted with 7.
        /// </summary>
        public static string GetTrialMessage(WeltetiaProductType productType, Int32 remainingDays, bool isProTrial, bool isDevelopmentVer)
        {
            var message = "";
            //Change expiry messages for Pro product
            if (remainingDays > 15)
            {
                return "";
            }
            else if (remainingDays <= 15 && remainingDays >= 1)
            {
                // Show Trial message other Pro message
                if (!isDevelopmentVer)
                {
                    if (isProTrial)
                    {
                        message = SecurityElement.Escape(string.Format(languageSettings.GetLocalizedCommonString("LicenseSomeDaysLeftForProTrial"), remainingDays));
                    }
                    else
                    {
                        message = SecurityElement.Escape(string.Format(languageSettings.GetLocalizedCommonString("LicenseSomeDaysLeftForPro"), remainingDays));
                    }
                }
                else
                {
                    message = SecurityElement.Escape(string.Format(languageSettings.GetLocalizedCommonString("LicenseSomeDaysLeftForProDev"), remainingDays));
                }
            }

            // An unlisted product type with zero or fewer days falls through the switch and gets
            // an empty string.
            if (remainingDays <= 0)
            {
                switch (productType)
                {
                    case WeltetiaProductType.WeltetiaCharts:
                        message = SecurityElement.Escape(languageSettings.GetLocalizedCommonString("LicenseExpired"));
                        break;
                    case WeltetiaProductType.WeltetiaDataGrid:
                        message = SecurityElement.Escape(LanguageSettingsDataGrid.GetLocalizedString("LicenseExpired"));
                        break;
                    case WeltetiaProductType.WeltetiaFilter:
                        message = SecurityElement.Escape(LanguageSettingsFilter.GetLocalizedString("LicenseExpired"));
                        break;
                }
            }
            return message;
        }
        #endregion

        #region SurrenderLicense

        /// <summary>
        /// Surrender the license
        /// </summary>
        /// <param name="key">License Key</param>
        /// <param name="ServerID">Server Guid</param>
        /// <returns>Surrender Key</returns>
        public static string SurrenderLicense(string key, string ServerID)
        {
            // Marks a key as surrendered in every product store that holds it, touching only the
            // first matching license in each, and saves each store it changes. The key comparison
            // is exact and case-sensitive. The returned surrender id comes from the last store
            // that matched, or is null when no store holds the key.
            LicenseOperationHelper licenseHelper = null;
            WeltetiaLicense license = null;
            string surrenderId = null;
            foreach (WeltetiaProductType productType in Weltetia.Common.Utils.Utils.EnumGetValues<WeltetiaProductType>())
            {
                licenseHelper = new LicenseOperationHelper(GetProductGUID(productType));
                license = licenseHelper.Licenses.FirstOrDefault(l => l.LicenseKey.Equals(key));
                if (license != null)
                {
                    license.IsSurrendered = true;
                    license.SurrenderDate = GetFormattedDate(DateTime.Now);
                    // The surrender key comes from the same farm-bound validator used when adding
                    // keys, so it depends on both the key and the farm id.
                    license.SurrenderId = (new clsValidator(new Guid(EncryptionHelper.GetMd5Hash(SharePointUtils.GetFarmID().ToString())))).GetSurrenderKey(key);
                    // CheckServerStatus keeps a surrendered license Licensed until this expiry, so
                    // the server keeps working for 20 more days and then reads Surrendered.
                    license.ExpirationDate = GetFormattedDate(DateTime.Now.AddDays(20)); // Server Task Delay
                    licenseHelper.Save();
                    surrenderId = license.SurrenderId;
                }
            }
            return surrenderId;
        }

        #endregion

        #region GetLicenseCount and Check Installed

        public static int GetWeltetiaLicenseCount(WeltetiaProductType product)
        {
            var licenseHelper = new LicenseOperationHelper(GetProductGUID(product));
            // Counts every license in the product's store across all servers, surrendered ones
            // included.
            return licenseHelper.Licenses.Count;
        }

        public static bool IsLicensesImported()
        {
            var licenseHelper = new LicenseOperationHelper(GetProductGUID(WeltetiaProductType.WeltetiaCharts));
            // Only the WeltetiaCharts store is checked for imported licenses.
            return licenseHelper.Licenses.Count(l => l.IsLicenseImported) > 0;
        }
        #endregion

        #region Installation Date Methods

        //Set the product installation time
        public static void SetInstallationTime(WeltetiaProductType productType, DateTime installationTime, SPWebApplication webApp)
        {
            var licenseHelper = new LicenseOperationHelper(GetProductGUID(productType));
            // The helper reports whether it changed the stored time, and the store is saved only
            // when it did.
            if (licenseHelper.SetInstallationTime(productType, installationTime))
            {
                //There is no need to lock the object since this is only executed once by stsadm command
                licenseHelper.Save(webApp);
            }
        }

        #endregion

        #region SetFreshInstallFlag

        /// <summary>
        /// Set the fresh install flag to null
        /// </summary>
        /// <param name="webApp">SPWebApplication object</param>
        public static void SetFreshInstallFlagToNull(WeltetiaProductType Product, object webApp, string expireDate)
        {
            // A new install record with only ProExpireDate set replaces the helper's whole
            // SelectionDialogInCA object before it is saved. webApp is typed as object, so any
            // non-null value must be an SPWebApplication or the cast throws.
            var licenseHelper = new LicenseOperationHelper(GetProductGUID(Product));
            licenseHelper.SelectionDialogInCA = new WeltetiaInstall()
            {
                ProExpireDate = expireDate
            };
            if (webApp != null)
                licenseHelper.SaveInstallFlag((SPWebApplication)webApp);
            else
                licenseHelper.SaveInstallFlag();
        }

        /// <summary>
        /// Used to determine whether the Weltetia library has been loaded for the first time
        /// </summary>
        /// <param name="webApp">SPWebApplication object</param>
        public static void  SetFreshInstallFlag(WeltetiaProductType Product, SPWebApplication webApp, bool initObjectOnly, bool ForceAddLicense)
        {
            // Runs in two modes. With initObjectOnly it only creates the install record when the
            // helper reports it missing. Otherwise, when no ProExpireDate is recorded or
            // ForceAddLicense is set, it adds the product's built-in key for every farm server and
            // records the resulting expiry, which stops later calls from adding the key again.
            var licenseHelper = new LicenseOperationHelper(GetProductGUID(Product));
            if (initObjectOnly)
            {
                if (licenseHelper.SetFreshInstallFlag())
                {
                    licenseHelper.SaveInstallFlag(webApp);  
                }
            }
            else
            { 
                // Both operands are plain reads, so the non-short-circuit | gives the same result
                // as ||.
                if (string.IsNullOrEmpty(licenseHelper.SelectionDialogInCA.ProExpireDate) | ForceAddLicense)
                {
                    string expireDate = string.Empty;
                    // Any exception, including one on the first server, is swallowed. If no
                    // AddLicense call finished, expireDate stays empty, nothing is recorded, and
                    // the next call tries again.
                    try
                    {
                        SPSecurity.RunWithElevatedPrivileges(delegate()
                        {
                            SPServerCollection Servers = SPFarm.Local.Servers;
                            if (Servers != null && Servers.Count > 0)
                            {
                                foreach (SPServer server in Servers)
                                {
                                    if (server.Role != SPServerRole.Invalid)
                                    {
                                        if (Product == WeltetiaProductType.WeltetiaCharts)
                                        {
                                            // Server ids are stored hashed on this path, which is
                                            // why the status and type lookups also try the hashed
                                            // form of a server id.
                                            AddLicense(LicensingHelper.DataPartsProKey, server.Name, Weltetia.Common.Utils.EncryptionHelper.GetMd5Hash((server.Id.ToString())), System.DateTime.Now, out expireDate);
                                        }
                                        else if (Product == WeltetiaProductType.WeltetiaDataGrid)
                                        {
                                            AddLicense(LicensingHelper.WeltetiaGridAndFilterProLicenseKeyV4, server.Name, Weltetia.Common.Utils.EncryptionHelper.GetMd5Hash((server.Id.ToString())), System.DateTime.Now, out expireDate);
                                        }
                                        else if (Product == WeltetiaProductType.WeltetiaFilter)
                                        {
                                            AddLicense(LicensingHelper.WeltetiaFilterProLicenseKeyV4, server.Name, Weltetia.Common.Utils.EncryptionHelper.GetMd5Hash((server.Id.ToString())), System.DateTime.Now, out expireDate);
                                        }
                                    }
                                }
                            }
                        });
                    }
                    catch (Exception)
                    { }
                    // Records the expiry of the last server processed, using the webApp from this
                    // call.
                    if (!string.IsNullOrEmpty(expireDate)) 
                    {
                         SetFreshInstallFlagToNull(Product, webApp, expireDate);
                    }
                }
            }
        }
        #endregion

        #region CheckLicenceMode

        /// <summary>
        /// Used to check whether controls are running in design mode
        /// </summary>
        /// <returns>true if this control is running in design mode</returns>
        public static bool CheckLicenseMode()
        {
            // Always returns false, whatever the environment.
            return false;
        }
        #endregion

        #region ValidateKey
        /// <summary>
        /// Validates the Weltetia License Key
        /// </summary>
        /// <param name="key">License Key</param>
        /// <returns>Server Guid</returns>
        /// <exception cref="InvalidKeyException"></exception>
        [Obsolete("ValidateKey method is obsolete, use CheckLicense or CheckServerStatus instead")]
        public static string ValidateKey(string key)
        {
            // Checks the key with the older validator using ";" as separator. InvalidKeyException
            // gives an empty string; any other exception reaches the caller.
            var clsValidator = new clsValidatorV1();

            try
            {
                return clsValidator.ValidateKey(key, ";");
            }
            catch (InvalidKeyException ex)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Validates the Weltetia License Key
        /// </summary>
        /// <param name="key">LicenseKey</param>
        /// <returns>KeyStatus</returns>
        public static WeltetiaLicenseStatus CheckLicense(string key, string ServerGuid)
        {
            // Validates with the farm-bound validator, falling back to the older validator when
            // that one rejects the key, and returns InvalidKey only when both reject it. A key
            // already present in the store of the first parsed key's product is reported as
            // SurrenderedKey or RepeatKey. Otherwise a LicenseType of 4 gives No_ServerID and any
            // other type gives Valid.
            ParseKey[] parsedKeys = null;

            var farmId = SharePointUtils.GetFarmID();
            var clsValidator = new clsValidator(new Guid(EncryptionHelper.GetMd5Hash(farmId.ToString())));
            try
            {
                parsedKeys = clsValidator.ValidateKey(key);
            }
            catch (InvalidKeyException ex)
            {
                // We allow to validate keys V1 as well
                try
                {
                    var clsValidatorV1 = new clsValidatorV1();
                    clsValidatorV1.ValidateKey(key, ";");
                }
                catch (InvalidKeyException ex2)
                {
                    return WeltetiaLicenseStatus.InvalidKey;
                }
            }

            // Duplicates are looked up only in the store of the first parsed key's product, with
            // an exact, case-sensitive key match.
            var licenseHelper = new LicenseOperationHelper(GetProductGUID(parsedKeys[0].ProductType));
            var license = licenseHelper.Licenses.FirstOrDefault(l => l.LicenseKey.Equals(key));
            if (license != null)
            {
                if (license.IsSurrendered)
                {
                    return WeltetiaLicenseStatus.SurrenderedKey;
                }
                else
                {
                    return WeltetiaLicenseStatus.RepeatKey;
                }
            }

            if (parsedKeys[0].LicenseType == 4)
            {
                return WeltetiaLicenseStatus.No_ServerID;
            }

            return WeltetiaLicenseStatus.Valid;
        }

        #endregion

        #region Date Conversion

        /// <summary>
        /// Writes the pipe-delimited form month|day|month-of-year order "MM|dd|yyyy|HH|mm|ss" on a
        /// 24-hour clock, dropping milliseconds. Example: month 3, day 7, 14:05:09 gives "03|07|"
        /// then the four-digit year, then "|14|05|09".
        /// </summary>
        public static string GetFormattedDate(DateTime ActDate)
        {
            var Month = ActDate.ToString("MM");
            var Day = ActDate.ToString("dd");
            var Year = ActDate.ToString("yyyy");
            var Hour = ActDate.ToString("HH");
            var Minute = ActDate.ToString("mm");
            var Second = ActDate.ToString("ss");

            return string.Format("{0}|{1}|{2}|{3}|{4}|{5}", Month, Day, Year, Hour, Minute, Second);
        }

        public static DateTime GetFormattedDate(string ActDate)
        {
            // Parses with no extra text for the exception message.
            return GetFormattedDate(ActDate, "");
        }

        /// <summary>
        /// Formats the Act Date to .NET date time
        /// </summary>
        /// <param name="ActDate">Act Date</param>
        /// <param name="ExtraInfo">Extra Info for Exception Message</param>
        /// <returns>.NET Date time</returns>
        public static DateTime GetFormattedDate(string ActDate, string ExtraInfo)
        {
            // Text without a pipe is parsed by Convert.ToDateTime under the current culture, and
            // any failure is rethrown as a plain Exception carrying a localized prefix, ExtraInfo
            // and the original error. An empty string has no pipe, fails that parse and gets the
            // "LicenseActivationDateNull" text. A null string throws at IndexOf before any of this
            // runs.
            if (ActDate.IndexOf('|') == -1)
            {
                // Is a proper datetime type

                DateTime dt;
                try
                {
                    dt = Convert.ToDateTime(ActDate);
                }
                catch (Exception ex)
                {
                    if (string.IsNullOrEmpty(ActDate))
                    {
                        throw new Exception(languageSettings.GetLocalizedCommonString("LicenseActivationDateNull") + Environment.NewLine + ExtraInfo + Environment.NewLine + ex.ToString());
                    }
                    else
                    {
                        throw new Exception(languageSettings.GetLocalizedCommonString("LicenseDateTryingToParse") + ActDate + Environment.NewLine + ExtraInfo + Environment.NewLine + ex.ToString());
                    }
                }
                return dt;
            }
            else
            {
                // Pipe text is read as month|day|year|hour|minute|second. Too few fields,
                // non-numeric fields or an impossible value such as month 13 are swallowed, and
                // the starting value of DateTime.Now is returned instead. Fields after the sixth
                // are ignored.
                DateTime dt = DateTime.Now;

                try
                {
                    var dateTypArray = ActDate.Split('|');
                    int month = Convert.ToInt32(dateTypArray[0]);
                    int day = Convert.ToInt32(dateTypArray[1]);
                    int year = Convert.ToInt32(dateTypArray[2]);
                    int hour = Convert.ToInt32(dateTypArray[3]);
                    int minute = Convert.ToInt32(dateTypArray[4]);
                    int second = Convert.ToInt32(dateTypArray[5]);

                    dt = new DateTime(year, month, day, hour, minute, second);
                }
                catch {}


                return dt;
            }
        }

        #endregion

        #region GUIDS
        /// <summary>
        /// Maps a numeric product type to the GUID text that names its license store. Any value
        /// outside the three products gives the all-zero GUID text.
        /// </summary>
        private static string GetProductGUID(int ProductType)
        {
            string ProductGUID = Guid.Empty.ToString();

            switch ((WeltetiaProductType)ProductType)
            {
                case WeltetiaProductType.WeltetiaCharts:
                    ProductGUID = "9db29dc4-693d-4cff-954b-0a3097cf3d9b";
                    break;
                case WeltetiaProductType.WeltetiaDataGrid:
                    ProductGUID = "c7430d2c-847c-48dc-92d0-e5cbaba23ef0";
                    break;
                case WeltetiaProductType.WeltetiaFilter:
                    ProductGUID = "a5df4bb0-da55-4b9b-844f-e5460fd7ba6c";
                    break;
            }

            return ProductGUID;
        }

        /// <summary>
        /// Maps store GUID text to a key name with an exact, case-sensitive match. The Filter GUID,
        /// upper-case GUID text and unknown values all fall to the default.
        /// </summary>
        public static string GetProductName(string ProductGUID)
        {
            string keyName = "WeltetiaChartsKey";
            switch (ProductGUID)
            {
                case "9db29dc4-693d-4cff-954b-0a3097cf3d9b":
                    keyName = "WeltetiaLicenseKeys";
                    break;
                case "c7430d2c-847c-48dc-92d0-e5cbaba23ef0":
                    keyName = "WeltetiaDataGrid";
                    break;
            }
            return keyName;
        }

        /// <summary>
        /// Same mapping as the int overload, for callers that already hold the enum.
        /// </summary>
        private static string GetProductGUID(WeltetiaProductType ProductType)
        {
            string ProductGUID = Guid.Empty.ToString();

            switch (ProductType)
            {
                case WeltetiaProductType.WeltetiaCharts:
                    ProductGUID = "9db29dc4-693d-4cff-954b-0a3097cf3d9b";
                    break;
                case WeltetiaProductType.WeltetiaDataGrid:
                    ProductGUID = "c7430d2c-847c-48dc-92d0-e5cbaba23ef0";
                    break;
                case WeltetiaProductType.WeltetiaFilter:
                    ProductGUID = "a5df4bb0-da55-4b9b-844f-e5460fd7ba6c";
                    break;
            }

            return ProductGUID;
        }
        #endregion

        #region Trial Period

        /// <summary>
        /// Turns a trial period into a day count. Months count as 30 days and years as 365 with no
        /// leap days. Example: Months4 gives 120 and Years2 gives 730. NeverExpire and any unlisted
        /// value give 18250, which is 50 × 365.
        /// </summary>
        private static int GetTrialDays(WeltetiaLicense license)
        {
            switch (license.CollabTrialPeriod)
            {
                case WeltetiaTrialPeriod.Days15:
                    return 15;
                case WeltetiaTrialPeriod.Days30:
                    return 30;
                case WeltetiaTrialPeriod.Days45:
                    return 45;
                case WeltetiaTrialPeriod.Days60:
                    return 60;

                case WeltetiaTrialPeriod.Days1:
                    return 1;
                case WeltetiaTrialPeriod.Weeks1:
                    return 7;
                case WeltetiaTrialPeriod.Week2:
                    return 14;
                case WeltetiaTrialPeriod.Week3:
                    return 21;
                case WeltetiaTrialPeriod.Months1:
                    return 30;
                case WeltetiaTrialPeriod.Months2:
                    return 60;
                case WeltetiaTrialPeriod.Months3:
                    return 90;
                case WeltetiaTrialPeriod.Months4:
                    return 120;
                case WeltetiaTrialPeriod.Months5:
                    return 150;
                case WeltetiaTrialPeriod.Months6:
                    return 180;
                case WeltetiaTrialPeriod.Months7:
                    return 210;
                case WeltetiaTrialPeriod.Months8:
                    return 240;
                case WeltetiaTrialPeriod.Months9:
                    return 270;
                case WeltetiaTrialPeriod.Months10:
                    return 300;
                case WeltetiaTrialPeriod.Months11:
                    return 330;
                case WeltetiaTrialPeriod.Years1:
                    return 365;
                case WeltetiaTrialPeriod.Years2:
                    return 730;
                case WeltetiaTrialPeriod.Years3:
                    return 1095;
                case WeltetiaTrialPeriod.Years4:
                    return 1460;
                case WeltetiaTrialPeriod.Years5:
                    return 1825;
                case WeltetiaTrialPeriod.Years6:
                    return 2190;
                case WeltetiaTrialPeriod.Years7:
                    return 2555;
                case WeltetiaTrialPeriod.Years8:
                    return 2920;
                case WeltetiaTrialPeriod.Years9:
                    return 3285;
                case WeltetiaTrialPeriod.Years10:
                    return 3650;
                case WeltetiaTrialPeriod.Years11:
                    return 4015;
                case WeltetiaTrialPeriod.Years12:
                    return 4380;
                case WeltetiaTrialPeriod.Years13:
                    return 4745;
                case WeltetiaTrialPeriod.Years14:
                    return 5110;
                case WeltetiaTrialPeriod.Years15:
                    return 5475;
                case WeltetiaTrialPeriod.Years16:
                    return 5840;
                case WeltetiaTrialPeriod.Years17:
                    return 6205;
                case WeltetiaTrialPeriod.Years18:
                    return 6570;
                case WeltetiaTrialPeriod.Years19:
                    return 6935;
                case WeltetiaTrialPeriod.Years20:
                    return 7300;
                case WeltetiaTrialPeriod.Years21:
                    return 7665;
                case WeltetiaTrialPeriod.Years22:
                    return 8030;
                case WeltetiaTrialPeriod.Years23:
                    return 8395;
                case WeltetiaTrialPeriod.Years24:
                    return 8760;
                case WeltetiaTrialPeriod.Years25:
                    return 9125;
                case WeltetiaTrialPeriod.NeverExpire:
                default:
                    return 18250;
            }
        }
        #endregion

        #region Latest License

        /// <summary>
        /// Returns the license with the newest activation date among those stored under the raw or
        /// hashed server id, or null when there is none. A pipe-delimited date that can't be parsed
        /// reads as now and so sorts as newest; ordinary date text that can't be parsed throws.
        /// Ties keep store order, because OrderByDescending is stable.
        /// </summary>
        private static WeltetiaLicense GetLatestLicense(string ServerID, WeltetiaProductType productType)
        {
            var encryptedID = EncryptionHelper.GetMd5Hash(ServerID);
            var licenseHelper = new LicenseOperationHelper(GetProductGUID(productType));
            if (licenseHelper.Licenses.Any(l => l.ServerId.Equals(ServerID) || l.ServerId.Equals(encryptedID)))
            {
                var licenses = licenseHelper.Licenses.Where(l => l.ServerId.Equals(ServerID) || l.ServerId.Equals(encryptedID))
                .OrderByDescending(l => GetFormattedDate(l.ActivationDate));
                return licenses.First();
            }

            return null;
        }

        /// <summary>
        /// Picks the newest license across every server in the product's store. First throws
        /// InvalidOperationException when the store is empty.
        /// </summary>
        public static WeltetiaLicense GetLatestLicense(WeltetiaProductType productType)
        {
            var licenseHelper = new LicenseOperationHelper(GetProductGUID(productType));
            var licenses = licenseHelper.Licenses.OrderByDescending(l => GetFormattedDate(l.ActivationDate));
            return licenses.First();
        }

        /// <summary>
        /// Returns false for null. Otherwise it returns true when the license holds one of the four
        /// listed built-in keys, and true when it is a Standard, Review or Trial license. Any
        /// exception inside returns the status found so far, which is false.
        /// </summary>
        public static bool IsTrialOrStandard(WeltetiaLicense LatestLicense)
        {
            var status = false;

            if (LatestLicense == null)
            {
                return false;
            }

            try
            {
                status = IsPrivateKeysActivated(new[]
                                        {
                                            LicensingHelper.WeltetiaFilterProLicenseKeyV4,
                                            LicensingHelper.WeltetiaGridAndFilterProLicenseKeyV4,
                                            LicensingHelper.CCSPFreeLicenseKeyV3,
                                            LicensingHelper.CCSPProLicenseKeyV3,
                                        }, LatestLicense.LicenseKey);
                if (!status)
                {
                    return LatestLicense.CollabLicenseType == WeltetiaLicenseType.Standard ||
                           LatestLicense.CollabLicenseType == WeltetiaLicenseType.Review ||
                           LatestLicense.CollabLicenseType == WeltetiaLicenseType.Trial;
                }
            }
            catch { }


            return status;
        }
        #endregion

        /// <summary>
        /// Gives the calendar gap between two dates as text in years, months and days, swapping
        /// them first so the order of the arguments doesn't matter. Time of day is ignored.
        /// Example: from day 20 of month 1 to day 5 of month 3 in the same non-leap year, days
        /// borrow 31 to give 5 + 31 − 20 = 16, months give 3 − (1 + 1) = 1, years give 0, so the
        /// text is "1 month(s) and 16 day(s)".
        /// </summary>
        private static string DateDifference(DateTime fromdate, DateTime todate)
        {
            string ret = string.Empty;// Will Hold The Final Value.
            DateTime dtfrom = fromdate;
            DateTime dtTo = todate;
            if (fromdate > todate)// Begin Check Which Is Max Between 2 Dates.
            {
                dtfrom = dtTo;
                dtTo = fromdate;
            }
            int year, month, day;
            // Get Number Of Days In The Month For Calclation [(Additional day)].
            int[] m = new int[] { 31, 0, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };
            // February's length is taken from the earlier date's year, so a gap starting in a
            // leap-year February borrows 29 days.
            m[1] = (DateTime.IsLeapYear(dtfrom.Year)) ? 29 : 28;
            int[] days = m;
            int additionalDays = 0;
            if (dtfrom.Day > dtTo.Day)// Check Days.
            {
                // The borrowed days are the length of the earlier date's month, not the month just
                // before the later date.
                additionalDays = days[dtfrom.Month - 1];

            }
            if (additionalDays != 0)
            {
                day = (dtTo.Day + additionalDays) - dtfrom.Day;
                // Switches from holding a day count to acting as a borrow flag of 1 for the month
                // step.
                additionalDays = 1;
            }
            else
            {
                day = dtTo.Day - dtfrom.Day;
            }
            // When the earlier month plus any borrow passes the later month, 12 months are
            // borrowed and the flag passes to the year step.
            if ((dtfrom.Month + additionalDays) > dtTo.Month)// Check Months.
            {

                month = (dtTo.Month + 12) - (dtfrom.Month + additionalDays);
                additionalDays = 1;
            }
            else
            {
                month = dtTo.Month - (dtfrom.Month + additionalDays);
                additionalDays = 0;
            }

            // Example: from month 11 to month 2 of the next year with no day borrow, 11 > 2 gives
            // 2 + 12 − 11 = 3 months, and the borrow makes the year count (Y + 1) − (Y + 1) = 0.
            year = dtTo.Year - (dtfrom.Year + additionalDays);//Get Years (no checking needed).

            // Zero parts are dropped from the text. Equal dates fall to the fourth case and give
            // "0 day(s)".
            if (year > 0 && month > 0 && day > 0)
            {
                ret = string.Format("{0} year(s) {1} month(s) and {2} day(s)", year, month, day);
            }
            else if (year > 0 && month == 0 && day == 0)
            {
                ret = string.Format("{0} year(s)", year);
            }
            else if (year == 0 && month > 0 && day == 0)
            {
                ret = string.Format("{0} month(s)", month);
            }
            else if (year == 0 && month == 0)
            {
                ret = string.Format("{0} day(s)", day);
            }
            // 2 Items Combos With 0 In Center.
            else if (day == 0)
            {
                ret = string.Format("{0} year(s) and {1} month(s)", year, month);
            }
            else if (year == 0)
            {
                ret = string.Format("{0} month(s) and {1} day(s)", month, day);
            }
            else if (month == 0)
            {
                ret = string.Format("{0} year(s) and {1} day(s)", year, day);
            }
            return ret;// Return Difference.
        }
    }
}
