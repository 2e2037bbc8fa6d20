/*
 * Keeps a SharePoint list used as an error and event log: it creates the list with its fields and
 * default view, moves an outdated list aside under an "_Old" title, deletes it, empties it and
 * adds entries to it. CreateList and RenameList both call InitializeList, which builds the list
 * from the LogListNames constants and adds lookups into two configuration lists that must already
 * exist in the same web. Log writes only to the current context web, while LogException walks up
 * through parent webs to the first one holding the list. Most writes run under
 * RunWithElevatedPrivileges with AllowUnsafeUpdates switched on, and the saved setting is put back
 * afterwards.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using Dev.SharePoint.Utils.Extensions;
using JHC = JohnHolliday.Caml.Net.CAML;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

#endregion

namespace Weltetia.Charts.Logs
{
    public static class LogManager
    {

        /// <summary>
        /// Every method finds the log list by this title, so renaming it in LogListNames changes
        /// which list all of them read and write.
        /// </summary>
        public static string LogListTitle
        {
            get
            {
                return LogListNames.LogList.ListTitle;
            }
        }

        /// <summary>
        /// Creates the Log list.
        /// </summary>
        /// <param name="web">The web.</param>
        /// <returns>The list just created, or null when the existing list is kept.</returns>
        public static SPList CreateList(SPWeb web)
        {
            // Stays null when a list with this title already exists and has all four checked
            // fields, so callers get null for a list that is kept.
            SPList resultList = null;
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                // Saved so the web's own setting is restored at the end of the delegate.
                bool isSafe = web.AllowUnsafeUpdates;
                web.AllowUnsafeUpdates = true;
                if (!web.Lists.Contains(LogListNames.LogList.ListTitle))
                {
                    // InitializeList adds all four fields checked below, so a list created here
                    // passes the check and is not renamed.
                    resultList = InitializeList(web);
                }
                // check if the error log contains the required fields; an older list
                // without them is renamed and a new one is created
                web.AllowUnsafeUpdates = true;
                var list = web.Lists[LogListNames.LogList.ListTitle];
                // If any one of the four fields is missing, the whole list is replaced rather than
                // extended.
                if (!list.Fields.ContainsField(LogListNames.LogList.ChartConfiguration) ||
                    !list.Fields.ContainsField(LogListNames.LogList.ProviderConfiguration) ||
                    !list.Fields.ContainsField(LogListNames.LogList.MethodOnException) ||
                    !list.Fields.ContainsField(LogListNames.LogList.ProductVersion))
                {
                    StringBuilder newListName = new StringBuilder(LogListNames.LogList.ListTitle);
                    newListName.Append("_Old");
                    web.AllowUnsafeUpdates = true;
                    // Example: if "<title>_Old" is taken, "<title>_Old_Old" is tried next, and so
                    // on until a free title is found, so no earlier log is overwritten.
                    while (web.Lists.Contains(newListName.ToString()))
                        newListName.Append("_Old");
                    list.Title = newListName.ToString();
                    web.AllowUnsafeUpdates = true;
                    // The rename has to be saved before InitializeList runs, because the new list
                    // is added under the original title.
                    list.Update();
                    resultList = InitializeList(web);
                }
                web.AllowUnsafeUpdates = isSafe;
            });
            return resultList;
        }

        /// <summary>
        /// Initializes the list.
        /// </summary>
        /// <param name="web">The web.</param>
        /// <returns>The list to log exceptions.</returns>
        private static SPList InitializeList(SPWeb web)
        {
            SPList list = null;
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                bool originalUnsafeSetting = web.AllowUnsafeUpdates;
                web.AllowUnsafeUpdates = true;
                // Lists.Add returns the new list's Guid, and the list is then fetched by that id.
                Guid id = web.Lists.Add(LogListNames.LogList.ListTitle, LogListNames.LogList.Description, SPListTemplateType.GenericList);
                list = web.Lists[id];
                // Date and Type are the only required columns; the third argument marks a field as
                // required.
                list.Fields.Add(LogListNames.LogList.Date, SPFieldType.DateTime, true);
                list.Fields.Add(LogListNames.LogList.Type, SPFieldType.Text, true);
                list.Fields.Add(LogListNames.LogList.Exception, SPFieldType.Text, false);
                list.Fields.Add(LogListNames.LogList.StackTrace, SPFieldType.Note, false);
                list.Fields.Add(LogListNames.LogList.InnerException, SPFieldType.Text, false);
                list.Fields.Add(LogListNames.LogList.InnerStackTrace, SPFieldType.Note, false);
                list.Fields.Add(LogListNames.LogList.Request, SPFieldType.Note, false);
                list.Fields.Add(LogListNames.LogList.AdditionalInfo, SPFieldType.Note, false);
                list.Fields.Add(LogListNames.LogList.ProductVersion, SPFieldType.Text, false);
                list.Fields.Add(LogListNames.LogList.MethodOnException, SPFieldType.Text, false);
                // No method in this class writes to the ten Reserved0 to Reserved9 text columns.
                list.Fields.Add("Reserved0", SPFieldType.Text, false);
                list.Fields.Add("Reserved1", SPFieldType.Text, false);
                list.Fields.Add("Reserved2", SPFieldType.Text, false);
                list.Fields.Add("Reserved3", SPFieldType.Text, false);
                list.Fields.Add("Reserved4", SPFieldType.Text, false);
                list.Fields.Add("Reserved5", SPFieldType.Text, false);
                list.Fields.Add("Reserved6", SPFieldType.Text, false);
                list.Fields.Add("Reserved7", SPFieldType.Text, false);
                list.Fields.Add("Reserved8", SPFieldType.Text, false);
                list.Fields.Add("Reserved9", SPFieldType.Text, false);
                // The title indexer throws if either configuration list is missing, so these lists
                // must exist before the log list is created.
                list.Fields.AddLookup(LogListNames.LogList.ChartConfiguration, web.Lists["WeltetiaCharts_ChartConfiguration"].ID, false);
                list.Fields.AddLookup(LogListNames.LogList.ProviderConfiguration, web.Lists["WeltetiaCharts_ProviderConfiguration"].ID, false);
                web.AllowUnsafeUpdates = true;
                SPView view = list.DefaultView;
                view.ViewFields.Add(LogListNames.LogList.Date);
                view.ViewFields.Add(LogListNames.LogList.Type);
                view.ViewFields.Add(LogListNames.LogList.Request);
                // The CAML helper builds an OrderBy on Date, descending, so the default view shows
                // the newest entries first.
                view.Query = JHC.OrderBy(JHC.FieldRef("Date", JHC.SortType.Descending));
                // The view is saved on its own; only after that is the list saved.
                view.Update();
                list.Update();
                web.AllowUnsafeUpdates = originalUnsafeSetting;
            });
            // RunWithElevatedPrivileges runs the delegate synchronously, so list has already been
            // assigned by the time this line runs.
            return list;
        }

        /// <summary>
        /// Delets the list.
        /// </summary>
        /// <param name="web">The web.</param>
        public static void DeleteList(SPWeb web)
        {
            // Does nothing when there is no log list, and unlike the create paths it does not
            // elevate privileges.
            if (web.Lists.Contains(LogListNames.LogList.ListTitle))
            {
                web.Lists[LogListNames.LogList.ListTitle].Delete();
            }
        }

        /// <summary>
        /// Keeps the log list under a new "_Old" title and creates an empty one in its place.
        /// </summary>
        /// <returns>true when a new log list was created.</returns>
        public static bool RenameList(SPWeb web)
        {
            // Returns false and changes nothing when there is no log list.
            if (!web.Lists.Contains(LogListNames.LogList.ListTitle))
                return false;
            var list = web.Lists[LogListNames.LogList.ListTitle];
            StringBuilder newListName = new StringBuilder(LogListNames.LogList.ListTitle).Append("_Old");
            while (web.Lists.Contains(newListName.ToString()))
                newListName.Append("_Old");
            list.Title = newListName.ToString();
            list.Update();
            // Unlike CreateList, this replaces the list even when it already has every field.
            return InitializeList(web) != null;
        }

        /// <summary>
        /// Deletes every entry of the log list.
        /// </summary>
        /// <returns>false when the web has no log list.</returns>
        public static bool ClearLogs(SPWeb web)
        {
            if (!web.Lists.Contains(LogListNames.LogList.ListTitle))
                return false;
            SPListItemCollection items = web.Lists[LogListNames.LogList.ListTitle].Items;
            // Deletes from the last index down, because each delete shifts later items left; with
            // three items it deletes at 2, 1, then 0.
            for (int i = items.Count - 1; i >= 0; i--)
                items.Delete(i);
            return true;
        }

        /// <summary>
        /// Logs the specified event.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="message">The message.</param>
        public static void Log(LogEntryType type, string message)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                // The site and web are reopened by ID inside the elevated delegate so that writes
                // run under elevated rights; SPContext objects would keep the caller's rights.
                using (var site = new SPSite(SPContext.Current.Site.ID))
                {
                    using (SPWeb web = site.OpenWeb(SPContext.Current.Web.ID))
                    {
                        bool originalUnsafeSetting = web.AllowUnsafeUpdates;
                        web.AllowUnsafeUpdates = true;
                        // If the current web has no log list the message is dropped, and parent
                        // webs are not searched.
                        if (web.Lists.Contains(LogListNames.LogList.ListTitle))
                        {
                            var li = web.Lists[LogListNames.LogList.ListTitle].Items.Add();
                            li[LogListNames.LogList.Date] = DateTime.Now;
                            li[LogListNames.LogList.Type] = type.ToString();
                            // Title text is cut to its first 254 characters: a 300-character
                            // message keeps 254, a 254-character one is stored as is, and null
                            // passes through.
                            li[SPBuiltInFieldId.Title] = (message == null || message.Length < 255 ? message : message.Remove(254));
                            li[LogListNames.LogList.Request] = FormatRequest();
                            li.Update();

                        }
                        web.AllowUnsafeUpdates = originalUnsafeSetting;
                    }
                }
            });
        }

        /// <summary>
        /// Logs the exception.
        /// </summary>
        /// <param name="ex">The ex.</param>
        /// <param name="title">The title.</param>
        /// <param name="webPartId">The web part id.</param>
        /// <param name="methodName">The method where the exception is throwed</param>
        public static void LogException(Exception ex, string title, string webPartId, string methodName)
        {
            // Passes an empty string as the additional info.
            LogException(ex, title, webPartId, methodName, string.Empty);
        }

        /// <summary>
        /// Logs the exception.
        /// </summary>
        /// <param name="ex">The ex.</param>
        /// <param name="title">The title.</param>
        /// <param name="webPartId">The web part id.</param>
        /// <param name="methodName">The method where the exception is throwed</param>
        /// <param name="AdditionalInfo">Custom additional information</param>
        public static void LogException(Exception ex, string title, string webPartId, string methodName, string AdditionalInfo)
        {
            // A null exception logs nothing. title must not be null, because its Length is read
            // below.
            if (ex == null)
                return;

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (var site = new SPSite(SPContext.Current.Site.ID))
                {
                    // Starts at the context web, which is not disposed here, and moves up through
                    // ParentWeb until it finds a web that has the log list.
                    var web = SPContext.Current.Web;
                    do
                    {
                        if (web.Lists.Contains(LogListNames.LogList.ListTitle))
                        {
                            // Opens the matched web again from the elevated site, so the write
                            // uses elevated rights; the using block disposes it.
                            using (SPWeb webToUse = site.OpenWeb(web.ID))
                            {
                                bool originalUnsafeSetting = webToUse.AllowUnsafeUpdates;
                                webToUse.AllowUnsafeUpdates = true;
                                SPListItem li = webToUse.Lists[LogListNames.LogList.ListTitle].Items.Add();
                                
                                li[LogListNames.LogList.Date] = DateTime.Now;
                                li[SPBuiltInFieldId.Title] = (title.Length < 255 ? title : title.Remove(254));
                                li[LogListNames.LogList.Exception] = (ex.Message.Length < 255 ? ex.Message : ex.Message.Remove(254));
                                li[LogListNames.LogList.Type] = LogEntryType.Error.ToString();
                                li[LogListNames.LogList.StackTrace] = ex.StackTrace;
                                // GetProductVersion reads the feature definition from the farm on
                                // every call.
                                li[LogListNames.LogList.ProductVersion] = Convert.ToString(GetProductVersion());
                                li[LogListNames.LogList.Request] = FormatRequest();
                                li[LogListNames.LogList.MethodOnException] = methodName;
                                // Add Chart Config Link
                                if (!string.IsNullOrEmpty(webPartId))
                                {
                                    // The lookups are set only when the log list has both lookup
                                    // fields, so a list without them still receives the rest of
                                    // the entry.
                                    if (li.Fields.ContainsField(LogListNames.LogList.ChartConfiguration) && 
                                        li.Fields.ContainsField(LogListNames.LogList.ProviderConfiguration))
                                    {
                                        // Finds the first configuration item whose WebPartId
                                        // matches webPartId, ignoring case; null means no link is
                                        // set.
                                        SPListItem chartConfigItem = GetItemContainingValue(webToUse.Lists["WeltetiaCharts_ChartConfiguration"], "WebPartId", webPartId);
                                        if (chartConfigItem != null && chartConfigItem.Fields.ContainsField("ID"))
                                        {
                                            // The lookup points at the found item's ID, with
                                            // webPartId as its display text.
                                            li[LogListNames.LogList.ChartConfiguration] = new SPFieldLookupValue(Convert.ToInt32(chartConfigItem["ID"]), webPartId);
                                        }
                                        chartConfigItem = GetItemContainingValue(webToUse.Lists["WeltetiaCharts_ProviderConfiguration"], "WebPartId", webPartId);
                                        if (chartConfigItem != null && chartConfigItem.Fields.ContainsField("ID"))
                                        {
                                            li[LogListNames.LogList.ProviderConfiguration] = new SPFieldLookupValue(Convert.ToInt32(chartConfigItem["ID"]), webPartId);
                                        }
                                    }
                                }
                                // This compares the runtime type's simple name, so AdditionalInfo
                                // is stored only for an exception of exactly that type name and is
                                // dropped for all others.
                                if (ex.GetType().Name.Equals("WeltetiaChartsException"))
                                    li[LogListNames.LogList.AdditionalInfo] = AdditionalInfo;

                                if (ex.InnerException != null)
                                {
                                    li[LogListNames.LogList.InnerException] = (ex.InnerException.Message.Length < 255 ? ex.InnerException.Message : ex.InnerException.Message.Remove(254));
                                    li[LogListNames.LogList.InnerStackTrace] = ex.InnerException.StackTrace;
                                }
                                li.Update();
                                webToUse.AllowUnsafeUpdates = originalUnsafeSetting;
                            }
                            // Stops after writing to the first web that has the list, so nothing
                            // is written to any web above it.
                            break;
                        }
                        // If the root web is reached without finding the list, nothing is logged.
                        if (web.IsRootWeb)
                            break;
                        web = web.ParentWeb;
                    } while (true);
                }
            });
        }

        private static string GetProductVersion()
        {
            const string m_FeatureDisplayName = "WeltetiaChartsWP";
            string version = "0.0.0.0";
            List<SPFeatureDefinition> fdList = null;

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                fdList = SPFarm.Local.FeatureDefinitions.ToList();
                // Takes the Version of the first farm feature definition whose DisplayName equals
                // the constant above.
                version = fdList.Where(f => f.DisplayName == m_FeatureDisplayName).Select(f => new { Version = string.Format("{0}", f.Version.ToString()) }).First().Version;
            });
            return version;
        }
        
        private static string FormatRequest()
        {
            // Needs an active HTTP request, because HttpContext.Current is read directly; the full
            // request URL is stored.
            return HttpContext.Current.Request.Url.ToString();
        }

        private static SPListItem GetItemContainingValue(SPList list, string fieldDisplayName, string match)
        {
            // Loads all list items into memory and returns the first one whose field text equals
            // match, ignoring case, or null when none does; list.Fields[fieldDisplayName] throws
            // if the list has no such field.
            return list.Items
                .Cast<SPListItem>()
                .Where(listItem =>
                    listItem.Fields.ContainsField(list.Fields[fieldDisplayName].InternalName) &&
                    listItem[fieldDisplayName] != null &&
                    listItem[fieldDisplayName].ToString().Equals(match, StringComparison.InvariantCultureIgnoreCase))
                .FirstOrDefault();
        }
    }
}
