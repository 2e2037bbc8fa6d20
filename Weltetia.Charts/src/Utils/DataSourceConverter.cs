/*
 * Translates a chart's provider configuration into the data-source library's
 * DataSourceConfiguration, along with its field, filter, group, top and sort settings.
 * ConvertChartProviderToDataSource is the entry point. It creates the target keyed by the web part
 * id and calls ConvertDataSource to fill the section for the provider type. It then applies each
 * requested operation under its own flag. Filters pass through ConvertFilterOperations, which uses
 * ConvertDateRangeStringToType for date-relative filters, and grouping passes through
 * ConvertGroupOperations. Adding a top operation turns sorting on, and the sort column is read
 * from the saved chart configuration rather than from the provider configuration.
 */
using System.Collections.Generic;
using System.Linq;
using Weltetia.Charts.DAL.Charts;
using Weltetia.Charts.DAL.Managers;
using Weltetia.Charts.DAL.Operations;
using Weltetia.Charts.DAL.Providers;
using Weltetia.Common.Utils.Extension;
using Weltetia.Data.Sources.Base;
using Weltetia.Data.Sources.Configuration;
using Weltetia.Data.Sources.Operations;
using Newtonsoft.Json;
using Operation = Weltetia.Charts.DAL.Operations.Operation;
using SortOperation = Weltetia.Data.Sources.Operations.SortOperation;
using TopValueOperation = Weltetia.Data.Sources.Operations.TopValueOperation;
using System;

