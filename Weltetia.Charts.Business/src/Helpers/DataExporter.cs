/*
 * Builds a chart's data export. The constructor copies request values from a hashtable into
 * fields. GetDataStream then loads the chart configuration and its data, either through the
 * drill-down path when the level is above zero or through the chart's provider with filters
 * applied. It reads titles and axis options from the configuration settings, builds a one-row
 * table of column captions, and hands everything with the chart image to ExportFormat.Export.
 * GetDataStreamForPPTX instead wraps only the chart image in a single-page PowerPoint document,
 * and GetDataStream depends on fields the constructor sets only for the spreadsheet content type.
 */
#region Using Directives
using System;
using System.Collections.Generic;
using System.Collections;
using System.Data;
using System.IO;

using System.Linq;
using Weltetia.Charts.Business.ProviderResponse;
using Weltetia.Charts.DAL.Charts;
using Weltetia.Charts.DAL.Managers;
using StringComparison = System.StringComparison;
using Newtonsoft.Json;
using Weltetia.Charts.DAL.Operations;
#endregion

namespace Weltetia.Charts.Business.Helpers
{
    public class DataExporter
    {
        /// <summary>
        /// Member Type
        /// </summary>
        private string Type;

        /// <summary>
        /// Member Filters
        /// </summary>
        private string Filters;
        private string NormalGrouping;

        /// <summary>
        /// Member DynamicFilter
        /// </summary>
        private string DynamicFilter;
        private string SeriesName;

        /// <summary>
        /// Member Level
        /// </summary>
        private string Level;

        /// <summary>
        /// Member WebPartId
        /// </summary>
        private string WebPartId;
        private string ConsumedConnection;

        /// <summary>
        /// Member URL
        /// </summary>
        private string URL;

        /// <summary>
        /// Member PageTitle
        /// </summary>
        private string PageTitle;

        /// <summary>
        /// Member FilterParameters
        /// </summary>
        private string FilterParameters;

        /// <summary>
        /// Member ChartTitle
        /// </summary>
        private string ChartTitle = string.Empty;

        /// <summary>
        /// Member ChartSubTitle
        /// </summary>
        private string ChartSubTitle = string.Empty;

        /// <summary>
        /// Member ChartType
        /// </summary>
        private string ChartType = string.Empty;

        /// <summary>
        /// Member ChartXAxisTitle
        /// </summary>
        private string ChartXAxisTitle = string.Empty;

        /// <summary>
        /// Member ChartPrimaryYAxisTitle
        /// </summary>
        private string ChartPrimaryYAxisTitle = string.Empty;

        /// <summary>
        /// Member RotateHorzXAxisTitle
        /// </summary>
        private bool RotateHorzXAxisTitle = true;

        /// <summary>
        /// Member RotateHorzYAxisTitle
        /// </summary>
        private bool RotateHorzYAxisTitle = false;

        /// <summary>
        /// Constructor of DataExporter
        /// </summary>
        /// <param name="exportData">Hash Table for Export</param>
        public DataExporter(Hashtable exportData)
        {
            // The "type" key must be present, because a missing Hashtable key yields null and
            // ToString then throws a NullReferenceException.
            this.Type = exportData["type"].ToString();

            // Only the spreadsheet MIME type fills the remaining fields; for any other type Level,
            // WebPartId and the rest stay null, so GetDataStream can run only after this branch
            // has filled them.
            if (this.Type.Equals("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", StringComparison.OrdinalIgnoreCase))
            {
                this.Filters = exportData["filters"].ToString();
                this.NormalGrouping = exportData["normalgrouping"].ToString();
                this.DynamicFilter = exportData["dynamicfilter"].ToString();
                this.SeriesName = exportData["seriesname"].ToString();
                this.Level = exportData["level"].ToString();
                this.WebPartId = exportData["webpartid"].ToString();
                // Hashtable lookups with string keys are case-sensitive, so the mixed-case keys
                // here and on the next two lines must match the request table exactly.
                this.ConsumedConnection = exportData["consumedConnection"].ToString();
                this.URL = exportData["location"].ToString();
                this.PageTitle = exportData["pageTitle"].ToString();
                // This value is not read from the table and is passed to the export as "None".
                this.FilterParameters = "None";
            }
        }

