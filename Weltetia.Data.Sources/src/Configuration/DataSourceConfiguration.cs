/*
 * Describes one data source as a serializable record: its type and unique key, caching settings,
 * and the query steps applied to its rows. Those steps are filters, selected fields, grouping,
 * sorting, top values and number formats. It also has one settings slot per kind of source. The
 * typed constructor fills only the slot that matches the type, so reading a slot meant for another
 * type finds null. The three predicates at the end inspect GroupOperation to tell whether
 * grouping, pivoting, or grouping with neither group-by nor pivot columns applies.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Weltetia.Data.Sources.Base;
using Weltetia.Data.Sources.Operations;
using Weltetia.Data.Sources.Components;
using Weltetia.Data.Sources.Configuration;

namespace Weltetia.Data.Sources.Configuration
{
    [DataContract]
    public class DataSourceConfiguration
    {

        [DataMember(Name = "type")]
        public DataSourceType Type { get; set; }

        [DataMember(Name = "dataSourceUniqueKey")]
        public string DataSourceUniqueKey { get; set; }

        [DataMember(Name = "allowCaching")]
        public bool AllowCaching { get; set; }

        [DataMember(Name = "cacheDurationInMinutes")]
        public int CacheDurationInMinutes { get; set; }

        [DataMember(Name = "filterOperations")]
        public IList<FilterOperation> FilterOperations { get; set; }

        [DataMember(Name = "selectedFields")]
        public IList<string> SelectedFields { get; set; }

        [DataMember(Name = "groupOperation")]
        public GroupByOperations GroupOperation { get; set; }

        [DataMember(Name = "sortOperations")]
        public IList<SortOperation> SortOperations { get; set; }

        /// <summary>
        /// The JSON name is topOperations although the property holds a single TopValueOperation.
        /// </summary>
        [DataMember(Name = "topOperations")]
        public TopValueOperation TopOperation { get; set; }

        [DataMember(Name = "numberFormattings")]
        public NumberColumnFormattings NumberFormattings { get; set; }

        [DataMember(Name = "sqlConfiguration")]
        public SQLConfiguration SQLConfiguration { get; set; }

        [DataMember(Name = "odbcConfiguration")]
        public ODBCDataSourceConfiguration ODBCConfiguration { get; set; }

        [DataMember(Name = "excelConfiguration")]
        public ExcelDataSourceConfiguration ExcelConfiguration { get; set; }

        [DataMember(Name = "csvConfiguration")]
        public CSVDataSourceConfiguration CsvConfiguration { get; set; }

        [DataMember(Name = "bdcConfiguration")]
        public BdcDataSourceConfiguration BdcConfiguration { get; set; }

        [DataMember(Name = "spListConfiguration")]
        public SPListDataSourceConfiguration SPListConfiguration { get; set; }

        [DataMember(Name = "connectableWebPartConfiguration")]
        public ConnectableWebPartConfiguration ConnectableWebPartConfiguration { get; set; }

        /// <summary>
        /// Leaves every member at its default; no source-specific slot is created.
        /// </summary>
        public DataSourceConfiguration()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataSourceConfiguration"/> class.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="dataSourceUniqueKey">The data source unique key.</param>
        public DataSourceConfiguration(DataSourceType type, string dataSourceUniqueKey)
        {
            this.Type = type;
            this.DataSourceUniqueKey = dataSourceUniqueKey;
            // At most one slot is created; a type not listed here, such as TableData, gets none.
            switch (type)
            {
                case DataSourceType.SPList:
                    this.SPListConfiguration = new SPListDataSourceConfiguration();
                    break;
                case DataSourceType.ODBC:
                    this.ODBCConfiguration = new ODBCDataSourceConfiguration();
                    break;
                case DataSourceType.Excel:
                    this.ExcelConfiguration = new ExcelDataSourceConfiguration();
                    break;
                case DataSourceType.CSV:
                    this.CsvConfiguration = new CSVDataSourceConfiguration();
                    break;
                case DataSourceType.BDC:
                    this.BdcConfiguration = new BdcDataSourceConfiguration();
                    break;
                case DataSourceType.ConnectedWebPart:
                    this.ConnectableWebPartConfiguration = new ConnectableWebPartConfiguration();
                    break;
                // MSSQL and Oracle share SQLConfiguration; passing the type lets it set
                // AuthenticationType to None for Oracle.
                case DataSourceType.MSSQL:
                case DataSourceType.Oracle:
                    this.SQLConfiguration = new SQLConfiguration(type);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Determines whether [is grouping enabled].
        /// </summary>
        /// <returns>
        /// 	<c>true</c> if [is grouping enabled]; otherwise, <c>false</c>.
        /// </returns>
        public bool IsGroupingEnabled()
        {
            // Grouping counts as enabled when at least one group value exists, whatever the
            // group-by columns are. Each step checks for null first, so a missing GroupOperation
            // gives false.
            return ((this.GroupOperation != null) && (this.GroupOperation.GroupValues != null) && (this.GroupOperation.GroupValues.Count > 0));
        }

        /// <summary>
        /// Determines whether [is pivoting enabled].
        /// </summary>
        /// <returns>
        /// 	<c>true</c> if [is pivoting enabled]; otherwise, <c>false</c>.
        /// </returns>
        public bool IsPivotingEnabled()
        {
            // Pivoting needs at least one pivot column; group values are not checked here.
            return ((this.GroupOperation != null) && (this.GroupOperation.PivotColumns != null) && (this.GroupOperation.PivotColumns.Count > 0));
        }

        /// <summary>
        /// Determines whether this instance is aggregate only.
        /// </summary>
        /// <returns>
        /// 	<c>true</c> if this instance is aggregate only; otherwise, <c>false</c>.
        /// </returns>
        public bool IsAggregateOnly()
        {
            // IsGroupingEnabled runs first, so GroupOperation is known to be non-null before its
            // columns are read. Example: one group value, no group-by columns and a null pivot
            // list gives true; adding one group-by column makes it false.
            return this.IsGroupingEnabled() && ((this.GroupOperation.GroupByColumns == null || this.GroupOperation.GroupByColumns.Count == 0) &&
                (this.GroupOperation.PivotColumns == null || this.GroupOperation.PivotColumns.Count == 0));
        }
    }
}
