/*
 * Keeps a SharePoint list of exported chart web parts, one row per web part, and links each row
 * through lookup columns to the configuration, data set, filter operation and aggregate case rows
 * of that web part. CreateList builds the list and its default view, and needs the five related
 * lists to exist already. Save and GetItemsFieldCollection find the related rows by web part id:
 * directly for the two configuration lists, and in two steps through a configuration row's item ID
 * for the others. Rows of this list are found through the WebPart ID column with the CAML helpers
 * at the bottom.
 */
using JohnHolliday.Caml.Net;
using Microsoft.SharePoint;
using System;
using System.Collections.Generic;
using System.Linq;
using Weltetia.Charts.DAL.Exporters;
using Weltetia.Charts.DAL.Providers;
using Weltetia.Charts.DAL.Helpers;
using Microsoft.SharePoint.WebPartPages;
using Weltetia.Common.Utils.Extension;
using Dev.SharePoint.Utils.Extensions;
using System.Web;

namespace Weltetia.Charts.DAL.Managers
{
    public class ExportChartsManager : DataManager
    {
        public static class Prefixes
        {
            public const string ExportPrefix = "exported_";
        }

        /// <summary>
        /// Title of the backing list and display names of its columns; CreateList adds the columns
        /// under these names and the item code reads and writes fields by them.
        /// </summary>
        protected static class List
        {
            public const string ListTitle = "WeltetiaCharts_ExportedCharts";
            public const string WebPartId = "WebPart ID";

            public const string ProviderConfigurationData = "Provider Configuration Data";
            public const string ChartConfigurationData = "Chart Configuration Data";
            public const string DataSetData = "DataSets Data";
            public const string OperationData = "Filters Data";
            public const string AggregateCaseData = "AggregateCases Data";
        }

        public override string ListDescription
        {
            get { return "Exported Charts List"; }
        }

        /// <summary>
        /// Both constructors set ListTitle, which CreateList and every query in this class read.
        /// </summary>
        public ExportChartsManager()
        {
            this.ListTitle = List.ListTitle;
        }

        public ExportChartsManager(bool useAdminCredentials) : base(useAdminCredentials)
        {
            this.ListTitle = List.ListTitle;
        }

        /// <summary>
        /// Creates the list only when the web holds none with this title, and returns the list in
        /// either case.
        /// </summary>
        public override SPList CreateList(SPWeb web)
        {
            SPList list = null;
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                // The caller's AllowUnsafeUpdates value is kept and put back once the list is
                // built.
                bool allow = web.AllowUnsafeUpdates;
                web.AllowUnsafeUpdates = true;
                if (!web.Lists.Contains(this.ListTitle))
                {
                    var id = web.Lists.Add(this.ListTitle, this.ListDescription, SPListTemplateType.GenericList);
                    list = web.Lists[id];
                    list.Fields.Add(List.WebPartId, SPFieldType.Text, true);
                    // Each target list is fetched by title through the indexer, which throws when
                    // it is absent, so those lists must be created before this one.
                    ListHelper.AddMultipleLookupField(list, web.Lists["WeltetiaCharts_ProviderConfiguration"],
                        List.ProviderConfigurationData, true, false);
                    ListHelper.AddMultipleLookupField(list, web.Lists["WeltetiaCharts_ChartConfiguration"],
                        List.ChartConfigurationData, false, false);
                    ListHelper.AddMultipleLookupField(list, web.Lists["WeltetiaCharts_DataSet"], List.DataSetData, false, true);
                    ListHelper.AddMultipleLookupField(list, web.Lists["WeltetiaCharts_FilterOperation"], List.OperationData, false, true);
                    ListHelper.AddMultipleLookupField(list, web.Lists["WeltetiaCharts_AggregateCase"], List.AggregateCaseData, false, true);

                    var view = list.DefaultView;
                    view.ViewFields.Add(List.WebPartId);
                    view.ViewFields.Add(List.ProviderConfigurationData);
                    view.ViewFields.Add(List.ChartConfigurationData);
                    view.ViewFields.Add(List.OperationData);
                    view.ViewFields.Add(List.DataSetData);
                    view.ViewFields.Add(List.AggregateCaseData);
                    view.Update();
                    list.Update();
                }
                web.AllowUnsafeUpdates = allow;
            });

