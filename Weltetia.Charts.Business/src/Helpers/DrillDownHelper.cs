/*
 * Builds drill-down charts: from a clicked series and the trail of clicked filters, it loads the
 * stored chart configuration, keeps only that series and sets up the data provider for the next
 * drill level. ConfigureDrillDown does the shared setup and returns a comma list of the drill
 * levels. GetDrillDownChartXml turns that setup into chart XML plus a chart file path, and
 * GetDrillDownChartDataTable runs the provider's filters to return the data as a table. Drilling
 * follows either a chain of columns or a chain of date parts. ConfigureDrillDown changes the
 * configuration and provider in place, and its callers then work on those changed objects.
 */
using System;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;
using Weltetia.Common.Utils;
using Weltetia.Charts.DAL.Operations;
using Weltetia.Charts.DAL.Charts;
using Weltetia.Charts.DAL.Managers;
using Weltetia.Charts.Business.Providers;
using Weltetia.Charts.Business.Providers.Base;
using Weltetia.Charts.Business.ProviderResponse;
using DataSet = Weltetia.Charts.DAL.Charts.DataSet;


namespace Weltetia.Charts.Business.Helpers
{
    public static class DrillDownHelper
    {
        /// <summary>
        /// Returns a brace-wrapped text of the form {charttype:"…", columns:"…", xml:"…"}.
        /// drillLevel is one-based, filterString is a JSON array of label/value pairs, and
        /// isGetDrillDownGrouping must parse as a bool.
        /// </summary>
        public static string GetDrillDownChartXml(string webPartId, string parentChartId, string rootChartId, string drillLevel, string series, string filterString,
            string isGetDrillDownGrouping, string IsDynamicFilter, string ConsumedConnection, string PageUrl,string datalabelColumn,string datalabelClickedUpon)
        {
            IList<DataColumnDefinition> columns = null;
            ChartConfiguration configuration = null;
            IDataProvider provider = null;
            int sIndex = -1;
            string result;
            string chartType = "";
            string chartLocation = "";
            // Runs outside the try, so its exceptions always reach the caller. When no level is
            // configured for drillLevel it returns "<chart />" before assigning columns and
            // provider, which then stay null.
            string columnXml = ConfigureDrillDown(webPartId, drillLevel, series, filterString, isGetDrillDownGrouping, IsDynamicFilter, true, ref columns, ref configuration, ref provider, out sIndex);
            try
            {
                // Holds the drill context passed to ChartBuilder.GetXml. rootChartId and
                // parentChartId are passed to GetXml as separate arguments and are not set here.
                DrillDownParams drillDownParams = new DrillDownParams();
                drillDownParams.seriesName = series;
                drillDownParams.seriesIndex = sIndex;
                drillDownParams.consumedConnection = ConsumedConnection;
                drillDownParams.isDynamicFilter = IsDynamicFilter;
                drillDownParams.webPartId = webPartId;
                drillDownParams.filterString = filterString;
                drillDownParams.drilllevel = drillLevel;
                drillDownParams.isNormalGrouping = isGetDrillDownGrouping;
                drillDownParams.webUrl = PageUrl;
                drillDownParams.datalabelColumnCaption = datalabelColumn;
                drillDownParams.datalabelClickedUpon = datalabelClickedUpon;
                if (configuration.Settings.AttributeExists("drilldowncharttype"))
                {
                    chartType = configuration.Settings.GetAttributeValue("drilldowncharttype").ToString();
                    // "defaultdrillchart" (any case) means keep the stored chart type, so the path
                    // is built below from configuration.Type.
                    if (chartType.Equals("defaultdrillchart", StringComparison.OrdinalIgnoreCase))
                        chartType = string.Empty;
                    else
                    {
                        // A custom type is also parsed into ChartType. Enum.Parse is
                        // case-sensitive and throws for a name that is not a member.
                        chartLocation = string.Format("{0}{1}.{2}", @"~/_layouts/Weltetia/DataParts/Charts/SWF/", chartType, "swf");
                        if (!String.IsNullOrEmpty(chartType))
                            configuration.Type = (ChartType)Enum.Parse(typeof(ChartType), chartType);
                    }
                }
                // Covers both a missing drilldowncharttype setting and the "defaultdrillchart"
                // value.
                if (string.IsNullOrEmpty(chartType))
                    chartLocation = string.Format("{0}{1}.{2}", @"~/_layouts/Weltetia/DataParts/Charts/SWF/", configuration.Type, "swf");



                result = ChartBuilder.GetXml(configuration, provider, false, IsDynamicFilter,
                    drillLevel, ConsumedConnection, rootChartId, parentChartId, drillDownParams, null, null);
                // Runs only when GetXml succeeds; in the no-data case below chartLocation keeps
                // its unmapped "~/_layouts" form.
                chartLocation = SharePointUtils.UpdatePath(chartLocation, "_LAYOUTS");
            }
            catch(WeltetiaChartsException exc)
            {
                // A "No data to display" failure still yields a response, with a null xml part.
                // Any other chart exception is rethrown.
                if (exc.Message.Contains("No data to display"))
                    result = null;
                else
                    throw exc;
            }
            // Doubled braces are literal braces in string.Format. Both chartLocation and result
            // pass through URLHelper.EscapeDataString, while columnXml is inserted as it is.
            return string.Format("{{charttype:\"{0}\", columns:\"{1}\", xml:\"{2}\"}}", URLHelper.EscapeDataString(chartLocation), columnXml, URLHelper.EscapeDataString(result));
        }
        /// <summary>
        /// Returns the drill-level data instead of XML. columns and FilterOperations are filled
        /// through ProcessFilters, and configuration comes back narrowed to the clicked series.
        /// </summary>
        public static DataTable GetDrillDownChartDataTable(string webPartId, string drillLevel, string series, string filterString,
            string isGetDrillDownGrouping, string IsDynamicFilter, List<ConnectionInformation> consumedWebPartConnection,
            ref IList<DataColumnDefinition> columns, ref List<Operation> FilterOperations, ref ChartConfiguration configuration)
        {
            IDataProvider provider = null;
            int sIndex = -1;
            // With isXml false ConfigureDrillDown never takes the "<chart />" early return, so it
            // always assigns provider and columns.
            ConfigureDrillDown(webPartId, drillLevel, series, filterString, isGetDrillDownGrouping, IsDynamicFilter, false, ref columns, ref configuration, ref provider, out sIndex);
            provider.Configuration.IsDynamicFilter = IsDynamicFilter;

            DataTable dataTable = null;

            // No table is passed in (dataTable is null), so ProcessFilters produces the data. The
            // copy gives its columns the captions from columns.
            DataTable copyDataTable = ExtensionsHelper.CopyToDataTableWithColumnCaption(ChartBuilder.ProcessFilters(provider, configuration, consumedWebPartConnection, dataTable,
                true, ref columns, ref FilterOperations, drillLevel, null, null), columns);

            return copyDataTable;
        }
        /// <summary>
        /// Loads the configuration for webPartId, narrows DataSets to the clicked series and
        /// rewrites categories, sort, group-by and filters for the drill level. seriesIndex is -1
        /// when the series is not found. The return value lists the level columns in order, or is
        /// "&lt;chart /&gt;" when drawing past the last level.
        /// </summary>
        private static string ConfigureDrillDown(string webPartId, string drillLevel, string series, string filterString,
            string isGetDrillDownGrouping, string IsDynamicFilter, bool isXml, ref IList<DataColumnDefinition> columnsSource, ref ChartConfiguration configuration, ref IDataProvider providerSource, out int seriesIndex)
        {
            string columnXml = "";
            ChartConfigurationManager chartConfigurationManager = new ChartConfigurationManager(true);
            configuration = chartConfigurationManager.Get(webPartId);
            IDataProvider provider = ProviderManager.GetProvider(configuration.WebPartId,
                                                                     configuration.ProviderName, IsDynamicFilter);
            IList<DataColumnDefinition> columns = provider.GetColumns();
            // Converts the level to zero-based to match Order in the level list, so drillLevel "2"
            // selects Order 1.
            int Level = Convert.ToInt32(drillLevel) - 1;
            // The series arrives URL-encoded twice and XML-escaped. &quot; and &apos; are replaced
            // by hand after XmlDecode.
            series = XMLHelper.XmlDecode(URLHelper.URLDecode(URLHelper.URLDecode(series))).Replace("&quot;", "\"").Replace("&apos;", "'");
            DataSet dataset = configuration.DataSets.FirstOrDefault(i => i.ColumnName == series);
            seriesIndex = configuration.DataSets.IndexOf(dataset);
            // Fallback for series shown with their aggregate, e.g. "Sales (Sum)" matches the
            // dataset for column Sales when the group-by has a Sum function on Sales.
            if (dataset == null)
            {
                dataset = configuration.DataSets.FirstOrDefault(i =>
                 provider.Configuration.GroupBy.Functions.FirstOrDefault(ii => ii.ColumnName == i.ColumnName && string.Format("{0} ({1})", ii.ColumnName, ii.Function.ToString()).Equals(series)) != null);
                seriesIndex = configuration.DataSets.IndexOf(dataset);
            }

            // From here on DataSets[0] is the clicked series, which UpdateDrillDownGroupBy relies
            // on.
            configuration.DataSets.Clear();
            configuration.DataSets.Add(dataset);

            provider.Configuration.IsDynamicFilter = IsDynamicFilter;
            IList<DrillDownFilters> drillFiltersData = JsonConvert.DeserializeObject<List<DrillDownFilters>>(filterString);
            // bool.Parse accepts only "true"/"false" in any case and throws otherwise. This branch
            // drills by columns; the else branch drills through date parts of the grouped date
            // column.
            if (bool.Parse(isGetDrillDownGrouping) || configuration.DrillDown.GroupDatesBy == GroupDatesPart.None)
            {
                MultilevelDrillDown drillDownbyColumnValue = null;
                IList<MultilevelDrillDown> mulitleveldrilldownlist = JsonConvert.DeserializeObject<List<MultilevelDrillDown>>(configuration.DrillDown.MultiLevelDrillDownConfig);
                // A config that deserializes to null gives a single level at Order 0 on
                // DrillDown.GroupBy.
                if (mulitleveldrilldownlist == null)
                {
                    mulitleveldrilldownlist = new List<MultilevelDrillDown>();
                    mulitleveldrilldownlist.Add(new MultilevelDrillDown
                    {
                        ColumnName = configuration.DrillDown.GroupBy,
                        Order = 0
                    });
                }

                // A missing level yields the default object with Order -1 and an empty column.
                drillDownbyColumnValue = mulitleveldrilldownlist.FirstOrDefault(i => i.Order == Level) ?? new MultilevelDrillDown();

                // The first level always uses DrillDown.GroupBy, whatever column the list holds
                // for Order 0.
                if (drillDownbyColumnValue.Order == 0)
                    drillDownbyColumnValue.ColumnName = configuration.DrillDown.GroupBy;

                if (isXml && drillDownbyColumnValue.Order == -1) //Last level is reached, and no charting is required
                    return "<chart />";
                configuration.Categories.ColumnName = drillDownbyColumnValue.ColumnName;
                // Label sorting orders by the new category column; otherwise the clicked series'
                // values decide the order.
                configuration.Categories.SortColumn = SortOnLabel(configuration.DrillDown.DrillDownSortAxis) ? drillDownbyColumnValue.ColumnName : dataset.ColumnName;
                configuration.Categories.Sort = configuration.DrillDown.Sort;
                bool toggle = false;
                foreach (var DrillFilter in drillFiltersData)
                {
                    // Filters here are unescaped once with Uri.UnescapeDataString; the date branch
                    // URL-decodes twice.
                    DrillFilter.label = XMLHelper.XmlDecode(Uri.UnescapeDataString(DrillFilter.label)).Replace("&quot;", "\"").Replace("&apos;", "'");
                    DrillFilter.value = XMLHelper.XmlDecode(Uri.UnescapeDataString(DrillFilter.value)).Replace("&quot;", "\"").Replace("&apos;", "'");
                    // The label may be a column's title or its internal name; an empty DataType is
                    // treated as "System.String".
                    string columntypeFilter = columns.FirstOrDefault(i => i.Title.Equals(DrillFilter.label) || i.ColumnName.Equals(DrillFilter.label)).DataType;
                    columntypeFilter = string.IsNullOrEmpty(columntypeFilter) ? "System.String" : columntypeFilter;
                    // An equality filter is added unless the label is the provider's date group-by
                    // column grouped by a date part. The first operation is built without the "0"
                    // argument; later ones pass it.
                    if (columntypeFilter != "Date/Time" || !provider.Configuration.GroupBy.ColumnName.Equals(DrillFilter.label) || provider.Configuration.GroupBy.GroupDatesBy == GroupDatesPart.None)
                        provider.Configuration.FilterOperations.Add(provider.Configuration.FilterOperations.Count > 0 ?
                        new Operation(OperationType.Equal, DrillFilter.label, new Parameter(DrillFilter.value, columntypeFilter), "0", "", true) :
                        new Operation(OperationType.Equal, DrillFilter.label, new Parameter(DrillFilter.value, columntypeFilter), "", true));
                    else
                        toggle = true;
                }
                // A clicked date part becomes a date-group filter instead of an equality filter.
                // Its value is taken from the first filter in the list, and the setting
                // _isfielddrilldown = "1" marks the case.
                if (toggle)
                {
                    provider.Configuration.GroupBy.FilterGroupDateType = provider.Configuration.GroupBy.GroupDatesBy;
                    provider.Configuration.GroupBy.FilterGroupDateValue = drillFiltersData[0].value;
                    configuration.Settings = JsonOperationHelper.AddAttribute(configuration.Settings, "_isfielddrilldown", "1");
                }
                // Passes isDate from the provider's current date grouping. This must run after
                // Categories.ColumnName is set, because the non-date case groups by that column.
                UpdateDrillDownGroupBy(provider, configuration, dataset.ColumnNameZ, ((int)provider.Configuration.GroupBy.GroupDatesBy != 0));
                // Prepares the next level. With Orders 0, 1, 2 and Level 1, Count-1 = 2 >= 2, so
                // GroupBy becomes the Order 2 column. At Level 2, 2 >= 3 fails and GroupBy becomes
                // null.
                configuration.DrillDown.GroupBy = mulitleveldrilldownlist.Count - 1 >= Level + 1 ? mulitleveldrilldownlist.FirstOrDefault(i => i.Order == Level + 1).ColumnName : null;
                configuration.DrillDown.GroupDatesBy = 0;
                // Merges the level's own Settings JSON into the chart settings via
                // ReplaceJSONAttributes.
                configuration.Settings = JsonOperationHelper.ReplaceJSONAttributes(drillDownbyColumnValue.Settings, configuration.Settings);
                // Lists every level sorted by Order, using a provider column's Title where the
                // name matches and the raw name otherwise.
                string[] arr = mulitleveldrilldownlist.Cast<MultilevelDrillDown>().OrderBy(i => i.Order).Select(i =>
                {
                    if (columns.Any(x => x.ColumnName.Equals(i.ColumnName)))
                        return columns.First(x => x.ColumnName.Equals(i.ColumnName)).Title;
                    else
                        return i.ColumnName;
                }
                ).ToArray<string>();

                columnXml = string.Join(",", arr);
            }
            else
            {
                MultilevelDrillDownDateTime drillDownByColumnValue = null;
                // An empty ColumnName is replaced by the chart's date part as a number, so those
                // entries deserialize into GroupDatesPart.
                configuration.DrillDown.MultiLevelDrillDownConfig = configuration.DrillDown.MultiLevelDrillDownConfig.Replace("\"ColumnName\":\"\"", "\"ColumnName\":" + ((int)configuration.DrillDown.GroupDatesBy).ToString());
                IList<MultilevelDrillDownDateTime> multileveldrilldownlist = JsonConvert.DeserializeObject<List<MultilevelDrillDownDateTime>>(configuration.DrillDown.MultiLevelDrillDownConfig);
                if (multileveldrilldownlist == null)
                {
                    multileveldrilldownlist = new List<MultilevelDrillDownDateTime>();
                    multileveldrilldownlist.Add(new MultilevelDrillDownDateTime
                    {
                        ColumnName = configuration.DrillDown.GroupDatesBy,
                        Order = 0
                    });
                }

                // As in the column branch, a missing level gives Order -1 and the "<chart />"
                // return when building XML.
                drillDownByColumnValue = multileveldrilldownlist.FirstOrDefault(i => i.Order == Level) ?? new MultilevelDrillDownDateTime();
                if (isXml && drillDownByColumnValue.Order == -1) //Last level is reached, and no charting is required
                    return "<chart />";

                // Only the last clicked filter is used for date drilling; the list must hold at
                // least one entry.
                DrillDownFilters lastDrillFilterinList = drillFiltersData[drillFiltersData.Count - 1];
                lastDrillFilterinList.label = XMLHelper.XmlDecode(URLHelper.URLDecode(URLHelper.URLDecode(lastDrillFilterinList.label))).Replace("&quot;", "\"").Replace("&apos;", "'");
                lastDrillFilterinList.value = XMLHelper.XmlDecode(URLHelper.URLDecode(URLHelper.URLDecode(lastDrillFilterinList.value))).Replace("&quot;", "\"").Replace("&apos;", "'");

                UpdateDrillDownGroupBy(provider, configuration, dataset.ColumnNameZ, true);

                // This reads GroupDatesBy before it is overwritten further down. At Level 0 the
                // clicked value belongs to the chart's own date part; deeper levels use the part
                // of level Level-1.
                if (Level == 0)
                    provider.Configuration.GroupBy.FilterGroupDateType = provider.Configuration.GroupBy.GroupDatesBy;
                else
                    provider.Configuration.GroupBy.FilterGroupDateType = multileveldrilldownlist.FirstOrDefault(i => i.Order == Level - 1).ColumnName;
                // An empty clicked value sets GroupDatesBy to None. Otherwise GroupDatesBy moves
                // to the next level's part, or to 0 past the last level.
                if (!string.IsNullOrEmpty(lastDrillFilterinList.value))
                {
                    configuration.DrillDown.GroupDatesBy = multileveldrilldownlist.Count - 1 >= Level + 1 ? multileveldrilldownlist.FirstOrDefault(i => i.Order == Level + 1).ColumnName : 0;
                }
                else
                {
                    configuration.DrillDown.GroupDatesBy = GroupDatesPart.None;
                }


                // Categories.ColumnName is left unchanged here, so label sorting stays on the date
                // column.
                configuration.Categories.SortColumn = SortOnLabel(configuration.DrillDown.DrillDownSortAxis) ? configuration.Categories.ColumnName : dataset.ColumnName;
                configuration.Categories.Sort = configuration.DrillDown.Sort;
                provider.Configuration.GroupBy.FilterGroupDateValue = lastDrillFilterinList.value;
                // The provider now groups by this level's date part, filtered to the clicked value
                // of the enclosing part.
                provider.Configuration.GroupBy.GroupDatesBy = drillDownByColumnValue.ColumnName;
                configuration.Settings = JsonOperationHelper.ReplaceJSONAttributes(drillDownByColumnValue.Settings, configuration.Settings);
                List<string> strGroupDtes = new List<string>();
                // Builds the level list from the date parts' enum names in Order.
                multileveldrilldownlist.OrderBy(i => i.Order).Select(i => i.ColumnName).ToList().ForEach(
                    i => { strGroupDtes.Add(i.ToString()); });

                columnXml = string.Join(",", strGroupDtes.ToArray());
            }

            // Reached only when no early return happened; outputs are assigned last.
            columnsSource = columns;
            providerSource = provider;
            return columnXml;
        }

