/*
 * Turns a stored chart configuration plus a data provider into one chart XML string for a
 * client-side charting component. GetXml first adjusts the JSON settings: list "Title" references
 * are renamed, and export handlers, licensing-driven export formats, macro titles and preview
 * restrictions are injected by AddRuntimeChartAttributes. The settings are then converted to XML
 * and flattened by ModifyXmlForStyleAttributes. GetData obtains filtered, sorted rows through
 * ProcessFilters and writes them as chart-type-specific set, category and dataset elements, which
 * replace the "<data />" placeholder. ModifyChartHeader runs after GetData because it reads the
 * static totalDivisionsForXY that GetData writes; configuration and provider objects are mutated
 * in place throughout.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Globalization;
using Weltetia.Common.Utils;
using Weltetia.Charts.DAL.Charts;
using Weltetia.Charts.DAL.Managers;
using Microsoft.SharePoint;
using Weltetia.Charts.DAL.Operations;
using Weltetia.Common.Utils.Extension;
using Weltetia.Charts.DAL;
using Microsoft.SharePoint.Taxonomy;
using Weltetia.Licensing;
using Weltetia.Licensing.Base;
using Weltetia.Licensing.Globals;
using System.Collections.Generic;
using System.Web;
using Microsoft.SharePoint.Administration;
using Weltetia.Charts.Business.Helpers;
using Weltetia.Charts.Business.Providers.Base;
using Newtonsoft.Json;
using System.Xml.Linq;
using System.Collections.ObjectModel;
using DataSet = Weltetia.Charts.DAL.Charts.DataSet;
using Dev.SharePoint.Utils.Extensions;
using Weltetia.Common;
namespace Weltetia.Charts.Business
{
    /// <summary>
    /// All members are static, so the three static fields below are shared by every caller in the
    /// process, and a value written during one chart build is what the next reader sees.
    /// </summary>
    public static class ChartBuilder
    {
        #region Constants

        /// <summary>
        /// Placeholders that BuildQueryStringParts replaces inside a click URL, matched
        /// case-insensitively. For example, with series "Sales" and value "12",
        /// "a.aspx?s={valueField}&amp;v={value}" becomes "a.aspx?s=Sales&amp;v=12" before the whole
        /// URL is escaped. Title placeholders take their text from the matching settings attribute,
        /// or from nothing when it is absent.
        /// </summary>
        public const string XAXISTITLE = "{xAxisTitle}";
        public const string YAXISTITLE = "{yAxisTitle}";
        public const string SYAXISTITLE = "{syAxisTitle}";
        public const string CAPTION = "{caption}";
        public const string SUBCAPTION = "{subcaption}";
        public const string SERIESNAME = "{valueField}";
        public const string LABELNAME = "{labelField}";
        public const string SERIESVALUE = "{value}";
        public const string LABELVALUE = "{label}";
        public const string ZAXISFIELD = "{zAxisField}";
        public const string ZAXISVALUE = "{zValue}";
        /// <summary>
        /// When the click URL contains this token, links are emitted as a call to the client-side
        /// self-URL function instead of a plain href, and the parts are double query-string
        /// encoded.
        /// </summary>
        public const string SELF = "{self}";

        /// <summary>
        /// Macros that UpdateChartMacros replaces inside caption, subcaption and axis-name
        /// attributes, again case-insensitively, using the values gathered in MacroParams.
        /// </summary>
        public const string CLICKEDLABEL = "{clickedLabel}";
        public const string CLICKEDVALUE = "{clickedValue}";
        public const string CURRENTSERIES = "{currentSeries}";
        public const string CURRENTXAXIS = "{currentLabelField}";
        public const string WIZARDFILTER = "{wizardFilter}";
        public const string USERFILTER = "{userFilter}";

        /// <summary>
        /// Carries the replacement text for each title macro. AddRuntimeChartAttributes fills only
        /// the properties whose macro is in use or whose drill-down data exists, and
        /// UpdateChartMacros substitutes an empty string for any property left null.
        /// </summary>
        internal class MacroParams
        {
            public string ClickedLabel { get; set; }
            public string ClickedValue { get; set; }
            public string CurrentSeries { get; set; }
            public string CurrentXAxis { get; set; }
            public string WizardFilter { get; set; }
            public string UserFilter { get; set; }
        }
        #endregion

        #region Members
        /// <summary>
        /// Set by GetData to the row count plus one for Bubble and Scatter charts, and read by
        /// ModifyChartHeader as the x-axis maximum. For example, 4 rows give 5, leaving one spare
        /// division after the last point at x = 4.
        /// </summary>
        private static int totalDivisionsForXY = 0;
        /// <summary>
        /// Gates the x-axis min/max injection in ModifyChartHeader; while it is false those
        /// attributes are left as configured.
        /// </summary>
        private static bool isTextTypeForXY = false;
        /// <summary>
        /// Licensing status of the local server, refreshed by every non-preview
        /// AddRuntimeChartAttributes call. Any value other than Licensed forces exporting off.
        /// </summary>
        private static WeltetiaServerStatus _serverStatus;
        #endregion

        /// <summary>
        /// Resolves the provider from the web part id and provider name, and stamps the dynamic
        /// filter onto it. It then delegates with an empty drill-down level, no connection, no
        /// parent chart, no drill-down params and no collaboration filter.
        /// </summary>
        public static string GetXml(ChartConfiguration configuration, bool preview, string IsDynamicFilter, string RootChartId, string consumedQuery)
        {
            var provider = ProviderManager.GetProvider(configuration.WebPartId, configuration.ProviderName, IsDynamicFilter);
            provider.Configuration.IsDynamicFilter = IsDynamicFilter;
            return GetXml(configuration, provider, preview, IsDynamicFilter, RootChartId, consumedQuery);
        }

        /// <summary>
        /// Like the overload above, but forwards the consumed connection and collaboration filter.
        /// The drill-down level and parent chart id are passed as empty strings and the drill-down
        /// params as null.
        /// </summary>
        public static string GetXml(ChartConfiguration configuration, bool preview, string IsDynamicFilter, string consumedConnection, string RootChartId, string collabFilter, string consumedQuery)
        {
            var provider = ProviderManager.GetProvider(configuration.WebPartId, configuration.ProviderName, IsDynamicFilter);
            provider.Configuration.IsDynamicFilter = IsDynamicFilter;
            return GetXml(configuration, provider, preview, IsDynamicFilter, string.Empty, consumedConnection, RootChartId, string.Empty, null, collabFilter, consumedQuery);
        }

        /// <summary>
        /// For callers that already hold a provider. The drill-down level and consumed connection
        /// are both passed as empty strings.
        /// </summary>
        public static string GetXml(ChartConfiguration configuration, IDataProvider provider, bool preview, string IsDynamicFilter, string RootChartId, string consumedQuery)
        {
            return GetXml(configuration, provider, preview, IsDynamicFilter, "", "", RootChartId, string.Empty, null, null, consumedQuery);
        }

        /// <summary>
        /// The full pipeline. The order matters: the settings must be finalised before the XML
        /// conversion, and ModifyChartHeader must run after GetData so the XY division count
        /// reflects this chart's rows. Preview builds skip the title renaming but tag the settings
        /// with isPreview=1.
        /// </summary>
        public static string GetXml(ChartConfiguration configuration, IDataProvider provider, bool preview, string IsDynamicFilter, string DrillDownLevel, string consumedConnection, string RootChartId, string ParentChartId, DrillDownParams drilldownparams, string collabFilter, string consumedQuery)
        {
            if (!preview)
            {
                // Rewrites "title" column references to the list's display name. The chart
                // configuration is passed by ref and may have its category, datasets and
                // drill-down column changed.
                provider = ChangeTitleToDisplayName(provider, ref configuration);
            }
            else
            {
                configuration.Settings = JsonOperationHelper.AddAttribute(configuration.Settings, "isPreview", "1");
            }

            // Repeated here because callers of this overload pass their own provider, which may
            // not have been stamped yet.
            provider.Configuration.IsDynamicFilter = IsDynamicFilter;
            // Returns the updated settings JSON, which includes export handlers, license-dependent
            // export flags and title macros. It relies on HttpContext.Current and
            // SPContext.Current being available.
            configuration.Settings = AddRuntimeChartAttributes(configuration, provider, IsDynamicFilter, consumedConnection, preview, drilldownparams);
            // The settings JSON is re-prefixed, converted to XML with Json.NET, and then has its
            // styles block folded into chart attributes.
            string xml = ModifyXmlForStyleAttributes(JsonConvert.DeserializeXmlNode(JsonOperationHelper.SetNewPrefix(configuration.Settings)).InnerXml);

            string data = null;
            // With no view fields there is nothing to query, so data stays null. String.Replace
            // with a null replacement removes the "<data />" placeholder instead of inserting
            // anything.
            if(provider.Configuration.ViewFields.Count >= 1)
                data = GetData(provider, configuration, preview, IsDynamicFilter, DrillDownLevel, consumedConnection, RootChartId, ParentChartId, collabFilter, consumedQuery);
            xml = ModifyChartHeader(xml, configuration);
            // Only the exact text "<data />" is substituted. If the settings XML lacks that
            // element, the generated rows are dropped without error.
            return xml.Replace("<data />", data);
        }

        /// <summary>
        /// Folds a styles section (definition elements holding font settings plus application
        /// elements naming targets) into flat attributes on the first chart element. For example, a
        /// definition name="F1" font="Arial" size="12" applied toobject="DATALABELS" styles="F1"
        /// adds labelfont="Arial" and labelfontsize="12".
        /// </summary>
        private static string ModifyXmlForStyleAttributes(string xml)
        {
            if (string.IsNullOrEmpty(xml))
                return string.Empty;
            // The wrapper root lets several top-level elements be parsed as one document.
            XElement xmldoc = XElement.Parse("<Root>" + xml + "</Root>");
            XElement styleRoot = xmldoc.Descendants("styles").FirstOrDefault();
            if(styleRoot != null)
            {
                // Attributes are added only when a chart element exists, but the styles block is
                // removed whenever it is present.
                XElement rootChart = xmldoc.Descendants("chart").FirstOrDefault();
                if (rootChart != null)
                {
                    // Only these four definition attributes are carried over; each maps to a
                    // suffix that is appended to the target name. Any other attribute, including
                    // name, is ignored.
                    Dictionary<string, string> mapFrom4To6Attributes = new Dictionary<string, string> { { "font", "font" }, { "size", "fontsize" }, { "color", "fontcolor" }, { "bold", "fontbold" } };
                    // Only the first application element and the first definition element under
                    // styles are read.
                    XElement xmlApplications = styleRoot.Descendants("application").FirstOrDefault();
                    XElement xmlDefinitions = styleRoot.Descendants("definition").FirstOrDefault();
                    Dictionary<string, List<string>> applicationMapping = new Dictionary<string, List<string>>();
                    Dictionary<string, Dictionary<string, string>> definitionMapping = new Dictionary<string, Dictionary<string, string>>();

                    string name, attrName;
                    // Each definition needs a name attribute. Dictionary.Add throws if two
                    // definitions share a name.
                    foreach (XElement entry in xmlDefinitions.Elements())
                    {
                        name = entry.Attribute("name").Value;
                        Dictionary<string, string> variableStyles = new Dictionary<string, string>();
                        foreach (var attr in entry.Attributes())
                        {
                            attrName = attr.Name.ToString();
                            if (mapFrom4To6Attributes.ContainsKey(attrName))
                                variableStyles.Add(mapFrom4To6Attributes[attrName], attr.Value);
                        }
                        definitionMapping.Add(name, variableStyles);
                    }

                    // Groups target objects by the styles value used as a whole key, so one style
                    // can be applied to several targets.
                    foreach(XElement application in xmlApplications.Elements())
                    {
                        name = application.Attribute("styles").Value;
                        if (applicationMapping.ContainsKey(name))
                            applicationMapping[name].Add(FormatAttributeForNewApi(application.Attribute("toobject").Value));
                        else
                            applicationMapping.Add(name, new List<string> { FormatAttributeForNewApi(application.Attribute("toobject").Value) });
                    }
                    // Every style named in an application must have a matching definition, or the
                    // dictionary lookup throws. Each target × property pair becomes one attribute,
                    // such as "value" + "fontcolor" giving valuefontcolor.
                    foreach(string key in applicationMapping.Keys)
                    {
                        foreach (string value in applicationMapping[key])
                        {
                            foreach(string property in definitionMapping[key].Keys)
                                rootChart.Add(new XAttribute(value + property, definitionMapping[key][property]));
                        }
                    }
                }
                // The styles block is removed so only the flattened attributes reach the chart
                // markup.
                styleRoot.Remove();

            }
            return xmldoc.InnerXml();
        }

        /// <summary>
        /// Maps a style target name to the attribute prefix. Three names are renamed; all others
        /// are lowercased, so "YAXISNAME" becomes "yaxisname" and, with "fontsize", yields
        /// yaxisnamefontsize.
        /// </summary>
        private static string FormatAttributeForNewApi(string attribute)
        {
            if (attribute.Equals("DATALABELS", StringComparison.OrdinalIgnoreCase))
                return "label";
            else if (attribute.Equals("DATAVALUES", StringComparison.OrdinalIgnoreCase))
                return "value";
            else if (attribute.Equals("TRENDVALUES", StringComparison.OrdinalIgnoreCase))
                return "trendvalue";
            else
                return attribute.ToLower();
        }

        /// <summary>
        /// Fetches rows through ProcessFilters and serialises them in the element layout each chart
        /// family expects. The data argument passed to ProcessFilters is always null, because
        /// ProcessFilters fetches its own table, and columns is filled through the ref parameter.
        /// Bubble and Scatter also write the shared totalDivisionsForXY.
        /// </summary>
        private static string GetData(IDataProvider provider, ChartConfiguration configuration, bool preview, string IsDynamicFilter, string DrillDownLevel, string consumedConnection, string RootChartId, string ParentChartId, string collabFilter, string consumedQuery)
        {
            var sb = new StringBuilder();
            System.Data.DataTable data = null;
            System.Collections.Generic.IList<Weltetia.Charts.Business.ProviderResponse.DataColumnDefinition> columns = null;
            DataRow[] rows = ProcessFilters(provider, configuration, GetConsumedConnection(consumedConnection), data, ref columns, DrillDownLevel, collabFilter, consumedQuery);
            var totalRecords = rows.Length;
            // No rows yields an empty string, so the "<data />" placeholder is simply removed.
            if (totalRecords == 0)
            {
                return string.Empty;
            }
            var totalFields = rows[0].ItemArray.Length;
            // The size check counts cells, not rows. For example, 30 rows × 9 columns = 270
            // exceeds 250 and throws in preview, while 25 × 10 = 250 passes.
            var totalDataPoints = totalRecords * totalFields;
            var columnCol = rows[0].Table.Columns;
            // Only preview builds without a dynamic filter are limited. IsDynamicFilter must not
            // be null here because it is trimmed.
            if (preview && totalRecords > 0 && totalDataPoints > 250 && IsDynamicFilter.Trim().Length == 0)
            {
                throw new WeltetiaChartsException(string.Format(ChartsLocalizationHelper.Settings.GetLocalizedCommonString("Exception_TooMuchData")));
            }
            var category = configuration.Categories;
            // A category column of "(None)" means the rows hold fields as rows, so labels come
            // from a "Fields" column and values from a "Values" column. Otherwise the label is the
            // category column and the value is the first dataset's column. Without a category,
            // both names are empty.
            var categoryColumnName = category != null ? !string.Equals(category.ColumnName, "(None)") ? category.ColumnName : "Fields" : string.Empty;
            var valueColumnName = category != null ? !string.Equals(category.ColumnName, "(None)") ? configuration.DataSets[0].ColumnName : "Values" : string.Empty;
            switch (configuration.Type)
            {
                case ChartType.Column2D:
                case ChartType.Bar2D:
                case ChartType.Line:
                case ChartType.Pie2D:
                case ChartType.Area2D:
                case ChartType.Column3D:
                case ChartType.Bar3D:
                case ChartType.Pie3D:
                case ChartType.Doughnut2D:
                case ChartType.Doughnut3D:
                case ChartType.AngularGauge:
                case ChartType.HLinearGauge:
                case ChartType.VLinearGauge:
                case ChartType.BulbGauge:
                case ChartType.DigitalGauge:
                case ChartType.DigitalLedGauge:
                case ChartType.Funnel:
                    // Single-value charts get one flat set element per row. Rows are skipped
                    // entirely when the category has no column name.
                    foreach (DataRow row in rows)
                    {
                        if (category != null && !String.IsNullOrEmpty(category.ColumnName))
                        {
                            // The label goes through date formatting when a display format is set;
                            // the value uses invariant culture. The drill-down or click link is
                            // appended only outside preview, with the value column name passed as
                            // the series.
                            sb.AppendFormat("<set label=\"{0}\" value=\"{1}\" {2}/>", XMLHelper.XmlEncode(ToFormattedString(row[categoryColumnName], category.DateDisplayFormat, provider is Providers.ListDataProvider)), XMLHelper.XmlEncode(System.Convert.ToString(row[valueColumnName], CultureInfo.InvariantCulture)), !preview ? GetDrillDownPageUrl(provider,configuration, columns, XMLHelper.XmlEncode(System.Convert.ToString(valueColumnName, CultureInfo.InvariantCulture)), row, IsDynamicFilter, DrillDownLevel, RootChartId, ParentChartId, consumedConnection) : string.Empty);
                        }
                    }
                    break;
                case ChartType.MSColumn2D:
                case ChartType.MSColumn3D:
                case ChartType.MSBar2D:
                case ChartType.MSBar3D:
                case ChartType.MSLine:
                case ChartType.MSArea:
                case ChartType.MSSpline:
                case ChartType.MSSplineArea:
                case ChartType.MSStepLine:
                case ChartType.Radar:
                case ChartType.LogMSColumn2D:
                case ChartType.LogMSLine:
                case ChartType.InverseMSColumn2D:
                case ChartType.InverseMSLine:
                case ChartType.StackedColumn2D:
                case ChartType.StackedColumn3D:
                case ChartType.StackedBar2D:
                case ChartType.StackedBar3D:
                case ChartType.StackedArea2D:
                case ChartType.MSStackedColumn2D:
                case ChartType.MSColumnLine3D:
                case ChartType.MSCombiDY2D:
                case ChartType.MSColumn3DLineDY:
                case ChartType.StackedColumn2DLine:
                case ChartType.MSCombi2D:
                case ChartType.MSCombi3D:
                case ChartType.MSStackedColumn2DLineDY:
                case ChartType.ScrollLine2D:
                case ChartType.ScrollArea2D:
                case ChartType.ScrollColumn2D:
                case ChartType.ScrollBar2D:
                case ChartType.ScrollCombi2D:
                case ChartType.ScrollStackedColumn2D:
                case ChartType.InverseMSArea:
                case ChartType.ZoomLineDY:
                case ChartType.StackedColumn3DLineDY:
                case ChartType.Marimekko:
                    // Multi-series layout: one categories block listing every row's label in row
                    // order, then one dataset per visible series whose set elements line up with
                    // those categories by position.
                    sb.Append("<categories ");
                    AppendAttributes(sb, category.Attributes);
                    sb.Append(">");
                    // Whether labels are dates is decided from the first row's runtime type only.
                    // A DBNull in the first row therefore makes every label use plain invariant
                    // conversion.
                    var isDateTime = rows[0][category.ColumnName].GetType().ToString() == "System.DateTime";
                    var dataLabel = string.Empty;
                    foreach (DataRow row in rows)
                    {
                        dataLabel = isDateTime ? XMLHelper.XmlEncode(ToFormattedString(row[category.ColumnName], category.DateDisplayFormat, provider is Providers.ListDataProvider)) : XMLHelper.XmlEncode(System.Convert.ToString(row[category.ColumnName], CultureInfo.InvariantCulture));
                        sb.AppendFormat("<category label=\"{0}\" />", dataLabel);
                    }
                    sb.Append("</categories>");
                    // For the stacked multi-series types, all column datasets are nested inside a
                    // single outer dataset element, which is closed after the loop.
                    if (configuration.Type == ChartType.MSStackedColumn2D || configuration.Type == ChartType.MSStackedColumn2DLineDY)
                    {
                        sb.AppendFormat("<dataset>");
                    }
                    var datalabels = "0";
                    IList<DataSet> lineDataSets = new List<DataSet>();
                    foreach (var dataSet in configuration.DataSets)
                    {
                        // A configured series is emitted only when its column exists in the
                        // returned rows and HideSeries is not "1".
                        if (columnCol.Contains(dataSet.ColumnName))
                        {
                            if (string.IsNullOrEmpty(dataSet.HideSeries) || !dataSet.HideSeries.Equals("1"))
                            {
                                var parentYAxis = JsonOperationHelper.GetAttributeValue(dataSet.Attributes, "parentYAxis");
                                parentYAxis = parentYAxis == null ? "" : parentYAxis;
                                // In the stacked-column-with-line type, series bound to the
                                // secondary axis ("S") are held back and written later as lineset
                                // elements outside the outer dataset.
                                if (configuration.Type == ChartType.MSStackedColumn2DLineDY && parentYAxis.ToString() == "S")
                                {
                                    lineDataSets.Add(dataSet);
                                    continue;
                                }
                                sb.AppendFormat("<dataset ");
                                AppendAttributes(sb, dataSet.Attributes);
                                sb.AppendFormat(">");
                                // Carries the current series column name into the drill-down link,
                                // so a click reports which series was hit.
                                datalabels = dataSet.ColumnName;
                                foreach (var row in rows)
                                {
                                    sb.AppendFormat("<set value=\"{0}\" {1}/>", XMLHelper.XmlEncode(System.Convert.ToString(row[dataSet.ColumnName], CultureInfo.InvariantCulture)), !preview ? GetDrillDownPageUrl(provider, configuration, columns, datalabels, row, IsDynamicFilter, DrillDownLevel, RootChartId, ParentChartId, consumedConnection) : string.Empty);
                                }
                                sb.Append("</dataset>");
                            }
                        }
                    }
                    if (configuration.Type == ChartType.MSStackedColumn2D || configuration.Type == ChartType.MSStackedColumn2DLineDY)
                    {
                        // Closes the outer wrapper before the deferred linesets, which must sit
                        // beside it and not inside it.
                        sb.AppendFormat("</dataset>");
                        foreach (var lineDataSet in lineDataSets)
                        {
                            sb.AppendFormat("<lineset ");
                            AppendAttributes(sb, lineDataSet.Attributes);
                            sb.AppendFormat(">");
                            datalabels = lineDataSet.ColumnName;
                            foreach (var row in rows)
                            {
                                sb.AppendFormat("<set value=\"{0}\" {1}/>", XMLHelper.XmlEncode(System.Convert.ToString(row[lineDataSet.ColumnName], CultureInfo.InvariantCulture)), !preview ? GetDrillDownPageUrl(provider, configuration, columns, datalabels, row, IsDynamicFilter, DrillDownLevel, RootChartId, ParentChartId, consumedConnection) : string.Empty);
                            }
                            sb.Append("</lineset>");
                        }
                    }
                    else if (configuration.Type == ChartType.MSCombi2D)
                    {
                        // Re-parses the generated markup, which requires AppendAttributes to have
                        // produced well-formed attributes. When no dataset sits off the "S" axis
                        // (all secondary, or none at all), an empty dataset is appended.
                        if (!XElement.Parse("<Root>" + sb.ToString() + "</Root>").Descendants("dataset").Any(e => e.Attribute("parentYAxis") == null || !e.Attribute("parentYAxis").Value.Equals("S", StringComparison.OrdinalIgnoreCase)))
                        {
                            sb.Append("<dataset />");
                        }
                    }
                    break;
                // Bubble points use the 1-based row index as x, and the X column value becomes the
                // category label at that position. Categories go into a separate builder and are
                // placed in front of the datasets at the end.
                case ChartType.Bubble:
                    var sbCategories = new StringBuilder();
                    var seriesTitle = string.Empty;
                    sbCategories.Append("<categories ");
                    AppendAttributes(sbCategories, category.Attributes);
                    sbCategories.Append(">");
                    // Category labels are written only while the first visible dataset is
                    // processed; later datasets reuse the same x positions.
                    var firstRun = false;
                    totalDivisionsForXY = (rows.Count() + 1);
                    foreach (DataSet dataSet in configuration.DataSets)
                    {
                        if (columnCol.Contains(dataSet.ColumnName))
                        {
                            if (string.IsNullOrEmpty(dataSet.HideSeries) || !dataSet.HideSeries.Equals("1"))
                            {
                                // Once drilled down (level 1 or more), the X column is switched to
                                // the category column on the configuration object itself.
                                // Int32.Parse throws for a non-numeric level.
                                if (!String.IsNullOrEmpty(DrillDownLevel) && Int32.Parse(DrillDownLevel) >= 1)
                                {
                                    dataSet.ColumnNameX = category.ColumnName;
                                }
                                sb.Append("<dataset ");
                                AppendAttributes(sb, dataSet.Attributes);
                                sb.Append(">");
                                var count = 1;
                                foreach (var row in rows)
                                {
                                    if (!firstRun)
                                    {
                                        sbCategories.AppendFormat(
                                            "<category x=\"{0}\" label=\"{1}\" />", count,
                                            XMLHelper.XmlEncode(System.Convert.ToString(row[dataSet.ColumnNameX], CultureInfo.InvariantCulture)));
                                    }
                                    sb.AppendFormat("<set x=\"{0}\" y=\"{1}\" ", count, XMLHelper.XmlEncode(System.Convert.ToString(row[dataSet.ColumnName], CultureInfo.InvariantCulture)));
                                    // z comes from the Z column; name is the category value,
                                    // date-formatted when a display format is set.
                                    sb.AppendFormat("z=\"{0}\" name=\"{1}\" ", XMLHelper.XmlEncode(System.Convert.ToString(row[dataSet.ColumnNameZ], CultureInfo.InvariantCulture)), XMLHelper.XmlEncode(ToFormattedString(row[category.ColumnName], category.DateDisplayFormat, provider is Providers.ListDataProvider)));
                                    // The series title is looked up case-insensitively in the
                                    // provider's column definitions. First throws if the series
                                    // column is not listed there.
                                    seriesTitle = columns.First(x => x.ColumnName.Equals(dataSet.ColumnName, StringComparison.OrdinalIgnoreCase)).Title;
                                    // The tooltip's first part is the column caption with the raw
                                    // column name replaced by its title. For example, caption "Sum
                                    // of Amt", column "Amt" and title "Amount" give "Sum of
                                    // Amount", so the tooltip reads "Sum of Amount, x, y, z".
                                    string yAxis = row.Table.Columns[dataSet.ColumnName].Caption.Replace(dataSet.ColumnName, seriesTitle,
                                        StringComparison.OrdinalIgnoreCase);
                                    sb.AppendFormat("tooltext=\"{0}, {1}, {2}, {3}\" ", XMLHelper.XmlEncode(yAxis), XMLHelper.XmlEncode(System.Convert.ToString(row[dataSet.ColumnNameX], CultureInfo.InvariantCulture)), XMLHelper.XmlEncode(System.Convert.ToString(row[dataSet.ColumnName], CultureInfo.InvariantCulture)), XMLHelper.XmlEncode(System.Convert.ToString(row[dataSet.ColumnNameZ], CultureInfo.InvariantCulture)));
                                    // Outside preview, a drill-down JSON link takes precedence.
                                    // The query-string click URL applies only when both
                                    // isquerystringtoset and clickurl are set.
                                    if (!preview)
                                    {
                                        if (!string.IsNullOrEmpty(configuration.DrillDown.GroupBy) || configuration.DrillDown.GroupDatesBy != GroupDatesPart.None)
                                        {
                                            sb.Append(GetDrillDownPageUrl(provider,configuration, columns, dataSet.ColumnName, row, IsDynamicFilter, DrillDownLevel, RootChartId, ParentChartId, consumedConnection));
                                        }
                                        else if (JsonOperationHelper.AttributeExists(configuration.Settings, "isquerystringtoset") && JsonOperationHelper.AttributeExists(configuration.Settings, "clickurl"))
                                        {
                                            // The series name shown in the link is the dataset's
                                            // _seriesName attribute when present, otherwise its
                                            // column name.
                                            var dataset = configuration.DataSets.FirstOrDefault(x => x.ColumnName.Equals(dataSet.ColumnName, StringComparison.OrdinalIgnoreCase));
                                            if (dataset != null)
                                            {
                                                if (dataset.Attributes != null && JsonOperationHelper.IfExists(dataset.Attributes, "_seriesName", StringComparison.OrdinalIgnoreCase))
                                                {
                                                    seriesTitle = Convert.ToString(JsonOperationHelper.GetDirectAttributeValue(dataset.Attributes, "_seriesName"), CultureInfo.InvariantCulture);
                                                }
                                                else
                                                {
                                                    seriesTitle = Convert.ToString(dataset.ColumnName, CultureInfo.InvariantCulture);
                                                }
                                            }
                                            // The stored click URL is URL-decoded and trimmed
                                            // before its placeholders are substituted.
                                            string url = HttpUtility.UrlDecode(JsonOperationHelper.GetAttributeValue(configuration.Settings, "clickurl").ToString().Trim());
                                            if (url.Contains(SELF, StringComparison.OrdinalIgnoreCase))
                                                sb.Append(string.Format("link=\"JavaScript:WeltetiaCharts_SelfUrl(&apos;{0}&apos;)\"", XMLHelper.XmlEncode(BuildQueryStringParts(url, configuration, seriesTitle, Convert.ToString(row[dataSet.ColumnName], CultureInfo.InvariantCulture), dataSet.ColumnNameX, Convert.ToString(row[dataSet.ColumnNameX], CultureInfo.InvariantCulture), dataSet.ColumnNameZ, Convert.ToString(row[dataSet.ColumnNameZ], CultureInfo.InvariantCulture), true))));
                                            else
                                                sb.Append(" link=\"" + XMLHelper.XmlEncode(BuildQueryStringLink(configuration, seriesTitle, Convert.ToString(row[dataSet.ColumnName], CultureInfo.InvariantCulture), dataSet.ColumnNameX, Convert.ToString(row[dataSet.ColumnNameX], CultureInfo.InvariantCulture), dataSet.ColumnNameZ, Convert.ToString(row[dataSet.ColumnNameZ], CultureInfo.InvariantCulture))) + "\"");
                                        }
                                    }
                                    sb.Append("/>");
                                    count++;
                                }
                                // Set only after a dataset has actually been written, so hidden or
                                // missing series do not consume the category pass.
                                firstRun = true;
                                sb.Append("</dataset>");
                            }
                        }
                    }
                    sbCategories.Append("</categories>");
                    // Categories must precede the datasets in the output, so the dataset markup is
                    // appended to the category builder, which then becomes the result.
                    sbCategories.Append(sb.ToString());
                    sb = sbCategories;
                    break;
                // Scatter points use the raw X column value as x instead of a row index, and no
                // categories block is written. The division count is still updated for the header.
                case ChartType.Scatter:
                    string seriesCaption = string.Empty;
                    totalDivisionsForXY = (rows.Count() + 1);
                    foreach (DataSet dataSet in configuration.DataSets)
                    {
                        if (columnCol.Contains(dataSet.ColumnName))
                        {
                            if (string.IsNullOrEmpty(dataSet.HideSeries) || !dataSet.HideSeries.Equals("1"))
                            {
                                if (!String.IsNullOrEmpty(DrillDownLevel) && Int32.Parse(DrillDownLevel) >= 1)
                                {
                                    dataSet.ColumnNameX = category.ColumnName;
                                }
                                sb.Append("<dataset ");
                                AppendAttributes(sb, dataSet.Attributes);
                                sb.Append(">");
                                var count = 1;
                                foreach (var row in rows)
                                {
                                    sb.AppendFormat("<set x=\"{0}\" y=\"{1}\" ", XMLHelper.XmlEncode(System.Convert.ToString(row[dataSet.ColumnNameX], CultureInfo.InvariantCulture)), XMLHelper.XmlEncode(System.Convert.ToString(row[dataSet.ColumnName], CultureInfo.InvariantCulture)));
                                    // Same case-insensitive title lookup as for Bubble, with the
                                    // same requirement that the column be listed.
                                    seriesCaption = columns.First(x => x.ColumnName.Equals(dataSet.ColumnName, StringComparison.OrdinalIgnoreCase)).Title;
                                    string yAxis = row.Table.Columns[dataSet.ColumnName].Caption.Replace(dataSet.ColumnName, seriesCaption,
                                        StringComparison.OrdinalIgnoreCase);
                                    // The tooltip has three parts (caption with title, x, y),
                                    // since Scatter has no z value.
                                    sb.AppendFormat("tooltext=\"{0}, {1}, {2}\" ", XMLHelper.XmlEncode(yAxis), XMLHelper.XmlEncode(System.Convert.ToString(row[dataSet.ColumnNameX], CultureInfo.InvariantCulture)), XMLHelper.XmlEncode(System.Convert.ToString(row[dataSet.ColumnName], CultureInfo.InvariantCulture)));
                                    if (!preview)
                                    {
                                        if (!string.IsNullOrEmpty(configuration.DrillDown.GroupBy) || configuration.DrillDown.GroupDatesBy != GroupDatesPart.None)
                                        {
                                            sb.Append(GetDrillDownPageUrl(provider,configuration, columns, dataSet.ColumnName, row, IsDynamicFilter, DrillDownLevel, RootChartId, ParentChartId, consumedConnection));
                                        }
                                        else if (JsonOperationHelper.AttributeExists(configuration.Settings, "isquerystringtoset") && JsonOperationHelper.AttributeExists(configuration.Settings, "clickurl"))
                                        {
                                            var dataset = configuration.DataSets.FirstOrDefault(x => x.ColumnName.Equals(dataSet.ColumnName, StringComparison.OrdinalIgnoreCase));
                                            if (dataset != null)
                                            {
                                                if (dataset.Attributes != null && JsonOperationHelper.IfExists(dataset.Attributes, "_seriesName", StringComparison.OrdinalIgnoreCase))
                                                {
                                                    seriesCaption = Convert.ToString(JsonOperationHelper.GetDirectAttributeValue(dataset.Attributes, "_seriesName"), CultureInfo.InvariantCulture);
                                                }
                                                else
                                                {
                                                    seriesCaption = Convert.ToString(dataset.ColumnName, CultureInfo.InvariantCulture);
                                                }
                                            }
                                            string url = HttpUtility.UrlDecode(JsonOperationHelper.GetAttributeValue(configuration.Settings, "clickurl").ToString().Trim());
                                            if (url.Contains(SELF, StringComparison.OrdinalIgnoreCase))
                                                sb.Append(string.Format("link=\"JavaScript:WeltetiaCharts_SelfUrl(&apos;{0}&apos;)\"", XMLHelper.XmlEncode(BuildQueryStringParts(url, configuration, seriesCaption, Convert.ToString(row[dataSet.ColumnName], CultureInfo.InvariantCulture), dataSet.ColumnNameX, Convert.ToString(row[dataSet.ColumnNameX], CultureInfo.InvariantCulture), dataSet.ColumnNameZ, Convert.ToString(row[dataSet.ColumnNameZ], CultureInfo.InvariantCulture), true))));
                                            else
                                                sb.Append(" link=\"" + XMLHelper.XmlEncode(BuildQueryStringLink(configuration, seriesCaption, Convert.ToString(row[dataSet.ColumnName], CultureInfo.InvariantCulture), dataSet.ColumnNameX, Convert.ToString(row[dataSet.ColumnNameX], CultureInfo.InvariantCulture), dataSet.ColumnNameZ, Convert.ToString(row[dataSet.ColumnNameZ], CultureInfo.InvariantCulture))) + "\"");
                                        }
                                    }
                                    sb.Append("/>");
                                    count++;
                                }
                                sb.Append("</dataset>");
                            }
                        }
                    }
                    break;
                // Zoom-line charts use a compact form in which all categories, and each series,
                // are single separator-joined text runs. The separator comes from the
                // dataseparator setting, defaulting to "|" to match the default ModifyChartHeader
                // adds.
                case ChartType.ZoomLine:
                    object dataSeparator = JsonOperationHelper.GetAttributeValue(configuration.Settings, "dataseparator");
                    dataSeparator = dataSeparator == null ? "|" : dataSeparator;
                    sb.Append("<categories ");
                    AppendAttributes(sb, category.Attributes);
                    sb.Append(">");
                    foreach (var row in rows)
                    {
                        sb.AppendFormat("{0}{1}", XMLHelper.XmlEncode(ToFormattedString(row[category.ColumnName], category.DateDisplayFormat, provider is Providers.ListDataProvider)), dataSeparator);
                    }
                    // Removes the last character, which is the trailing separator when it is one
                    // character long. For example, rows A, B and C produce "A|B|C".
                    sb.Remove(sb.Length - 1, 1);
                    sb.Append("</categories>");
                    foreach (var dataSet in configuration.DataSets)
                    {
                        if (columnCol.Contains(dataSet.ColumnName))
                        {
                            sb.AppendFormat("<dataset ");
                            AppendAttributes(sb, dataSet.Attributes);
                            sb.AppendFormat(">");
                            foreach (var row in rows)
                            {
                                sb.AppendFormat("{0}{1}", XMLHelper.XmlEncode(System.Convert.ToString(row[dataSet.ColumnName], CultureInfo.InvariantCulture)), dataSeparator);
                            }
                            sb.Remove(sb.Length - 1, 1);
                            sb.Append("</dataset>");
                        }
                    }
                    break;
                // Any chart type not handled above aborts the build with a localized exception
                // naming the type.
                default:throw new Exception(string.Format(ChartsLocalizationHelper.Settings.GetLocalizedString("Exception_ChartTypeNotFound"), configuration.Type));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns a complete link attribute string ("link=\"...\"") for one data point, or an
        /// empty string when neither drill-down nor a query-string click URL is configured. The
        /// drill-down branch reads SPContext.Current, so it needs a SharePoint request context.
        /// </summary>
        private static string GetDrillDownPageUrl(IDataProvider provider, ChartConfiguration configuration, IList<Weltetia.Charts.Business.ProviderResponse.DataColumnDefinition> columns, string dataSetName, DataRow row, string IsDynamicFilter, string DrillDownLevel, string RootChartId, string ParentChartId, string consumedConnection)
        {
            string link = string.Empty;
            RootChartId = string.IsNullOrEmpty(RootChartId) ? "" : RootChartId;
            // Drill-down parameters are serialised to JSON, spaces become &nbsp;, and the result
            // is URL-encoded and prefixed with the drill-down marker the client parses.
            // isNormalGrouping is "True" exactly when no date-part grouping is set.
            if (!string.IsNullOrEmpty(configuration.DrillDown.GroupBy) || configuration.DrillDown.GroupDatesBy != GroupDatesPart.None)
            {
                link = JsonConvert.SerializeObject(new DrillDownParams
                {
                    webUrl = SPContext.Current.Web.Url,
                    webPartId = configuration.WebPartId,
                    rootChartId = RootChartId,
                    parentChartId = ParentChartId,
                    datalabelColumn = XMLHelper.XmlEncode( configuration.Categories.ColumnName ),
                    datalabelColumnCaption = XMLHelper.XmlEncode( (columns.Any(x => x.ColumnName.Equals(configuration.Categories.ColumnName))) ? (columns.First(x => x.ColumnName.Equals(configuration.Categories.ColumnName)).Title) : (configuration.Categories.ColumnName) ),
                    datalabelClickedUpon = XMLHelper.XmlEncode( ToFormattedString(row[configuration.Categories.ColumnName], configuration.Categories.DateDisplayFormat, provider is Providers.ListDataProvider) ),
                    seriesName = XMLHelper.XmlEncode( dataSetName ),
                    isNormalGrouping = Convert.ToString(configuration.DrillDown.GroupDatesBy == GroupDatesPart.None),
                    isDynamicFilter = IsDynamicFilter,
                    consumedConnection = consumedConnection,
                    chartLocation = configuration.DrillDown.DrillDownLocation.ToString()
                }).Replace(" ", "&nbsp;");
                link = HttpUtility.UrlEncode(link);
                link = string.Format("link=\"J-WeltetiaCharts_DrillDown-{0}\"", link);
            }
            else if (JsonOperationHelper.AttributeExists(configuration.Settings, "isquerystringtoset") && JsonOperationHelper.AttributeExists(configuration.Settings, "clickurl"))
            {
                string currentSeries = string.Empty;
                // As in the XY branches, the series name comes from _seriesName when the dataset
                // defines one, otherwise from the column name.
                var dataset = configuration.DataSets.FirstOrDefault(x => x.ColumnName.Equals(dataSetName, StringComparison.OrdinalIgnoreCase));
                if (dataset != null)
                {
                    if (dataset.Attributes != null && JsonOperationHelper.IfExists(dataset.Attributes, "_seriesName", StringComparison.OrdinalIgnoreCase))
                    {
                        currentSeries = Convert.ToString(JsonOperationHelper.GetDirectAttributeValue(dataset.Attributes, "_seriesName"), CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        currentSeries = Convert.ToString(dataset.ColumnName, CultureInfo.InvariantCulture);
                    }
                }
                string url = HttpUtility.UrlDecode(JsonOperationHelper.GetAttributeValue(configuration.Settings, "clickurl").ToString().Trim());
                // Category name and value fill the label placeholders. The z-axis placeholders get
                // empty strings, because single- and multi-series charts have no third dimension.
                if (url.Contains(SELF, StringComparison.OrdinalIgnoreCase))
                    link = string.Format("link=\"J-WeltetiaCharts_SelfUrl-{0}\"", XMLHelper.XmlEncode(BuildQueryStringParts(url, configuration, currentSeries, Convert.ToString(row[dataSetName], CultureInfo.InvariantCulture), configuration.Categories.ColumnName, Convert.ToString(row[configuration.Categories.ColumnName], CultureInfo.InvariantCulture), string.Empty, string.Empty, true)));
                else
                    link = "link=\"" + XMLHelper.XmlEncode(BuildQueryStringLink(configuration, currentSeries, Convert.ToString(row[dataSetName], CultureInfo.InvariantCulture), configuration.Categories.ColumnName, Convert.ToString(row[configuration.Categories.ColumnName], CultureInfo.InvariantCulture), string.Empty, string.Empty)) + "\"";
            }

            return link;
        }

        /// <summary>
        /// Convenience overload that keeps every column the provider returns.
        /// </summary>
        public static DataRow[] ProcessFilters(IDataProvider provider, ChartConfiguration configuration, List<ConnectionInformation> consumedWebPartConnection, DataTable data, ref IList<Weltetia.Charts.Business.ProviderResponse.DataColumnDefinition> columns, string DrillDownLevel, string collabFilter, string consumedQuery)
        {
            return ProcessFilters(provider, configuration, consumedWebPartConnection, data, false, ref columns, DrillDownLevel, collabFilter, consumedQuery);
        }

        /// <summary>
        /// Discards the filter operations list that the full overload hands back.
        /// </summary>
        public static DataRow[] ProcessFilters(IDataProvider provider, ChartConfiguration configuration, List<ConnectionInformation> consumedWebPartConnection, DataTable data, bool RemoveExtraColumns, ref IList<Weltetia.Charts.Business.ProviderResponse.DataColumnDefinition> columns, string DrillDownLevel, string collabFilter, string consumedQuery)
        {
            List<Operation> FilterOperations = null;
            return ProcessFilters(provider, configuration, consumedWebPartConnection, data, RemoveExtraColumns, ref columns, ref FilterOperations, DrillDownLevel, collabFilter, consumedQuery);
        }

        /// <summary>
        /// Applies every filter source and returns the rows to chart. Collaboration filters either
        /// go to the provider query or are applied afterwards in memory. Contextual (user and
        /// query-string) filters are added to the provider query. Connection filters become a
        /// DataTable.Select expression, and dynamic filters are applied in memory. The provider's
        /// filter lists are changed as a side effect, and FilterOperations returns those same
        /// operation objects with titles as column names.
        /// </summary>
        public static DataRow[] ProcessFilters(IDataProvider provider, ChartConfiguration configuration, List<ConnectionInformation> consumedWebPartConnection, DataTable data, bool RemoveExtraColumns, ref IList<Weltetia.Charts.Business.ProviderResponse.DataColumnDefinition> columns, ref List<Operation> FilterOperations, string DrillDownLevel, string collabFilter, string consumedQuery)
        {
            columns = provider.GetColumns();
            List<Operation> collabDashboardsFilters = new List<Operation>();

            // Collaboration filters arrive as a JSON list. Those flagged to act on the rendered
            // field are applied later to the fetched table; the rest are added to the provider's
            // own query, creating its list when it is null.
            if (!string.IsNullOrEmpty(collabFilter))
            {
                var consumedFilters =
                    JsonConvert.DeserializeObject<List<ConsumedWeltetiaDashboardFilters>>(collabFilter);
                foreach (var item in consumedFilters)
                {
                    if (item.applyFilterOnRenderedField == true)
                        collabDashboardsFilters.Add(ConvertGridToChartFilter(item.filter));
                    else
                    {
                        if (provider.Configuration.FilterOperations == null)
                            provider.Configuration.FilterOperations = new List<Operation>();
                        provider.Configuration.FilterOperations.Add(ConvertGridToChartFilter(item.filter));
                    }
                }
            }

            // Query-string values come from the consumedQuery JSON list. The parameter name must
            // match exactly (case-sensitive), and a missing parameter adds no filter.
            if (configuration.ContextualFilters != null && configuration.ContextualFilters.Count > 0)
            {
                List<QueryStringParameter> qs = null;
                if (!String.IsNullOrEmpty(consumedQuery))
                {
                    qs = JsonConvert.DeserializeObject<List<QueryStringParameter>>(consumedQuery);
                }
                foreach (var contextualFilter in configuration.ContextualFilters)
                {
                    switch (contextualFilter.Type)
                    {
                        case ContextualFilterType.CurrentUser:
                            // The literal "currentuser" is passed with an empty value type.
                            provider.Configuration.FilterOperations.Add(new Operation(OperationType.Equal, contextualFilter.ColumnName, new Parameter(string.Empty, "currentuser"), string.Empty));
                            break;
                        case ContextualFilterType.CurrentUserProperty:
                            // The user property is read for the current user's login name and
                            // compared as text.
                            provider.Configuration.FilterOperations.Add(new Operation(OperationType.Equal, contextualFilter.ColumnName, new Parameter(SharePointUtils.GetUserProperty(SPContext.Current.Web.CurrentUser.LoginName, contextualFilter.UserPropertyToRetrieve), "Text"), string.Empty));
                            break;
                        case ContextualFilterType.TextQueryString:
                            if (qs != null)
                            {
                                QueryStringParameter queryStringParam = qs.FirstOrDefault(x => x.parameter.Equals(contextualFilter.QueryStringParameterName));
                                if (queryStringParam != null)
                                {
                                    if (string.IsNullOrEmpty(contextualFilter.QueryStringValuesDelimiter))
                                        provider.Configuration.FilterOperations.Add(new Operation(OperationType.Equal, contextualFilter.ColumnName, new Parameter(queryStringParam.value, "Text"), string.Empty));
                                    else
                                        provider.Configuration.FilterOperations.Add(new Operation(OperationType.IN, contextualFilter.ColumnName, new Parameter(queryStringParam.value.Split(new[] { contextualFilter.QueryStringValuesDelimiter }, StringSplitOptions.RemoveEmptyEntries).ToList(), "Text"), string.Empty));
                                }
                            }
                            break;
                    }
                }
            }

            // If grouping is on a Date/Time column and no date part is chosen, day grouping is
            // forced on the provider configuration.
            if (provider.Configuration.GroupBy.GroupDatesBy == GroupDatesPart.None)
            {
                foreach (var column in columns)
                {
                    if (provider.Configuration.GroupBy.ColumnName == column.ColumnName
                        && column.DataType == "Date/Time")
                    {
                        provider.Configuration.GroupBy.GroupDatesBy = GroupDatesPart.Day;
                        break;
                    }
                }
            }
            // An empty or "true" AllowAllFieldsForConnection lets the provider apply the web part
            // connection itself. "false" fetches unfiltered and applies the connection below
            // through DataTable.Select.
            if (string.IsNullOrEmpty(configuration.AllowAllFieldsForConnection) || configuration.AllowAllFieldsForConnection.Equals("true", StringComparison.OrdinalIgnoreCase))
            {
                data = provider.GetData(configuration, consumedWebPartConnection, DrillDownLevel);
            }
            else
            {
                data = provider.GetData(configuration, null, DrillDownLevel);
            }

            // Drops every column that is neither a configured series nor the category. The names
            // are copied first because removing columns while enumerating the collection would
            // fail.
            if (RemoveExtraColumns)
            {
                List<string> columnNames = new List<string>();
                for (int i = 0; i < data.Columns.Count; i++)
                {
                    columnNames.Add(data.Columns[i].ColumnName);
                }
                foreach (var ColumnName in columnNames)
                {
                    if (configuration.DataSets.Where(i => i.ColumnName == ColumnName).FirstOrDefault() == null
                        && configuration.Categories.ColumnName.Equals(ColumnName) == false
                        )
                    {
                        data.Columns.Remove(ColumnName);
                    }
                }
            }

            if (data == null)
            {
                throw new WeltetiaChartsException(string.Format(ChartsLocalizationHelper.Settings.GetLocalizedString("WP_Chart_NodataTodisplayMsg")));
            }

            // Rebuilds the configured series from the data columns when split grouping is on,
            // without saving the configuration.
            AddDynamicFields(provider, configuration, data, false);

            if (data == null)
            {
                throw new WeltetiaChartsException(string.Format(ChartsLocalizationHelper.Settings.GetLocalizedString("Exception_NodataToDisplayAfterDistinctValues")));
            }

            System.Text.StringBuilder sbFilter = new System.Text.StringBuilder();
            var supportingConnectedFilter = string.Empty;
            // An empty level counts as the top chart ("0") for the drill-down checks below.
            DrillDownLevel = string.IsNullOrEmpty(DrillDownLevel) ? "0" : DrillDownLevel;
            bool haveStyle = false;
            // Builds a Select expression from connection values when the provider did not filter
            // by connection. A consumer field matches a column by title or by name,
            // case-insensitively. The filter is skipped for a drilled-down Date/Time group-by
            // column.
            if (consumedWebPartConnection != null && consumedWebPartConnection.Count>0 && !string.IsNullOrEmpty(configuration.AllowAllFieldsForConnection) && configuration.AllowAllFieldsForConnection.Equals("false",StringComparison.OrdinalIgnoreCase))
            {
                var ConsumerColumns = provider.GetColumnsToView(configuration, false);
                foreach (ConnectionInformation info in consumedWebPartConnection)
                {
                    var consumerColumns = ConsumerColumns.Where(x => x.Title != null && x.Title.Equals(info.ConsumerField,StringComparison.OrdinalIgnoreCase) || x.ColumnName != null && x.ColumnName.Equals(info.ConsumerField, StringComparison.OrdinalIgnoreCase));
                    if (consumerColumns.Count() > 0)
                    {
                        if (DrillDownLevel.Equals("0") ||
                            !provider.Configuration.GroupBy.ColumnName.Equals(
                                consumerColumns.First().ColumnName,
                                StringComparison.OrdinalIgnoreCase) ||
                            !columns.FirstOrDefault(x => x.ColumnName.Equals(consumerColumns.First().ColumnName,StringComparison.OrdinalIgnoreCase)).DataType.Equals("Date/Time", StringComparison.OrdinalIgnoreCase))
                        {
                            // Multi-valued connections are ORed inside parentheses. For example,
                            // values x and y give "(qx OR qy) AND ". With no values, "(1 = 1 OR "
                            // loses its last four characters and becomes "(1 = 1) AND ", matching
                            // every row.
                            if (info.ConsumerConnectionType == ConnectionInformation.ConnectionType.MultiValued)
                            {
                                sbFilter.Append("(");
                                if (info.ConsumedMultiValue.Count == 0) sbFilter.Append("1 = 1 OR ");
                                foreach (string multiValue in info.ConsumedMultiValue)
                                {
                                    sbFilter.Append(Providers.Base.DataProviderBase.GetConsumerQuery(consumerColumns.First().ColumnName, data, multiValue)).Append(" OR ");
                                }
                                sbFilter.Remove(sbFilter.Length - 4, 4).Append(") AND ");
                                continue;
                            }
                            sbFilter.Append(Providers.Base.DataProviderBase.GetConsumerQuery(consumerColumns.First().ColumnName, data, info.Value.ToString())).Append(" AND ");
                        }
                    }
                }

                supportingConnectedFilter = sbFilter.ToString();
                if (!string.IsNullOrEmpty(supportingConnectedFilter))
                {
                    // Removes the final " AND " (five characters), so "(qx OR qy) AND qz AND "
                    // becomes "(qx OR qy) AND qz".
                    supportingConnectedFilter = supportingConnectedFilter.Substring(0, supportingConnectedFilter.Length - 5);
                }
                else
                {
                    supportingConnectedFilter = string.Empty;
                }
                // Marks that rows went through in-memory filtering, which is what enables the
                // category sort further down.
                haveStyle = true;
            }
            // For list providers, filter column names are renamed through the list's transform
            // dictionary. This happens after the fetch, so it affects later readers of the
            // provider's filter operations.
            if (provider is Providers.ListDataProvider)
            {
                System.Collections.Generic.IList<Weltetia.Charts.Business.ProviderResponse.DataColumnDefinition> listColumns = (provider as Providers.ListDataProvider).GetListColumns();
                System.Collections.Generic.IDictionary<string, string> Cols = Helpers.ListDataHelper.GetTransformDictionary(true, listColumns);
                if (Cols != null)
                {
                    foreach (Operation filterOperation in provider.Configuration.FilterOperations.Where(filterOperation => Cols.ContainsKey(filterOperation.ColumnName)))
                    {
                        filterOperation.ColumnName = Cols[filterOperation.ColumnName];
                    }
                }
            }
            List<AggregateCase> aggregations = provider.Configuration.GroupBy.Functions.ToList();
            // In a drilled-down chart, dynamic filters on the group-by column or on any aggregated
            // column are dropped. They are collected first and removed afterwards, so the list is
            // not modified while it is being enumerated.
            if (System.Convert.ToInt16(DrillDownLevel) > 0 && provider.Configuration.DynamicFilterOperations != null)
            {
                IList<Operation> removeDynamicFilters = new List<Operation>();
                foreach (Operation operation in provider.Configuration.DynamicFilterOperations)
                {
                    if (operation.ColumnName == provider.Configuration.GroupBy.ColumnName)
                    {
                        removeDynamicFilters.Add(operation);
                        continue;
                    }
                    var exist = aggregations.Where(i => i.ColumnName == operation.ColumnName).FirstOrDefault();
                    if (exist != null)
                    {
                        removeDynamicFilters.Add(operation);
                    }
                }
                removeDynamicFilters.ToList().ForEach(i => { provider.Configuration.DynamicFilterOperations.Remove(i); });
                removeDynamicFilters.Clear();
                removeDynamicFilters = null;
                
            }
            // Collaboration filters for rendered fields are appended only for this pass. After
            // filtering, RemoveRange restores the original dynamic filters. For example, 2 dynamic
            // plus 3 collaboration filters give 5, and RemoveRange(2, 3) leaves the original 2.
            if (configuration.DynamicFilterConfiguration.FilterType == DynamicFilterType.FilterOnChartField && provider.Configuration.DynamicFilterOperations != null ||
                collabDashboardsFilters.Count > 0)
            {
                var lenght = provider.Configuration.DynamicFilterOperations != null ? provider.Configuration.DynamicFilterOperations.Count : 0;
                provider.Configuration.DynamicFilterOperations = provider.Configuration.DynamicFilterOperations ?? new List<Operation>();
                provider.Configuration.DynamicFilterOperations.AddRange(collabDashboardsFilters);
                var dynData = new Providers.CsvDataProvider(provider.Configuration);
                data = dynData.GetDataWithDynamicFilter(data);
                haveStyle = true;
                var ops = provider.Configuration.DynamicFilterOperations.ToList();
                ops.RemoveRange(lenght, collabDashboardsFilters.Count);
                provider.Configuration.DynamicFilterOperations = ops;
            }
            // An empty expression selects every row in table order.
            var filterRow = data.Select(supportingConnectedFilter);
            // Sorting happens only after an in-memory filter pass. It uses SortColumn when that
            // column is known, otherwise the category column. For example, SortColumn "Amount"
            // with Sort "DESC" yields "[Amount] DESC", while "(None)" leaves the order unchanged.
            // The sorted rows belong to a new table.
            if (haveStyle)
                if (!string.IsNullOrEmpty(configuration.Categories.SortColumn))
                {
                    string addToSort = configuration.Categories.Sort == "(None)" ? string.Empty : " " + configuration.Categories.Sort;
                    string sortColumnName = configuration.Categories.ColumnName;
                    if (columns.Any(x => x.ColumnName.Equals(configuration.Categories.SortColumn)))
                    {
                        sortColumnName = configuration.Categories.SortColumn;
                    }
                    if (data.Columns.Contains(sortColumnName))
                    {
                        string sortOrder = string.IsNullOrEmpty(addToSort) ? string.Empty : string.Format("[{0}]{1}", sortColumnName, addToSort);
                        filterRow = filterRow.CopyToDataTableWithColumnCaption(columns).Select(null, sortOrder);
                    }
                }
            // ToList copies references, so renaming to titles here also renames the provider's own
            // operation objects.
            List<Weltetia.Charts.Business.ProviderResponse.DataColumnDefinition> colum = columns.ToList();
            FilterOperations = provider.Configuration.FilterOperations.ToList();
            FilterOperations.ForEach(i => {
                Weltetia.Charts.Business.ProviderResponse.DataColumnDefinition x = colum.Where(ii => ii.ColumnName.Equals(i.ColumnName)).FirstOrDefault();
                i.ColumnName = x == null ? i.ColumnName : x.Title;
            });
            return filterRow;
        }

        /// <summary>
        /// Converts a grid filter to a chart operation by casting the enums through their integer
        /// values, so both enum sets must share numbering. LogicalType becomes its number as text,
        /// and "1" is later read as "or". Range needs two values; the default, Last and CurrentLast
        /// need at least one.
        /// </summary>
        private static Operation ConvertGridToChartFilter(Weltetia.Data.Sources.Operations.FilterOperation filter)
        {
            var operation = new Operation
            {
                ColumnName = filter.ColumnName,
                LogicalType = ((int)filter.LogicalType).ToString(),
                Type = (OperationType)(int)filter.OperationType
            };
            operation.Parameter = new Parameter()
            {
                ValueType = filter.FilterValue.ValueType
            };
            switch (filter.OperationType)
            {
                case Weltetia.Data.Sources.Operations.FilterOperationType.IN:
                    operation.Parameter.Value1 = null;
                    operation.Parameter.Values = filter.FilterValue.Values;
                    break;
                case Weltetia.Data.Sources.Operations.FilterOperationType.Range:
                    operation.Parameter.Value1 = filter.FilterValue.Values[0];
                    operation.Parameter.Value2 = filter.FilterValue.Values[1];
                    break;
                case Weltetia.Data.Sources.Operations.FilterOperationType.Current:
                    // Date-range filters store the readable range name, which later appears in
                    // generated titles.
                    operation.Parameter.Value1 = GetStringNameForDateRangeType(filter.FilterValue.DateRangeType);
                    break;
                case Weltetia.Data.Sources.Operations.FilterOperationType.Last:
                case Weltetia.Data.Sources.Operations.FilterOperationType.CurrentLast:
                    // For example, Values[0] "3" with Months gives Value1 "3" and Value2
                    // "Month(s)", which renders as "is previous 3 Month(s)".
                    operation.Parameter.Value1 = filter.FilterValue.Values[0];
                    operation.Parameter.Value2 = GetStringNameForDateRangeType(filter.FilterValue.DateRangeType);
                    break;
                case Weltetia.Data.Sources.Operations.FilterOperationType.Empty:
                case Weltetia.Data.Sources.Operations.FilterOperationType.NotEmpty:
                    operation.Parameter.Value1 = null;
                    break;
                default:
                    operation.Parameter.Value1 = filter.FilterValue.Values[0];
                    break;

            }
            return operation;
        }

        /// <summary>
        /// Readable names for date ranges, used as filter parameters and title text; an unmapped
        /// range yields an empty string.
        /// </summary>
        private static string GetStringNameForDateRangeType(Weltetia.Data.Sources.Operations.DateRangeType dateRangeType)
        {
            switch (dateRangeType)
            {
                case Weltetia.Data.Sources.Operations.DateRangeType.Today:
                    return "Today";
                case Weltetia.Data.Sources.Operations.DateRangeType.ThisWeekSunToday:
                    return "This Week (Sun-Today)";
                case Weltetia.Data.Sources.Operations.DateRangeType.ThisWeekMonToday:
                    return "This Week (Mon-Today)";
                case Weltetia.Data.Sources.Operations.DateRangeType.ThisMonth:
                    return "This Month";
                case Weltetia.Data.Sources.Operations.DateRangeType.ThisQuarter:
                    return "This Quarter";
                case Weltetia.Data.Sources.Operations.DateRangeType.ThisYear:
                    return "This Year";
                case Weltetia.Data.Sources.Operations.DateRangeType.Days:
                    return "Day(s)";
                case Weltetia.Data.Sources.Operations.DateRangeType.WeeksSunSat:
                    return "Week(s) (Sun-Sat)";
                case Weltetia.Data.Sources.Operations.DateRangeType.WeeksMonSun:
                    return "Week(s) (Mon-Sun)";
                case Weltetia.Data.Sources.Operations.DateRangeType.BusinessWeeksMonFri:
                    return "Business week(s) (Mon-Fri)";
                case Weltetia.Data.Sources.Operations.DateRangeType.Months:
                    return "Month(s)";
                case Weltetia.Data.Sources.Operations.DateRangeType.Quarters:
                    return "Quarter(s)";
                case Weltetia.Data.Sources.Operations.DateRangeType.Years:
                    return "Year(s)";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Drill-down is on when a drill-down column is set or a date part other than None is
        /// chosen.
        /// </summary>
        private static bool IsDrillDownEnabled(ChartConfiguration configuration)
        {
            return !string.IsNullOrEmpty(configuration.DrillDown.GroupBy) || configuration.DrillDown.GroupDatesBy != GroupDatesPart.None;
        }

        /// <summary>
        /// Edits the chart element through string and XElement operations, and expects the XML to
        /// parse as a single chart element. Presence checks look for " name=" with a leading space,
        /// and inserts rely on the literal "&lt;chart " prefix.
        /// </summary>
        private static string ModifyChartHeader(string xml, ChartConfiguration configuration)
        {
            // With drill-down, unescapelinks="0" is added if absent and the chart-level clickurl
            // is removed, because each data point carries its own link.
            if (IsDrillDownEnabled(configuration))
            {
                if (!xml.ToLowerInvariant().Contains(" unescapelinks="))
                {
                    xml = xml.Replace("<chart ", "<chart unescapelinks=\"0\" ");
                }
                XElement chartXElement = XElement.Parse(xml);
                if (chartXElement.Attributes().Any(x => x.Name.ToString().Equals("clickurl", StringComparison.OrdinalIgnoreCase)))
                {
                    chartXElement.Attributes("clickurl").First().Remove();
                }
                xml = chartXElement.ToString(SaveOptions.DisableFormatting);
            }
            if (JsonOperationHelper.AttributeExists(configuration.Settings, "clickurl"))
            {
                XElement chartXElement = XElement.Parse(xml);
                // In query-string mode, the helper attributes isquerystringtoset and clickurl are
                // removed from the chart element, since the links now live on the individual sets.
                if (JsonOperationHelper.AttributeExists(configuration.Settings, "isquerystringtoset"))
                {
                    if (xml.ToLowerInvariant().Contains(" unescapelinks="))
                    {
                        xml = xml.Replace("unescapelinks=\"0\"", "");
                    }
                    if (chartXElement.Attributes().Any(x => x.Name.ToString().Equals("isquerystringtoset", StringComparison.OrdinalIgnoreCase)))
                    {
                        chartXElement.Attributes("isquerystringtoset").First().Remove();
                    }
                    if (chartXElement.Attributes().Any(x => x.Name.ToString().Equals("clickurl", StringComparison.OrdinalIgnoreCase)))
                    {
                        chartXElement.Attributes("clickurl").First().Remove();
                    }
                }
                else if (chartXElement.Attributes("clickurl").Any(x => x.Value.StartsWith("s-", StringComparison.OrdinalIgnoreCase)))
                {
                    chartXElement.Attributes("clickurl").First().Value = chartXElement.Attributes("clickurl").First().Value.Substring(2);
                }
                xml = chartXElement.ToString(SaveOptions.DisableFormatting);
            }
            // Adds x-axis bounds only when absent: minimum 0 and maximum totalDivisionsForXY. For
            // example, 4 points give 5.
            if (isTextTypeForXY)
            {
                if (!xml.ToLowerInvariant().Contains(" xaxisminvalue="))
                {
                    xml = xml.Replace("<chart ", "<chart xaxisminvalue=\"0\" ");
                }
                if (!xml.ToLowerInvariant().Contains(" xaxismaxvalue="))
                {
                    xml = xml.Replace("<chart ", "<chart xaxismaxvalue=\"" + totalDivisionsForXY.ToString() + "\" ");
                }
            }
            // Zoom-line charts need compact data mode, plus a separator that matches the one
            // GetData used, "|" when the settings define none.
            if (configuration.Type == ChartType.ZoomLine)
            {
                if (!xml.ToLowerInvariant().Contains(" compactdatamode="))
                {
                    xml = xml.Replace("<chart ", "<chart compactdatamode=\"1\" ");
                }
                if (!xml.ToLowerInvariant().Contains(" dataseparator="))
                {
                    xml = xml.Replace("<chart ", "<chart dataseparator=\"|\" ");
                }
            }
            return xml;
        }

        /// <summary>
        /// Returns the updated settings JSON, also writing each step back to
        /// configuration.Settings. It needs HttpContext.Current, with SPContext.Current for the
        /// export URL. Macro substitution runs outside preview, or in preview when a dynamic filter
        /// is set.
        /// </summary>
        private static string AddRuntimeChartAttributes(ChartConfiguration configuration, IDataProvider provider, string IsDynamicFilter, string consumedConnection, bool preview, DrillDownParams drilldownparams)
        {

            #region Exporting
            // If the request has a referrer and no drill-down params were given, top-level params
            // are built. The web URL comes from the HostURL request value, falling back to the
            // referrer. With neither a referrer nor params, the serialised params are the JSON
            // text "null".
            if (HttpContext.Current.Request.UrlReferrer != null && drilldownparams == null)
            {
                drilldownparams = new DrillDownParams();
                drilldownparams.webPartId = configuration.WebPartId;
                drilldownparams.consumedConnection = consumedConnection;
                drilldownparams.isNormalGrouping = Convert.ToString(configuration.DrillDown.GroupDatesBy == GroupDatesPart.None);
                drilldownparams.isDynamicFilter = IsDynamicFilter;
                drilldownparams.drilllevel = "0";
                drilldownparams.webUrl = HttpContext.Current.Request["HostURL"] == null ? HttpContext.Current.Request.UrlReferrer.AbsoluteUri : HttpContext.Current.Request["HostURL"];
            }
            // Uses the same &nbsp; plus URL-encoding scheme as the drill-down links.
            var jsonString = JsonConvert.SerializeObject(drilldownparams, Formatting.None).Replace(" ", "&nbsp;");
            jsonString = HttpUtility.UrlEncode(jsonString);
            // Both export handler attributes are always overwritten with the site's export page
            // URL, so stored values do not survive.
            var url = string.Format("{0}/_layouts/Weltetia/DataParts/Charts/FCJSExporter.aspx?WebPartID=" + configuration.WebPartId, SPContext.Current.Web.Url);
            url = string.Format("{0}&params={1}", url, jsonString);
            if (!JsonOperationHelper.AttributeExists(configuration.Settings, "exporthandler"))
                configuration.Settings = JsonOperationHelper.AddAttribute(configuration.Settings, "exporthandler", SharePointUtils.UpdatePath(url, "_layouts"));
            else
                configuration.Settings = JsonOperationHelper.ReplaceAttributeValue(configuration.Settings, "exporthandler", SharePointUtils.UpdatePath(url, "_layouts"));
            if (!JsonOperationHelper.AttributeExists(configuration.Settings, "html5exporthandler"))
                configuration.Settings = JsonOperationHelper.AddAttribute(configuration.Settings, "html5exporthandler", SharePointUtils.UpdatePath(url, "_layouts"));
            else
                configuration.Settings = JsonOperationHelper.ReplaceAttributeValue(configuration.Settings, "html5exporthandler", SharePointUtils.UpdatePath(url, "_layouts"));
            #endregion

            #region Replace About menu
            // Defaults are added only when the attributes are missing; the values include their
            // own surrounding quotes.
            if (!JsonOperationHelper.AttributeExists(configuration.Settings, "aboutmenuitemlabel"))
                configuration.Settings = JsonOperationHelper.AddAttribute(configuration.Settings, "aboutmenuitemlabel", "\"About Weltetia Charts\"");
            if (!JsonOperationHelper.AttributeExists(configuration.Settings, "aboutmenuitemlink"))
                configuration.Settings = JsonOperationHelper.AddAttribute(configuration.Settings, "aboutmenuitemlink", "\"n-http://www.chartvendor.example/\"");
            #endregion

            #region Pass parameter to client
            // A grid-panel click URL is rewritten into one JavaScript call whose single
            // comma-joined argument carries the web part id, provider, encoded web URL, dynamic
            // filter and connection (with double quotes backslash-escaped).
            if (JsonOperationHelper.AttributeExists(configuration.Settings, "clickurl") && JsonOperationHelper.GetAttributeValue(configuration.Settings, "clickurl").ToString().Contains("CC.showGridPanelWindow"))
            {
                var consumedConnectionForGridPanelWindow = string.IsNullOrEmpty(consumedConnection) ? string.Empty : consumedConnection.Replace("\"", "\\\"");
                configuration.Settings = JsonOperationHelper.ReplaceAttributeValue(configuration.Settings, "clickurl", "javascript:CC.showGridPanelWindow('" + configuration.WebPartId + "," + configuration.ProviderName + "," + HttpUtility.UrlEncode(SPContext.Current.Web.Url) + "," + IsDynamicFilter + "," + consumedConnectionForGridPanelWindow + "')");
            }
            #endregion

            #region Set Parameter
            // Preview turns off printing and image export that are set to "1".
            if (preview && JsonOperationHelper.AttributeExists(configuration.Settings, "showprintmenuitem") && JsonOperationHelper.GetAttributeValue(configuration.Settings, "showprintmenuitem").ToString().Equals("1"))
            {
                configuration.Settings = JsonOperationHelper.ReplaceAttributeValue(configuration.Settings, "showprintmenuitem", "0");
            }
            if (preview && JsonOperationHelper.AttributeExists(configuration.Settings, "exportenabled") && JsonOperationHelper.GetAttributeValue(configuration.Settings, "exportenabled").ToString().Equals("1"))
            {
                configuration.Settings = JsonOperationHelper.ReplaceAttributeValue(configuration.Settings, "exportenabled", "0");
            }
            #endregion

            var macroParams = new MacroParams();
            // The only settings attributes that are scanned for title macros.
            List<string> next = new List<string>() { "caption", "subcaption", "yaxisname", "syaxisname", "xaxisname" };
            if (!preview)
            {
                #region Export

                // An unlicensed server always gets exportenabled "0", whatever the stored settings
                // say.
                _serverStatus = LicensingHelper.CheckServerStatus(SPServer.Local.Id.ToString(), WeltetiaProductType.WeltetiaCharts);
                string exportMenuItem = string.Empty;
                if (_serverStatus != WeltetiaServerStatus.Licensed)
                {
                    if (!JsonOperationHelper.AttributeExists(configuration.Settings, "exportenabled"))
                        configuration.Settings = JsonOperationHelper.AddAttribute(configuration.Settings, "exportenabled", "0");
                    else
                        configuration.Settings = JsonOperationHelper.ReplaceAttributeValue(configuration.Settings, "exportenabled", "0");
                }
                else
                {

                    // A licensed server builds the format list from three flags. For example,
                    // exportenabled=1 with exportdataenabled=1 gives "JPG|PNG|PDF|XLSX|", and the
                    // trailing pipe is then cut. A list with only "PPTX" still switches
                    // exportenabled to "1".
                    if (JsonOperationHelper.AttributeExists(configuration.Settings, "exportenabled") && JsonOperationHelper.GetAttributeValue(configuration.Settings, "exportenabled").ToString().Trim().Equals("1"))
                    {
                        exportMenuItem = "JPG|PNG|PDF|";
                    }
                    if (JsonOperationHelper.AttributeExists(configuration.Settings, "exportdataenabled") && JsonOperationHelper.GetAttributeValue(configuration.Settings, "exportdataenabled").ToString().Trim().Equals("1"))
                    {
                        exportMenuItem += "XLSX|";
                    }
                    if (JsonOperationHelper.AttributeExists(configuration.Settings, "exportdataaspptxenabled") && JsonOperationHelper.GetAttributeValue(configuration.Settings, "exportdataaspptxenabled").ToString().Trim().Equals("1"))
                    {
                        exportMenuItem += "PPTX|";
                    }
                    if (!string.IsNullOrEmpty(exportMenuItem))
                    {
                        exportMenuItem = exportMenuItem.Substring(0, exportMenuItem.Length - 1);
                        if (!JsonOperationHelper.AttributeExists(configuration.Settings, "exportenabled"))
                            configuration.Settings = JsonOperationHelper.AddAttribute(configuration.Settings, "exportenabled", "1");
                        else if (JsonOperationHelper.AttributeExists(configuration.Settings, "exportenabled") && JsonOperationHelper.GetAttributeValue(configuration.Settings, "exportenabled").ToString().Trim().Equals("0"))
                            configuration.Settings = JsonOperationHelper.ReplaceAttributeValue(configuration.Settings, "exportenabled", "1");
                        if (!JsonOperationHelper.AttributeExists(configuration.Settings, "exportformats"))
                            configuration.Settings = JsonOperationHelper.AddAttribute(configuration.Settings, "exportformats", exportMenuItem);
                        else
                            configuration.Settings = JsonOperationHelper.ReplaceAttributeValue(configuration.Settings, "exportformats", exportMenuItem);
                    }

                }
                #endregion

                // For drilled-down charts, the macro values come from the clicked point. The
                // series becomes the dataset's seriesName attribute when defined, and the x-axis
                // becomes the category's list column title for list providers.
                if (drilldownparams != null && drilldownparams.drilllevel != "0")
                {
                    macroParams.ClickedLabel = XMLHelper.XmlDecode(drilldownparams.datalabelColumnCaption);
                    macroParams.ClickedValue = XMLHelper.XmlDecode(drilldownparams.datalabelClickedUpon);
                    macroParams.CurrentSeries = XMLHelper.XmlDecode(drilldownparams.seriesName);
                    if (configuration.DataSets.Any(x => x.ColumnName.Equals(drilldownparams.seriesName) || x.ColumnName.Equals(macroParams.CurrentSeries)))
                    {
                        var dataset = configuration.DataSets.First(x => x.ColumnName.Equals(drilldownparams.seriesName) || x.ColumnName.Equals(macroParams.CurrentSeries));
                        if (!String.IsNullOrEmpty(dataset.Attributes) && JsonOperationHelper.AttributeExists(dataset.Attributes, "seriesName"))
                        {
                            macroParams.CurrentSeries = XMLHelper.XmlDecode(JsonOperationHelper.GetAttributeValue(dataset.Attributes, "seriesName").ToString());
                        }
                    }
                    macroParams.CurrentXAxis = XMLHelper.XmlDecode(configuration.Categories.ColumnName);

                    if (provider.Configuration.Type == Weltetia.Charts.DAL.Providers.ProviderType.List)
                    {
                        IList<Weltetia.Charts.Business.ProviderResponse.DataColumnDefinition> columns = provider.GetColumns();
                        if (columns.Any(x => x.ColumnName.Equals(configuration.Categories.ColumnName) || x.ColumnName.Equals(macroParams.CurrentXAxis)))
                        {
                            var category = columns.First(x => x.ColumnName.Equals(configuration.Categories.ColumnName) || x.ColumnName.Equals(macroParams.CurrentXAxis));
                            if (!string.IsNullOrEmpty(category.Title))
                            {
                                macroParams.CurrentXAxis = XMLHelper.XmlDecode(category.Title);
                            }
                        }
                    }
                    // A drilled-down multi-series chart keeps the clicked series' colour by
                    // reducing the palette to one entry, seriesIndex modulo the palette size. For
                    // example, palette "A,B,C" with index 4 gives 4 % 3 = 1, which is "B".
                    if (!GetChartCategory(configuration.Type).Equals("SingleSeries"))
                    {
                        if (JsonOperationHelper.AttributeExists(configuration.Settings, "palettecolors"))
                        {
                            var colors = JsonOperationHelper.GetAttributeValue(configuration.Settings, "palettecolors").ToString().Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                            string color = colors[drilldownparams.seriesIndex % colors.Length];
                            configuration.Settings = JsonOperationHelper.ReplaceAttributeValue(configuration.Settings, "palettecolors", color);
                        }
                        else
                        {
                            // The built-in fallback palette has 23 entries, so index 25 picks
                            // entry 25 % 23 = 2, the third one.
                            var colors = new string[]{"AFD8F8" , "F6BD0F" , "8BBA00" , "FF8E46", "008E8E" , "D64646" , "8E468E", "588526", "B3AA00" , "008ED6", "9D080D", "A186BE",
                                "CC6600", "FDC689", "ABA000", "F26D7D", "FFF200", "0054A6", "F7941C", "CC3300", "006600", "663300", "6DCFF6"};
                            string color = colors[drilldownparams.seriesIndex % colors.Length];
                            configuration.Settings = JsonOperationHelper.AddAttribute(configuration.Settings, "palettecolors", color);
                        }
                    }
                }
            }
            if (!preview || (preview && !string.IsNullOrEmpty(IsDynamicFilter)))
            {
                // The title attribute values are concatenated only to test which macros occur
                // anywhere.
                var attributeValues = from a in next select JsonOperationHelper.AttributeExists(configuration.Settings, a) ? JsonOperationHelper.GetAttributeValue(configuration.Settings, a).ToString() : string.Empty;
                var isMacroUsed = String.Join("", attributeValues.ToArray());
                IList<Weltetia.Charts.Business.ProviderResponse.DataColumnDefinition> column = null;
                // The wizard-filter text lists the static filters (not dynamic, not drill-down).
                // Column titles are resolved only for List and Xml providers. Each fragment starts
                // with ", " or " or ", so Substring(1).Trim() turns ", Status = Open, Region =
                // East" into "Status = Open, Region = East".
                if (isMacroUsed.Contains(WIZARDFILTER, StringComparison.OrdinalIgnoreCase))
                {
                    if (provider.Configuration.Type == Weltetia.Charts.DAL.Providers.ProviderType.List || provider.Configuration.Type == Weltetia.Charts.DAL.Providers.ProviderType.Xml)
                    {
                        column = provider.GetColumns();
                    }
                    var macroXml = new System.Text.StringBuilder();
                    foreach (Operation operation in provider.Configuration.FilterOperations)
                    {
                        if (string.IsNullOrEmpty(operation.IsDynamicFilter) && !operation.IsDrillDownFilter)
                        {
                            macroXml.Append(GetFilterTextForDynamicTitle(operation, column != null ? column.FirstOrDefault(x => x.ColumnName.Equals(operation.ColumnName)) : null,configuration, provider.Configuration.Type == Weltetia.Charts.DAL.Providers.ProviderType.List));
                        }
                    }
                    macroParams.WizardFilter = macroXml.ToString();
                    macroParams.WizardFilter = macroParams.WizardFilter.Length > 0 ? macroParams.WizardFilter.Substring(1).Trim() : string.Empty;
                }
                if (isMacroUsed.Contains(USERFILTER, StringComparison.OrdinalIgnoreCase))
                {
                    // At the top level with chart-field dynamic filters, the columns to view
                    // supply the titles. Otherwise, columns already fetched for the wizard filter
                    // are reused, or fetched for List and Xml providers.
                    if ((drilldownparams == null || drilldownparams.drilllevel == "0") && configuration.DynamicFilterConfiguration.FilterType == DynamicFilterType.FilterOnChartField && provider.Configuration.DynamicFilterOperations != null)
                    {
                        column = provider.GetColumnsToView(configuration, true);
                    }
                    else if(column == null)
                    {
                        if (provider.Configuration.Type == Weltetia.Charts.DAL.Providers.ProviderType.List || provider.Configuration.Type == Weltetia.Charts.DAL.Providers.ProviderType.Xml)
                        {
                            column = provider.GetColumns();
                        }
                    }
                    var macroXml = new System.Text.StringBuilder();
                    foreach (Operation operation in provider.Configuration.FilterOperations)
                    {
                        if (!string.IsNullOrEmpty(operation.IsDynamicFilter))
                        {
                            macroXml.Append(GetFilterTextForDynamicTitle(operation, column != null ? column.FirstOrDefault(x => x.ColumnName.Equals(operation.ColumnName)) : null, configuration, provider.Configuration.Type == Weltetia.Charts.DAL.Providers.ProviderType.List));
                        }
                    }
                    List<ConnectionInformation> consumedConnections = GetConsumedConnection(consumedConnection);
                    if (consumedConnections != null)
                    {
                        foreach (ConnectionInformation connInfo in consumedConnections)
                        {
                            // Connection parts read ", Region = East" or ", Region in
                            // [East,West]". Values come from GetConsumedConnection, so an
                            // apostrophe appears doubled (O''Hara).
                            macroXml.AppendFormat(", {0} ", connInfo.ConsumerField);
                            if (connInfo.ConsumerConnectionType == ConnectionInformation.ConnectionType.MultiValued)
                            {
                                macroXml.AppendFormat("in [{0}]", string.Join(",", connInfo.ConsumedMultiValue.ToArray()));
                                continue;
                            }
                            macroXml.AppendFormat("= {0}", connInfo.Value);
                        }
                    }
                    macroParams.UserFilter = macroXml.ToString();
                    macroParams.UserFilter = macroParams.UserFilter.Length > 0 ? macroParams.UserFilter.Substring(1).Trim() : string.Empty;
                }
                // Each macro-bearing title attribute that exists is rewritten in place.
                foreach (string item in next)
                {
                    if (JsonOperationHelper.AttributeExists(configuration.Settings, item))
                    {
                        configuration.Settings = UpdateChartMacros(item, configuration.Settings, macroParams);
                    }
                }

                if (JsonOperationHelper.AttributeExists(configuration.Settings, "yaxixname") && JsonOperationHelper.AttributeExists(configuration.Settings, "pyaxisname"))
                {
                    configuration.Settings = JsonOperationHelper.ReplaceAttributeValue(configuration.Settings, "pyaxisname", JsonOperationHelper.GetAttributeValue(configuration.Settings, "yaxixname").ToString()).ToString();
                }
            }
            return configuration.Settings;
        }

        /// <summary>
        /// Turns a flat JSON object into XML attribute text. Keys starting with "_" directly after
        /// "{" or "," become "@" keys, which Json.NET maps to attributes of the root element
        /// "node". For example, {"_color":"FF0000","_seriesName":"Sales"} appends color="FF0000"
        /// seriesName="Sales" followed by a space. Keys without the underscore become child
        /// elements and are ignored.
        /// </summary>
        private static void AppendAttributes(StringBuilder builder, string attributesJSON)
        {
            if (string.IsNullOrEmpty(attributesJSON))
                return;
            StringBuilder attributesXML = new StringBuilder();
            attributesJSON = attributesJSON.Replace("{\"_", "{\"@").Replace(",\"_", ",\"@");
            System.Xml.XmlNode attributesNode = JsonConvert.DeserializeXmlNode(attributesJSON, "node");
            // ChildNodes[0] of the returned document is the "node" root element itself. The
            // trailing space keeps the next attribute or closing bracket separated.
            foreach (System.Xml.XmlAttribute attr in attributesNode.ChildNodes[0].Attributes)
            {
                attributesXML.Append(attr.OuterXml);
                attributesXML.Append(" ");
            }
            builder.Append(attributesXML.ToString());
        }

        /// <summary>
        /// Applies a date display format when one is set and the value is a DateTime or parses as
        /// one. List providers format only real DateTime values and return strings unchanged; other
        /// providers parse through DateTimeHelper first. Formatting uses the current culture, and
        /// any failure becomes a localized date-format exception.
        /// </summary>
        private static string ToFormattedString(object value, string dateDisplayFormat, bool IsListDataProvider)
        {
            if (!string.IsNullOrEmpty(dateDisplayFormat) && value != null)
            {
                DateTime dt;
                if (value is DateTime || DateTime.TryParse(value.ToString(), out dt))
                {
                    try
                    {
                        if (IsListDataProvider)
                        {
                            if (value is DateTime)
                            {
                                dt = (DateTime)value;
                                return dt.ToString(dateDisplayFormat);
                            }
                            else
                            {
                                return (string)value;
                            }
                        }
                        else
                        {
                            dt = DateTimeHelper.ParseTime(value);
                            return dt.ToString(dateDisplayFormat);
                        }
                    }
                    catch (Exception)
                    {
                        throw new WeltetiaChartsException(ChartsLocalizationHelper.Settings.GetLocalizedCommonString("Exception_DateFormat"));
                    }
                }
            }
            // Without a format, or for non-date values, this is an invariant-culture conversion;
            // null and DBNull both give an empty string.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// With split grouping, the data has one column per split value, so the series list is
        /// realigned to the data columns. Only when a configured series is missing is the list
        /// cleared and rebuilt in data-column order; otherwise unknown columns are appended. For
        /// example, configured [Total] with columns [Month, East, West] and category Month becomes
        /// [East, West].
        /// </summary>
        public static void AddDynamicFields(IDataProvider provider, ChartConfiguration conf, DataTable data, bool SaveChartConfiguration)
        {
            if (provider.Configuration.GroupBy.Enabled() && provider.Configuration.GroupBy.SplitEnabled())
            {
                System.Collections.ArrayList list = new System.Collections.ArrayList();
                IList<DataSet> dataSets = new List<DataSet>();
                bool modifyDataSet = false;
                // Without a table from the caller, the data is fetched with no connection and no
                // drill-down level.
                if (data == null)
                {
                    data = provider.GetData(conf, null, null);
                }
                foreach (DataSet dataSet in conf.DataSets)
                {
                    // The name list uses case-sensitive matching, unlike the case-insensitive
                    // category check below.
                    list.Add(dataSet.ColumnName);
                    if (!data.Columns.Contains(dataSet.ColumnName))
                    {
                        modifyDataSet = true;
                    }
                }
                if (modifyDataSet)
                {
                    foreach (DataSet dataSet in conf.DataSets)
                    {
                        dataSets.Add(dataSet);
                    }
                    conf.DataSets.Clear();
                }

                foreach (System.Data.DataColumn dc in data.Columns)
                {
                    if (dc.ColumnName.Equals(conf.Categories.ColumnName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        continue;
                    }
                    DataSet ds;
                    if (modifyDataSet && list.Contains(dc.ColumnName))
                    {
                        ds = dataSets.Where(i => i.ColumnName == dc.ColumnName).FirstOrDefault();
                        conf.DataSets.Add(ds);
                    }
                    else if (!list.Contains(dc.ColumnName))
                    {
                        // New series are named after their column through a _seriesName attribute
                        // and have no X or Z column.
                        ds = new DataSet();
                        ds.ColumnName = dc.ColumnName;
                        ds.Attributes = string.Format("{{\"_seriesName\":\"{0}\"}}", dc.ColumnName);
                        ds.ColumnNameX = null;
                        ds.ColumnNameZ = null;
                        conf.DataSets.Add(ds);
                    }
                    ds = null;
                }
                // Persisting is opt-in; ProcessFilters passes false, so the realigned list lasts
                // only for this build.
                if (SaveChartConfiguration)
                {
                    new ChartConfigurationManager(true).Save(conf);
                }
            }
        }

        /// <summary>
        /// Runs the rename and discards whether the configuration changed.
        /// </summary>
        public static IDataProvider ChangeTitleToDisplayName(IDataProvider configuration, ref ChartConfiguration chartConfiguration)
        {
            bool requireToSave = false;
            return ChangeTitleToDisplayName(configuration, ref chartConfiguration, ref requireToSave);
        }

        /// <summary>
        /// Only list providers are affected. Each reference to the internal "title" column (matched
        /// case-insensitively) in view fields, filters, grouping, aggregates, category, series and
        /// drill-down is replaced by the Title field's display name. For example, with display name
        /// "Project", ViewFields ["Title","Cost"] becomes ["Project","Cost"]. External lists are
        /// returned untouched.
        /// </summary>
        public static IDataProvider ChangeTitleToDisplayName(IDataProvider configuration, ref ChartConfiguration chartConfiguration, ref bool RequireToSaveSettings)
        {
            Weltetia.Charts.DAL.Providers.ProviderConfiguration provider = configuration.Configuration;
            bool haveColumnName = false;
            bool isExternalList = false;
            if (provider.Type != Weltetia.Charts.DAL.Providers.ProviderType.List)
                return configuration;
            string dn = "";
            bool viewFieldsEmpty = true;
            if (!string.IsNullOrEmpty(provider.Entity))
            {
                // Entity must be a GUID string, because the Guid constructor throws otherwise; it
                // identifies the list in the provider's web.
                var SiteId = new Guid(provider.Entity);
                // Both the helper and the web are disposed when the block ends.
                using (var spObjects = new Helpers.SPObjects(configuration.Configuration))
                {
                    using (var web = spObjects.SPWeb)
                    {
                        if (web.Lists.Contains(SiteId))
                        {
                            var list = web.Lists[SiteId];
                            isExternalList = SharePointUtils.IsExternalList(list);
                            if (isExternalList)
                                return configuration;
                            dn = list.Fields.GetFieldByInternalName("Title").Title;
                            for (int i = 0; i < provider.ViewFields.Count; i++)
                            {
                                if (provider.ViewFields[i].ToLowerInvariant().Equals("title"))
                                {
                                    provider.ViewFields[i] = dn;
                                    haveColumnName = true;
                                }
                                viewFieldsEmpty = false;
                            }
                            for (int i = 0; i < provider.FilterOperations.Count; i++)
                            {
                                if (provider.FilterOperations[i].ColumnName.ToLowerInvariant().Equals("title"))
                                {
                                    provider.FilterOperations[i].ColumnName = dn;
                                    haveColumnName = true;
                                }
                            }
                            if (provider.GroupBy != null)
                            {
                                if (provider.GroupBy.ColumnName != null && provider.GroupBy.ColumnName.ToLowerInvariant().Equals("title"))
                                {
                                    provider.GroupBy.ColumnName = dn;
                                    haveColumnName = true;
                                }
                                if (provider.GroupBy.SplitByColumnName != null && provider.GroupBy.SplitByColumnName.ToLowerInvariant().Equals("title"))
                                {
                                    provider.GroupBy.SplitByColumnName = dn;
                                    haveColumnName = true;
                                }
                                for (int i = 0; i < provider.GroupBy.Functions.Count; i++)
                                {
                                    if (provider.GroupBy.Functions[i].ColumnName != null && provider.GroupBy.Functions[i].ColumnName.ToLowerInvariant().Equals("title"))
                                    {
                                        provider.GroupBy.Functions[i].ColumnName = dn;
                                        haveColumnName = true;
                                    }
                                }
                            }
                        }
                    }
                }
                if (isExternalList)
                    return configuration;
                if (chartConfiguration.Categories.ColumnName != null && chartConfiguration.Categories.ColumnName.ToLowerInvariant().Equals("title"))
                {
                    chartConfiguration.Categories.ColumnName = dn;
                    haveColumnName = true;
                }
                // With no view fields configured, the display-name column plus every series column
                // are added, so the query returns the columns the chart needs.
                if (viewFieldsEmpty)
                {
                    provider.ViewFields.Add(dn);
                    haveColumnName = true;
                }
                for (int i = 0; i < chartConfiguration.DataSets.Count; i++)
                {
                    if (chartConfiguration.DataSets[i].ColumnName != null && chartConfiguration.DataSets[i].ColumnName.ToLowerInvariant().Equals("title"))
                    {
                        chartConfiguration.DataSets[i].ColumnName = dn;
                        haveColumnName = true;
                    }
                    if (viewFieldsEmpty)
                    {
                        provider.ViewFields.Add(chartConfiguration.DataSets[i].ColumnName);
                        haveColumnName = true;
                    }
                }
                if (chartConfiguration.DrillDown.GroupBy != null && chartConfiguration.DrillDown.GroupBy.ToLowerInvariant().Equals("title"))
                {
                    chartConfiguration.DrillDown.GroupBy = dn;
                    haveColumnName = true;
                }
                // True when any reference was renamed or any view field was added, telling the
                // caller the settings should be saved.
                RequireToSaveSettings = haveColumnName;
            }
            return configuration;
        }

        /// <summary>
        /// Builds a plain click URL. If the decoded URL has text on both sides of a "?", the
        /// placeholders are substituted and the result escaped. Otherwise four fixed parameters are
        /// appended. For example, "page.aspx" with label Month/Jan and series Sales/10 becomes
        /// "page.aspx?LabelName=Month&amp;LabelValue=Jan&amp;SeriesName=Sales&amp;Value=10".
        /// </summary>
        private static string BuildQueryStringLink(ChartConfiguration configuration, string seriesName, string seriesValue, string labelName, string labelValue, string zAxisField, string zAxisValue)
        {
            string url = HttpUtility.UrlDecode(JsonOperationHelper.GetAttributeValue(configuration.Settings, "clickurl").ToString().Trim());
            if (!string.IsNullOrEmpty(url))
            {
                if (url.Split(new[] { '?' }, StringSplitOptions.RemoveEmptyEntries).Length > 1)
                {
                    url = BuildQueryStringParts(url, configuration, seriesName, seriesValue, labelName, labelValue, zAxisField, zAxisValue, false);
                }
                else
                {
                    url += string.Format("?LabelName={0}&LabelValue={1}&SeriesName={2}&Value={3}", new object[] { URLHelper.QueryStringEncode(labelName), URLHelper.QueryStringEncode(labelValue), URLHelper.QueryStringEncode(seriesName), URLHelper.QueryStringEncode(seriesValue) });
                }
            }
            // A leading "s-" marker is removed from the final URL.
            if (url.StartsWith("s-"))
                url = url.Substring(2);
            return url;
        }

        /// <summary>
        /// Each placeholder is replaced case-insensitively. Chart titles come from the settings
        /// (the y title falls back to pyaxisname), and every inserted value is data-escaped.
        /// Uri.EscapeDataString throws on null, so a placeholder whose value is null fails. The
        /// whole result is escaped once more for links, or double query-string encoded for the
        /// JavaScript call.
        /// </summary>
        public static string BuildQueryStringParts(string url, ChartConfiguration configuration, string seriesName, string seriesValue, string labelName, string labelValue, string zAxisField, string zAxisValue, bool isForJSMethod)
        {
            if (url.Contains(XAXISTITLE, StringComparison.OrdinalIgnoreCase))
            {
                if (JsonOperationHelper.AttributeExists(configuration.Settings, "xaxisname"))
                {
                    url = url.Replace(XAXISTITLE, Uri.EscapeDataString(JsonOperationHelper.GetAttributeValue(configuration.Settings, "xaxisname").ToString().Trim()), StringComparison.OrdinalIgnoreCase);
                }
                else
                {
                    url = url.Replace(XAXISTITLE, "", StringComparison.OrdinalIgnoreCase);
                }
            }
            if (url.Contains(YAXISTITLE, StringComparison.OrdinalIgnoreCase))
            {
                if (JsonOperationHelper.AttributeExists(configuration.Settings, "yaxisname"))
                {
                    url = url.Replace(YAXISTITLE, Uri.EscapeDataString(JsonOperationHelper.GetAttributeValue(configuration.Settings, "yaxisname").ToString().Trim()), StringComparison.OrdinalIgnoreCase);
                }
                else if (JsonOperationHelper.AttributeExists(configuration.Settings, "pyaxisname"))
                {
                    url = url.Replace(YAXISTITLE, Uri.EscapeDataString(JsonOperationHelper.GetAttributeValue(configuration.Settings, "pyaxisname").ToString().Trim()), StringComparison.OrdinalIgnoreCase);
                }
                else
                {
                    url = url.Replace(YAXISTITLE, "", StringComparison.OrdinalIgnoreCase);
                }
            }
            if (url.Contains(SYAXISTITLE, StringComparison.OrdinalIgnoreCase))
            {
                if (JsonOperationHelper.AttributeExists(configuration.Settings, "syaxisname"))
                {
                    url = url.Replace(SYAXISTITLE, Uri.EscapeDataString(JsonOperationHelper.GetAttributeValue(configuration.Settings, "syaxisname").ToString().Trim()), StringComparison.OrdinalIgnoreCase);
                }
                else
                {
                    url = url.Replace(SYAXISTITLE, "", StringComparison.OrdinalIgnoreCase);
                }
            }
            if (url.Contains(CAPTION, StringComparison.OrdinalIgnoreCase))
            {
                if (JsonOperationHelper.AttributeExists(configuration.Settings, "caption"))
                {
                    url = url.Replace(CAPTION, Uri.EscapeDataString(JsonOperationHelper.GetAttributeValue(configuration.Settings, "caption").ToString().Trim()), StringComparison.OrdinalIgnoreCase);
                }
                else
                {
                    url = url.Replace(CAPTION, "", StringComparison.OrdinalIgnoreCase);
                }
            }
            if (url.Contains(SUBCAPTION, StringComparison.OrdinalIgnoreCase))
            {
                if (JsonOperationHelper.AttributeExists(configuration.Settings, "subcaption"))
                {
                    url = url.Replace(SUBCAPTION, Uri.EscapeDataString(JsonOperationHelper.GetAttributeValue(configuration.Settings, "subcaption").ToString().Trim()), StringComparison.OrdinalIgnoreCase);
                }
                else
                {
                    url = url.Replace(SUBCAPTION, "", StringComparison.OrdinalIgnoreCase);
                }
            }
            if (url.Contains(SERIESNAME, StringComparison.OrdinalIgnoreCase))
            {
                url = url.Replace(SERIESNAME, Uri.EscapeDataString(seriesName), StringComparison.OrdinalIgnoreCase);
            }
            if (url.Contains(SERIESVALUE, StringComparison.OrdinalIgnoreCase))
            {
                url = url.Replace(SERIESVALUE, Uri.EscapeDataString(seriesValue), StringComparison.OrdinalIgnoreCase);
            }
            if (url.Contains(LABELNAME, StringComparison.OrdinalIgnoreCase))
            {
                url = url.Replace(LABELNAME, Uri.EscapeDataString(labelName), StringComparison.OrdinalIgnoreCase);
            }
            if (url.Contains(LABELVALUE, StringComparison.OrdinalIgnoreCase))
            {
                url = url.Replace(LABELVALUE, Uri.EscapeDataString(labelValue), StringComparison.OrdinalIgnoreCase);
            }
            if (url.Contains(ZAXISFIELD, StringComparison.OrdinalIgnoreCase))
            {
                url = url.Replace(ZAXISFIELD, Uri.EscapeDataString(zAxisField), StringComparison.OrdinalIgnoreCase);
            }
            if (url.Contains(ZAXISVALUE, StringComparison.OrdinalIgnoreCase))
            {
                url = url.Replace(ZAXISVALUE, Uri.EscapeDataString(zAxisValue), StringComparison.OrdinalIgnoreCase);
            }
            if (isForJSMethod)
            {
                return URLHelper.QueryStringEncode(URLHelper.QueryStringEncode(url));
            }
            else
            {
                return Uri.EscapeDataString(url);
            }
        }

        /// <summary>
        /// Only values typed DateTime, Date/Time or Date that parse as dates are reformatted with
        /// the category display format; anything else is returned as given.
        /// </summary>
        private static string GetDateFormattedValue(string value, string valueType, ChartConfiguration configuration, bool isListDataProvider)
        {
            if (valueType.Equals("DateTime", StringComparison.OrdinalIgnoreCase)
                || valueType.Equals("Date/Time", StringComparison.OrdinalIgnoreCase)
                || valueType.Equals("Date", StringComparison.OrdinalIgnoreCase))
            {
                DateTime dttemp;
                if (DateTime.TryParse(value, out dttemp))
                {
                    return ToFormattedString(dttemp, configuration.Categories.DateDisplayFormat, isListDataProvider);
                }
                else
                {
                    return value;
                }
            }
            else
            {
                return value;
            }
        }

        /// <summary>
        /// Produces one title fragment such as ", Status = Open", or " or Status = Open" when
        /// LogicalType is "1". The column title is preferred over the raw name. Any shows only the
        /// column; Range renders as "is between a - b"; type names not listed add nothing after the
        /// column.
        /// </summary>
        private static string GetFilterTextForDynamicTitle(Operation operation, Weltetia.Charts.Business.ProviderResponse.DataColumnDefinition column, ChartConfiguration configuration, bool isListDataProvider)
        {
            StringBuilder sb = new StringBuilder();
            if (operation.LogicalType != null && operation.LogicalType.Equals("1"))
            {
                sb.Append(" or ");
            }
            else
            {
                sb.Append(", ");
            }
            if (column != null && !string.IsNullOrEmpty(column.Title))
            {
                sb.Append(column.Title);
            }
            else
            {
                sb.Append(operation.ColumnName);
            }
            switch (operation.Type.ToString())
            {
                case "Any":
                    break;
                case "Equal":
                    sb.AppendFormat(" = {0}" , GetDateFormattedValue(operation.Parameter.Value1, operation.Parameter.ValueType, configuration, isListDataProvider));
                    break;
                case "NotEqual":
                    sb.AppendFormat(" not equal {0}", GetDateFormattedValue(operation.Parameter.Value1, operation.Parameter.ValueType, configuration, isListDataProvider));
                    break;
                case "Greater":
                    sb.AppendFormat(" > {0}", GetDateFormattedValue(operation.Parameter.Value1, operation.Parameter.ValueType, configuration, isListDataProvider));
                    break;
                case "GreaterEqual":
                    sb.AppendFormat(" >= {0}" , GetDateFormattedValue(operation.Parameter.Value1, operation.Parameter.ValueType, configuration, isListDataProvider));
                    break;
                case "Less":
                    sb.AppendFormat(" < {0}" , GetDateFormattedValue(operation.Parameter.Value1, operation.Parameter.ValueType, configuration, isListDataProvider));
                    break;
                case "LessEqual":
                    sb.AppendFormat(" <= {0}" , GetDateFormattedValue(operation.Parameter.Value1, operation.Parameter.ValueType, configuration, isListDataProvider));
                    break;
                case "Contains":
                    sb.AppendFormat(" contains '{0}'" , GetDateFormattedValue(operation.Parameter.Value1, operation.Parameter.ValueType, configuration, isListDataProvider));
                    break;
                case "Last":
                    sb.AppendFormat(" is previous {0} {1}" , GetDateFormattedValue(operation.Parameter.Value1, operation.Parameter.ValueType, configuration, isListDataProvider) , operation.Parameter.Value2);
                    break;
                case "Current":
                    sb.AppendFormat(" is {0}" , GetDateFormattedValue(operation.Parameter.Value1, operation.Parameter.ValueType, configuration, isListDataProvider));
                    break;
                case "Range":
                    sb.AppendFormat(" is between {0} - {1}", GetDateFormattedValue(operation.Parameter.Value1, operation.Parameter.ValueType, configuration, isListDataProvider), GetDateFormattedValue(operation.Parameter.Value2, operation.Parameter.ValueType, configuration, isListDataProvider));
                    break;
                case "Empty":
                    sb.AppendFormat(" is empty");
                    break;
                case "NotEmpty":
                    sb.AppendFormat(" is not empty");
                    break;
                case "BeginsWith":
                    sb.AppendFormat(" begins with '{0}'", GetDateFormattedValue(operation.Parameter.Value1, operation.Parameter.ValueType, configuration, isListDataProvider));
                    break;
                case "CurrentLast":
                    sb.AppendFormat(" in past (incl. today) {0} {1}" , GetDateFormattedValue(operation.Parameter.Value1, operation.Parameter.ValueType, configuration, isListDataProvider) , operation.Parameter.Value2);
                    break;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Substitutes every macro present in one attribute, XML-decoding the text after each
        /// replacement. The settings are rewritten only if something was replaced. For example,
        /// "Sales for {clickedValue}" with ClickedValue "East" becomes "Sales for East".
        /// </summary>
        private static string UpdateChartMacros(string attribute, string settings, MacroParams macroParams)
        {
            string text = JsonOperationHelper.GetAttributeValue(settings, attribute).ToString();
            bool replace = false;
            if (text.Contains(CLICKEDLABEL, StringComparison.OrdinalIgnoreCase))
            {
                text = XMLHelper.XmlDecode(text.Replace(CLICKEDLABEL, macroParams.ClickedLabel ?? string.Empty, StringComparison.OrdinalIgnoreCase));
                replace = true;
            }
            if (text.Contains(CLICKEDVALUE, StringComparison.OrdinalIgnoreCase))
            {
                text = XMLHelper.XmlDecode(text.Replace(CLICKEDVALUE, macroParams.ClickedValue ?? string.Empty, StringComparison.OrdinalIgnoreCase));
                replace = true;
            }
            if (text.Contains(CURRENTSERIES, StringComparison.OrdinalIgnoreCase))
            {
                text = XMLHelper.XmlDecode(text.Replace(CURRENTSERIES, macroParams.CurrentSeries ?? string.Empty, StringComparison.OrdinalIgnoreCase));
                replace = true;
            }
            if (text.Contains(CURRENTXAXIS, StringComparison.OrdinalIgnoreCase))
            {
                text = XMLHelper.XmlDecode(text.Replace(CURRENTXAXIS, macroParams.CurrentXAxis ?? string.Empty, StringComparison.OrdinalIgnoreCase));
                replace = true;
            }
            if (text.Contains(WIZARDFILTER, StringComparison.OrdinalIgnoreCase))
            {
                text = XMLHelper.XmlDecode(text.Replace(WIZARDFILTER, macroParams.WizardFilter ?? string.Empty, StringComparison.OrdinalIgnoreCase));
                replace = true;
            }
            if (text.Contains(USERFILTER, StringComparison.OrdinalIgnoreCase))
            {
                text = XMLHelper.XmlDecode(text.Replace(USERFILTER, macroParams.UserFilter ?? string.Empty, StringComparison.OrdinalIgnoreCase));
                replace = true;
            }
            if (replace)
            {
                settings = JsonOperationHelper.ReplaceAttributeValue(settings, attribute, text);
            }
            return settings;
        }

        /// <summary>
        /// Parses the connection JSON after unescaping \" sequences. Field names and values are
        /// URL-unescaped, and apostrophes (including &amp;apos;) are doubled for DataTable.Select,
        /// so "O%27Hara" becomes "O''Hara". Any parse or processing error yields null, which
        /// callers treat as no connection.
        /// </summary>
        private static List<ConnectionInformation> GetConsumedConnection(string consumedConnection)
        {
            List<ConnectionInformation> info = null;
            if (!string.IsNullOrEmpty(consumedConnection))
            {
                try
                {
                    info = JsonConvert.DeserializeObject<List<ConnectionInformation>>(
                            consumedConnection.Replace("\\\"", "\""));
                    foreach (var item in info)
                    {
                        item.ConsumerField = Uri.UnescapeDataString(item.ConsumerField);
                        if (item.ConsumerConnectionType == ConnectionInformation.ConnectionType.MultiValued)
                        {
                            string unescapedValue;
                            List<string> list = new List<string>();
                            foreach (var multiValue in item.ConsumedMultiValue)
                            {
                                unescapedValue = Uri.UnescapeDataString(multiValue);
                                unescapedValue = unescapedValue.Replace("'", "''");
                                unescapedValue = unescapedValue.Replace("&apos;", "''");
                                list.Add(unescapedValue);
                            }
                            // The cleaned multi-values replace the originals as a read-only
                            // collection.
                            item.ConsumedMultiValue = new ReadOnlyCollection<string>(list);
                        }
                        else
                        {
                            // A null or empty single value becomes an empty string before the
                            // quote doubling.
                            item.Value = (item.Value != null && !string.IsNullOrEmpty(item.Value.ToString())) ? Uri.UnescapeDataString(item.Value.ToString()) : string.Empty;
                            item.Value = item.Value.ToString().Replace("'", "''");
                            item.Value = item.Value.ToString().Replace("&apos;", "''");
                        }
                    }
                }
                catch
                {
                    info = null;
                }
            }
            return info;
        }

        /// <summary>
        /// Groups chart types into families. Only the "SingleSeries" result is compared in this
        /// code, to decide whether a drilled chart narrows its palette; an unknown type throws the
        /// same localized exception as GetData.
        /// </summary>
        private static string GetChartCategory(ChartType type)
        {
            switch (type)
            {
                case ChartType.Column2D:
                case ChartType.Bar2D:
                case ChartType.Line:
                case ChartType.Pie2D:
                case ChartType.Area2D:
                case ChartType.Column3D:
                case ChartType.Bar3D:
                case ChartType.Pie3D:
                case ChartType.Doughnut2D:
                case ChartType.Doughnut3D:
                case ChartType.AngularGauge:
                case ChartType.HLinearGauge:
                case ChartType.VLinearGauge:
                case ChartType.BulbGauge:
                case ChartType.DigitalGauge:
                case ChartType.DigitalLedGauge:
                case ChartType.Funnel:
                    return "SingleSeries";
                case ChartType.MSColumn2D:
                case ChartType.MSColumn3D:
                case ChartType.MSBar2D:
                case ChartType.MSBar3D:
                case ChartType.MSLine:
                case ChartType.MSArea:
                case ChartType.MSSpline:
                case ChartType.MSSplineArea:
                case ChartType.MSStepLine:
                case ChartType.Radar:
                case ChartType.LogMSColumn2D:
                case ChartType.LogMSLine:
                case ChartType.InverseMSColumn2D:
                case ChartType.InverseMSLine:
                case ChartType.InverseMSArea:
                case ChartType.Marimekko:
                    return "MultiSeries";
                case ChartType.StackedColumn2D:
                case ChartType.StackedColumn3D:
                case ChartType.StackedBar2D:
                case ChartType.StackedBar3D:
                case ChartType.StackedArea2D:
                case ChartType.MSStackedColumn2D:
                    return "Stacked";
                case ChartType.MSColumnLine3D:
                case ChartType.MSCombiDY2D:
                case ChartType.MSColumn3DLineDY:
                case ChartType.StackedColumn2DLine:
                case ChartType.MSCombi2D:
                case ChartType.MSCombi3D:
                case ChartType.MSStackedColumn2DLineDY:
                case ChartType.ZoomLineDY:
                case ChartType.StackedColumn3DLineDY:
                    return "COmbination";
                case ChartType.ScrollLine2D:
                case ChartType.ScrollArea2D:
                case ChartType.ScrollColumn2D:
                case ChartType.ScrollBar2D:
                case ChartType.ScrollCombi2D:
                case ChartType.ScrollStackedColumn2D:
                    return "Scroll";
                case ChartType.Scatter:
                case ChartType.Bubble:
                    return "XY";
                case ChartType.ZoomLine:
                    return "ZoomLine";
                default:
                    throw new Exception(string.Format(ChartsLocalizationHelper.Settings.GetLocalizedString("Exception_ChartTypeNotFound"), type));
            }
        }
    }
}
