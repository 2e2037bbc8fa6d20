/*
 * Manages activation records kept in a SharePoint list titled WeltetiaCharts_Activation on the
 * root web of site collections. ImportLicenseKeys walks every web application in the local farm
 * and passes each record to LicensingHelper.AddLicense, but only when LicensingHelper reports
 * licenses as imported. On success it deletes all records through ClearActivationList.
 * CheckActivation reads the records of the current site collection's root. It can mark failing
 * keys inactive, stamps a first activation date, and tests whether now lies inside a review
 * window, storing the remaining days in DaysLeft. ConnectionInformation is a separate holder for a
 * web part field mapping.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using Weltetia.Common.Utils;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.BusinessData.MetadataModel;
using Microsoft.BusinessData.Runtime;
using System.Net.NetworkInformation;
using Weltetia.Licensing;

namespace Weltetia.Charts.Business.Helpers
{
    public static class WeltetiaChartsLicensing
    {
        /// <summary>
        /// Holds the remaining days of the current review window as text. SetDifferenceInDays is
        /// its only writer. Because the field is static, the value is shared by every request
        /// running in the process.
        /// </summary>
        [Obsolete("This property is deprecated, kept for bakcward compatibility only")]
        private static string DaysLeft = string.Empty;

        /// <summary>
        /// Returns a serialized status object. On success errortype is NULL. On failure it carries
        /// either the localized License_AddLicense text or the message of the exception raised
        /// during the farm walk.
        /// </summary>
        public static string ImportLicenseKeys()
        {
            bool importSuccessful = false;
            string errorMsg = DAL.ChartsLocalizationHelper.Settings.GetLocalizedString("License_AddLicense");
            // When licenses are not reported as imported, nothing is read and the method goes
            // straight to clearing the activation lists as a success.
            if (LicensingHelper.IsLicensesImported() == true)
            {
                // The first attempt runs with the caller's rights. Only if it finds no populated
                // list or throws is it repeated under elevated privileges, and that second result
                // decides the outcome. errorMsg is passed by ref, so the text of the last
                // exception replaces the localized default.
                importSuccessful = ImportLicenseKeysfromSPServer(ref errorMsg);
                if (!(importSuccessful))
                {
                    SPSecurity.RunWithElevatedPrivileges(delegate()
                    {
                        importSuccessful = ImportLicenseKeysfromSPServer(ref errorMsg);
                    });
                }
            }
            else
            {
                importSuccessful = true;
            }

            if (importSuccessful)
            {
                // Clearing runs elevated so the batch deletes reach sites the caller cannot edit.
                // Its bool result is not checked.
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    ClearActivationList();
                });
                return Utils.SerializeObject("{success: \"true\", errortype: \"NULL\"}");
            }
            else
            {
                return Utils.SerializeObject("{success: \"false\", errortype: \"" + errorMsg + "\"}"); ;
            }
        }

        /// <summary>
        /// Returns true only when the activation list has at least one item and each item visited
        /// stays activated and inside its window. The loop stops at the first item that comes out
        /// false. With validateKey set, an inactive item whose key fails validation is written back
        /// as inactive. Any exception makes the method return false.
        /// </summary>
        public static bool CheckActivation(bool validateKey)
        {
            bool activationResult = false;
            try
            {
                // Runs elevated so items can be read and updated whatever the current user's
                // rights. activationResult is captured by the delegate and read after it returns.
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    //still valid or not?
                    using (SPSite oSite = new SPSite(SPContext.Current.Site.ID))
                    {
                        // Strips the site's server-relative path from its URL to reach the web
                        // application root: a site collection at /sites/a yields the host root. A
                        // root site collection keeps its own URL, because replacing "/" would
                        // remove every slash.
                        SPSite tempSite = new SPSite(oSite.ServerRelativeUrl == "/" ? oSite.Url : oSite.Url.Replace(oSite.ServerRelativeUrl, string.Empty));
                        // The earlier AllowUnsafeUpdates value is saved so it can be put back
                        // after the item updates below.
                        bool aba = tempSite.AllowUnsafeUpdates;
                        tempSite.AllowUnsafeUpdates = true;
                        using (SPWeb oWeb = tempSite.RootWeb)
                        {
                            bool rwa = oWeb.AllowUnsafeUpdates;
                            oWeb.AllowUnsafeUpdates = rwa;
                            SPList activationList = DebugInformationHelper.FindListByTitle(oWeb.Lists, "WeltetiaCharts_Activation");
                            if (activationList != null)
                            {
                                // Seeds the result so that an empty list yields false; with items,
                                // each pass of the loop overwrites it.
                                activationResult = (activationList.Items.Count > 0);
                                foreach (SPListItem oListItem in activationList.Items)
                                {
                                    // IsActivated is parsed from its text, so anything other than
                                    // True or False throws and the method returns false.
                                    activationResult = Boolean.Parse(oListItem["IsActivated"].ToString());
                                    // The validation result is the semicolon-separated text that
                                    // GetReviewPeriod and GetServerType take apart below.
                                    string validationResult = LicensingHelper.ValidateKey(oListItem["LicenseKey"].ToString());
                                    if (validateKey)
                                    {
                                        if (activationResult == false)
                                        {
                                            // Only an item that is already inactive is rewritten
                                            // here, so this branch persists false and never
                                            // switches off an active item.
                                            if (oListItem["LicenseKey"] == null || string.IsNullOrEmpty(validationResult))
                                            {
                                                oListItem["IsActivated"] = false;
                                                oListItem.Update();
                                                activationResult = false;
                                            }
                                        }
                                    }

                                    string reviewPeriod = GetReviewPeriod(validationResult);
                                    string serverType = GetServerType(validationResult);

                                    if (activationResult == true)
                                    {
                                        // The first successful check starts the window at the
                                        // current time; later checks measure from that stored
                                        // date.
                                        if (oListItem["ActivationDate"] == null)//first time check activation
                                        {
                                            oListItem["ActivationDate"] = DateTime.Now;
                                            oListItem.Update();
                                        }
                                        else //in activation period
                                        {
                                            // Each case accepts now only between the stored date
                                            // and that date plus its day count. For a start 10.5
                                            // days back, the 30-day case passes and leaves 20 in
                                            // DaysLeft, while the 7-day case fails.
                                            DateTime activationDateEnd = (DateTime)oListItem["ActivationDate"];

                                            switch (int.Parse(reviewPeriod + 1))
                                            {
                                                case 2://7 gün
                                                    activationResult = (activationDateEnd.AddDays(7) >= DateTime.Now && DateTime.Now >= activationDateEnd);
                                                    if (activationResult) SetDifferenceInDays(activationDateEnd.AddDays(7));
                                                    break;
                                                case 3://30 gün
                                                    activationResult = (activationDateEnd.AddDays(30) >= DateTime.Now && DateTime.Now >= activationDateEnd);
                                                    if (activationResult) SetDifferenceInDays(activationDateEnd.AddDays(30));
                                                    break;
                                                case 4://90 gün
                                                    activationResult = (activationDateEnd.AddDays(90) >= DateTime.Now && DateTime.Now >= activationDateEnd);
                                                    if (activationResult) SetDifferenceInDays(activationDateEnd.AddDays(90));
                                                    break;
                                                case 5://180 gün
                                                    activationResult = (activationDateEnd.AddDays(180) >= DateTime.Now && DateTime.Now >= activationDateEnd);
                                                    if (activationResult) SetDifferenceInDays(activationDateEnd.AddDays(180));
                                                    break;
                                                case 6://365 gün
                                                    activationResult = (activationDateEnd.AddDays(365) >= DateTime.Now && DateTime.Now >= activationDateEnd);
                                                    if (activationResult) SetDifferenceInDays(activationDateEnd.AddDays(365));
                                                    break;
                                                // Any other value leaves activationResult true, so
                                                // such items pass without a date check.
                                                default:
                                                    break;

                                            }
                                        }
                                    }

                                    // The first item that fails ends the loop, leaving false as
                                    // the result.
                                    if (!activationResult)
                                    { break; }
                                }
                            }
                            // Restores the flags saved before the list was read.
                            oWeb.AllowUnsafeUpdates = rwa;
                        }
                        tempSite.AllowUnsafeUpdates = aba;
                    }
                });
            }
            catch
            {
                return false;
            }

            return activationResult;
        }

        /// <summary>
        /// Deletes every item of the activation list on the root web of each site collection
        /// reachable through the farm's web services, using one CAML batch per list. The same web
        /// application can be reached from several servers, so a list may be visited more than
        /// once. The first exception ends the walk and returns false.
        /// </summary>
        private static bool ClearActivationList()
        {
            bool oldCatchAccess = SPSecurity.CatchAccessDeniedException;
            try
            {
                // With CatchAccessDeniedException off, an access-denied error reaches the catch
                // below as an exception instead of being handled by SharePoint. The finally block
                // restores the saved setting.
                SPSecurity.CatchAccessDeniedException = false;

                SPServerCollection servers = SPFarm.Local.Servers;
                if (servers != null && servers.Count > 0)
                {
                    foreach (SPServer server in servers)
                    {// skip the servers which have an invalid role
                        // Servers with the Invalid role are skipped; servers with any other role
                        // are searched for web service instances.
                        if (server.Role == SPServerRole.Invalid)
                        {
                            continue;
                        }

                        foreach (var serviceInstance in server.ServiceInstances.Where(sInst => sInst.Service is SPWebService))
                        {
                            foreach (var webApp in ((SPWebService)serviceInstance.Service).WebApplications)
                            {
                                foreach (SPSite site in webApp.Sites)
                                {
                                    using (SPWeb web = site.RootWeb)
                                    {
                                        SPList activationList = DebugInformationHelper.FindListByTitle(web.Lists, "WeltetiaCharts_Activation");
                                        if (activationList != null)
                                        {
                                            StringBuilder batch = new StringBuilder();
                                            batch.Append(@"<?xml version=""1.0"" encoding=""UTF-8""?><Batch>");
                                            // Each Method element deletes one item by ID from this
                                            // list. The list GUID is fixed in the template and the
                                            // item ID fills {0}. An empty list yields a Batch with
                                            // no Method elements.
                                            string template =
                                                @"<Method><SetList Scope=""Request"">" + activationList.ID.ToString() +
                                                 @"</SetList><SetVar Name=""ID"">{0}</SetVar>" +
                                                 @"<SetVar     Name=""Cmd"">Delete</SetVar></Method>";
                                            foreach (SPListItem listItem in activationList.Items)
                                            {
                                                batch.Append(string.Format(template, listItem.ID.ToString()));
                                            }
                                            batch.Append(@"</Batch>");
                                            // All deletions for one list go through a single
                                            // ProcessBatchData call rather than a separate delete
                                            // per item.
                                            web.ProcessBatchData(batch.ToString());
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                SPSecurity.CatchAccessDeniedException = oldCatchAccess;
            }
        }

        /// <summary>
        /// Registers each activation item found on any site collection's root web through
        /// LicensingHelper.AddLicense. Returns true if at least one populated list was found. A
        /// site whose list lookup throws UnauthorizedAccessException is skipped. Any other
        /// exception stops the walk, stores its message in errorMsg and returns false.
        /// </summary>
        private static bool ImportLicenseKeysfromSPServer(ref string errorMsg)
        {
            bool oldCatchAccess = SPSecurity.CatchAccessDeniedException;
            bool result = false;
            try
            {
                SPSecurity.CatchAccessDeniedException = false;

                SPServerCollection servers = SPFarm.Local.Servers;
                if (servers != null && servers.Count > 0)
                {
                    foreach (SPServer server in servers)
                    {// skip the servers which have an invalid role
                        if (server.Role == SPServerRole.Invalid)
                        {
                            continue;
                        }

                        foreach (var serviceInstance in server.ServiceInstances.Where(sInst => sInst.Service is SPWebService))
                        {
                            foreach (var webApp in ((SPWebService)serviceInstance.Service).WebApplications)
                            {
                                foreach (SPSite site in webApp.Sites)
                                {
                                    using (SPWeb web = site.RootWeb)
                                    {
                                        SPList activationList = null;
                                        try
                                        {
                                            activationList = DebugInformationHelper.FindListByTitle(web.Lists, "WeltetiaCharts_Activation");
                                        }
                                        catch (System.UnauthorizedAccessException)
                                        {
                                            // continue leaves the using block, so the root web is
                                            // disposed before the next site is tried.
                                            continue;
                                        }

                                        if (activationList != null && activationList.Items.Count > 0)
                                        {
                                            result = true;
                                            foreach (SPListItem oListItem in activationList.Items)
                                            {
                                                // Every item must carry LicenseKey, ServerName and
                                                // ActivationDate; a missing one throws and ends the
                                                // whole import through the outer catch.
                                                string validationResult = oListItem["LicenseKey"].ToString();
                                                string activateDate = LicensingHelper.GetFormattedDate((DateTime)oListItem["ActivationDate"]);
                                                // Pairs the item's stored server name with the farm
                                                // server being walked, for example WEB1/APP2. The
                                                // server's Id is passed as a separate argument.
                                                string serverInfo = oListItem["ServerName"].ToString() + "/" + server.Name.ToString();
                                                LicensingHelper.AddLicense(validationResult, serverInfo, server.Id.ToString(), true, activateDate);
                                            }
                                        }
                                    }
                                }

                            }
                        }
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                return false;
            }
            finally
            {
                SPSecurity.CatchAccessDeniedException = oldCatchAccess;
            }
        }

        /// <summary>
        /// Takes the fourth semicolon-separated segment and returns the text after its last '=':
        /// for A=1;B=2;C=3;D=4 the result is 4. A segment without '=' is returned whole, and fewer
        /// than four segments throw.
        /// </summary>
        private static string GetReviewPeriod(string validationResult)
        {
            string[] activationValuesList = validationResult.Split(';');
            string reviewPeriod = activationValuesList[3].Substring(activationValuesList[3].LastIndexOf('=') + 1);
            return reviewPeriod;
        }

        /// <summary>
        /// Applies the same parsing to the first segment: for A=1;B=2 the result is 1.
        /// </summary>
        private static string GetServerType(string validationResult)
        {
            string[] activationValuesList = validationResult.Split(';');
            string serverType = activationValuesList[0].Substring(activationValuesList[0].LastIndexOf('=') + 1);
            return serverType;
        }

        /// <summary>
        /// Stores the whole days left until the given end, plus one, so an end 2.5 days away gives
        /// 3.
        /// </summary>
        private static void SetDifferenceInDays(DateTime activationDateEnd)
        {
            DaysLeft = ((activationDateEnd - DateTime.Now).Days + 1).ToString();
        }
    }

    /// <summary>
    /// Describes one field mapping between connected web parts: the provider field, the consumer
    /// field it feeds, the value, and whether the consumer takes one value or several.
    /// ProviderField and ConsumerConnectionType can be set only through the constructor; the other
    /// properties stay writable.
    /// </summary>
    public class ConnectionInformation
    {
        public enum ConnectionType
        {
            SingleValued,
            MultiValued
        }

        public String ProviderField { get; private set; }

        public String ConsumerField { get; set; }

        public Object Value { get; set; }

        public ConnectionType ConsumerConnectionType { get; private set; }

        /// <summary>
        /// Holds the values for a multi-valued consumer. The constructor stores whatever is passed,
        /// including null.
        /// </summary>
        public ReadOnlyCollection<String> ConsumedMultiValue { get; set; }

        public ConnectionInformation(String ProviderField, String ConsumerField, Object Value, ConnectionType ConsumerConnectionType, ReadOnlyCollection<String> ConsumedMultiValue)
        {
            this.ProviderField = ProviderField;
            this.ConsumerField = ConsumerField;
            this.Value = Value;
            this.ConsumerConnectionType = ConsumerConnectionType; this.ConsumedMultiValue = ConsumedMultiValue;
        }
    }
}