namespace Weltetia.Charts.Utils
{
    /// <summary>
    /// Class to convert the DataSource from chart to Data source library format
    /// </summary>
    public static class DataSourceConverter
    {
        /// <summary>
        /// Convert the Chart Datasource Configuration to DataSourceConfiguration
        /// </summary>
        /// <param name="configuration">Chart Data source configuration</param>
        /// <param name="dataSourceConfiguration">Chart Common Data source configuration</param>
        public static void ConvertDataSource(ProviderConfiguration configuration, DataSourceConfiguration dataSourceConfiguration)
        {
            // Each case sets Type and fills only the matching configuration section; a provider
            // type with no case leaves dataSourceConfiguration untouched.
            switch (configuration.Type)
            {
                case ProviderType.List:
                    
                    dataSourceConfiguration.Type = DataSourceType.SPList;
                    // Optional location fields turn empty strings into null through NullIfEmpty,
                    // while ListId and ListViewId are copied as they are.
                    dataSourceConfiguration.SPListConfiguration = new SPListDataSourceConfiguration
                    {
                        ListId = configuration.Entity,
                        ListViewId = configuration.View,
                        ListFolderPath = configuration.FolderPath.NullIfEmpty(),
                        ListIncludeSubFolders = configuration.IsFolderRecursiveFetch.NullIfEmpty(),
                        ListSiteCollectionId = configuration.SiteCollection.NullIfEmpty(),
                        ListSubSiteId = configuration.Web.NullIfEmpty(),
                        ListWebApplicationId = configuration.WebApplication.NullIfEmpty(),                        
                        ListUrl = configuration.ListUrl.NullIfEmpty(),
                    };
                    // EntityScope "1" gives CurrentSite, and both "2" and "3" give DifferentSite;
                    // any other value leaves ListLocation at whatever the new
                    // SPListDataSourceConfiguration holds. EntityScope must not be null, since
                    // Equals is called on it.
                    if (configuration.EntityScope.Equals("1"))
                    {
                        dataSourceConfiguration.SPListConfiguration.ListLocation = SPListLocation.CurrentSite;
                    }
                    else if (configuration.EntityScope.Equals("2"))
                    {
                        dataSourceConfiguration.SPListConfiguration.ListLocation = SPListLocation.DifferentSite;
                    }
                    else if (configuration.EntityScope.Equals("3"))
                    {
                        dataSourceConfiguration.SPListConfiguration.ListLocation = SPListLocation.DifferentSite;
                    }
                    break;
                case ProviderType.Excel:
                    dataSourceConfiguration.Type = DataSourceType.Excel;
                    // Connection holds the Excel options as JSON. It must deserialize to an
                    // object, because CopyConfig is then called on the result to fill a fresh
                    // ExcelConfiguration, which also receives the number format flag.
                    var oldExcelConfig =
                        JsonConvert.DeserializeObject<ChartExcelConfigOptions>(configuration.Connection);
                    dataSourceConfiguration.ExcelConfiguration = new ExcelDataSourceConfiguration();
                    oldExcelConfig.CopyConfig(dataSourceConfiguration.ExcelConfiguration,
                        configuration.Numbers.IsEuropeanFormat);
                    break;
                case ProviderType.CSV:
                    dataSourceConfiguration.Type = DataSourceType.CSV;                    
                    // A non-empty Connection means HostedOnWeb, with FilePath set to it; an empty
                    // one means StaticCsvData, with the rows taken from Query. For NumberFormat,
                    // only "0" gives Regular, and every other value gives European.
                    dataSourceConfiguration.CsvConfiguration = new CSVDataSourceConfiguration
                    {
                        FileLocationType = !string.IsNullOrEmpty(configuration.Connection) ? CsvFileLocationType.HostedOnWeb : CsvFileLocationType.StaticCsvData,
                        FilePath = configuration.Connection.NullIfEmpty(),
                        InlineData = configuration.Query.NullIfEmpty(),
                        NetworkUserName = configuration.Login.NullIfEmpty(),
                        NetworkPassword = configuration.Password.NullIfEmpty(),
                        NumberFormat = configuration.Numbers.IsEuropeanFormat.Equals("0")? NumberFormatType.Regular : NumberFormatType.European,
                    };
                    break;
                case ProviderType.MSSQL:
                    // The connection string is read by position, not by key. After splitting on
                    // ';' and dropping empty parts, segment 0 must carry the database and segment
                    // 1 the server, and each is split on '=' to take its second piece. For
                    // example, "Database=Sales;Server=db01" yields databaseToUse "Sales" and
                    // serverToUse "db01". With fewer than two segments, or with nothing after an
                    // '=', the indexing throws IndexOutOfRangeException.
                    var sqlConfig = configuration.Connection.Split(new[] { ";" }, System.StringSplitOptions.RemoveEmptyEntries);
                    string databaseToUse;
                    string serverToUse = string.Empty;
                    dataSourceConfiguration.Type = DataSourceType.MSSQL;
                    serverToUse = sqlConfig[1].Split(new[] { "=" }, System.StringSplitOptions.RemoveEmptyEntries)[1];
                    databaseToUse = sqlConfig[0].Split(new[] { "=" }, System.StringSplitOptions.RemoveEmptyEntries)[1];
                    // AuthenticationType is cast from an integer: an empty Winauthentication gives
                    // 1, and otherwise its numeric value plus one is used, so "0" gives 1 and "1"
                    // gives 2. A non-numeric value makes Convert.ToInt32 throw FormatException.
                    dataSourceConfiguration.SQLConfiguration = new SQLConfiguration(dataSourceConfiguration.Type)
                    {
                        AuthenticationType = (SQLServerAuthenticationType) (string.IsNullOrEmpty(configuration.Winauthentication)? 1 : Convert.ToInt32(configuration.Winauthentication) + 1),
                        DataBaseName = databaseToUse.NullIfEmpty(),
                        DomainName = configuration.Domain.NullIfEmpty(), 
                        Password = configuration.Password.NullIfEmpty(),
                        QueryVariables = configuration.QueryVariables.NullIfEmpty(),
                        SelectQueryText = configuration.Query.NullIfEmpty(),
                        ServerName = serverToUse.NullIfEmpty(), 
                        TableName = configuration.Entity.NullIfEmpty(),
                        UserName = configuration.Login.NullIfEmpty(),
                        ViewName = configuration.SQLView.NullIfEmpty()
                    };
                    // Query text takes precedence over a view name, and a view name takes
                    // precedence over the table. Table is the fallback even when TableName is
                    // null.
                    if (!string.IsNullOrEmpty(dataSourceConfiguration.SQLConfiguration.SelectQueryText))
                    {
                        dataSourceConfiguration.SQLConfiguration.SQLDataSourceType = SQLDataSourceType.Query;
                    }
                    else if (!string.IsNullOrEmpty(dataSourceConfiguration.SQLConfiguration.ViewName))
                    {
                        dataSourceConfiguration.SQLConfiguration.SQLDataSourceType = SQLDataSourceType.View;
                    }
                    else
                    {
                        dataSourceConfiguration.SQLConfiguration.SQLDataSourceType = SQLDataSourceType.Table;
                    }
                    break;
                case ProviderType.BDC:
                    dataSourceConfiguration.Type = DataSourceType.BDC;
                    // BDC copies Entity and Connection without NullIfEmpty, so empty strings stay
                    // empty here, unlike in the other providers.
                    dataSourceConfiguration.BdcConfiguration = new BdcDataSourceConfiguration
                    {
                        Entity = configuration.Entity,
                        ExternalSystem = configuration.Connection
                    };
                    break;
                case ProviderType.ConnectedWebPart:
                    dataSourceConfiguration.Type = DataSourceType.ConnectedWebPart;
                    // ConnectedWebPart holds JSON, which is deserialized and copied into a new
                    // ConnectableWebPartConfiguration by CopyConfig. The JSON must yield an object
                    // for that call to succeed.
                    var connectedConfig = JsonConvert.DeserializeObject<ChartWebPartInCurrentPageConfig>(configuration.ConnectedWebPart);
                    dataSourceConfiguration.ConnectableWebPartConfiguration = new ConnectableWebPartConfiguration();
                    connectedConfig.CopyConfig(dataSourceConfiguration.ConnectableWebPartConfiguration);
                    break;
                case ProviderType.ODBC:
                    dataSourceConfiguration.Type = DataSourceType.ODBC;
                    // ODBC passes the raw connection string and query straight to the constructor
                    // without any empty-to-null conversion.
                    dataSourceConfiguration.ODBCConfiguration = new ODBCDataSourceConfiguration(configuration.Connection, configuration.Query);
                    break;
            }
        }