        static private bool SortOnLabel(DrillDownSortAxis DrillDownSortAxis)
        {
            if (DrillDownSortAxis == DrillDownSortAxis.Label)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Rebuilds the provider's aggregates so that only the clicked series, DataSets[0], is
        /// aggregated, keeping a bubble chart's Z aggregate.
        /// </summary>
        private static void UpdateDrillDownGroupBy(IDataProvider provider, ChartConfiguration configuration, string columnNameZ, bool isDate)
        {
            int intFunction = configuration.DrillDown.Function;
            // The Z aggregate is read before Functions is replaced or cleared below.
            AggregateCase bubbleZAggregate = configuration.Type == ChartType.Bubble ? provider.Configuration.GroupBy.Functions.FirstOrDefault(x => x.ColumnName.Equals(columnNameZ)) : null;
            // 999 and -1 mean no drill-down function is set, so the series' current group-by
            // function is reused; First throws when the series has none.
            if (intFunction == 999 || intFunction == -1)
                intFunction = (int)provider.Configuration.GroupBy.Functions.First(x => x.ColumnName.Equals(configuration.DataSets[0].ColumnName)).Function;
            // Without date grouping the group-by is replaced to group on the new category column.
            // With date grouping the existing date settings are kept and only the functions are
            // swapped.
            if (!isDate)
                provider.Configuration.GroupBy = new GroupByOperation(configuration.Categories.ColumnName, "", GroupDatesPart.None, GroupDatesPart.None, "", new List<AggregateCase>() { 
                    new AggregateCase() { 
                        ColumnName = configuration.DataSets[0].ColumnName, DisplayName = configuration.DataSets[0].ColumnName, Function = (AggregateFunction)intFunction } });
            else
            {
                provider.Configuration.GroupBy.Functions.Clear();
                provider.Configuration.GroupBy.Functions.Add(new AggregateCase() { ColumnName = configuration.DataSets[0].ColumnName, DisplayName = configuration.DataSets[0].ColumnName, Function = (AggregateFunction)intFunction });
            }
            // Adds the Z aggregate back unless the series itself already uses that column.
            if (configuration.Type == ChartType.Bubble && bubbleZAggregate != null && !provider.Configuration.GroupBy.Functions.Any(x => x.ColumnName.Equals(bubbleZAggregate.ColumnName)))
                provider.Configuration.GroupBy.Functions.Add(bubbleZAggregate);
        }

        private static bool IsProviderDataTable(Type type)
        {
            return (type == typeof(DataTableBasedDataProvider) || type == typeof(ListDataProvider));
        }

        /// <summary>
        /// Reads series as an invariant-culture integer. A parse failure leaves 0, and an
        /// out-of-range value falls back to 0; e.g. "5" with 3 datasets gives 0.
        /// </summary>
        private static int GetDataSetIndex(string series, ChartConfiguration configuration)
        {
            int index;
            Int32.TryParse(series, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out index);
            if (index < 0 || index >= configuration.DataSets.Count)
            {
                index = 0;
            }

            return index;
        }

        public static List<DrillDownFilters> GetFilters(string filterString)
        {
            return JsonConvert.DeserializeObject<List<DrillDownFilters>>(filterString);
        }
    }