            // list is still null when the list already existed, so it is then fetched by title.
            return list ?? web.Lists[this.ListTitle];
        }

        /// <summary>
        /// True when a row's WebPart ID equals "exported_" plus the given id; RowLimit 1 caps the
        /// count at one.
        /// </summary>
        private bool IsExportedChart(string webPartId)
        {
            Func<SPListItem, string> newItem = i => i.Title;

            SPQuery query = GetDefaultQuery(Prefixes.ExportPrefix + webPartId);

            using (SPObjects objects = new SPObjects(this.UseAdminCrendentials))
            {
               return ListHelper.GetList<string>(objects.Web, this.ListTitle, query, newItem).Count > 0;
            }
        }

        /// <summary>
        /// Picks web parts whose full runtime type name matches exactly and marks each as
        /// available. Any exception is swallowed and null is returned. The finally block disposes
        /// the manager and its Web, so the caller must not use either afterwards.
        /// </summary>
        public IList<AvailableExportCharts> GetAvailableExportCharts(SPLimitedWebPartManager webPartManager)
        {
            IList<AvailableExportCharts> charts = null;

            try
            {
                charts = webPartManager.WebParts.OfType<Microsoft.SharePoint.WebPartPages.WebPart>().Where(wp => wp.GetType().ToString().Equals("Weltetia.Charts.WeltetiaChartWebPart")).Select(wp => new AvailableExportCharts(wp.ID, wp.Title, true)).ToList();
            }
            catch
            {
            }
            finally
            {
                webPartManager.Web.Dispose();
                webPartManager.Dispose();
            }
            return charts;
        }

        /// <summary>
        /// Turns the rows of listName whose fieldName equals webPartId into lookup values (item ID
        /// and Title); RowLimit 1 from GetQuery keeps this to at most one value.
        /// </summary>
        private SPFieldLookupValueCollection GetLookUpValue(string webPartId, string fieldName, string listName)
        {
            Func<SPListItem, SPFieldLookupValue> newItem = i => new SPFieldLookupValue(i.ID, i.Title);

            SPQuery query = GetQuery(fieldName, webPartId);
            var collection = new SPFieldLookupValueCollection();
            using (SPObjects objects = new SPObjects(this.UseAdminCrendentials))
            {
                collection.AddRange(ListHelper.GetList(objects.Web, listName, query, newItem));
            }

            return collection;
        }

        /// <summary>
        /// Finds the one row of configListName whose configFieldName equals webPartId, then
        /// collects every row of listName whose fieldName holds that row's item ID; with no
        /// configuration row the collection is empty. A provider configuration row with ID 7, for
        /// example, yields all filter operation rows whose ConfigurationId is 7.
        /// </summary>
        private SPFieldLookupValueCollection GetLookUpMultipleValues(string configListName, string configFieldName, string listName, string fieldName, string webPartId)
        {

            SPListItem confgiItem = null;
            SPFieldLookupValueCollection collection = new SPFieldLookupValueCollection();
            SPQuery configQuery = GetQuery(configFieldName, webPartId);
            using (SPObjects objects = new SPObjects(this.UseAdminCrendentials))
            {
                confgiItem = objects.Web.Lists[configListName].GetItems(configQuery).Cast<SPListItem>().FirstOrDefault();
            }

            if (confgiItem != null)
            {

                Func<SPListItem, SPFieldLookupValue> newItem = i => new SPFieldLookupValue(i.ID, i.Title);

                // Built without GetQuery so there is no row limit and every child row is returned.
                SPQuery query = new SPQuery { Query = CAML.Where(CAML.Eq(CAML.FieldRef(fieldName), CAML.Value(confgiItem.ID))) };
                using (SPObjects objects = new SPObjects(this.UseAdminCrendentials))
                {
                    collection.AddRange(ListHelper.GetList(objects.Web, listName, query, newItem));
                }
            }
            return collection;
        }

        /// <summary>
        /// The query finds any existing row for this web part, and both delegates go to the
        /// inherited Save. The second delegate works out every lookup column afresh from the
        /// configuration lists, so the links match the configuration as it stands when Save runs.
        /// </summary>
        public void Save(ExportedChart exportChart)
        {
            SPQuery query = GetDefaultQuery(exportChart.WebPartId);

            var update = new ModifyItem<ExportedChart>((item, chart) =>
            {
                item[SPBuiltInFieldId.Title] = chart.WebPartTitle;
                item[List.WebPartId] = chart.WebPartId;
            });

            var fieldUpdate = new ModifyItem<ExportedChart>((item, chart) =>
            {
                item[List.ProviderConfigurationData] = this.GetLookUpValue(exportChart.WebPartId, "WebPartId", "WeltetiaCharts_ProviderConfiguration");
                item[List.ChartConfigurationData] = this.GetLookUpValue(exportChart.WebPartId, "WebPartId", "WeltetiaCharts_ChartConfiguration");
                // Filter operations and aggregate cases hang off the provider configuration row;
                // data sets hang off the chart configuration row.
                item[List.OperationData] = this.GetLookUpMultipleValues("WeltetiaCharts_ProviderConfiguration", "WebPartId",
                        "WeltetiaCharts_FilterOperation", "ConfigurationId", exportChart.WebPartId);
                item[List.DataSetData] = this.GetLookUpMultipleValues("WeltetiaCharts_ChartConfiguration", "WebPartId", 
                        "WeltetiaCharts_DataSet", "ConfigurationId", exportChart.WebPartId);
                item[List.AggregateCaseData] = this.GetLookUpMultipleValues("WeltetiaCharts_ProviderConfiguration", "WebPartId",
                        "WeltetiaCharts_AggregateCase", "ConfigurationId", exportChart.WebPartId);
            });

            Save<ExportedChart>(exportChart, query, update, fieldUpdate);
        }

        public IList<ExportedChart> GetItems()
        {
            Func<SPListItem, ExportedChart> newItem = i => new ExportedChart(
                i.Title,
                (string)i[List.WebPartId]);

            IList<ExportedChart> ExportedCharts = this.GetItems(null, newItem);

            return ExportedCharts;
        }

        /// <summary>
        /// Unlike GetItems, the lookups are not read from the stored columns but rebuilt from the
        /// configuration lists, at a cost of eight queries per row: one for each of the two direct
        /// lookups and two for each of the three two-step ones.
        /// </summary>
        public IList<ExportedChartConfiguration> GetItemsFieldCollection()
        {
            Func<SPListItem, ExportedChartConfiguration> newItem = i => new ExportedChartConfiguration(
                i.Title,
                (string)i[List.WebPartId],
                this.GetLookUpValue((string)i[List.WebPartId], "WebPartId", "WeltetiaCharts_ProviderConfiguration"),
                this.GetLookUpValue((string)i[List.WebPartId], "WebPartId", "WeltetiaCharts_ChartConfiguration"),
                this.GetLookUpMultipleValues("WeltetiaCharts_ChartConfiguration", "WebPartId", 
                    "WeltetiaCharts_DataSet", "ConfigurationId", (string)i[List.WebPartId]),
                this.GetLookUpMultipleValues("WeltetiaCharts_ProviderConfiguration", "WebPartId", 
                    "WeltetiaCharts_FilterOperation", "ConfigurationId", (string)i[List.WebPartId]),
                this.GetLookUpMultipleValues("WeltetiaCharts_ProviderConfiguration", "WebPartId", 
                    "WeltetiaCharts_AggregateCase", "ConfigurationId", (string)i[List.WebPartId]));

            IList<ExportedChartConfiguration> ExportedCharts = this.GetItems(null, newItem);

            return ExportedCharts;
        }

        /// <summary>
        /// WebPart_x0020_ID is the internal name of the "WebPart ID" column, the space encoded as
        /// _x0020_; CAML field references need internal names.
        /// </summary>
        private static SPQuery GetDefaultQuery(string webPartId)
        {
            return GetQuery("WebPart_x0020_ID", webPartId);
        }

        private static SPQuery GetQuery(string fieldRef, string fieldValue)
        {
            return new SPQuery { Query = CAML.Where(CAML.Eq(CAML.FieldRef(fieldRef), CAML.Value(fieldValue))), RowLimit = 1 };
        }
    }
}