        /// <summary>
        /// Maps the chart's date range labels to DateRangeType by exact, case-sensitive match. A
        /// label that differs in case or spacing, or a null, falls through to None.
        /// </summary>
        private static DateRangeType ConvertDateRangeStringToType(string dateRangeValue)
        {
            switch (dateRangeValue)
            {
                case "Today":
                    return DateRangeType.Today;
                case "This Week (Sun-Today)":
                    return DateRangeType.ThisWeekSunToday;
                case "This Week (Mon-Today)":
                    return DateRangeType.ThisWeekMonToday;
                case "This Month":
                    return DateRangeType.ThisMonth;
                case "This Quarter":
                    return DateRangeType.ThisQuarter;
                case "This Year":
                    return DateRangeType.ThisYear;
                case "Day(s)":
                    return DateRangeType.Days;
                case "Week(s) (Sun-Sat)":
                    return DateRangeType.WeeksSunSat;
                case "Week(s) (Mon-Sun)":
                    return DateRangeType.WeeksMonSun;
                case "Business week(s) (Mon-Fri)":
                    return DateRangeType.BusinessWeeksMonFri;
                case "Month(s)":
                    return DateRangeType.Months;
                case "Quarter(s)":
                    return DateRangeType.Quarters;
                case "Year(s)":
                    return DateRangeType.Years;
                default:
                    return DateRangeType.None;
            }

        }

