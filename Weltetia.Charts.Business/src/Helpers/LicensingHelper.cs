/*
 * Records and checks product activation in a list titled WeltetiaCharts_Activation, kept in the
 * root web of the web application's root site collection. ActivateFeature rejects a key already
 * stored there, validates it through clsValidator, decodes the semicolon-separated result into
 * static fields and writes one list item from them. CheckActivation reads every item back and
 * revalidates its key. For preview periods it tests the stored activation date against a 7 to 365
 * day window. GetActivationInformation calls CheckActivation first and formats the static fields
 * it leaves behind, so these values are shared by every caller in the AppDomain.
 */
using System;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Weltetia.Charts.Business.Security;
using Weltetia.Licensing.Validator;
using Weltetia.Charts.Logs;



namespace Weltetia.Charts.Business.Helpers
{
    public static class LicensingHelper
    {
        #region Private Static Fields

        /// <summary>
        /// Text taken after the last '=' of field 3 of a validation result. "1" is treated as a
        /// standard license; "2" to "6" select the preview windows used in CheckActivation and
        /// GetActivationInformation.
        /// </summary>
        private static string ReviewPeriod = string.Empty;
        private static string LicenseKey = string.Empty;
        private static string ServerName = string.Empty;
        private static string ServerType = string.Empty;
        private static string LicenseType = string.Empty;
        /// <summary>
        /// Only SetDifferenceInDays writes this, so it keeps its last value when the current
        /// license has no preview window.
        /// </summary>
        private static string DaysLeft = string.Empty;
        private static DateTime ActivationDate;
        private static bool IsActivated;
        private static string ProductType;
        private static string VersionNumber;
        /// <summary>
        /// This class only ever sets the flag to true, in ClearActivationList, and never resets it.
        /// </summary>
        public static bool IsListCleared = false;

        #endregion


        #region Public Static Methods

        /// <summary>
        /// Returns "status;code". It gives "false;repeatKeyError" when the key is already stored,
        /// "true;pass" after saving and "false;failed" when the validator returns empty text. An
        /// invalid key makes ValidateUserKey throw, so that case reaches the caller as an exception
        /// rather than as "false;failed".
        /// </summary>
        public static string ActivateFeature(string key, string serverName)
        {
            // Check if the license key is already used
            if (CheckUsingOfKey(key) == "repeatKeyError")
            {
                return "false;repeatKeyError";
            }

            string result = string.Empty;
            result = ValidateUserKey(key);
            if (!string.IsNullOrEmpty(result))
            {
                // These statics must be set before SaveActivationInfo, which copies them into the
                // new list item. DecodeValidationResult adds LicenseType and ReviewPeriod.
                LicenseKey = key;
                ServerName = serverName;
                ActivationDate = DateTime.Now;
                IsActivated = true;
                DecodeValidationResult(result);
                // SaveActivationInfo writes nothing unless the current user is a site admin, yet
                // this method still returns "true;pass".
                SaveActivationInfo();
                return "true;pass";
            }
            return "false;failed";
        }

        public static string GetActivationInformation()
        {
            // Refreshes IsActivated, ReviewPeriod, ServerType and DaysLeft from the list before
            // they are read below.
            CheckActivation(false);
            string daysLeftMessage = IsActivated ? "Activated" : "Not Activated";
            if (IsActivated)
            {
                // int.Parse throws on a non-numeric period, and values outside 1 to 6 leave just
                // "Activated". For example, period 3 with DaysLeft "12" gives "Activated;Preview -
                // 12 day(s) left from 1 month".
                switch (int.Parse(ReviewPeriod))
                {
                    case 1:
                        // ServerType "1" selects the production wording; any other value selects
                        // development.
                        daysLeftMessage = (ServerType == "1") ? daysLeftMessage + ";Weltetia Charts for SharePoint - Standard Production License" : daysLeftMessage + ";Weltetia Charts for SharePoint - Standard Development License";
                        break;
                    case 2:
                        daysLeftMessage = daysLeftMessage + ";Preview - " + DaysLeft + " day(s) left from 1 week";
                        break;
                    case 3:
                        daysLeftMessage = daysLeftMessage + ";Preview - " + DaysLeft + " day(s) left from 1 month";
                        break;
                    case 4:
                        daysLeftMessage = daysLeftMessage + ";Preview - " + DaysLeft + " day(s) left from 3 months";
                        break;
                    case 5:
                        daysLeftMessage = daysLeftMessage + ";Preview - " + DaysLeft + " day(s) left from 6 months";
                        break;
                    case 6:
                        daysLeftMessage = daysLeftMessage + ";Preview - " + DaysLeft + " day(s) left from 1 year";
                        break;
                }
            }
            else
                daysLeftMessage += ";None";

            return daysLeftMessage;
        }