    /// <summary>
    /// One column level of MultiLevelDrillDownConfig JSON; Settings is merged into the chart
    /// settings for that level.
    /// </summary>
    class MultilevelDrillDown
    {
        public int Order;
        public string ColumnName;
        public string Settings;

        public MultilevelDrillDown()
        {
            // Order -1 marks "no level here" for the lookups in ConfigureDrillDown.
            this.Order = -1;
            this.ColumnName = "";
            this.Settings = "";

        }
    }
    /// <summary>
    /// One date-part level of the config; ColumnName holds a GroupDatesPart instead of a column
    /// name.
    /// </summary>
    class MultilevelDrillDownDateTime
    {
        public int Order;
        public GroupDatesPart ColumnName;
        public string Settings;

        public MultilevelDrillDownDateTime()
        {
            this.Order = -1;
            this.ColumnName = GroupDatesPart.None;
            this.Settings = "";

        }

    }
    /// <summary>
    /// One clicked point from filterString. label is a column title or name, and value is the
    /// clicked value, both still escaped when received.
    /// </summary>
    public class DrillDownFilters
    {
        public string label;
        public string value;

        public DrillDownFilters()
        {
            this.label = "";
            this.value = "";
        }
    }
    /// <summary>
    /// Drill context passed to ChartBuilder.GetXml. GetDrillDownChartXml leaves rootChartId,
    /// parentChartId, datalabelColumn, chartLocation and pageTitle at their defaults.
    /// </summary>
    public class DrillDownParams
    {
        public string webUrl;
        public string webPartId;
        public string rootChartId;
        public string parentChartId;
        public string datalabelColumn;
        public string datalabelColumnCaption;
        public string datalabelClickedUpon;
        public string seriesName;
        public int seriesIndex;
        public string isNormalGrouping;
        public string isDynamicFilter;
        public string consumedConnection;
        public string chartLocation;
        public string filterString;
        public string drilllevel;
        public string pageTitle;

        /// <summary>
        /// Every string field starts empty and seriesIndex at -1, the same value ConfigureDrillDown
        /// reports for a series it cannot find.
        /// </summary>
        public DrillDownParams()
        {
            this.webUrl = "";
            this.webPartId = "";
            this.rootChartId = "";
            this.parentChartId = "";
            this.datalabelColumn = "";
            this.datalabelColumnCaption = "";
            this.datalabelClickedUpon = "";
            this.seriesIndex = -1;
            this.seriesName = "";
            this.isNormalGrouping = "";
            this.isDynamicFilter = "";
            this.consumedConnection = "";
            this.chartLocation = "";
            this.filterString = "";
            this.drilllevel = "";
            this.pageTitle = "";

        }

    }
}
