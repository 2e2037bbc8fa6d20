/*
 * Turns a DataTable from the derived class's RetrieveData into chart data. Configured filter
 * operations become a DataTable.Select expression through the DataTableOperationProvider, then
 * ApplyParameters fills in the placeholders. The matching rows are copied and may be padded with
 * empty records. They are then grouped or split, or trimmed to the selected fields, and finally
 * sorted and cut to a top count. GetColumnsToView reports the column shapes this pipeline yields;
 * for split or dynamic-filter grouping it builds them by running the first GetDataFromStorage
 * overload itself. BuildFilterQuery must run before ApplyParameters, because the parameter pass
 * rewrites the text that BuildFilterQuery produced.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Weltetia.Charts.Business.Helpers;
using Weltetia.Charts.Business.OperationProviders;
using Weltetia.Charts.Business.ProviderResponse;
using Weltetia.Charts.DAL;
using Weltetia.Charts.DAL.Charts;
using Weltetia.Charts.DAL.Operations;
using Weltetia.Charts.DAL.Providers;
using Weltetia.Common.Utils;
using Weltetia.Common.Utils.Extension;
using Weltetia.Data.Sources;

namespace Weltetia.Charts.Business.Providers.Base
{
    /// <summary>
    /// Abstract data provider that can manage DataTable-based data
    /// </summary>
    public abstract class DataTableBasedDataProvider : DataProviderBase
    {
        #region Fields

        /// <summary>
        /// Holds a reference back to this provider and is the one OperationProvider instance behind
        /// every filter fragment and combining step.
        /// </summary>
        private readonly DataTableOperationProvider _operationProvider;

        #endregion

        #region Abstracts

        /// <summary>
        /// Retrieve the data table that will be used to fill chart.
        /// </summary>
        /// <returns>Data table</returns>
        protected abstract DataTable RetrieveData();

        #endregion

        #region Properties

        /// <summary>
        /// Get operation provider based on DataTable-based data
        /// </summary>
        protected override OperationProvider OperationProvider
        {
            get { return _operationProvider; }
        }

        #endregion

        #region .Ctors

        /// <summary>
        /// Create instance of DataTable-based data
        /// </summary>
        /// <param name="configuration">Provider configuration</param>
        public DataTableBasedDataProvider(ProviderConfiguration configuration)
            : base(configuration)
        {
            // Built in the base-class constructor, so the operation provider gets this instance
            // before any derived constructor has run.
            _operationProvider = new DataTableOperationProvider(this);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Format column's name for Datatable datasource
        /// </summary>
        /// <param name="columnName">Columns which we want to format</param>
        /// <returns>Formatted columns</returns>
        public override string GetFormattedColumnName(string columnName)
        {
            // Square brackets are the DataColumn expression syntax for a column name, so "Order
            // Date" becomes "[Order Date]" and can be used in Select filters and sort strings.
            return string.Format("[{0}]", columnName);
        }

        /// <summary>
        /// This method will generates a dataview of columns with column type
        /// </summary>
        /// <returns>List of column definition</returns>
        public override IList<DataColumnDefinition> GetColumnsToView(ChartConfiguration ChartConfiguration, bool IsDynamicFilter)
        {
            // Maps each source column name to its type string; the branches below read it with the
            // indexer for the group-by column and the function columns.
            IDictionary<string, string> columns = GetColumnsAsDictionary(GetColumns());

            // Split grouping: the column list is read from the output of the full storage
            // pipeline, and every column except the grouping column is reported as System.Double.
            // When no aggregate functions are configured, the Where drops them all and only the
            // grouping column is left.
            if (Configuration.GroupBy.Enabled() && Configuration.GroupBy.SplitEnabled())
            {
                GroupByOperation groupBy = Configuration.GroupBy;

                List<DataColumnDefinition> splitColumns =
                    GetDataFromStorage(ChartConfiguration, null).Columns
                    .OfType<DataColumn>()
                    .Select(column => new DataColumnDefinition(column.ColumnName, "System.Double", column.ColumnName))
                    .Where(def => def.ColumnName != groupBy.ColumnName)
                    .Where(def => groupBy.Functions.Count > 0)
                    .ToList();

                // The grouping column goes first and keeps its source type, taken from the
                // dictionary rather than from the split table.
                splitColumns.Insert(0, new DataColumnDefinition(groupBy.ColumnName, columns[groupBy.ColumnName]));

                return splitColumns;
            }

            // With a dynamic filter, the grouped table's own columns are reported. A grouping
            // column whose source type is "Date/Time" changes type: grouping by Year gives
            // System.Double, None or Day keep the grouped column's type, and any other date part
            // gives System.String.
            if (IsDynamicFilter && Configuration.GroupBy.Enabled())
            {
                GroupByOperation groupBy = Configuration.GroupBy;
                return
                    GetDataFromStorage(ChartConfiguration, null).Columns
                    .OfType<DataColumn>()
                    .Select(column =>
                    {
                        return groupBy.ColumnName == column.ColumnName && columns[groupBy.ColumnName] == "Date/Time" ?
                            Configuration.GroupBy.GroupDatesBy == GroupDatesPart.Year ?
                                new DataColumnDefinition(column.ColumnName, "System.Double", column.Caption) :
                                Configuration.GroupBy.GroupDatesBy == GroupDatesPart.None || Configuration.GroupBy.GroupDatesBy == GroupDatesPart.Day ?
                                    new DataColumnDefinition(column.ColumnName, column.DataType.FullName, column.Caption) :
                                    new DataColumnDefinition(column.ColumnName, "System.String", column.Caption) :
                            new DataColumnDefinition(column.ColumnName, column.DataType.FullName, column.Caption);
                    })
                    .ToList();
            }

            // Plain grouping needs at least one aggregate function, otherwise a localized
            // exception is thrown. Each function gives one column with the source type of its
            // column and the function's display name.
            if (Configuration.GroupBy.Enabled())
            {
                GroupByOperation groupBy = Configuration.GroupBy;
                if (groupBy.Functions.Count == 0)
                    throw new WeltetiaChartsException(ChartsLocalizationHelper.Settings.GetLocalizedString("Exception_AggregateFunction"));

                // if the chart will use slices based on the Aggregate columns but don't have the grouping column
                // (for the Pie chart case with grouping based on the aggregate columns)
                var columnsToReturn = groupBy.Functions
                                    .Select(i => new DataColumnDefinition(i.ColumnName, columns[i.ColumnName], i.DisplayName))
                                    .ToList();

                if (!IsAggregateOnly(groupBy.ColumnName))
                    columnsToReturn.Insert(0, new DataColumnDefinition(groupBy.ColumnName, columns[groupBy.ColumnName]));

                return columnsToReturn;
            }

            // Without grouping, an empty ViewFields list means all source columns; otherwise only
            // those whose names are listed, compared exactly.
            IList<DataColumnDefinition> sourceColumns = GetColumns();
            return Configuration.ViewFields.Count == 0
                       ? sourceColumns
                       : sourceColumns.Where(f => Configuration.ViewFields.Contains(f.ColumnName)).ToList();
        }

        /// <summary>
        /// Generates DataTable filter query based on list of operations
        /// </summary>
        /// <param name="DynamicFilterOnChartField">Whether this is a dynamic filter for column with chart.</param>
        /// <returns>DataTable filter query</returns>
        protected override string BuildFilterQuery(bool DynamicFilterOnChartField)
        {
            // The first operation is appended on its own. In dynamic chart-field mode it is
            // skipped when its IsDynamicFilter text is non-empty, since such operations are left
            // out of this query.
            StringBuilder queryBuilder = new StringBuilder();

            if (Configuration.FilterOperations.Count > 0)
            {
                if (DynamicFilterOnChartField)
                {
                    if (String.IsNullOrEmpty(Configuration.FilterOperations[0].IsDynamicFilter))
                        queryBuilder.Append(OperationProvider.ProcessOperation(Configuration.FilterOperations[0]));

                }
                else
                {
                    queryBuilder.Append(OperationProvider.ProcessOperation(Configuration.FilterOperations[0]));

                }
            }

            // The loop starts at 1 only if the first operation produced text; otherwise it starts
            // at 0, and the first operation is looked at again under the same rules.
            int i = String.IsNullOrEmpty(queryBuilder.ToString()) ? 0 : 1;

            // The lambda captures i and queryBuilder. While the builder is still empty, the first
            // fragment that produces text is appended bare. Each later fragment inserts "(" at
            // index 1, appends the combined fragment, then appends ")".
            Action<int> prepareQuery = (j) =>
                      {
                          if (i == 0 || queryBuilder.Length == 0)
                          {
                              queryBuilder.Append(OperationProvider.ProcessOperation(Configuration.FilterOperations[j]));
                              return;
                          }
                          
                          string filterOperation = OperationProvider.ProcessOperation(Configuration.FilterOperations[j]);
                          queryBuilder.Insert(1, "(");
                          // LogicalType "0" goes through GetCombineOperation and any other value
                          // through GetOrOperation. Example: with operations A, B (LogicalType
                          // "0") and C ("1"), A is appended bare, B through GetCombineOperation,
                          // and C through GetOrOperation, each step adding one "(" and one ")".
                          if (Configuration.FilterOperations[j].LogicalType == "0")
                              queryBuilder.Append(OperationProvider.GetCombineOperation(filterOperation));
                          else
                              queryBuilder.Append(OperationProvider.GetOrOperation(filterOperation));
                          queryBuilder.Append(")");
                      };

            for (int j = i; j < Configuration.FilterOperations.Count; j++)
            {
                if (DynamicFilterOnChartField)
                {
                    if (String.IsNullOrEmpty(Configuration.FilterOperations[j].IsDynamicFilter))
                        prepareQuery(j);
                }
                else
                {
                    prepareQuery(j);

                }
                // Recording the last visited index keeps i non-zero after the first pass, so the
                // empty-builder check alone decides whether a fragment is appended bare.
                i = j;
            }

            return queryBuilder.ToString();
        }
      /// <summary>
      /// Builds the same kind of expression from DynamicFilterOperations, with no skipping and no
      /// empty-fragment handling. An empty list gives "". Later operations assume the first
      /// fragment is at least one character long, because StringBuilder.Insert at index 1 requires
      /// that.
      /// </summary>
      public string BuildDynamicFilterQuery()
        {
            StringBuilder queryBuilder = new StringBuilder();

            if (Configuration.DynamicFilterOperations.Count > 0)
            {
                queryBuilder.Append(OperationProvider.ProcessOperation(Configuration.DynamicFilterOperations[0]));
            }

            Action<int> prepareQuery = (j) =>
                   {
                       string filterOperation = OperationProvider.ProcessOperation(Configuration.DynamicFilterOperations[j]);
                       queryBuilder.Insert(1, "(");
                       if (Configuration.DynamicFilterOperations[j].LogicalType == "0")
                           queryBuilder.Append(OperationProvider.GetCombineOperation(filterOperation));
                       else
                           queryBuilder.Append(OperationProvider.GetOrOperation(filterOperation));
                       queryBuilder.Append(")");
                   };

            for (int j = 1; j < Configuration.DynamicFilterOperations.Count; j++)
            {
                prepareQuery(j);
            }

            return queryBuilder.ToString();
        }

        /// <summary>
        /// Replace parameter placeholders in the DataTable filter query with their values.
        /// </summary>
        /// <param name="queryCommand">DataTable filter query</param>
        protected override object ApplyParameters(object queryCommand)
        {
            // The command must be a string, since the cast throws for any other type. Parameters
            // with an empty Value1 are passed over, so their placeholders stay in the query as
            // they are.
            string query = (string)queryCommand;

            foreach (Parameter parameter in Parameters)
            {
                if (!String.IsNullOrEmpty(parameter.Value1))
                {
                    // Clone on a string returns the same instance; value starts as the raw text
                    // and is used unchanged for values that are neither text nor numbers.
                    string value = (string)parameter.Value1.Clone();
                    decimal tempNumber;
                    // The match ignores case. Value1 is overwritten with the current user name, so
                    // a later call with the same Parameter no longer sees "[me]" and falls into
                    // the typed branch instead.
                    if ("[me]" == parameter.Value1.ToLower())
                    {
                        //Handling lookup columns
                        parameter.Value1 = GetUserName();
                        // The value is XML-decoded and quotes are doubled, which is how a single
                        // quote is escaped inside a DataColumn expression string literal. Any
                        // leftover "&apos;" is also turned into a doubled quote before the value
                        // is wrapped in quotes.
                        value = parameter.Value1.XmlDecode();
                        value = value.Replace("'", "''");
                        value = value.Replace("&apos;", "''");
                        value = string.Format("'{0}'", value);

                        // The domain-qualified user name gets the same escaping, so a row matches
                        // whether it holds the name with or without the domain.
                        string valueWithDomain = GetUserNameWithDomain().XmlDecode();
                        valueWithDomain = valueWithDomain.XmlDecode();
                        valueWithDomain = valueWithDomain.Replace("'", "''");
                        valueWithDomain = valueWithDomain.Replace("&apos;", "''");
                        valueWithDomain = string.Format("'{0}'", valueWithDomain);

                        // The operator comes from the three characters before the first occurrence
                        // of the placeholder, so the placeholder must appear at index 3 or later
                        // or Substring throws.
                        string queryTillLable = query.Substring(query.IndexOf(parameter.Name) - 3, 3).Trim();
                        if (queryTillLable.Equals("="))
                        {
                            query = "(" + query.Replace(parameter.Name, value) + " OR " + query.Replace(parameter.Name, valueWithDomain) + ")";
                        }
                        else if (queryTillLable.Equals("<>"))
                        {
                            // For "<>" the two copies are joined with AND, so the row must differ
                            // from both name forms; any operator other than "=" or "<>" throws.
                            query = "(" + query.Replace(parameter.Name, value) + " AND " + query.Replace(parameter.Name, valueWithDomain) + ")";
                        }
                        else
                            throw new WeltetiaChartsException(ChartsLocalizationHelper.Settings.GetLocalizedCommonString("WPEqualNotEqualOperator"));
                    }
                    else
                    {
                        // Text, Date/Time, system.string and Date values (case-insensitive) are
                        // quoted and escaped the same way as the user name.
                        if (parameter.ValueType.Equals("Text", StringComparison.OrdinalIgnoreCase) ||
                            parameter.ValueType.Equals("Date/Time", StringComparison.OrdinalIgnoreCase) ||
                            parameter.ValueType.ToLower() == "system.string" ||
                            parameter.ValueType.Equals("Date", StringComparison.OrdinalIgnoreCase))
                        {
                            value = parameter.Value1.XmlDecode();
                            value = value.Replace("'", "''");
                            value = value.Replace("&apos;", "''");
                            value = string.Format("'{0}'", value);
                        }
                        else if (decimal.TryParse(parameter.Value1, out tempNumber))
                        {
                            // Numbers whose whole part is above zero get ".0" when written without
                            // a decimal point: "5" becomes "5.0", while "0", "-3" and "0.5" stay
                            // as they are.
                            if (Math.Truncate(tempNumber) > 0 && !value.Contains("."))
                                value += ".0";
                        }

                        // Replace substitutes every occurrence of the placeholder, not only the
                        // first.
                        query = query.Replace(parameter.Name, value);
                    }
                }
            }
            return query;
        }

        /// <summary>
        /// Get data for suggestion
        /// </summary>
        /// <param name="fieldName">Field name which is going to bind to suggestion</param>
        /// <param name="chartConfig">Chart configuration</param>
        /// <returns>Data list</returns>
        protected override List<string> GetDataForSuggestion(string fieldName, ChartConfiguration chartConfig)
        {
            try
            {
                // When filtering on a chart field with dates grouped by a date part, suggestions
                // come from the grouped table so they match the grouped values. In both paths no
                // filters are applied, and at most 500 distinct values are requested.
                if (chartConfig.DynamicFilterConfiguration.FilterType == DynamicFilterType.FilterOnChartField && Configuration.GroupBy.Enabled() && Configuration.GroupBy.GroupDatesBy != GroupDatesPart.None)
                {
                    var dt = RetrieveData();
                    dt = ApplyGroupBy(dt, chartConfig);
                    return dt.GetDistinctElements<string>(fieldName, 500L);
                }
                else
                    return RetrieveData().GetDistinctElements<string>(fieldName, 500L);
            }
            catch (ArgumentOutOfRangeException)
            {
                // An ArgumentOutOfRangeException from the distinct-value lookup is reported as the
                // suggestion-limit exception.
                throw new WeltetiaSuggestionLimitExceededException();
            }
        }

        /// <summary>
        /// Get filtered data from data storage.
        /// </summary>
        /// <param name="ChartConfiguration">Screen values</param>
        /// <param name="consumedWebPartConnection">List of connection information which can be list only in case of consumed chart</param>
        /// <returns>Filtered data table</returns>
        protected override DataTable GetDataFromStorage(ChartConfiguration ChartConfiguration, IList<ConnectionInformation> consumedWebPartConnection)
        {
            DataTable dataTable = null;
            try
            {
                // The order is: filter and parameters, then row selection with the consumer
                // filter, then padding, then group or split or column trim, then sort, then top
                // rows.
                DataTable data = RetrieveData();

                IList<DataColumnDefinition> columnsToSelect = GetColumns();
                string query = BuildFilterQuery(ChartConfiguration.DynamicFilterConfiguration.FilterType == DynamicFilterType.FilterOnChartField);

                query = (string)ApplyParameters(query);

                // With no filter and no connections, the retrieved table itself is used, so later
                // steps such as RemoveNotSelectedColumns work on the same object RetrieveData
                // returned.
                if (string.IsNullOrEmpty(query))
                {
                    if (consumedWebPartConnection != null && consumedWebPartConnection.Count > 0)
                    {
                        dataTable =
                            data.Select(ModifyQueryForConsumer(data, consumedWebPartConnection)).CopyToDataTableWithColumnCaption(
                                    columnsToSelect);
                    }
                    else
                    {
                        dataTable = data;
                    }
                }
                else
                {
                    if (consumedWebPartConnection != null && consumedWebPartConnection.Count > 0)
                    {
                        // The provider's own query is wrapped in parentheses before the consumer
                        // condition is ANDed on, so an OR inside it cannot bind across the AND.
                        query = "(" + query + ") AND " + ModifyQueryForConsumer(data, consumedWebPartConnection);
                    }
                    dataTable = data.Select(query).CopyToDataTableWithColumnCaption(columnsToSelect);
                }
                // When the copy has no columns, a schema-only Clone of the source stands in, so
                // the grouping and sorting steps still find the expected columns.
                if (dataTable.Columns.Count == 0)
                    dataTable = data.Clone();

                // Padding is driven by the first filter operation's flag, but the operation passed
                // along is the first one of type Last, Current, Range or CurrentLast, which can be
                // null when none exists.
                if (Configuration.FilterOperations.Count() > 0 && Configuration.FilterOperations[0].AddEmptyRecords)
                {
                    var operationWithAdditionalColumns = Configuration.FilterOperations.FirstOrDefault(x =>
                        x.Type == OperationType.Last || x.Type == OperationType.Current || x.Type == OperationType.Range || x.Type == OperationType.CurrentLast);
                    dataTable = AddEmptyRecords(dataTable, operationWithAdditionalColumns);
                }

                if (Configuration.GroupBy.Enabled())
                {
                    if (Configuration.GroupBy.SplitEnabled())
                    {
                        dataTable = dataTable.ApplySplitBy(Configuration.GroupBy, ChartConfiguration);
                    }
                    else
                    {
                        dataTable = ApplyGroupBy(dataTable, ChartConfiguration);
                    }
                }
                else
                {
                    RemoveNotSelectedColumns(dataTable);
                }
                // Sorting happens before the top cut, so the top rows follow the configured
                // category sort.
                dataTable = SortDataTable(ChartConfiguration.Categories.SortColumn,
                           ChartConfiguration.Categories.Sort,
                           ChartConfiguration.Categories.ColumnName, dataTable, columnsToSelect);

                if (Configuration.TopOperation != null && Configuration.TopOperation.TopFormat != TopValueFormat.None && Configuration.TopOperation.TopValue > 0)
                {
                    int topValue = Configuration.TopOperation.TopValue;
                    // A percentage becomes a row count of the current table through
                    // Utils.GetPercentageValue before GetTopRows is applied.
                    if (Configuration.TopOperation.TopFormat == TopValueFormat.Percentage)
                        topValue = Utils.GetPercentageValue(dataTable.Rows.Count, Configuration.TopOperation.TopValue);
                    dataTable = dataTable.GetTopRows(topValue);
                }
            }
            catch (Exception exception)
            {
                // Both branches rethrow the same exception with its original stack trace; nothing
                // is wrapped or swallowed here.
                if (exception is WeltetiaChartAccessDeniedException || exception is WeltetiaChartsException)
                    throw;

                throw;
            }

            return dataTable;
        }

        /// <summary>
        /// The flags pick which stages run. Without filtering the query stays "", and Select("")
        /// returns all rows. Unlike the other overload, an empty result throws the localized
        /// no-data exception, with the filter query attached as AdditionalInfo.
        /// </summary>
        protected override DataTable GetDataFromStorage(bool includeFiltering, bool includeGrouping, bool includeSelectedFields, bool includeTop, ChartConfiguration ChartConfiguration)
        {
            DataTable data = RetrieveData();
            IList<DataColumnDefinition> columnsToSelect = GetColumns();
            string query = "";

            if (includeFiltering)
            {
                query = query = BuildFilterQuery(ChartConfiguration.DynamicFilterConfiguration.FilterType == DynamicFilterType.FilterOnChartField);
                query = (string)ApplyParameters(query);
            }

            var rows = data.Select(query);
            if (rows.Count() == 0)
            {
                string debugInformation = "Filter query: " + query;
                throw new WeltetiaChartsException(
                    string.Format(ChartsLocalizationHelper.Settings.GetLocalizedString("WP_Chart_NodataTodisplayMsg")))
                          {AdditionalInfo = debugInformation};
            }
            else
            {
                var dataTable = rows.CopyToDataTableWithColumnCaption(columnsToSelect);

                if (Configuration.FilterOperations.Count() > 0 && Configuration.FilterOperations[0].AddEmptyRecords)
                {
                    var operationWithAdditionalColumns = Configuration.FilterOperations.FirstOrDefault(x =>
                        x.Type == OperationType.Last || x.Type == OperationType.Current || x.Type == OperationType.Range || x.Type == OperationType.CurrentLast);
                    dataTable = AddEmptyRecords(dataTable, operationWithAdditionalColumns);
                }

                // Trimming to selected fields is considered only when grouping is not applied,
                // because grouping already shapes the columns.
                if (includeGrouping && Configuration.GroupBy.Enabled())
                {
                    if (Configuration.GroupBy.SplitEnabled())
                    {
                        dataTable = dataTable.ApplySplitBy(Configuration.GroupBy, ChartConfiguration);
                    }
                    else
                    {
                        dataTable = ApplyGroupBy(dataTable, ChartConfiguration);
                    }
                }
                else if (includeSelectedFields)
                {
                    RemoveNotSelectedColumns(dataTable);
                }

                if (includeTop)
                {
                    #region Sortby
                    // Sorting runs only when includeTop is set and a sort column is given. It also
                    // needs either no date grouping, or date grouping with split grouping enabled.
                    if (!String.IsNullOrEmpty(ChartConfiguration.Categories.SortColumn))
                    {
                        if (Configuration.GroupBy.GroupDatesBy == GroupDatesPart.None || Configuration.GroupBy.GroupDatesBy != GroupDatesPart.None && Configuration.GroupBy.Enabled() && Configuration.GroupBy.SplitEnabled())
                        {
                            // When IsAggregateOnly is true for the Sort value, the sort order is
                            // empty and no sort command is built, so the rows keep their current
                            // order.
                            string sortOrder = IsAggregateOnly(ChartConfiguration.Categories.Sort) ? string.Empty : " " + ChartConfiguration.Categories.Sort;
                            string sortColumn = ChartConfiguration.Categories.ColumnName;
                            // The category column is the default sort key. The configured
                            // SortColumn replaces it only if it is one of the selected source
                            // columns, matched case-sensitively.
                            if (!string.IsNullOrEmpty(ChartConfiguration.Categories.SortColumn) && columnsToSelect.Any(x => x.ColumnName.Equals(ChartConfiguration.Categories.SortColumn)))
                            {
                                sortColumn = ChartConfiguration.Categories.SortColumn;
                            }

                            string sortCommand = string.IsNullOrEmpty(sortOrder)
                                                     ? string.Empty
                                                     : string.Format("[{0}]{1}", sortColumn, sortOrder);

                            // Select with a null filter returns every row in the requested order,
                            // and the rows are copied into a table with the current columns.
                            dataTable = dataTable.Select(
                                null,
                                string.IsNullOrEmpty(ChartConfiguration.Categories.Sort) ? string.Empty : sortCommand).
                                CopyToDataTableWithColumnCaption(dataTable.Columns);
                        }
                    }
                    #endregion

                    // The top cut works as in the other overload, with the percentage taken of the
                    // row count after filtering, grouping and sorting.
                    if (Configuration.TopOperation != null && Configuration.TopOperation.TopFormat != TopValueFormat.None && Configuration.TopOperation.TopValue > 0)
                    {
                        int topValue = Configuration.TopOperation.TopValue;
                        if (Configuration.TopOperation.TopFormat == TopValueFormat.Percentage)
                            topValue = Utils.GetPercentageValue(dataTable.Rows.Count, Configuration.TopOperation.TopValue);

                        dataTable = dataTable.GetTopRows(topValue);
                    }
                }

                return dataTable;
            }
        }

        /// <summary>
        /// Apply GroupBY, SortBy and aggregate functions for the DataTable.
        /// </summary>
        /// <param name="sourceTable">Filtered DataTable.</param>
        /// <param name="ChartConfiguration">Chart Configuration</param>
        protected virtual DataTable ApplyGroupBy(DataTable sourceTable, ChartConfiguration ChartConfiguration)
        {
            // This is an overridable hook. The default hands the table to the GroupBy extension
            // with this provider's grouping configuration. Both GetDataFromStorage overloads and
            // the date-grouped suggestion path call it, so an override changes all three.
            return sourceTable.ApplyGroupBy(Configuration.GroupBy, ChartConfiguration);
        }

        #endregion
    }
}