        /// <summary>
        /// Returns true when the activation list is missing or has no items, and false only when it
        /// holds at least one item.
        /// </summary>
        public static bool IsActivationListEmpty()
        {
            bool result = true;
            SPSecurity.RunWithElevatedPrivileges(delegate
            {
                using (SPSite siteCollection = new SPSite(SPContext.Current.Site.ID))
                {
                    // Strips the server-relative path from the site collection URL, leaving only
                    // the scheme and host. For a collection at "/sites/a" this opens the root site
                    // collection instead. A collection that is already at "/" keeps its own URL.
                    string absoluteUrl = siteCollection.ServerRelativeUrl == "/" ? siteCollection.Url : siteCollection.Url.Replace(siteCollection.ServerRelativeUrl, string.Empty);
                    SPSite site = new SPSite(absoluteUrl);
                    bool allowUnSafeUpdate = site.AllowUnsafeUpdates;
                    site.AllowUnsafeUpdates = true;
                    using (SPWeb web = site.RootWeb)
                    {
                        bool allowUnSafeUpdateWeb = web.AllowUnsafeUpdates;
                        web.AllowUnsafeUpdates = true;
                        var activationList = FindListByTitle(web.Lists, "WeltetiaCharts_Activation");
                        if (activationList != null)
                        {
                            result = activationList.Items.Count == 0;
                        }
                        site.AllowUnsafeUpdates = allowUnSafeUpdateWeb;
                    }
                    site.AllowUnsafeUpdates = allowUnSafeUpdate;
                }
            });
            return result;
        }