        /// <summary>
        /// Converts the Charting Filter Operations to Data source config filter operations
        /// </summary>
        /// <param name="chartFilterOperations">Charting Filter Operations</param>
        /// <returns>return the list of FilterOperation</returns>
        public static List<FilterOperation> ConvertFilterOperations(IList<Operation> chartFilterOperations)
        {
            // Produces one FilterOperation per input, keeping the input order; an empty list gives
            // an empty result.
            var dataSourceFilterOperations = new List<FilterOperation>();
            foreach (var operation in chartFilterOperations)
            {
                var columnName = operation.ColumnName;
                var operationType = operation.Type;
                // A LogicalType of "0" gives AND, and any other value gives OR.
                var logicalType = operation.LogicalType.Equals("0") ? LogicalType.AND : LogicalType.OR;
                // The chart operation type is cast numerically to FilterOperationType, so both
                // enums must share numeric values. Every converted filter is Static. ValueType is
                // set up front, so each branch below only fills Values and DateRangeType.
                var newFilterOperation = new FilterOperation(columnName, (FilterOperationType)operationType, logicalType, FilterType.Static)
                {
                    FilterValue = new FilterValue()
                    {
                        ValueType = operation.Parameter.ValueType
                    }
                };
                switch (newFilterOperation.OperationType)
                {
                    // For Last, Value1 becomes the single value and Value2 the range label. For
                    // example, Value1 "3" with Value2 "Month(s)" gives Values ["3"] and
                    // DateRangeType Months.
                    case FilterOperationType.Last:
                        newFilterOperation.FilterValue.Values = new List<string>() { operation.Parameter.Value1 };
                        newFilterOperation.FilterValue.DateRangeType = ConvertDateRangeStringToType(operation.Parameter.Value2);
                        break;
                    // For Current, only the range label in Value1 is used, and Values is not
                    // assigned.
                    case FilterOperationType.Current:
                        newFilterOperation.FilterValue.DateRangeType = ConvertDateRangeStringToType(operation.Parameter.Value1);
                        break;
                    case FilterOperationType.BeginsWith:
                    case FilterOperationType.Contains:
                    case FilterOperationType.NotEqual:
                    case FilterOperationType.Equal:
                    case FilterOperationType.Greater:
                    case FilterOperationType.Less:
                        newFilterOperation.FilterValue.Values = new List<string>() { operation.Parameter.Value1 };
                        break;
                    // For Range, both bounds are kept in order: Value1 first, then Value2.
                    case FilterOperationType.Range:
                        newFilterOperation.FilterValue.Values = new List<string>() { operation.Parameter.Value1, operation.Parameter.Value2 };
                        break;
                    // Any other operation type keeps Value1 alone, just like the single-value
                    // comparisons above.
                    default:
                        newFilterOperation.FilterValue.Values = new List<string>() { operation.Parameter.Value1 };
                        break;

                }
                dataSourceFilterOperations.Add(newFilterOperation); 
            }
            return dataSourceFilterOperations;
        }

        /// <summary>
        /// Converts the chart group by operation to data source group by operation
        /// </summary>
        /// <param name="groupBy">Chart Group by instance</param>
        /// <returns>Return the group by operations</returns>
        private static GroupByOperations ConvertGroupOperations(GroupByOperation groupBy)
        {
            // When grouping is disabled, an empty GroupByOperations is returned rather than null,
            // so callers always receive an object.
            var convertedGroupBy = new GroupByOperations();
            if (groupBy.Enabled())
            {
                // Grouping uses one column, and its date part is cast numerically between the two
                // GroupDatesPart enums.
                convertedGroupBy.GroupByColumns = new List<GroupColumn>() { new GroupColumn(groupBy.ColumnName, (Weltetia.Data.Sources.Operations.GroupDatesPart)groupBy.GroupDatesBy) };
                if (groupBy.SplitEnabled())
                {
                    // A split adds one pivot column from SplitByColumnName.
                    convertedGroupBy.PivotColumns = new List<GroupColumn>() { new GroupColumn(groupBy.SplitByColumnName) };
                }
                convertedGroupBy.GroupValues = new List<GroupByValue>();
                // Each aggregate function becomes one GroupByValue, in order, with the function
                // enum cast numerically.
                foreach (var value in groupBy.Functions)
                {
                    convertedGroupBy.GroupValues.Add(new GroupByValue(value.ColumnName, value.DisplayName, (GroupByFunctions)value.Function));
                }
            }
            return convertedGroupBy;
        }