        /// <summary>
        /// Maps an internal column name to its trimmed caption, for example a column "Sales"
        /// captioned " Total Sales " gives "Total Sales"; when no column matches, FirstOrDefault
        /// returns null, reading Caption throws, and the catch returns the name unchanged, as it
        /// also does for a null table.
        /// </summary>
        private string DecodeColumnName(DataTable scrTable, string toDecode)
        {
            try
            {
                return scrTable.Columns.Cast<DataColumn>().ToList().Where((p) => p.ColumnName.Equals(toDecode)).FirstOrDefault().Caption.Trim();
            }
            catch (Exception)
            {
                return toDecode;
            }
        }

        /// <summary>
        /// Returns data memory stream
        /// </summary>
        /// <param name="chartImage">Image</param>
        /// <returns>Memory Stream</returns>
        public MemoryStream GetDataStream(MemoryStream chartImage)
        {
            // Level must parse as an integer, since Int32.Parse throws on null or non-numeric
            // text; a value above zero selects the drill-down path below.
            int level = Int32.Parse(this.Level);
            DataTable filterTable = new DataTable();
            DataTable serviceData = null;
            IList<DataColumnDefinition> columnDefinition = null;
            List<Operation> filterOperation = null;
            List<ConnectionInformation> connectionInfo = null;

            // Malformed connection JSON is swallowed and treated as no connection information, so
            // the export still goes on.
            if (!string.IsNullOrEmpty(this.ConsumedConnection))
            {
                try
                {
                    connectionInfo = JsonConvert.DeserializeObject<List<ConnectionInformation>>(this.ConsumedConnection);
                }
                catch
                {
                    connectionInfo = null;
                }
            }

            ChartConfiguration chartConfig = (new ChartConfigurationManager(true)).Get(this.WebPartId);
            chartConfig = null;

            // The drill-down helper receives chartConfig by ref and fills it along with the column
            // definitions and filter operations, so the settings read below come from whatever
            // configuration it leaves there.
            if (level > 0)
            {
                serviceData = DrillDownHelper.GetDrillDownChartDataTable(this.WebPartId, this.Level, this.SeriesName, this.Filters, this.NormalGrouping, this.DynamicFilter, connectionInfo, ref columnDefinition, ref filterOperation, ref chartConfig);
            }
            else
            {
                // At level zero the configuration is loaded fresh, its provider is looked up by
                // web part id and provider name with the dynamic filter, and ProcessFilters fills
                // the column definitions by ref before the result becomes a DataTable carrying
                // column captions.
                chartConfig = (new ChartConfigurationManager(true)).Get(this.WebPartId);
                serviceData = (ChartBuilder.ProcessFilters(ProviderManager.GetProvider(chartConfig.WebPartId, chartConfig.ProviderName, this.DynamicFilter), chartConfig, connectionInfo, serviceData, false, ref columnDefinition, ref filterOperation, this.Level, null, null).CopyToDataTableWithColumnCaption(columnDefinition, chartConfig));
            }

            if (JsonOperationHelper.AttributeExists(chartConfig.Settings, "caption"))
            {
                this.ChartTitle = JsonOperationHelper.GetAttributeValue(chartConfig.Settings, "caption").ToString();
            }

            if (JsonOperationHelper.AttributeExists(chartConfig.Settings, "subcaption"))
            {
                this.ChartSubTitle = JsonOperationHelper.GetAttributeValue(chartConfig.Settings, "subcaption").ToString();
            }

            if (JsonOperationHelper.AttributeExists(chartConfig.Settings, "xaxisname"))
            {
                this.ChartXAxisTitle = JsonOperationHelper.GetAttributeValue(chartConfig.Settings, "xaxisname").ToString();
            }

            if (JsonOperationHelper.AttributeExists(chartConfig.Settings, "yaxisname"))
            {
                this.ChartPrimaryYAxisTitle = JsonOperationHelper.GetAttributeValue(chartConfig.Settings, "yaxisname").ToString();
            }

            // The "pyaxisname" setting serves only as a fallback when "yaxisname" is missing or
            // empty.
            if (string.IsNullOrEmpty(this.ChartPrimaryYAxisTitle))
            {
                if (JsonOperationHelper.AttributeExists(chartConfig.Settings, "pyaxisname"))
                {
                    this.ChartPrimaryYAxisTitle = JsonOperationHelper.GetAttributeValue(chartConfig.Settings, "pyaxisname").ToString();
                }
            }

            // A value of "1" turns horizontal rotation off and any other value turns it on; when
            // the setting is absent the defaults stay, false for Y and true for X.
            if (JsonOperationHelper.AttributeExists(chartConfig.Settings, "rotateyaxisname"))
            {
                if (JsonOperationHelper.GetAttributeValue(chartConfig.Settings, "rotateyaxisname").ToString().Equals("1"))
                {
                    this.RotateHorzYAxisTitle = false;
                }
                else
                {
                    this.RotateHorzYAxisTitle = true;
                }
            }

            if (JsonOperationHelper.AttributeExists(chartConfig.Settings, "rotatexaxisname"))
            {
                if (JsonOperationHelper.GetAttributeValue(chartConfig.Settings, "rotatexaxisname").ToString().Equals("1"))
                {
                    this.RotateHorzXAxisTitle = false;
                }
                else
                {
                    this.RotateHorzXAxisTitle = true;
                }
            }

            this.ChartType = chartConfig.Type.ToString();

            // The header table gets one string column for the category plus one per data set, so
            // two data sets give category_column, series_column0 and series_column1.
            filterTable.Columns.Add("category_column", typeof(string));

            object[] columns = new object[chartConfig.DataSets.Count + 1];
            columns[0] = this.DecodeColumnName(serviceData, chartConfig.Categories.ColumnName);

            for (int index = 0; index < chartConfig.DataSets.Count; index++)
            {
                filterTable.Columns.Add("series_column" + index.ToString(), typeof(string));
                // Each series header stacks the captions of ColumnName, ColumnNameX and
                // ColumnNameZ on separate lines, and any name without a matching column appears as
                // given.
                columns[index + 1] = this.DecodeColumnName(serviceData, chartConfig.DataSets[index].ColumnName) + "\n" + this.DecodeColumnName(serviceData, chartConfig.DataSets[index].ColumnNameX) + "\n" + this.DecodeColumnName(serviceData, chartConfig.DataSets[index].ColumnNameZ);
            }

            // The table holds a single row of captions, not data.
            filterTable.Rows.Add(columns);
            chartConfig = null;

            // The export receives the data, the header table, the image and the collected titles
            // and rotation flags in this fixed argument order.
            return ExportFormat.Export(this.Type, serviceData, filterTable, chartImage, this.WebPartId, this.PageTitle, this.URL, this.FilterParameters, this.ChartType, this.ChartTitle, this.ChartSubTitle, this.ChartXAxisTitle, this.ChartPrimaryYAxisTitle, this.RotateHorzXAxisTitle, this.RotateHorzYAxisTitle);
        }

        /// <summary>
        /// Returns presentation memory stream
        /// </summary>
        /// <param name="chartImage">Image</param>
        /// <returns>Memory Stream</returns>
        public MemoryStream GetDataStreamForPPTX(MemoryStream chartImage)
        {
            MemoryStream memoryStream = null;

            // The exporter is disposed at the end of the using block, after Build has already
            // produced the stream.
            using (Weltetia.OfficeExporter.Exporter exporter = new global::Weltetia.OfficeExporter.Exporter(global::Weltetia.OfficeExporter.Exporter.ExportComType.PowerPoint))
            {
                // The single page item carries the chart image, with the remaining arguments fixed
                // or empty.
                exporter.PageItem.Add("--", chartImage, null, string.Empty, string.Empty, string.Empty, string.Empty);
                memoryStream = exporter.Build();
            }

            return memoryStream;
        }
    }
}
