/*
 * Builds SQL text for a configured table, view or free-text query and runs it through
 * provider-specific connections and adapters to serve column lists, previews, distinct values,
 * suggestions and min/max ranges. For table and view sources, GetDataFromStorage puts filtering,
 * grouping, sorting and top-N into one SELECT. Query sources are run as written and handed to
 * DataTableSource, which processes the rows in memory. Every database call goes through
 * RetrieveData, which wraps MSSQL domain authentication in an impersonation scope and shortens
 * error text. Derived classes supply the connection, the adapter and dialect fragments (listing
 * queries, date grouping and top-N formats), which the string builders here splice in. The
 * distinct-value and peak lookups add a temporary not-empty filter to the shared
 * Configuration.FilterOperations and remove it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Weltetia.Common.Utils.Extension;
using Weltetia.Data.Sources.Configuration;
using Weltetia.Data.Sources.Operations;
using Weltetia.Data.Sources.Operations.FilterQueryOperations;
using Weltetia.Data.Sources.Components;
using System.Text;
using System.Data.Common;
using DataSourceLocalizationSettings = Weltetia.Data.Sources.DataSourceLocalizationSettings;

namespace Weltetia.Data.Sources.Base {

    /// <summary>
    /// Derived types provide connections, adapters and dialect strings; this class turns the
    /// DataSourceConfiguration into SQL and shapes the returned DataTable.
    /// </summary>
    public abstract class SqlDataSourceBase : DataSourceBase {

        /// <summary>
        /// Translates FilterOperation entries into SQL predicates. It is returned by
        /// FilterQueryOperationProvider, which BuildFilterQuery passes to
        /// DataTableOperations.GetFilterQuery.
        /// </summary>
        private readonly DataTableFilterQueryOperations _filterQueryOperations;

        protected override FilterQueryOperationsBase FilterQueryOperationProvider {
            get { return _filterQueryOperations; }
        }

        public SqlDataSourceBase(DataSourceConfiguration configuration)
            : base(configuration) {
            // Created once per instance and never replaced, so the provider property always
            // returns the same object.
            _filterQueryOperations = new DataTableFilterQueryOperations(this);
        }

        /// <summary>
        /// Format string whose {0} receives the table or view name in GetAllColumns; the result is
        /// used only for its column schema.
        /// </summary>
        protected abstract string RetrieveColumnsQuery { get; }
        /// <summary>
        /// Both listing queries must return rows with Name and Value columns, which GetSQLTables
        /// and GetSQLViews read by name.
        /// </summary>
        protected abstract string RetrieveSQLTablesQuery { get; }
        protected abstract string RetrieveSQLViewsQuery { get; }

        /// <summary>
        /// Each database call creates a connection and an adapter inside using blocks and disposes
        /// them, so these must return new instances on every call.
        /// </summary>
        protected abstract DbConnection CreateConnection();
        protected abstract DbDataAdapter CreateDataAdapter();

        /// <summary>
        /// Returns a format string that GetGroupingColumnName fills with the formatted column name
        /// in both {0} and {1}, giving the select-list expression for that date part.
        /// </summary>
        protected abstract String GetDateGroupField(GroupDatesPart datePart);
        /// <summary>
        /// Returns a group-by format filled with the formatted column in {0}. orderBy receives a
        /// second format that GetGroupBySqlQuery fills with the column in {0} and, for Oracle, the
        /// formatted source name in {1}. An empty orderBy leaves that column out of the order by.
        /// </summary>
        protected abstract String GetDateGroupByFunc(GroupDatesPart datePart, out string orderBy);
        /// <summary>
        /// For MSSQL the result is placed between select and the field list; for Oracle it is used
        /// as a format that receives the whole finished statement as {0}.
        /// </summary>
        protected abstract string GetTopQuery();
        protected abstract string GetPivotQuery();

        public override IEnumerable<DataColumn> GetAllColumns() {
            var sqlConfigurtion = Configuration.SQLConfiguration;
            var retrieveColumnsQuery = string.Empty;
            DataTable columns;
            // A free-text query is probed through GetCustomQueryData, which tries one-row variants
            // first. Clone copies only the schema, so that table has columns and no rows.
            if (sqlConfigurtion.SQLDataSourceType == SQLDataSourceType.Query) {
                if (string.IsNullOrEmpty(Configuration.SQLConfiguration.SelectQueryText)) {
                    throw new WeltetiaDataSourceException(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Response_QueryEmpty"));
                }
                // QueryVariables text is placed in front of the select text with one space between
                // them; GetSuggestions and GetDataFromStorage build the same combined text.
                var sqlQuery = string.Format("{0} {1}", sqlConfigurtion.QueryVariables, sqlConfigurtion.SelectQueryText);
                columns = GetCustomQueryData(sqlQuery).Clone();
            } else {
                string tableName;
                if (sqlConfigurtion.SQLDataSourceType == SQLDataSourceType.View) {
                    if (string.IsNullOrEmpty(sqlConfigurtion.ViewName)) {
                        throw new WeltetiaDataSourceException(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Exception_ViewNameBlank"));
                    }
                    tableName = sqlConfigurtion.ViewName;
                } else {
                    if (string.IsNullOrEmpty(sqlConfigurtion.TableName)) {
                        throw new WeltetiaDataSourceException(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Exception_TableNameBlank"));
                    }
                    tableName = sqlConfigurtion.TableName;
                }
                // The configured table or view name is inserted as-is into the dialect's
                // column-listing query.
                retrieveColumnsQuery = string.Format(RetrieveColumnsQuery, tableName);
                columns = RetrieveData(retrieveColumnsQuery);
            }

            // Only a table or view result can have rows here, because the cloned query result is
            // empty; the guard keeps RemoveAt(0) from throwing on an empty result.
            if (columns.Rows.Count > 0)
                columns.Rows.RemoveAt(0);

            return columns.Columns.Cast<DataColumn>();
        }

        public override IEnumerable<DataColumn> GetColumnsToView(DataPreviewConfiguration previewConfiguration) {
            // Runs the whole preview query, rows included, without consumer connections and keeps
            // only its columns. The schema therefore reflects selected fields, grouping renames
            // and pivoting exactly as a preview would.
            return GetDataFromStorage(previewConfiguration, null).Columns.Cast<DataColumn>();
        }

        public override IList<string> GetSuggestions(string fieldName) {
            var sqlConfigurtion = Configuration.SQLConfiguration;
            var query = string.Empty;
            DataTable previewData;
            IList<string> suggestions;
            // Both paths cap suggestions at 500 distinct values; going over the cap raises
            // WeltetiaSuggestionLimitExceededException and no partial list is returned.
            if (sqlConfigurtion.SQLDataSourceType == SQLDataSourceType.Query) {
                if (string.IsNullOrEmpty(Configuration.SQLConfiguration.SelectQueryText)) {
                    throw new WeltetiaDataSourceException(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Response_QueryEmpty"));
                }
                query = string.Format("{0} {1}", sqlConfigurtion.QueryVariables, sqlConfigurtion.SelectQueryText);
                // The combined text is screened for data-changing keywords, then the full result
                // is loaded and its distinct values are collected in memory.
                CheckCustomQuery(query);
                previewData = RetrieveData(query);
                try {
                    // An ArgumentOutOfRangeException from GetDistinctElements, which is given the
                    // 500 limit, is treated as exceeding that limit.
                    suggestions = previewData.GetDistinctElements<string>(fieldName, 500L);
                } catch (ArgumentOutOfRangeException) {
                    throw new WeltetiaSuggestionLimitExceededException();
                }
            } else {
                string tableName;
                if (sqlConfigurtion.SQLDataSourceType == SQLDataSourceType.View) {
                    if (string.IsNullOrEmpty(sqlConfigurtion.ViewName)) {
                        throw new WeltetiaDataSourceException(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Exception_ViewNameBlank"));
                    }
                    tableName = sqlConfigurtion.ViewName;
                } else {
                    if (string.IsNullOrEmpty(sqlConfigurtion.TableName)) {
                        throw new WeltetiaDataSourceException(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Exception_TableNameBlank"));
                    }
                    tableName = sqlConfigurtion.TableName;
                }

                // Counting first keeps the values themselves off the wire until the limit is
                // known. Nulls are excluded from both the count and the later list, and configured
                // filters are not applied on this path.
                query = string.Format("select count(distinct {0}) as TotalDistinct from {1} where {0} is not null", GetFormattedColumnName(fieldName), tableName);
                long totalContainer;

                // The count is read through its text, so any provider numeric type works; text
                // that does not parse as long ends in the fetch-failure exception below. Example:
                // a count of 500 returns the list, while 501 throws the limit exception.
                if (long.TryParse(RetrieveData(query).Rows[0]["TotalDistinct"].ToString(), out totalContainer)) {
                    if (totalContainer <= 500L) {
                        query = "select distinct {0} from {1} where {0} is not null order by {0}";
                        query = string.Format(query, GetFormattedColumnName(fieldName), tableName);

                        // Values go through ToString and Trim, so padded fixed-width text loses
                        // its spaces and numbers come back in the current culture's format.
                        return RetrieveData(query).AsEnumerable().Select(x => x[fieldName].ToString().Trim()).ToList();
                    }

                    throw new WeltetiaSuggestionLimitExceededException();

                }
                throw new WeltetiaDataSourceException(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("WPExceptionUnableTofetchDistCount"));
            }
            return suggestions;
        }

        public override IList<T> GetDistinctValues<T>(string fieldName) {
            var sqlConfigurtion = Configuration.SQLConfiguration;

            // The || and && bind as Query || grouping || (top set && TopValue > 0). Those cases
            // take their values from the processed preview, so grouping and top-N shape the
            // result.
            if (sqlConfigurtion.SQLDataSourceType == SQLDataSourceType.Query || Configuration.IsGroupingEnabled() || Configuration.TopOperation != null && Configuration.TopOperation.TopValue > 0) {
                // A default DataPreviewConfiguration is used, so its default Include flags decide
                // which operations are applied before the values are collected.
                var previewData = GetDataFromStorage(new DataPreviewConfiguration(), null);
                return previewData != null ? previewData.GetDistinctElements<T>(fieldName) : new List<T>();
            }

            string tableName;
            var query = string.Empty;

            if (sqlConfigurtion.SQLDataSourceType == SQLDataSourceType.View) {
                if (string.IsNullOrEmpty(sqlConfigurtion.ViewName)) {
                    throw new WeltetiaDataSourceException(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Exception_ViewNameBlank"));
                }
                tableName = sqlConfigurtion.ViewName;
            } else {
                if (string.IsNullOrEmpty(sqlConfigurtion.TableName)) {
                    throw new WeltetiaDataSourceException(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Exception_TableNameBlank"));
                }
                tableName = sqlConfigurtion.TableName;
            }

            // A null list is replaced with an empty one so the temporary filter can be added; that
            // empty list stays on the configuration afterwards.
            if (Configuration.FilterOperations == null) {
                Configuration.FilterOperations = new List<FilterOperation>();
            }

            // The NotEmpty filter on the requested field is joined with AND, so empty values are
            // excluded along with whatever the configured filters exclude.
            var notEmptyFilter = new FilterOperation(fieldName, FilterOperationType.NotEmpty, LogicalType.AND, FilterType.Static,
                               String.Empty, "Text");
            Configuration.FilterOperations.Add(notEmptyFilter);

            string filterQuery;
            try {
                // Removing the filter in finally restores the shared list even when building the
                // where clause throws. No consumer connections are passed, so only configured
                // filters apply.
                filterQuery = BuildCombinedWhereFilter(BuildFilterQuery(), null);
            } finally {
                Configuration.FilterOperations.Remove(notEmptyFilter);
            }

            query = "select distinct {0} from {1} {2} order by {0}";
            // Example: field Region on table T gives 'select distinct Region from T  where ...
            // order by Region', with the name passed through GetFormattedColumnName.
            query = string.Format(query, GetFormattedColumnName(fieldName), tableName, filterQuery);

            var previewDataTable = RetrieveData(query);

            // Each value is cast straight from object to T, which unboxes it. T must therefore
            // match the provider's runtime column type exactly, for example int and not long for
            // an int column, or an InvalidCastException is thrown.
            return previewDataTable != null ? previewDataTable.AsEnumerable().Select(x => (T)x[fieldName]).ToList() : new List<T>();

        }

        public override DataColumnPeaks GetDataColumnPeaks(string fieldName) {
            var sqlConfigurtion = Configuration.SQLConfiguration;

            // Same split as GetDistinctValues: query, grouped and top-N sources use the base
            // implementation instead of an aggregate query.
            if (sqlConfigurtion.SQLDataSourceType == SQLDataSourceType.Query || Configuration.IsGroupingEnabled() ||
                (Configuration.TopOperation != null && Configuration.TopOperation.TopValue > 0)) {
                return base.GetDataColumnPeaks(fieldName);
            }

            string tableName;
            var query = string.Empty;

            if (sqlConfigurtion.SQLDataSourceType == SQLDataSourceType.View) {
                if (string.IsNullOrEmpty(sqlConfigurtion.ViewName)) {
                    throw new WeltetiaDataSourceException(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Exception_ViewNameBlank"));
                }
                tableName = sqlConfigurtion.ViewName;
            } else {
                if (string.IsNullOrEmpty(sqlConfigurtion.TableName)) {
                    throw new WeltetiaDataSourceException(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Exception_TableNameBlank"));
                }
                tableName = sqlConfigurtion.TableName;
            }

            if (Configuration.FilterOperations == null) {
                Configuration.FilterOperations = new List<FilterOperation>();
            }

            var notEmptyFilter = new FilterOperation(fieldName, FilterOperationType.NotEmpty, LogicalType.AND, FilterType.Static, String.Empty, "Text");
            Configuration.FilterOperations.Add(notEmptyFilter);

            string filterQuery;
            try {
                filterQuery = BuildCombinedWhereFilter(BuildFilterQuery(), null);
            } finally {
                Configuration.FilterOperations.Remove(notEmptyFilter);
            }

            // MIN and MAX are read in one statement under the same not-empty and configured
            // filters as the distinct-value query.
            query = "select MIN({0}) as MIN_VALUE, MAX({0}) as MAX_VALUE from {1} {2}";
            query = string.Format(query, GetFormattedColumnName(fieldName), tableName, filterQuery);

            // The sentinels start inverted and stay that way when an aggregate is NULL. For
            // example, if every row is filtered out, DBNull gives empty text, which fails to
            // parse, so Min greater than Max means no numeric value was read.
            var peaks = new DataColumnPeaks { Max = double.MinValue, Min = double.MaxValue };
            var previewDataTable = RetrieveData(query);

            if (previewDataTable != null) {
                double minValue, maxValue;
                // Parsing uses the current culture on the value's ToString text. A DateTime
                // column's text does not parse as double, so its sentinels are kept.
                if (double.TryParse(previewDataTable.Rows[0]["MIN_VALUE"].ToString(), out minValue)) {
                    peaks.Min = minValue;
                }
                if (double.TryParse(previewDataTable.Rows[0]["MAX_VALUE"].ToString(), out maxValue)) {
                    peaks.Max = maxValue;
                }
            }

            return peaks;
        }

        public override DataSourceConnectResponse Connect(params object[] values) {
            try {
                // For MSSQL domain authentication, a RevertToAppPool scope is entered first and
                // then the configured domain account is impersonated. Both scopes are disposed in
                // reverse order after the connection is disposed.
                if (Configuration.Type == DataSourceType.MSSQL && Configuration.SQLConfiguration.AuthenticationType == SQLServerAuthenticationType.DomainAuth) {
                    using (Impersonator.RevertToAppPool()) {
                        using (new Impersonator(Configuration.SQLConfiguration.UserName,
                                                Configuration.SQLConfiguration.DomainName,
                                                Configuration.SQLConfiguration.Password)) {
                            using (var connection = CreateConnection()) {
                                // Success means only that Open completed; disposal closes the
                                // connection again before the response reaches the caller.
                                connection.Open();
                                return new DataSourceConnectResponse(true, DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Response_ConnectionSucceeded"));
                            }
                        }
                    }
                } else {
                    using (var connection = CreateConnection()) {
                        connection.Open();
                        return new DataSourceConnectResponse(true, DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Response_ConnectionSucceeded"));
                    }
                }
            } catch (Exception exception) {
                // Any failure, impersonation included, is logged under the source's unique key and
                // returned as a failed response rather than thrown, so callers must check the
                // response flag.
                DataSourceLogHelper.LogException(Configuration.DataSourceUniqueKey, exception);
                return new DataSourceConnectResponse(false, DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Exception_DbException_ConnectionError"));
            }
        }

        protected override DataTable GetDataFromStorage(DataPreviewConfiguration previewConfiguration, IList<ConsumedConnectionInformation> consumedConnection) {
            var sqlConfig = Configuration.SQLConfiguration;

            DataTable previewDataTable = null;
            var sqlQuery = string.Empty;
            if (sqlConfig.SQLDataSourceType == SQLDataSourceType.Query) {
                if (string.IsNullOrEmpty(Configuration.SQLConfiguration.SelectQueryText)) {
                    throw new WeltetiaDataSourceException(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Response_QueryEmpty"));
                }

                sqlQuery = string.Format("{0} {1}", sqlConfig.QueryVariables, sqlConfig.SelectQueryText);

                // A forbidden keyword in the combined text makes CheckCustomQuery throw
                // ArgumentException before anything is executed.
                CheckCustomQuery(sqlQuery);

                previewDataTable = RetrieveData(sqlQuery);
                var dataTableSource = new DataTableSource(Configuration, previewDataTable);

                // For free-text queries, DataTableSource applies filtering, sorting, grouping,
                // top-N and any consumer connections to the loaded rows.
                return dataTableSource.ProcessData(previewConfiguration, consumedConnection);

            } else {
                string tableName;

                var viewFields = string.Empty;
                var groupByQuery = string.Empty;
                var orderByQuery = string.Empty;
                var whereQuery = string.Empty;
                var topNPercentQeury = string.Empty;

                if (sqlConfig.SQLDataSourceType == SQLDataSourceType.View) {
                    if (string.IsNullOrEmpty(sqlConfig.ViewName)) {
                        throw new WeltetiaDataSourceException(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Exception_ViewNameBlank"));
                    }
                    tableName = sqlConfig.ViewName;
                } else {
                    if (string.IsNullOrEmpty(sqlConfig.TableName)) {
                        throw new WeltetiaDataSourceException(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Exception_TableNameBlank"));
                    }
                    tableName = sqlConfig.TableName;
                }

                // With IncludeSelectedFieldsOnly off, every column is selected and no group by is
                // generated, even when grouping is configured.
                if (previewConfiguration.IncludeSelectedFieldsOnly) {
                    // Grouping goes into SQL only when it is not pivoted. A pivoted grouping
                    // selects the plain selected fields and is pivoted in memory further down.
                    if (previewConfiguration.IncludeGrouping && Configuration.IsGroupingEnabled() && !(Configuration.IsPivotingEnabled())) {
                        viewFields = BuildGroupByViewFields();
                        // This order by keeps grouped rows in group-column order unless sort
                        // operations replace it below.
                        groupByQuery = GetGroupBySqlQuery(tableName, Configuration.GroupOperation, out orderByQuery);
                    } else {
                        viewFields = BuildViewFields(Configuration.SelectedFields);
                    }
                } else {
                    viewFields = BuildViewFields(null);
                }

                // A leading comma appears when there are no group-by columns, because
                // BuildGroupByViewFields then starts with ', sum(...) as ...'.
                if (viewFields.StartsWith(",")) {
                    viewFields = viewFields.Substring(1);
                }

                // Configured sorts overwrite the grouping order by. While grouping in SQL, a sort
                // column that matches an aggregate's source column is written as that aggregate's
                // alias.
                if (previewConfiguration.IncludeSorting && Configuration.SortOperations != null && Configuration.SortOperations.Count > 0) {
                    orderByQuery = BuildOrderByQuery(Configuration.SortOperations, previewConfiguration.IncludeGrouping && Configuration.IsGroupingEnabled() && !(Configuration.IsPivotingEnabled()) ? Configuration.GroupOperation : null);
                }

                if (previewConfiguration.IncludeFilters) {
                    // Consumer connections reach the SQL only through this where clause, so with
                    // IncludeFilters off they are ignored.
                    whereQuery = BuildCombinedWhereFilter(BuildFilterQuery(), consumedConnection);
                }

                // MSSQL puts top-N into the select itself, while Oracle wraps the finished
                // statement below. With !grouping || !pivoting, top-N goes into SQL in every case
                // except grouped-and-pivoted, where it is applied after pivoting.
                if (previewConfiguration.IncludeTopOperation && Configuration.Type == DataSourceType.MSSQL && Configuration.TopOperation != null &&
                   Configuration.TopOperation.TopFormat != TopValueFormat.None && Configuration.TopOperation.TopValue > 0) {

                    if (!Configuration.IsGroupingEnabled() || !Configuration.IsPivotingEnabled()) {
                        topNPercentQeury = GetTopQuery();
                    }
                }

                // Placeholders are {5} top prefix, {0} fields, {1} source, {2} where, {3} group by
                // and {4} order by. Example: with no filters or grouping, fields A and B on T give
                // 'select A, B from T' followed by three spaces, because empty parts keep their
                // separators.
                sqlQuery = String.Format("select {5}{0} from {1} {2} {3} {4}", viewFields, tableName, whereQuery, groupByQuery, orderByQuery, topNPercentQeury);

                if (previewConfiguration.IncludeTopOperation && Configuration.Type == DataSourceType.Oracle && Configuration.TopOperation != null &&
                    Configuration.TopOperation.TopFormat != TopValueFormat.None && Configuration.TopOperation.TopValue > 0) {
                    if (!Configuration.IsGroupingEnabled() || !Configuration.IsPivotingEnabled()) {
                        // GetTopQuery's text receives the whole statement as {0}, so Oracle's row
                        // limit is applied outside the inner ordering.
                        sqlQuery = string.Format(GetTopQuery(), sqlQuery);
                    }
                }

                previewDataTable = RetrieveData(sqlQuery);

                // This retry runs for any empty Oracle result while top-N is set, count or
                // percentage alike, so a statement that really matches nothing is executed a
                // second time.
                if (previewDataTable.Rows.Count == 0 && previewConfiguration.IncludeTopOperation &&
                    Configuration.Type == DataSourceType.Oracle && Configuration.TopOperation != null &&
                    Configuration.TopOperation.TopFormat != TopValueFormat.None &&
                    Configuration.TopOperation.TopValue > 0) {
                    //This is done to handle the Oracle Percentage =0 issue  which will return 0 records.

                    if (!Configuration.IsGroupingEnabled() || !Configuration.IsPivotingEnabled()) {
                        // topNPercentQeury is filled only for MSSQL, so this rebuilds the
                        // unwrapped Oracle statement, which the small-percentage query then wraps.
                        sqlQuery = String.Format("select {5}{0} from {1} {2} {3} {4}", viewFields,
                                                 tableName,
                                                 whereQuery, groupByQuery, orderByQuery, topNPercentQeury);
                        sqlQuery = string.Format(GetOrclTopSmallPercentQuery(), sqlQuery);
                        previewDataTable = RetrieveData(sqlQuery);
                    }
                }

                // SQL aliases use the display name, so such columns are renamed back to the source
                // column name and keep the display name as their caption.
                if (previewConfiguration.IncludeGrouping && Configuration.IsGroupingEnabled()) {
                    //Handle Column Name & Display Name mechanism 
                    foreach (var groupByValue in Configuration.GroupOperation.GroupValues) {
                        // A display name equal to the column name ignoring case is left alone, and
                        // so is an alias that is not present in the result.
                        if (!string.IsNullOrEmpty(groupByValue.DisplayName) &&
                            !groupByValue.DisplayName.Equals(groupByValue.ColumnName, StringComparison.OrdinalIgnoreCase) &&
                            previewDataTable.Columns.Contains(groupByValue.DisplayName)) {
                            previewDataTable.Columns[groupByValue.DisplayName].Caption = groupByValue.DisplayName;
                            previewDataTable.Columns[groupByValue.DisplayName].ColumnName = groupByValue.ColumnName;
                        }
                    }

                    //Handle pivoting 
                    if (previewConfiguration.IncludeGrouping && Configuration.IsGroupingEnabled() &&
                        Configuration.IsPivotingEnabled()) {
                        // Pivoting runs in memory. Date-part values are formatted first,
                        // GetGroupTableSchema builds the output table and fills pivotValueList
                        // through ref, and PivotData then fills that table from the same rows.
                        var enumerableRows = DataTableBasedDataSource.FormatDataForDateParts(previewDataTable.AsEnumerable(), this.Configuration.GroupOperation);
                        IEnumerable<string> pivotValueList = null;

                        // enumerableColumns reads the raw result's column collection, which stays
                        // intact after previewDataTable is pointed at the new schema table.
                        var enumerableColumns = previewDataTable.Columns.Cast<DataColumn>();
                        previewDataTable = DataTableBasedDataSource.GetGroupTableSchema(enumerableRows, enumerableColumns, this.Configuration.GroupOperation, ref pivotValueList);
                        
                        DataTableOperations.PivotData(enumerableRows, enumerableColumns, this.Configuration.GroupOperation, pivotValueList, ref previewDataTable);

                        // Top-N is applied here because the SQL stages skipped it for
                        // grouped-and-pivoted configurations. A percentage becomes a row count of
                        // the pivoted table, for example GetPercentageValue(40, 25) for 25 percent
                        // of 40 rows.
                        if (Configuration.TopOperation != null && Configuration.TopOperation.TopFormat != TopValueFormat.None && Configuration.TopOperation.TopValue > 0) {
                            int topCount = Configuration.TopOperation.TopValue;
                            if (Configuration.TopOperation.TopFormat == TopValueFormat.Percentage) {
                                topCount = Weltetia.Common.Utils.Utils.GetPercentageValue(previewDataTable.Rows.Count,
                                                           Configuration.TopOperation.TopValue);
                            }
                            previewDataTable = previewDataTable.GetTopRows(topCount);
                        }
                    }
                }
            }

            return previewDataTable;
        }


        protected override string BuildFilterQuery() {
            // Returns only the condition built from the configured filters;
            // BuildCombinedWhereFilter adds the where keyword and any consumer filter.
            return DataTableOperations.GetFilterQuery(Configuration.FilterOperations, FilterQueryOperationProvider);
        }

        protected virtual DataTable RetrieveData(string query) {
            // Every call uses a fresh connection, command and adapter. DbDataAdapter.Fill opens a
            // closed connection itself and closes it afterwards, so no explicit Open is needed.
            DataTable dataTable = null;

            try {
                // Same impersonation wrapping as Connect, so MSSQL domain-authentication queries
                // run under the configured domain account.
                if (Configuration.Type == DataSourceType.MSSQL &&
                    Configuration.SQLConfiguration.AuthenticationType == SQLServerAuthenticationType.DomainAuth) {
                    using (Impersonator.RevertToAppPool()) {
                        using (new Impersonator(Configuration.SQLConfiguration.UserName,
                                                Configuration.SQLConfiguration.DomainName,
                                                Configuration.SQLConfiguration.Password)) {
                            using (var connection = CreateConnection()) {
                                using (var command = connection.CreateCommand()) {
                                    command.CommandText = query;
                                    using (var adapter = CreateDataAdapter()) {

                                    // The command is created from the connection, so it is bound
                                    // to it; the adapter uses it as SelectCommand, and all three
                                    // are disposed when the call ends.
                                    adapter.SelectCommand = command;
                                    dataTable = new DataTable();
                                    adapter.Fill(dataTable);

                                    }
                                }
                            }
                        }
                    }
                } else {
                    using (var connection = CreateConnection()) {
                        using (var command = connection.CreateCommand()) {
                            command.CommandText = query;
                            using (var adapter = CreateDataAdapter()) {

                            adapter.SelectCommand = command;
                            dataTable = new DataTable();
                            adapter.Fill(dataTable);

                            }
                        }
                    }
                }

            } catch (Exception ex) {
                // Every failure, impersonation and SQL errors alike, is rethrown as
                // WeltetiaDataSourceException with only the message and no inner exception.
                // Messages over 250 characters are cut to 247 characters plus '...', which is
                // exactly 250.
                var exceptionMessage = ex.Message;
                if (exceptionMessage.Length > 250) {
                    exceptionMessage = exceptionMessage.Substring(0, 247) + "...";
                }
                throw new WeltetiaDataSourceException(exceptionMessage);
            }
            // A successful call returns a table, possibly with zero rows; every failure path
            // throws instead of returning the initial null.
            return dataTable;
        }

        protected string GetConnectionString() {
            if (Configuration.SQLConfiguration == null) {
                throw new WeltetiaDataSourceException(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Exception_ConfigurationNull"));
            }

            // MSSQL domain and Windows authentication both use integrated security, so no
            // credentials are placed in the string; for domain authentication the impersonation in
            // RetrieveData and Connect provides the identity.
            if (Configuration.Type == DataSourceType.MSSQL &&
                (Configuration.SQLConfiguration.AuthenticationType == SQLServerAuthenticationType.DomainAuth ||
                 Configuration.SQLConfiguration.AuthenticationType == SQLServerAuthenticationType.WindowsAuth)) {
                return string.Format("Integrated Security=SSPI;Persist Security Info=False;{0};", Configuration.SQLConfiguration.GetConnectionPart());
            }

            // All other cases append the configured user name and password after the connection
            // part, separated by semicolons.
            return string.Format("{0}; User ID={1}; Password={2};", Configuration.SQLConfiguration.GetConnectionPart(), Configuration.SQLConfiguration.UserName, Configuration.SQLConfiguration.Password);
        }

        protected Boolean ContainsSqlDateFunction(string sql) {
            // Padding with spaces lets a function at the very start match ' YEAR('. The check is
            // case-sensitive and needs a space before the name, so 'year(' and '(YEAR(' are not
            // detected.
            sql = String.Format(" {0} ", sql);
            return sql.Contains(" YEAR(") || sql.Contains(" MONTH(") || sql.Contains(" DAY(") || sql.Contains(" DATEPART(");
        }


        #region Utilties

        private string BuildGroupByViewFields() {
            // Group columns come first, then one aliased aggregate per group value. Example:
            // grouping by Region with a Sum of Amount shown as Total gives 'Region, sum(Amount) as
            // Total', with each name formatted.
            var fieldBuilder = new StringBuilder();
            fieldBuilder.AppendFormat("{0}", GetGroupingColumnName());

            foreach (var groupByValue in Configuration.GroupOperation.GroupValues) {
                // GroupByFunction values other than the five listed here add no column.
                switch (groupByValue.GroupByFunction) {
                    case GroupByFunctions.Min:
                    case GroupByFunctions.Max:
                    case GroupByFunctions.Sum:
                    case GroupByFunctions.Count:
                        // The lowercased enum name is used as the SQL function name: min, max, sum
                        // or count.
                        fieldBuilder.AppendFormat(", {2}({0}) as {1}",
                                                  GetFormattedColumnName(groupByValue.ColumnName),
                                                  GetFormattedColumnName(groupByValue.DisplayName),
                                                  groupByValue.GroupByFunction.ToString().ToLower());
                        break;

                    case GroupByFunctions.Average:
                        if (Configuration.Type == DataSourceType.Oracle) {
                            // On Oracle, averages are rounded to 25 decimal places; other
                            // providers return avg unchanged.
                            fieldBuilder.AppendFormat(", ROUND(avg({0}), 25) as {1}",
                                                   GetFormattedColumnName(groupByValue.ColumnName),
                                                   GetFormattedColumnName(groupByValue.DisplayName));
                        } else {
                            fieldBuilder.AppendFormat(", avg({0}) as {1}",
                                                  GetFormattedColumnName(groupByValue.ColumnName),
                                                  GetFormattedColumnName(groupByValue.DisplayName));
                        }
                        break;
                }
            }

            return fieldBuilder.ToString();
        }

        private string GetGroupingColumnName() {
            var fieldBuilder = new StringBuilder();
            foreach (var groupByColumn in Configuration.GroupOperation.GroupByColumns) {
                if (groupByColumn.GroupDatesPart == GroupDatesPart.None) {
                    fieldBuilder.AppendFormat("{0}, ", GetFormattedColumnName(groupByColumn.ColumnName));
                } else {
                    // The dialect's date-part format receives the formatted column name in both
                    // placeholders.
                    fieldBuilder.AppendFormat(GetDateGroupField(groupByColumn.GroupDatesPart), GetFormattedColumnName(groupByColumn.ColumnName), GetFormattedColumnName(groupByColumn.ColumnName)).Append(", ");
                }
            }

            // The trailing ', ' is cut. With no group-by columns the result is empty, and
            // GetDataFromStorage strips the comma that then leads the field list.
            return fieldBuilder.Length != 0 ? fieldBuilder.ToString().Substring(0, fieldBuilder.Length - 2) : String.Empty;
        }

        private string GetGroupBySqlQuery(string source, GroupByOperations groupOperation, out string orderBy) {
            // Without group-by columns, both clauses are empty and the SQL carries only the
            // aggregates.
            if (groupOperation.GroupByColumns == null || groupOperation.GroupByColumns.Count == 0) {
                orderBy = String.Empty;
                return String.Empty;
            }

            string columnFormat;
            var whereQueryBuilder = new StringBuilder();
            var orderByQueryBuilder = new StringBuilder();

            // whereQueryBuilder collects the group by clause, and orderByQueryBuilder collects the
            // matching order by.
            whereQueryBuilder.Append("group by ");
            orderByQueryBuilder.Append("order by ");

            foreach (var groupByColumn in groupOperation.GroupByColumns) {
                switch (groupByColumn.GroupDatesPart) {
                    case GroupDatesPart.Day:
                    case GroupDatesPart.Month:
                    case GroupDatesPart.Quarter:
                    case GroupDatesPart.Year:
                    case GroupDatesPart.HalfYear:
                    case GroupDatesPart.Hour:
                    case GroupDatesPart.Minute:
                        // Date parts group by the dialect expression, and columnFormat comes back
                        // as that part's order-by format.
                        whereQueryBuilder.AppendFormat(GetDateGroupByFunc(groupByColumn.GroupDatesPart, out columnFormat), GetFormattedColumnName(groupByColumn.ColumnName)).Append(", ");
                        break;
                    default:
                        whereQueryBuilder.AppendFormat("{0}, ", GetFormattedColumnName(groupByColumn.ColumnName));
                        // A plain column orders by itself; on Oracle it is qualified with the
                        // source name through {1}.
                        columnFormat = (Configuration.Type == DataSourceType.Oracle) ? "{1}.{0}" : "{0}";
                        break;
                }

                // An empty order-by format leaves the column out of the order by while it stays in
                // the group by.
                if (!String.IsNullOrEmpty(columnFormat)) {
                    if (Configuration.Type == DataSourceType.Oracle) {
                        columnFormat = string.Format(columnFormat, GetFormattedColumnName(groupByColumn.ColumnName), GetFormattedColumnName(source));
                    } else {
                        columnFormat = string.Format(columnFormat, GetFormattedColumnName(groupByColumn.ColumnName));
                    }

                    orderByQueryBuilder.AppendFormat("{0}, ", columnFormat);
                }

            }

            // Both clauses drop their trailing ', '. Example: Region (no date part) and OrderDate
            // by Year give 'group by Region, <year expression>' and 'order by Region, <year order
            // format>'.
            orderBy = orderByQueryBuilder.ToString().Substring(0, orderByQueryBuilder.Length - 2);
            return whereQueryBuilder.ToString().Substring(0, whereQueryBuilder.Length - 2);
        }

        private string BuildOrderByQuery(IList<SortOperation> sortOperations, GroupByOperations groupOperation) {
            if (sortOperations == null || sortOperations.Count == 0) {
                return String.Empty;
            }

            // A sort column that matches an aggregate's source column exactly (case-sensitive) is
            // replaced by that aggregate's display name, the alias that grouped queries select.
            Func<String, String> getActualColumnName = columnName => {
                if (groupOperation == null || groupOperation.GroupValues == null || groupOperation.GroupValues.Count == 0) {
                    return columnName;
                }
                var actualCelumn = groupOperation.GroupValues.FirstOrDefault(x => (x.ColumnName.Equals(columnName)));
                if (actualCelumn != null) {
                    return actualCelumn.DisplayName;
                }
                return columnName;
            };

            var whereQueryBuilder = new StringBuilder();
            whereQueryBuilder.Append("order by ");
            foreach (var sortOperation in sortOperations) {
                // Any sort order other than Descending is written as asc; entries are joined by ',
                // ' and the final separator is removed below.
                whereQueryBuilder.AppendFormat("{0} {1}, ",
                                               GetFormattedColumnName(getActualColumnName(sortOperation.ColumnName)),
                                               sortOperation.SortOrder == SortOrder.Descending ? "desc" : "asc");
            }

            return whereQueryBuilder.ToString().Substring(0, whereQueryBuilder.Length - 2);
        }

        private string BuildCombinedWhereFilter(string filterQuery, IList<ConsumedConnectionInformation> consumedWebPartConnection) {
            // Joins the configured filter and the consumer filter with AND behind one where.
            // Example: filter 'A = 1' and one consumer give ' where A = 1 AND ((...))'; with
            // neither part the result is an empty string.
            var filterCondition = new StringBuilder();
            filterCondition.Append(" where ");
            if (!String.IsNullOrEmpty(filterQuery)) {
                filterCondition.Append(filterQuery).Append(" AND ");
            }

            if (consumedWebPartConnection != null && consumedWebPartConnection.Count > 0) {
                filterCondition.Append("(").Append(CreateConsumerFilter(consumedWebPartConnection)).Append(")").Append(" AND ");
            }

            // Trimmed text equal to 'where' means nothing was appended. Otherwise the last five
            // characters, ' AND ', are removed, and TrimEnd with an empty array removes trailing
            // whitespace.
            return filterCondition.ToString().Trim().Equals("where", StringComparison.OrdinalIgnoreCase) ? String.Empty : filterCondition.ToString().Substring(0, filterCondition.Length - 5).TrimEnd(new char[] { });
        }

        private string CreateConsumerFilter(IList<ConsumedConnectionInformation> consumedWebPartConnection) {
            if (consumedWebPartConnection == null || consumedWebPartConnection.Count == 0) {
                return String.Empty;
            }

            // GetAllColumns queries the source on each call; the matched column's type decides
            // whether values are written as numbers or quoted text.
            var allFields = GetAllColumns();
            var filterStringBuilder = new StringBuilder();
            filterStringBuilder.Append("(");
            foreach (var connection in consumedWebPartConnection) {
                // Field names are matched ignoring case, and the consumer's spelling is the one
                // written into the SQL.
                var filterColumn = allFields.FirstOrDefault(x => (x.ColumnName.Equals(connection.ConsumerField, StringComparison.OrdinalIgnoreCase)));
                // A multi-valued connection becomes one OR group; an empty value list yields '(1 =
                // 1)', which leaves that connection unrestricted.
                if (connection.ConsumerConnectionType == ConsumedConnectionInformation.ConnectionType.MultiValued) {
                    filterStringBuilder.Append("(");
                    // '1 = 1 or ' keeps the group non-empty, so the four-character removal below
                    // cuts only its trailing ' or '.
                    if (connection.ConsumedMultiValue.Count == 0) filterStringBuilder.Append("1 = 1 or ");
                    foreach (var value in connection.ConsumedMultiValue) {
                        if (filterColumn.IsNumeric()) {
                            // For numeric columns an empty value matches NULL only; any other
                            // value goes through ToSqlNumber.
                            if (string.IsNullOrEmpty(value)) {
                                filterStringBuilder.AppendFormat("{0} is null or ",
                                                                 GetFormattedColumnName(connection.ConsumerField));
                            } else {
                                filterStringBuilder.AppendFormat("{0} = {1} or ",
                                                                 GetFormattedColumnName(connection.ConsumerField),
                                                                 ToSqlNumber(value));
                            }
                        } else {
                            if (string.IsNullOrEmpty(value)) {
                                // For text columns an empty value matches both NULL and the empty
                                // string.
                                filterStringBuilder.AppendFormat("{0} is null or {0} = '' or ",
                                                                 GetFormattedColumnName(connection.ConsumerField));
                            } else {
                                filterStringBuilder.AppendFormat("{0} = '{1}' or ",
                                                                 GetFormattedColumnName(connection.ConsumerField),
                                                                 ToSqlText(value));
                            }
                        }
                    }

                    // Drops the final ' or ' and closes the group. Example: text field Region with
                    // values East and '' gives '(Region = 'East' or Region is null or Region = '')
                    // and '.
                    filterStringBuilder.Remove(filterStringBuilder.Length - 4, 4).Append(") and ");
                } else {
                    if (filterColumn.IsNumeric()) {
                        // A single value follows the same rules as a multi-valued item; a null
                        // Value counts as empty.
                        if (connection.Value == null || string.IsNullOrEmpty(connection.Value.ToString())) {
                            filterStringBuilder.AppendFormat("({0} is null) and ",
                                                             GetFormattedColumnName(connection.ConsumerField));
                        } else {
                            filterStringBuilder.AppendFormat("({0} = {1}) and ",
                                                             GetFormattedColumnName(connection.ConsumerField),
                                                             ToSqlNumber(connection.Value));
                        }
                    } else {
                        if (connection.Value == null || string.IsNullOrEmpty(connection.Value.ToString())) {
                            filterStringBuilder.AppendFormat("({0} is null or {0} = '') and ",
                                                             GetFormattedColumnName(connection.ConsumerField));
                        } else {
                            filterStringBuilder.AppendFormat("({0} = '{1}') and ",
                                                             GetFormattedColumnName(connection.ConsumerField),
                                                             ToSqlText(connection.Value));
                        }
                    }
                }
            }

            // Drops the last ' and ' and closes the outer parenthesis, so each connection adds one
            // parenthesised group and all groups are joined with and.
            return filterStringBuilder.Remove(filterStringBuilder.Length - 5, 5).Append(")").ToString();
        }

        private static string ToSqlText(object value) {
            // Formats with the invariant culture and doubles every single quote, so it's becomes
            // it''s and stays inside its quoted literal.
            return Convert.ToString(value, CultureInfo.InvariantCulture).Replace("'", "''");
        }

        private static string ToSqlNumber(object value) {
            // Text that parses as a float in the invariant culture is written bare, so ' 12.5 '
            // becomes 12.5 and 1e3 stays 1e3. '1,000' fails because NumberStyles.Float allows no
            // thousands separator, so it is written as the quoted text '1,000'.
            var text = Convert.ToString(value, CultureInfo.InvariantCulture);
            double number;
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? text.Trim() : "'" + ToSqlText(text) + "'";
        }

        private string GetOrclTopSmallPercentQuery() {
            // Keeps round(TopValue/100 × total) rows, but at least one; total counts the rows of
            // the wrapped statement. Example: TopValue 3 on 10 rows gives round(0.3) = 0, so the
            // case yields 1, while 50 rows give round(1.5) = 2.
            return @"select * from ({0}) where rownum <= case round(" + ((Configuration.TopOperation.TopValue / 100.0)).ToString(CultureInfo.InvariantCulture) + @" * (select count(1) from ({0}))) when 0 then 1 else round(" + ((Configuration.TopOperation.TopValue / 100.0)).ToString(CultureInfo.InvariantCulture) + @" * (select count(1) from ({0}))) end";
        }
         
        private void CheckCustomQuery(string query) {
            // Lowercases and pads the text, then turns line breaks, tabs, parentheses, semicolons,
            // slashes and asterisks into spaces. Example: 'select 1;drop table t' becomes ' select
            // 1 drop table t ' and matches ' drop '.
            var sqlQuery = string.Format(" {0} ", query).ToLowerInvariant();
            foreach (var separator in new[] { '\r', '\n', '\t', '(', ')', ';', '/', '*' }) {
                sqlQuery = sqlQuery.Replace(separator, ' ');
            }
            // Keywords match only as whole space-delimited words, so identifiers such as
            // updated_at or deleted do not match.
            var isForbidden = sqlQuery.Contains(" delete ") || sqlQuery.Contains(" drop ") ||
                              sqlQuery.Contains(" alter ") || sqlQuery.Contains(" update ") ||
                              sqlQuery.Contains(" create ") || sqlQuery.Contains(" insert ") ||
                              sqlQuery.Contains(" truncate ") || sqlQuery.Contains(" merge ") ||
                              sqlQuery.Contains(" exec ") || sqlQuery.Contains(" execute ");
            if (isForbidden) {
                throw new ArgumentException(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("WPArguemntErrorInvalidQuery"));
            }
        }

        private DataTable GetCustomQueryData(String query) {
            string tempQuery;
            // Tries cheaper variants of the query before running it in full; GetAllColumns keeps
            // only the schema of whichever one succeeds first.
            try {
                // The first attempt rewrites 'select ' as 'select top 1 ', matched ignoring case.
                tempQuery = query.FastReplace("select ", "select top 1 ", StringComparison.OrdinalIgnoreCase);
                return GetCustomQueryColumns(tempQuery);
            } catch (ArgumentException ex) {
                if (ex.Message.Contains(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("WPIrregularQueryStringError"), StringComparison.OrdinalIgnoreCase)) {
                    throw new ArgumentException(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Exception_IrregularQueryString"));
                }
            } catch {
            }

            try {
                // The second attempt rewrites 'select distinct ' as 'select top 1 ', dropping
                // distinct. This covers queries where the first rewrite left 'top 1 distinct', a
                // keyword order T-SQL does not accept.
                tempQuery = query.FastReplace("select distinct ", "select top 1 ", StringComparison.OrdinalIgnoreCase);
                return GetCustomQueryColumns(tempQuery);
            } catch (ArgumentException ex) {
                if (ex.Message.Contains(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("WPIrregularQueryStringError"), StringComparison.OrdinalIgnoreCase)) {
                    throw new ArgumentException(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Exception_IrregularQueryString"));
                }
            } catch {
                //last case we are try with order by
            }

            try {
                // The third attempt keeps the text up to and including the space before ' order by
                // '; a query without an order by skips to the full run.
                var index = query.IndexOf(" order by ", StringComparison.OrdinalIgnoreCase);
                if (index >= 0) {
                    tempQuery = query.Substring(0, index + 1);
                    return GetCustomQueryColumns(tempQuery);
                }
            } catch (ArgumentException ex) {
                if (ex.Message.Contains(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("WPIrregularQueryStringError"), StringComparison.OrdinalIgnoreCase)) {
                    throw new ArgumentException(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Exception_IrregularQueryString"));
                }
            } catch {
            }
            // The unmodified query runs last, and its exceptions, including a forbidden-keyword
            // ArgumentException, reach the caller.
            return GetCustomQueryColumns(query);
        }

        private DataTable GetCustomQueryColumns(String query) {
            // Every probe is screened before it runs, the same as the full query.
            CheckCustomQuery(query);
            return RetrieveData(query);
        }
        
        /// <summary>
        /// Builds the view fields.
        /// </summary>
        /// <param name="viewFields">The view fields.</param>
        private String BuildViewFields(IList<String> viewFields) {
            var fieldBuilder = new StringBuilder();
            // With no fields, ' *  ' loses its last two spaces and becomes ' *'. Otherwise each
            // formatted name gets ', ' and the last one is removed, so A and B give 'A, B'.
            if (viewFields == null || viewFields.Count == 0) {
                fieldBuilder.Append(" *  ");
            } else {
                foreach (var viewField in viewFields) {
                    fieldBuilder.Append(GetFormattedColumnName(viewField)).Append(", ");
                }
            }

            return fieldBuilder.Remove(fieldBuilder.Length - 2, 2).ToString();
        }

        #endregion

        #region Tables/Views

        public IEnumerable<KeyValuePair<String, String>> GetSQLTables() {
            // The listing query runs at call time. The projection into Name/Value pairs is
            // deferred until enumeration and throws there if either column is missing.
            var sqlTables = RetrieveData(RetrieveSQLTablesQuery);
            return (from DataRow row in sqlTables.AsEnumerable()
                    select new KeyValuePair<string, string>(row["Name"].ToString(), row["Value"].ToString()));
        }

        public IEnumerable<KeyValuePair<String, String>> GetSQLViews() {
            // Same deferred Name/Value projection as GetSQLTables, over the dialect's view-listing
            // query.
            var sqlTables = RetrieveData(RetrieveSQLViewsQuery);
            return (from DataRow row in sqlTables.AsEnumerable()
                    select new KeyValuePair<string, string>(row["Name"].ToString(), row["Value"].ToString()));
        }

        #endregion
    }
}