        /// <summary>
        /// Convert Chart provider configuration to Data source configuration.
        /// </summary>
        /// <param name="configuration">Chart provider configuration</param>
        /// <param name="selectedField">Include the Selected fields</param>
        /// <param name="filterOperations">Include the Filter operations</param>
        /// <param name="groupOperations">Include the Group operations</param>
        /// <param name="topOperations">Include the Top operations</param>
        /// <param name="sortOperations">Include the Sort operations</param>
        /// <returns>Datasource configuration</returns>
        public static DataSourceConfiguration ConvertChartProviderToDataSource(ProviderConfiguration configuration, bool selectedField, bool filterOperations, bool groupOperations, bool topOperations, bool sortOperations)
        {
            // A null configuration returns null, and nothing else is built.
            if (configuration != null)
            {
                // WebPartId serves both as the unique key here and as the lookup key for the saved
                // chart configuration used when sorting.
                var dataSourceConfiguration = new DataSourceConfiguration
                {
                    DataSourceUniqueKey = configuration.WebPartId
                };
                // The type-specific section is filled first; the optional operations below are
                // layered on top of it.
                ConvertDataSource(configuration, dataSourceConfiguration);

                if (selectedField)
                {
                    dataSourceConfiguration.SelectedFields = configuration.ViewFields;
                }
                if (filterOperations)
                {
                    dataSourceConfiguration.FilterOperations = ConvertFilterOperations(configuration.FilterOperations);
                }
                // A top operation is added only when both the group and top flags are set.
                // TopValue must also be positive and TopFormat must not be None; for example,
                // TopValue 5 with format None adds nothing.
                if (groupOperations && topOperations)
                {
                    if (configuration.TopOperation.TopValue > 0 && configuration.TopOperation.TopFormat != Weltetia.Charts.DAL.Operations.TopValueFormat.None)
                    {
                        dataSourceConfiguration.TopOperation = new TopValueOperation
                        {
                            TopValue = configuration.TopOperation.TopValue,
                            TopFormat = (Weltetia.Data.Sources.Operations.TopValueFormat)configuration.TopOperation.TopFormat
                        };
                        // Turning sortOperations on here overrides the caller's flag, so any added
                        // top operation also gets the category sort below whenever a sort column
                        // is configured.
                        sortOperations = true;
                    }
                }
                if (sortOperations)
                {
                    // The sort comes from the stored chart configuration's categories, not from
                    // the provider configuration, and is added only when SortColumn is non-empty.
                    // A Sort of "DESC" in any case gives Descending; anything else, including
                    // empty, gives Ascending.
                    var chartConfiguration = new ChartConfigurationManager(true).Get(configuration.WebPartId);
                    if (!string.IsNullOrEmpty(chartConfiguration.Categories.SortColumn))
                    {
                        dataSourceConfiguration.SortOperations = new List<SortOperation>()
                        {
                           new SortOperation(chartConfiguration.Categories.SortColumn, 
                               !string.IsNullOrEmpty(chartConfiguration.Categories.Sort) && 
                               chartConfiguration.Categories.Sort.Equals("DESC", System.StringComparison.OrdinalIgnoreCase)? SortOrder.Descending : SortOrder.Ascending)
                        };
                    }
                }
                if (groupOperations)
                {
                    // Grouping is assigned last. When grouping is disabled, ConvertGroupOperations
                    // still returns an empty object, so GroupOperation is set whenever the flag is
                    // true.
                    dataSourceConfiguration.GroupOperation = ConvertGroupOperations(configuration.GroupBy);
                }
                return dataSourceConfiguration;
            }
            return null;
        }
    }
}
