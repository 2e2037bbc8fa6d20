/*
 * Builds a plain-text diagnostic report for a chart web part by joining several sections in a
 * fixed order: the farm build version, the newest entries of an error log list, the chart XML for
 * the web part, and operating system details. Each section comes from its own static method that
 * returns a string, and GetServerDebugInformation appends them with blank lines between. The error
 * log section reads the list from the root web of a site, chosen either from a given URL or from
 * the current request context. For each log entry it turns lookup columns into WebPartId text and
 * scans configuration lists in that same web for the matching item.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Weltetia.Charts.DAL.Managers;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Taxonomy;

namespace Weltetia.Charts.Business.Helpers
{
    /// <summary>
    /// Stateless helpers. Each section method builds its own StringBuilder, so the sections can
    /// also be called one at a time.
    /// </summary>
    public static class DebugInformationHelper
    {
        /// <summary>
        /// Returns the full report. It starts with an empty line, then the version, error log,
        /// chart XML and OS sections, each followed by a blank line.
        /// </summary>
        public static string GetServerDebugInformation(string webPartId, string siteUrl)
        {
            StringBuilder debugInfo = new StringBuilder();
            debugInfo.AppendLine();

            debugInfo.Append(GetSharePointVersion());
            debugInfo.AppendLine();

            SPList spList;
            SPWeb web = null;
            if (!string.IsNullOrEmpty(siteUrl) && new Regex("/").Matches(siteUrl).Count > 2)
            {
                using (SPSite site = new SPSite(siteUrl))
                {
                    // The error log and the configuration lists it links to are always read from
                    // the site's root web, not from a subweb named in the URL.
                    using (SPWeb currentWeb = site.RootWeb)
                    {
                        web = currentWeb;
                        spList = currentWeb.Lists.TryGetList("WeltetiaCharts_ErrorLog");
                        // The root web is passed in because the configuration lists used to expand
                        // each entry are fetched from it by title.
                        debugInfo.Append(GetLastEntriesFromSPList(spList, 5, web));
                        debugInfo.AppendLine();
                    }
                }
            }
            else
            {
                // This branch needs a SharePoint request context, because it reads
                // SPContext.Current to get the site ID.
                using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                {
                    using (SPWeb currentWeb = site.RootWeb)
                    {
                        web = currentWeb;
                        spList = currentWeb.Lists.TryGetList("WeltetiaCharts_ErrorLog");
                        debugInfo.Append(GetLastEntriesFromSPList(spList, 5, web));
                        debugInfo.AppendLine();
                    }
                }
            }
            // The chart XML comes from the configuration manager rather than from SharePoint
            // objects, so it is built after the site scope has ended.
            debugInfo.Append(GetChartXMLInfo(webPartId));
            debugInfo.AppendLine();

            debugInfo.Append(GetOSInformation());
            debugInfo.AppendLine();

            web.Close();
            web.Dispose();
            web = null;

            return debugInfo.ToString();
        }

        /// <summary>
        /// SPFarm.Local describes the farm the code runs in. If BuildVersion is null, the
        /// conditional call yields null and the line ends after the label.
        /// </summary>
        public static string GetSharePointVersion()
        {
            StringBuilder debugInfo = new StringBuilder();

            /* Check SharePoint Version */
            debugInfo.AppendLine("SharePoint Version: " + SPFarm.Local.BuildVersion?.ToString());

            return debugInfo.ToString();
        }

        /// <summary>
        /// Writes a header and then one block per log item, each ending in a dashed separator. When
        /// the list is null, only the header is returned.
        /// </summary>
        public static string GetLastEntriesFromSPList(SPList list, int numberOfEntries, SPWeb web)
        {
            StringBuilder debugInfo = new StringBuilder();
            debugInfo.AppendLine("ErrorLog entries: ");
            if (list != null)
            {
                SPQuery query = new SPQuery();
                // RowLimit caps the number of rows, and the descending ID order makes them the
                // most recently created items. With 5, the items with the five highest IDs are
                // returned, newest first.
                query.RowLimit = (uint)numberOfEntries;
                query.Query = "<OrderBy><FieldRef Name='ID' Ascending='FALSE'/></OrderBy>";
                // The results are copied into a list before the loop, so later list lookups inside
                // the loop do not enumerate the query result again.
                System.Collections.Generic.List<SPListItem> items =
                    list.GetItems(query).Cast<SPListItem>().ToList();

                foreach (SPListItem item in items)
                {
                    // Each column is read by name, and a missing or empty value gives just the
                    // label, because ?. turns null into an empty concatenation.
                    debugInfo.AppendLine("Date: " + item["Date"]?.ToString());
                    debugInfo.AppendLine("Title: " + item[SPBuiltInFieldId.Title]?.ToString());
                    debugInfo.AppendLine("Chart Version: " + item["ProductVersion"]?.ToString());
                    debugInfo.AppendLine("Exception Method: " + item["MethodOnException"]?.ToString());
                    debugInfo.AppendLine("Exception: " + item["Exception"]?.ToString());
                    debugInfo.AppendLine("Type: " + item["Type"]?.ToString());
                    debugInfo.AppendLine("Stack Trace: " + item["Stack Trace"]?.ToString());
                    debugInfo.AppendLine("Inner Stack Trace: " + item["Inner Stack Trace"]?.ToString());
                    debugInfo.AppendLine("Inner Exception: " + item["Inner Exception"]?.ToString());
                    debugInfo.AppendLine("Additional Information: " + item["Additional Information"]?.ToString());
                    debugInfo.AppendLine("Request: " + item["Request"]?.ToString());

                    // The linked chart configuration is expanded only when the log list has this
                    // lookup field, which is named exactly as written here. An entry with an empty
                    // lookup is skipped.
                    if (list.Fields.ContainsField("Chart Configuration "))
                    {
                        string chartConfigLookupValue = GetErrorLogLookupValues(item, "Chart Configuration ");
                        if (!string.IsNullOrEmpty(chartConfigLookupValue))
                        {
                            // Finds the item in the chart configuration list whose WebPartId
                            // matches the lookup text. If there is no match, the block is left
                            // out.
                            var chartConfiguration = GetItemContainingValue(web.Lists["WeltetiaCharts_ChartConfiguration"],
                            "WebPartId", chartConfigLookupValue);

                            if (chartConfiguration != null)
                            {
                            debugInfo.AppendLine("Chart Configuration: ");
                            debugInfo.AppendLine("   WebPartId: " + chartConfiguration["WebPartId"]?.ToString());
                            debugInfo.AppendLine("   Settings: " + chartConfiguration["Settings"]?.ToString());

                            debugInfo.AppendLine("   Height: " + chartConfiguration["Height"]?.ToString());
                            debugInfo.AppendLine("   Width: " + chartConfiguration["Width"]?.ToString());
                            debugInfo.AppendLine("   Type: " + chartConfiguration["Type"]?.ToString());
                            debugInfo.AppendLine("   ProviderName: " + chartConfiguration["ProviderName"]?.ToString());
                            debugInfo.AppendLine("   CategoriesColumnName: " + chartConfiguration["CategoriesColumnName"]?.ToString());
                            debugInfo.AppendLine("   CategoriesAttributes: " + chartConfiguration["CategoriesAttributes"]?.ToString());
                            debugInfo.AppendLine("   CategoriesSort: " + chartConfiguration["CategoriesSort"]?.ToString());
                            debugInfo.AppendLine("   CategoriesDateDisplayFormat: " + chartConfiguration["CategoriesDateDisplayFormat"]?.ToString());
                            debugInfo.AppendLine("   Messages: " + chartConfiguration["Messages"]?.ToString());
                            debugInfo.AppendLine("   BatchMode: " + chartConfiguration["BatchMode"]?.ToString());
                            debugInfo.AppendLine("   IsFlashRender: " + chartConfiguration["IsFlashRender"]?.ToString());

                            debugInfo.AppendLine("   DrillDownSort: " + chartConfiguration["DrillDownSort"]?.ToString());
                            debugInfo.AppendLine("   DrillDownGroupBy: " + chartConfiguration["DrillDownGroupBy"]?.ToString());
                            debugInfo.AppendLine("   DrillDownFunction: " + chartConfiguration["DrillDownFunction"]?.ToString());
                            debugInfo.AppendLine("   GroupDatesBy: " + chartConfiguration["GroupDatesBy"]?.ToString());

                            debugInfo.AppendLine();
                            }
                        }
                    }

                    // This works the same way as the chart configuration block, but against the
                    // provider configuration list and its own set of columns.
                    if (list.Fields.ContainsField("Provider Configuration"))
                    {
                        string providerConfigLookupValue = GetErrorLogLookupValues(item, "Provider Configuration");
                        if (!string.IsNullOrEmpty(providerConfigLookupValue))
                        {
                            var providerConfig = GetItemContainingValue(web.Lists["WeltetiaCharts_ProviderConfiguration"],
                            "WebPartId", providerConfigLookupValue);

                            debugInfo.AppendLine("Provider Configuration: ");
                            debugInfo.AppendLine("   WebPartId: " + providerConfig["WebPartId"]?.ToString());
                            debugInfo.AppendLine("   ProviderType: " + providerConfig["ProviderType"]?.ToString());
                            debugInfo.AppendLine("   Entity: " + providerConfig["Entity"]?.ToString());
                            debugInfo.AppendLine("   View: " + providerConfig["View"]?.ToString());
                            debugInfo.AppendLine("   ViewFields: " + providerConfig["ViewFields"]?.ToString());
                            debugInfo.AppendLine("   GroupByColumnName: " + providerConfig["GroupByColumnName"]?.ToString());
                            debugInfo.AppendLine("   SplitByColumnName: " + providerConfig["SplitByColumnName"]?.ToString());
                            debugInfo.AppendLine("   GroupDatesBy: " + providerConfig["GroupDatesBy"]?.ToString());
                            debugInfo.AppendLine("   FilterGroupDateType: " + providerConfig["FilterGroupDateType"]?.ToString());
                            debugInfo.AppendLine("   FilterGroupDateValue: " + providerConfig["FilterGroupDateValue"]?.ToString());
                            debugInfo.AppendLine("   Query: " + providerConfig["Query"]?.ToString());
                            debugInfo.AppendLine("   QueryVariables: " + providerConfig["QueryVariables"]?.ToString());
                            debugInfo.AppendLine("   IsEncrypted: " + providerConfig["IsEncrypted"]?.ToString());


                            debugInfo.AppendLine();
                        }
                    }

                    debugInfo.AppendLine("----------------------------------------------------------------------------------");
                }
            }
            web.Close();
            web.Dispose();
            web = null;

            return debugInfo.ToString();
        }

        /// <summary>
        /// SPFieldLookupValue parses the stored "id;#text" form and returns the text part, so
        /// "7;#abc" gives "abc". A null column gives an empty string, which callers treat as "no
        /// link".
        /// </summary>
        public static string GetErrorLogLookupValues(SPListItem item, string lookupColumn)
        {
            return item[lookupColumn] != null
                ? new SPFieldLookupValue(item[lookupColumn]?.ToString()).LookupValue : string.Empty;
        }

        /// <summary>
        /// Reads Environment.OSVersion once and prints its version, platform enum name, service
        /// pack and full version string.
        /// </summary>
        public static string GetOSInformation()
        {
            StringBuilder debugInfo = new StringBuilder();
            debugInfo.AppendLine("Operating System Details");

            OperatingSystem osInfo = Environment.OSVersion;
            debugInfo.AppendLine("OS Version: " + osInfo.Version?.ToString());
            debugInfo.AppendLine("OS Platform: " + osInfo.Platform);
            debugInfo.AppendLine("OS ServicePack: " + osInfo.ServicePack);
            debugInfo.AppendLine("OS Version String: " + osInfo.VersionString);

            return debugInfo.ToString();
        }

        /// <summary>
        /// Returns an empty string when no configuration exists for the web part ID. Any exception
        /// thrown while building the XML also gives an empty string, so the rest of the report is
        /// still produced.
        /// </summary>
        public static string GetChartXMLInfo(string webPartId)
        {
            var chartConfiguration = new ChartConfigurationManager(true).Get(webPartId);
            if (chartConfiguration == null)
            {
                return string.Empty;
            }
            string chartDetails;
            try
            {
                chartDetails = "Chart XML:" + ChartBuilder.GetXml(chartConfiguration, false, string.Empty, string.Empty, string.Empty);
            }
            catch
            {
                chartDetails = string.Empty;
            }

            return chartDetails;
        }

        /// <summary>
        /// Loads every item of the list and returns the first one whose field, looked up by display
        /// name, is present and non-null and equals the match text case-insensitively under the
        /// invariant culture. It returns null when no item matches.
        /// </summary>
        private static SPListItem GetItemContainingValue(SPList list, string fieldDisplayName, string match)
        {
            // The field's internal name is resolved once through the list's field collection, then
            // checked on each item's own field set before the value is read.
            return list.Items.Cast<SPListItem>().Where(listItem => listItem.Fields.ContainsField
            (list.Fields[fieldDisplayName].InternalName) && listItem[fieldDisplayName] != null &&
            listItem[fieldDisplayName].ToString().Equals(match, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
        }

        /// <summary>
        /// Walks the collection in order and returns the first list whose title equals listTitle.
        /// The comparison is ordinal and case-sensitive, so "errorlog" does not match "ErrorLog".
        /// If no title matches, it returns null.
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



    }


}
