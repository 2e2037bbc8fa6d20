/*
 * Finds or creates a hidden activation list in the root web reached through the web application's
 * Default-zone URL, running with elevated privileges. CreateList drives the work: GetWebAppURL
 * supplies the URL to open, and FindListByTitle looks for an existing list by the title held in
 * the nested List constants. Only a newly created list gets its columns and default-view fields
 * set up.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Weltetia.Charts.DAL.Managers
{
    public class ActivationManager
    { 

        /// <summary>
        /// Returns the existing list with the activation title, or else the newly created one; web
        /// is used only to reach its web application, so every web in the same web application
        /// resolves to the same list.
        /// </summary>
        public SPList CreateList(SPWeb web)
        {
            SPList activationList = null;
            // The delegate runs under the application pool identity, and only objects created
            // inside it, like the SPSite below, carry those rights, which is why the site is
            // reopened by URL.
            SPSecurity.RunWithElevatedPrivileges(
            delegate() { 
                            // GetWebAppURL picks the first alternate URL in the Default zone, so
                            // this opens the site collection at the web application's root
                            // address.
                            using (SPSite oSite = new SPSite(GetWebAppURL(web.Site.WebApplication, SPUrlZone.Default)))
                            {
                                // Both AllowUnsafeUpdates flags are saved before being forced on
                                // and are restored at the end of the using block, so callers see
                                // them unchanged.
                                bool allowUnsafeUpdates = oSite.AllowUnsafeUpdates;
                                oSite.AllowUnsafeUpdates = true;
                                using (SPWeb oWeb = oSite.RootWeb)
                                {
                                    bool allowUnsafeUpdates2 = oWeb.AllowUnsafeUpdates;
                                    oWeb.AllowUnsafeUpdates = true;
                                    // Exact, case-sensitive title match; a list that already
                                    // exists is returned as-is, without checking its columns or
                                    // view.
                                    SPList existingList = FindListByTitle(oWeb.Lists, List.ListTitle);
                                    if (existingList != null)
                                    {
                                        activationList = existingList;
                                    }
                                    else
                                    {
                                        // The lambda passed to ListHelper.CreateList hides the
                                        // list and defines its columns: IsActivated as Boolean,
                                        // ActivationDate as DateTime, and the rest, including ten
                                        // Reserved columns, as Text.
                                        activationList = ListHelper.CreateList(oWeb, List.ListTitle, List.ListDescription, SPListTemplateType.GenericList,
                                            list =>
                                            {
                                                list.Hidden = true;
                                                ListHelper.CheckColumnDefinition(list, List.IsActivated, SPFieldType.Boolean, true);
                                                ListHelper.CheckColumnDefinition(list, List.LicenseType, SPFieldType.Text, true);
                                                ListHelper.CheckColumnDefinition(list, List.ActivationDate, SPFieldType.DateTime, false);
                                                ListHelper.CheckColumnDefinition(list, List.LicenseKey, SPFieldType.Text, true);
                                                ListHelper.CheckColumnDefinition(list, List.VersionNumber, SPFieldType.Text, true);
                                                ListHelper.CheckColumnDefinition(list, List.ServerName, SPFieldType.Text, true);
                                                ListHelper.CheckColumnDefinition(list, "Reserved0", SPFieldType.Text, false);
                                                ListHelper.CheckColumnDefinition(list, "Reserved1", SPFieldType.Text, false);
                                                ListHelper.CheckColumnDefinition(list, "Reserved2", SPFieldType.Text, false);
                                                ListHelper.CheckColumnDefinition(list, "Reserved3", SPFieldType.Text, false);
                                                ListHelper.CheckColumnDefinition(list, "Reserved4", SPFieldType.Text, false);
                                                ListHelper.CheckColumnDefinition(list, "Reserved5", SPFieldType.Text, false);
                                                ListHelper.CheckColumnDefinition(list, "Reserved6", SPFieldType.Text, false);
                                                ListHelper.CheckColumnDefinition(list, "Reserved7", SPFieldType.Text, false);
                                                ListHelper.CheckColumnDefinition(list, "Reserved8", SPFieldType.Text, false);
                                                ListHelper.CheckColumnDefinition(list, "Reserved9", SPFieldType.Text, false);
                                            });
                                        oWeb.AllowUnsafeUpdates = true;

                                        SPView view = activationList.DefaultView;
                                        // IsActivated is the marker: if the default view already
                                        // shows it, the view is left alone; otherwise four columns
                                        // are added, leaving LicenseKey, ServerName and the
                                        // Reserved fields out of the view.
                                        if (!view.ViewFields.Exists(List.IsActivated))
                                        {
                                            view.ViewFields.Add(List.IsActivated);
                                            view.ViewFields.Add(List.LicenseType);
                                            view.ViewFields.Add(List.ActivationDate);
                                            view.ViewFields.Add(List.VersionNumber);
                                            oSite.AllowUnsafeUpdates = true;
                                            oWeb.AllowUnsafeUpdates = true;
                                            view.Update();
                                            oSite.AllowUnsafeUpdates = true;
                                            oWeb.AllowUnsafeUpdates = true;
                                            activationList.Update();
                                        }
                                    }
                                    oWeb.AllowUnsafeUpdates = allowUnsafeUpdates2;
                                    oSite.AllowUnsafeUpdates = allowUnsafeUpdates;
                                }
                            }
                        }
        );
            return activationList;

        }
        /// <summary>
        /// List title and column names shared by CreateList; changing ListTitle makes CreateList
        /// miss lists created under the old title.
        /// </summary>
        public class List
        {
            public const string ListTitle = "WeltetiaCharts_Activation";
            public const string ListDescription = "Activation Information";
            public const string IsActivated = "IsActivated";
            public const string LicenseType = "LicenseType";
            public const string ActivationDate = "ActivationDate";
            public const string LicenseKey = "LicenseKey";
            public const string VersionNumber = "VersionNumber";
            public const string ServerName = "ServerName";
        }

        /// <summary>
        /// Returns the first list whose Title equals listTitle exactly, or null when none does.
        /// </summary>
        public static SPList FindListByTitle(SPListCollection listCollection, string listTitle)
        {
            foreach (SPList oList in (SPBaseCollection)listCollection)
            {
                if (oList.Title == listTitle)
                {
                    return oList;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the URI string of the first alternate URL in urlZone, or string.Empty when the
        /// web application has none in that zone; the catch rethrows whatever the enumeration
        /// raised.
        /// </summary>
        public static string GetWebAppURL(SPWebApplication oWebApp, SPUrlZone urlZone)
        {
            string sWebAppUrl = string.Empty;
            try
            {
                foreach (SPAlternateUrl altUrl in oWebApp.AlternateUrls)
                {
                    if (altUrl.UrlZone == urlZone)
                    {
                        sWebAppUrl = altUrl.Uri.ToString();
                        break;
                    }
                }
            }
            catch (Exception exc)
            {
                throw (exc);
            }

            return sWebAppUrl;
        }
     }
}