        public static bool ClearActivationList()
        {
            try
            {
                // Runs without elevation, so only a site admin of the current web can delete. For
                // anyone else the method falls through and returns the static flag unchanged.
                if (SecurityManager.IsSiteAdmin())
                {
                    using (SPSite siteCollection = new SPSite(SPContext.Current.Site.ID))
                    {
                        string absoluteUrl = siteCollection.ServerRelativeUrl == "/" ? siteCollection.Url : siteCollection.Url.Replace(siteCollection.ServerRelativeUrl, string.Empty);
                        SPSite site = new SPSite(absoluteUrl);
                        bool allowUnSafeUpdate = site.AllowUnsafeUpdates;
                        site.AllowUnsafeUpdates = true;
                        using (SPWeb web = site.RootWeb)
                        {
                            bool allowUnSafeUpdateWeb = web.AllowUnsafeUpdates;
                            web.AllowUnsafeUpdates = true;
                            var activationList = FindListByTitle(web.Lists, "WeltetiaCharts_Activation");
                            if (activationList != null)
                            {
                                StringBuilder batchList = new StringBuilder();
                                batchList.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?><Batch>");
                                // One Delete method per item. The {0} placeholder receives each
                                // item's ID, and the list is named by its GUID.
                                string strBatch = "<Method><SetList Scope=\"Request\">" + activationList.ID + "</SetList><SetVar Name=\"ID\">{0}</SetVar><SetVar     Name=\"Cmd\">Delete</SetVar></Method>";
                                foreach (SPListItem item in activationList.Items)
                                {
                                    batchList.Append(String.Format(strBatch, item.ID.ToString()));
                                }
                                batchList.Append("</Batch>");
                                // Sends all deletions to SharePoint in a single batch call instead
                                // of deleting items one at a time.
                                web.ProcessBatchData(batchList.ToString());
                            }
                            site.AllowUnsafeUpdates = allowUnSafeUpdateWeb;
                        }
                        site.AllowUnsafeUpdates = allowUnSafeUpdate;
                    }
                    IsListCleared = true;
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and reported as false, whatever IsListCleared holds.
                LogManager.Log(LogEntryType.Error, ex.Message);
                return false;
            }

            return IsListCleared;
        }

        /// <summary>
        /// Returns true only when the list exists and has items, every item is marked activated,
        /// and every preview item is still inside its window. Any exception, including one from a
        /// bad key or period, yields false. Both the result and the catch path also set the static
        /// IsActivated.
        /// </summary>
        public static bool CheckActivation(bool validateKey)
        {
            SPSecurity.CodeToRunElevated securitySupport = null;
            bool result = false;
            try
            {
                if (securitySupport == null)
                    securitySupport = delegate
                    {
                        using (SPSite siteCollection = new SPSite(SPContext.Current.Site.ID))
                        {
                            string absoluteUrl = siteCollection.ServerRelativeUrl == "/" ? siteCollection.Url : siteCollection.Url.Replace(siteCollection.ServerRelativeUrl, string.Empty);
                            SPSite site = new SPSite(absoluteUrl);
                            bool allowUnSafeUpdate = site.AllowUnsafeUpdates;
                            site.AllowUnsafeUpdates = true;
                            using (SPWeb web = site.RootWeb)
                            {
                                bool allowUnSafeUpdateWeb = web.AllowUnsafeUpdates;
                                web.AllowUnsafeUpdates = allowUnSafeUpdateWeb;
                                var activationList = FindListByTitle(web.Lists, "WeltetiaCharts_Activation");
                                if (activationList != null)
                                {
                                    // An empty list starts, and stays, at false.
                                    result = activationList.Items.Count > 0;
                                    foreach (SPListItem item in activationList.Items)
                                    {
                                        // Each item overwrites the result, so an earlier item's
                                        // true cannot hide a later item's false.
                                        result = bool.Parse(item["IsActivated"].ToString());
                                        string validationResult = ValidateKey(item["LicenseKey"].ToString());
                                        // With validateKey set, an item already marked inactive
                                        // whose key no longer validates is saved back as inactive.
                                        if (validateKey && !result)
                                        {
                                            if (item["LicenseKey"] == null || string.IsNullOrEmpty(validationResult))
                                            {
                                                item["IsActivated"] = false;
                                                item.Update();
                                                result = false;
                                            }
                                        }

                                        // An empty validation result has no fourth field, so
                                        // GetReviewPeriod throws here and the catch below reports
                                        // the license as not activated.
                                        ReviewPeriod = GetReviewPeriod(validationResult);
                                        ServerType = GetServerType(validationResult);

                                        if (result)
                                        {
                                            // An item with no activation date is stamped with the
                                            // current time and skips the window check on this
                                            // pass.
                                            if (item["ActivationDate"] == null)
                                            {
                                                item["ActivationDate"] = DateTime.Now;
                                                item.Update();
                                            }
                                            else
                                            {
                                                DateTime dateFrom = (DateTime)item["ActivationDate"];
                                                // Period 1 is a standard license with no expiry
                                                // window, so the result stays as the item stored it.
                                                if (int.Parse(ReviewPeriod) > 1)
                                                {
                                                    switch (int.Parse(ReviewPeriod))
                                                    {
                                                        case 2:
                                                            // Both bounds are checked, so a date in the future
                                                            // also fails. For example, an activation 10 days ago
                                                            // with period 2 ends 3 days ago, giving false.
                                                            result = dateFrom.AddDays(7) >= DateTime.Now && DateTime.Now >= dateFrom;
                                                            if (result)
                                                                SetDifferenceInDays(dateFrom.AddDays(7));
                                                            break;
                                                        case 3:
                                                            result = dateFrom.AddDays(30) >= DateTime.Now && DateTime.Now >= dateFrom;
                                                            if (result)
                                                                SetDifferenceInDays(dateFrom.AddDays(30));
                                                            break;
                                                        case 4:
                                                            result = dateFrom.AddDays(90) >= DateTime.Now && DateTime.Now >= dateFrom;
                                                            if (result)
                                                                SetDifferenceInDays(dateFrom.AddDays(90));
                                                            break;
                                                        case 5:
                                                            result = dateFrom.AddDays(180) >= DateTime.Now && DateTime.Now >= dateFrom;
                                                            if (result)
                                                                SetDifferenceInDays(dateFrom.AddDays(180));
                                                            break;
                                                        case 6:
                                                            result = dateFrom.AddDays(365) >= DateTime.Now && DateTime.Now >= dateFrom;
                                                            if (result)
                                                                SetDifferenceInDays(dateFrom.AddDays(365));
                                                            break;
                                                    }
                                                }
                                            }
                                        }
                                        // Stops at the first failing item, so the statics describe
                                        // that item; otherwise they describe the last item.
                                        if (!result)
                                            break;
                                    }
                                }
                                web.AllowUnsafeUpdates = allowUnSafeUpdateWeb;
                            }
                            site.AllowUnsafeUpdates = allowUnSafeUpdate;
                        }
                    };

                SPSecurity.RunWithElevatedPrivileges(securitySupport);
                IsActivated = result;
            }
            catch
            {
                IsActivated = false;
                return false;
            }
            return result;
        }

        /// <summary>
        /// Logs an invalid key and returns empty text, unlike ValidateUserKey, which throws.
        /// Callers treat empty text as a failed validation.
        /// </summary>
        public static string ValidateKey(string key)
        {
            string result = string.Empty;
            try
            {
                clsValidator validator = new clsValidator();
                result = validator.ValidateKey(key, ";");
                return result;
            }
            catch (InvalidKeyException ex)
            {
                LogManager.Log(LogEntryType.Error, ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns "repeatKeyError" when any stored item has exactly this key, and "true" when the
        /// list is empty. Otherwise it returns empty text, which is also the result when the list
        /// is missing.
        /// </summary>
        public static string CheckUsingOfKey(string key)
        {
            SPSecurity.CodeToRunElevated securitySupport = null;
            string result = string.Empty;
            try
            {
                if (securitySupport == null)
                    securitySupport = delegate
                    {
                        using (SPSite siteCollection = new SPSite(SPContext.Current.Site.ID))
                        {
                            string absoluteUrl = siteCollection.ServerRelativeUrl == "/" ? siteCollection.Url : siteCollection.Url.Replace(siteCollection.ServerRelativeUrl, string.Empty);
                            SPSite site = new SPSite(absoluteUrl);
                            bool allowUnSafeUpdate = site.AllowUnsafeUpdates;
                            site.AllowUnsafeUpdates = true;
                            using (SPWeb web = site.RootWeb)
                            {
                                bool allowUnSafeUpdateWeb = web.AllowUnsafeUpdates;
                                web.AllowUnsafeUpdates = true;
                                var activationList = FindListByTitle(web.Lists, "WeltetiaCharts_Activation");
                                if (activationList != null)
                                {
                                    result = activationList.Items.Count == 0 ? "true" : string.Empty;
                                    foreach (SPListItem item in activationList.Items)
                                    {
                                        // The comparison is case-sensitive. A missing key value
                                        // throws and is swallowed, returning whatever result was
                                        // set so far.
                                        if (item["LicenseKey"].ToString() == key)
                                        {
                                            result = "repeatKeyError";
                                            break;
                                        }
                                    }
                                }
                                web.AllowUnsafeUpdates = allowUnSafeUpdateWeb;
                            }
                            site.AllowUnsafeUpdates = allowUnSafeUpdate;
                        }
                    };

                SPSecurity.RunWithElevatedPrivileges(securitySupport);
            }
            catch
            {
                return result;
            }
            return result;
        }

        /// <summary>
        /// Wraps an InvalidKeyException in a WeltetiaChartsException with a message a user can
        /// read. Other exceptions pass through unchanged.
        /// </summary>
        public static string ValidateUserKey(string key)
        {
            string result = string.Empty;
            try
            {
                clsValidator validator = new clsValidator();
                result = validator.ValidateKey(key, ";");
                return result;
            }
            catch (InvalidKeyException ex)
            {
                throw new WeltetiaChartsException("Invalid license key, please check the key and try again.", ex);
            }
        }

        #endregion


        #region Private Static Methods

        /// <summary>
        /// Returns the text after the last '=' in field 3. For example, "a=1;b=0;c=2;d=3" gives
        /// "3". Fewer than four fields throws IndexOutOfRangeException.
        /// </summary>
        private static string GetReviewPeriod(string validationResult)
        {
            string[] props = validationResult.Split(';');
            return props[3].Substring(props[3].LastIndexOf('=') + 1);
        }

        /// <summary>
        /// Returns the text after the last '=' in field 0.
        /// </summary>
        private static string GetServerType(string validationResult)
        {
            string[] props = validationResult.Split(';');
            return props[0].Substring(props[0].LastIndexOf('=') + 1);
        }

        /// <summary>
        /// Needs at least four semicolon-separated fields. Field 1 must be numeric: 1 means
        /// "Preview" and any other number means "Standard".
        /// </summary>
        private static void DecodeValidationResult(string validationResult)
        {
            string[] props = validationResult.Split(';');
            ServerType = props[0].Substring(props[0].LastIndexOf('=') + 1);
            if ((int.Parse(props[1].Substring(props[1].LastIndexOf('=') + 1))) == 1)
                LicenseType = "Preview";
            else
                LicenseType = "Standard";
            ProductType = props[2].Substring(props[2].LastIndexOf('=') + 1);
            ReviewPeriod = props[3].Substring(props[3].LastIndexOf('=') + 1);
        }

        /// <summary>
        /// Adds one item built from the static fields set by ActivateFeature. Nothing is written
        /// unless the current user is a site admin of the current web and the list exists.
        /// </summary>
        private static void SaveActivationInfo()
        {
            if (SecurityManager.IsSiteAdmin())
            {
                using (SPSite siteCollection = new SPSite(SPContext.Current.Site.ID))
                {
                    string absoluteUrl = siteCollection.ServerRelativeUrl == "/" ? siteCollection.Url : siteCollection.Url.Replace(siteCollection.ServerRelativeUrl, string.Empty);
                    SPSite site = new SPSite(absoluteUrl);
                    bool allowUnSafeUpdate = site.AllowUnsafeUpdates;
                    site.AllowUnsafeUpdates = true;
                    using (SPWeb web = site.RootWeb)
                    {
                        bool allowUnSafeUpdateWeb = web.AllowUnsafeUpdates;
                        web.AllowUnsafeUpdates = true;
                        var activationList = FindListByTitle(web.Lists, "WeltetiaCharts_Activation");
                        if (activationList != null)
                        {
                            SPListItem item = web.Lists["WeltetiaCharts_Activation"].Items.Add();
                            item["IsActivated"] = IsActivated;
                            item["LicenseType"] = LicenseType;
                            item["LicenseKey"] = LicenseKey;
                            item["ActivationDate"] = ActivationDate;
                            item["ServerName"] = ServerName;
                            item.Update();
                        }
                        web.AllowUnsafeUpdates = allowUnSafeUpdateWeb;
                    }
                    site.AllowUnsafeUpdates = allowUnSafeUpdate;
                }
            }
        }

        /// <summary>
        /// Scans the whole collection and returns the first list whose title matches exactly, case
        /// included. It returns null when none matches.
        /// </summary>
        public static SPList FindListByTitle(SPListCollection listCollection, string listTitle)
        {
            foreach (SPList list in listCollection)
            {
                if (list.Title == listTitle)
                {
                    return list;
                }
            }
            return null;
        }

        /// <summary>
        /// Counts whole days left plus one. For example, an end 3 days and 5 hours away has Days 3
        /// and gives "4"; an end 5 hours away gives "1".
        /// </summary>
        private static void SetDifferenceInDays(DateTime activationDateEnd)
        {
            var diffDateTime = activationDateEnd - System.DateTime.Now;
            DaysLeft = (diffDateTime.Days + 1).ToString();
        }

        #endregion
    }
}
