/*
 * Builds SQL from a provider configuration, runs it through a connection and data adapter that
 * subclasses supply, and reshapes the resulting DataTable for charts. An entity or SQL view source
 * gets its select, where, group by, order by and top clauses assembled as text, so most grouping
 * runs in the database. A free-form custom query is instead run whole and then filtered, grouped,
 * sorted and trimmed in memory. The abstract members supply dialect pieces such as column listing,
 * top clauses, date grouping functions and the drill-down date filter. Every query passes through
 * RetrieveData, which picks a direct or impersonated connection from the Winauthentication setting
 * and drops byte[] columns.
 */
namespace Weltetia.Charts.Business.Providers.Base
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Data.SqlClient;
    using System.Data.SqlTypes;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;

    using Weltetia.Charts.Business.Helpers;
    using Weltetia.Charts.Business.OperationProviders;
    using Weltetia.Charts.Business.ProviderResponse;
    using Weltetia.Charts.DAL;
    using Weltetia.Charts.DAL.Charts;
    using Weltetia.Charts.DAL.Operations;
    using Weltetia.Charts.DAL.Providers;
    using Weltetia.Common.Utils;
    using Weltetia.Common.Utils.Extension;
    using Impersonator = Weltetia.Data.Sources.Components.Impersonator;
    using LogonType = Weltetia.Data.Sources.Components.LogonType;
    using LogonProvider = Weltetia.Data.Sources.Components.LogonProvider;
    using Weltetia.Data.Sources;

    /// <summary>
    /// Derived classes provide the dialect-specific SQL fragments and ADO.NET objects. Several
    /// methods here read the shared Configuration instead of taking arguments, and drill-down
    /// briefly writes to Configuration.GroupBy, so one instance should serve one call at a time.
    /// </summary>
    public abstract class SqlDataProvider : DataProviderBase
    {
        /// <summary>
        /// Format string whose {0} receives the entity or view name in GetColumns. Only the schema
        /// of its result is used: GetColumns discards the first row and reads the columns.
        /// </summary>
        protected abstract string GetColumnsQuery { get; }

        /// <summary>
        /// Must return columns named Name and Value holding strings, because GetEntities casts both
        /// with (string); a DBNull or non-string value in either makes the cast throw.
        /// </summary>
        protected abstract string GetEntitiesQuery { get; }

        /// <summary>
        /// Same contract as GetEntitiesQuery: Name and Value string columns, read by GetSQLViews.
        /// </summary>
        protected abstract string GetSQLViewsQuery { get; }

        /// <summary>
        /// Connect calls Open on the result, and RetrieveData lets DbDataAdapter.Fill open it, so
        /// the connection must come back closed. Both callers dispose it through using.
        /// </summary>
        protected abstract DbConnection CreateConnection();

        /// <summary>
        /// A fresh adapter is requested per query; RetrieveData sets its SelectCommand, calls Fill
        /// and disposes it.
        /// </summary>
        protected abstract DbDataAdapter CreateDataAdapter();

        protected abstract DbParameter CreateParameter();

        /// <summary>
        /// Produces the select list from field names. The second GetDataFromStorage overload passes
        /// null when selected fields are not wanted, so implementations must accept null. The
        /// result is placed directly after 'select ' and any MSSQL top prefix.
        /// </summary>
        protected abstract string BuildViewFields(IList<string> viewFields);

        /// <summary>
        /// Read two ways by dialect. For MSSQL its text is inserted right after 'select ' as a
        /// prefix. For Oracle it is a format string whose {0} receives the whole built query.
        /// </summary>
        protected abstract string GetTopQuery();

        protected abstract string GetSplitByQuery(
            string source, string where, string splitByFunction, string top, Categories categories);

        /// <summary>
        /// Returns a group-by format whose {0} takes the formatted grouping column, and sets
        /// OrderBy to an order format. GetGroupBySqlQuery fills that format with the column first,
        /// then the direction: {0} column and {1} direction, or for Oracle {0} column, {1} source
        /// and {2} direction.
        /// </summary>
        protected abstract string GetDateGroupByFunc(GroupDatesPart datePart, out string OrderBy);

        /// <summary>
        /// Format string whose {0} takes the formatted column, yielding the select expression for a
        /// date part. GetGroupingColumnName then aliases it back to the column's own name.
        /// </summary>
        protected abstract string GetDateGroupField(GroupDatesPart datePart);

        /// <summary>
        /// Condition text added, in parentheses, to every combined where filter while
        /// GroupBy.FilterGroupDateType is not None.
        /// </summary>
        protected abstract string CreateDrillDownDateFilter();

        protected abstract string GetSubQueryFormat();
        /// <summary>
        /// Created once in the constructor with this provider. BuildWehereQuery and
        /// BuildFilterQuery reach it through OperationProvider to turn each filter operation into
        /// condition text.
        /// </summary>
        private readonly DataTableOperationProvider _operationProvider;
        /// <summary>
        /// Message of the ArgumentException that RetrieveData throws when a query fails while no
        /// custom Query is configured. GetCustomQueryData also throws it when a probe's error text
        /// matches the localized irregular-query message.
        /// </summary>
        private const string CUSTOM_QUERY_ERROR =
            "You provided an irregular query string. Please use a different query string and try again.";

        public SqlDataProvider(ProviderConfiguration configuration)
            : base(configuration)
        {
            this._operationProvider = new DataTableOperationProvider(this);
        }

        /// <summary>
        /// Returns the DataTableOperationProvider built in the constructor; the filter builders
        /// here call ProcessOperation, GetCombineOperation and GetOrOperation through it.
        /// </summary>
        protected override OperationProvider OperationProvider
        {
            get
            {
                return _operationProvider;
            }
        }

        /// <summary>
        /// Gets column definitions by running a query and keeping only the schema of the returned
        /// table. Entity and view sources format GetColumnsQuery with the source name. A custom
        /// query is probed by GetCustomQueryData, and DataTable.Clone copies its structure without
        /// rows. Either way the result comes from ConvertDataColumnToDataColumnDefenition over the
        /// table's Columns.
        /// </summary>
        public override IList<DataColumnDefinition> GetColumns()
        {
            var getColumnsQuery = string.Empty;
            DataTable columns;
            // Precedence: a non-empty Entity wins over SQLView. With both empty, the placeholder
            // becomes an empty string.
            if (string.IsNullOrEmpty(this.Configuration.Query))
            {
                if (string.IsNullOrEmpty(this.Configuration.Entity))
                {
                    if (!string.IsNullOrEmpty(this.Configuration.SQLView))
                    {
                        getColumnsQuery = this.Configuration.SQLView;
                    }
                }
                else
                {
                    getColumnsQuery = this.Configuration.Entity;
                }

                var columnsQuery = string.Format(this.GetColumnsQuery, getColumnsQuery);
                columns = this.RetrieveData(columnsQuery, false);
            }
            else
            {
                // QueryVariables come first, joined by one space. With QueryVariables 'A' and
                // Query 'B' the text is 'A B'; an empty QueryVariables leaves a leading space,
                // which is harmless.
                var queryString = string.Format("{0} {1}", this.Configuration.QueryVariables, this.Configuration.Query);
                columns = this.GetCustomQueryData(queryString).Clone();
            }

            // Only the schema is converted, so removing a row does not change the definitions. The
            // Count guard avoids an exception on an empty result, which is always the case after
            // Clone.
            if (columns.Rows.Count > 0)
            {
                columns.Rows.RemoveAt(0);
            }

            return this.ConvertDataColumnToDataColumnDefenition(columns.Columns);
        }

        /// <summary>
        /// Chooses the columns a chart shows by testing four cases in order: split grouping,
        /// dynamic filter with grouping, plain grouping, then the view-field list. The first two
        /// run the full GetDataFromStorage query to see the real result columns, so they cost a
        /// database round trip. Grouped and aggregated columns are looked up in the GetColumns
        /// dictionary by name, so they must exist in the source schema.
        /// </summary>
        public override IList<DataColumnDefinition> GetColumnsToView(
            ChartConfiguration ChartConfiguration, bool IsDynamicFilter)
        {
            var availableColumns = this.GetColumns();
            var dictionary = this.GetColumnsAsDictionary(availableColumns);

            if (this.Configuration.GroupBy.Enabled() && this.Configuration.GroupBy.SplitEnabled())
            {
                var group = this.Configuration.GroupBy;

                // Every split result column except the group column is reported as System.Double,
                // with its name as caption. The second Where ignores the column, so a
                // configuration without aggregate functions yields an empty list before the group
                // column is added.
                var availableColumnList =
                    GetDataFromStorage(ChartConfiguration, null).Columns.OfType<DataColumn>()
                        .Select(column => new DataColumnDefinition(column.ColumnName, "System.Double", column.ColumnName))
                        .Where(def => def.ColumnName != group.ColumnName)
                        .Where(def => group.Functions.Count > 0)
                        .ToList();
                // The group column goes first, typed from the source schema, unless
                // IsAggregateOnly says the grouping has no category column.
                if (this.IsAggregateOnly(group.ColumnName) == false)
                {
                    availableColumnList.Insert(0, new DataColumnDefinition(group.ColumnName, dictionary[group.ColumnName]));
                }

                return availableColumnList;
            }

            // A dynamic filter on grouped data keeps each result column's own type, except for a
            // Date/Time group column whose reported type depends on the date part.
            if (IsDynamicFilter && this.Configuration.GroupBy.Enabled())
            {
                var group = this.Configuration.GroupBy;

                var availableColumnList =
                    GetDataFromStorage(ChartConfiguration, null).Columns.OfType<DataColumn>()
                        .Select(
                            column =>
                            {
                                // Year grouping yields numbers, so it is reported as
                                // System.Double. None and Day keep the result column's type. Every
                                // other part, such as Month or Quarter, is reported as
                                // System.String.
                                if (group.ColumnName == column.ColumnName && dictionary[group.ColumnName] == "Date/Time")
                                {
                                    switch (this.Configuration.GroupBy.GroupDatesBy)
                                    {
                                        case GroupDatesPart.Year:
                                            return new DataColumnDefinition(column.ColumnName, "System.Double", column.Caption);
                                        case GroupDatesPart.None:
                                        case GroupDatesPart.Day:
                                            return new DataColumnDefinition(column.ColumnName, column.DataType.FullName, column.Caption);
                                        default:
                                            return new DataColumnDefinition(column.ColumnName, "System.String", column.Caption);
                                    }
                                }
                                else
                                {
                                    return new DataColumnDefinition(column.ColumnName, column.DataType.FullName, column.Caption);
                                }
                            }).ToList();
                return availableColumnList;
            }

            // Plain grouping needs no query: one definition per aggregate, typed by its source
            // column and captioned with its DisplayName.
            if (this.Configuration.GroupBy.Enabled())
            {
                var group = this.Configuration.GroupBy;

                var availableColumnList =
                    group.Functions.Select(i => new DataColumnDefinition(i.ColumnName, dictionary[i.ColumnName], i.DisplayName)).ToList();
                if (this.IsAggregateOnly(group.ColumnName) == false)
                {
                    availableColumnList.Insert(0, new DataColumnDefinition(group.ColumnName, dictionary[group.ColumnName]));
                }
                

                return availableColumnList;
            }

            // No selected view fields means every available column is shown.
            if (this.Configuration.ViewFields.Count == 0)
            {
                return availableColumns;
            }

            // The result keeps GetColumns order, not the order of ViewFields.
            return
                availableColumns.Where(f => this.Configuration.ViewFields.Contains(f.ColumnName)).ToList();
        }

        /// <summary>
        /// Opens a connection once to test the settings. Winauthentication values True, False, 0, 1
        /// or empty connect directly. Value 2 connects inside a RevertToAppPool scope plus an
        /// Impersonator built from Login, Domain and Password. Any other value returns a failed
        /// InfoResponse without trying to connect.
        /// </summary>
        public override InfoResponse Connect(params object[] values)
        {
            const string ConnectionSucceeded = "Connection succeeded";
            if (
                this.Configuration.Winauthentication == "True" ||
                this.Configuration.Winauthentication == "False" ||
                this.Configuration.Winauthentication == "0" ||
                this.Configuration.Winauthentication == "1" ||
                string.IsNullOrEmpty(this.Configuration.Winauthentication))
            {
                using (var connection = this.CreateConnection())
                {
                    connection.Open();
                    return new InfoResponse(true, ConnectionSucceeded);
                }
            }

            if (this.Configuration.Winauthentication == "2")
            {
                // Using blocks dispose in reverse order: connection first, then the Impersonator,
                // then the RevertToAppPool scope.
                using (Impersonator.RevertToAppPool())
                using (
                    new Impersonator(
                        this.Configuration.Login, this.Configuration.Domain, this.Configuration.Password))
                {
                    using (var connection = this.CreateConnection())
                    {
                        connection.Open();
                        return new InfoResponse(
                            true, Weltetia.Charts.DAL.ChartsLocalizationHelper.Settings.GetLocalizedCommonString("WP_Charts_ConnectionSucceded"));
                    }
                }
            }

            return new InfoResponse(false, Weltetia.Charts.DAL.ChartsLocalizationHelper.Settings.GetLocalizedCommonString("WPConnectionToServerFailed"));
        }

        /// <summary>
        /// Maps each row of GetEntitiesQuery to an Entity from its Name and Value columns.
        /// </summary>
        public override IList<Entity> GetEntities()
        {
            return this.RetrieveData(this.GetEntitiesQuery, false).Rows.Cast<DataRow>().Select(
                row => new Entity((string)row["Name"], (string)row["Value"])).ToList();
        }

        /// <summary>
        /// Same mapping as GetEntities, over the rows of GetSQLViewsQuery.
        /// </summary>
        public override IList<Entity> GetSQLViews()
        {
            return this.RetrieveData(this.GetSQLViewsQuery, false).Rows.Cast<DataRow>().Select(
                row => new Entity((string)row["Name"], (string)row["Value"])).ToList();
        }

        /// <summary>
        /// Lists distinct values of a field for filter suggestions, capped at 500. Entity and view
        /// sources first count distinct non-null values and fetch the list only when the count is
        /// within the cap. A custom query runs whole and leaves the cap to GetDistinctElements.
        /// Exceeding the cap throws WeltetiaSuggestionLimitExceededException on both paths.
        /// </summary>
        protected override List<string> GetDataForSuggestion(string fieldName, ChartConfiguration chartConfig)
        {
            string queryCommand;
            string Storage;
            DataTable dataTable = null;
            if (string.IsNullOrEmpty(this.Configuration.Query))
            {
                queryCommand = "select count(distinct {0}) as TotalDistinct from {1} where {0} is not null";

                // The view is used only when Entity is empty, the same precedence as GetColumns.
                // If both are empty the from clause is empty and the query fails.
                if (!string.IsNullOrEmpty(this.Configuration.SQLView) && string.IsNullOrEmpty(this.Configuration.Entity))
                {
                    Storage = this.Configuration.SQLView;
                }
                else
                {
                    Storage = this.Configuration.Entity;
                }

                queryCommand = string.Format(queryCommand, this.GetFormattedColumnName(fieldName), Storage);
                dataTable = this.RetrieveData(queryCommand, false);
                long distinctCount;
                // A count query returns one row, so Rows[0] exists. When the count text does not
                // parse as a long, the localized unable-to-fetch message is thrown instead.
                if (long.TryParse(dataTable.Rows[0]["TotalDistinct"].ToString(), out distinctCount))
                {
                    // Example: 500 distinct values are listed; 501 throws the limit exception
                    // without running the second query.
                    if (distinctCount <= 500)
                    {
                        queryCommand = "select distinct {0} from {1} where {0} is not null order by {0}";
                        queryCommand = string.Format(
                        queryCommand,
                        this.GetFormattedColumnName(fieldName),
                        Storage);
                        dataTable = this.RetrieveData(queryCommand, false);
                        // Date grouping is applied in memory only when filtering on a chart field
                        // with an enabled GroupBy that groups dates. The suggestions then come
                        // from the table after DataTableHelper.ApplyGroupBy.
                        if (chartConfig.DynamicFilterConfiguration.FilterType == DynamicFilterType.FilterOnChartField
                            &&
                                    this.Configuration.GroupBy.Enabled()
                            &&
                                    this.Configuration.GroupBy.GroupDatesBy != GroupDatesPart.None)
                        {
                            dataTable = DataTableHelper.ApplyGroupBy(dataTable, this.Configuration.GroupBy, chartConfig);
                        }

                        // Values are read by fieldName, so the table, including one returned by
                        // ApplyGroupBy, must still have that column. Each value becomes trimmed
                        // text.
                        return dataTable.AsEnumerable().Select(x => x[fieldName].ToString().Trim()).ToList();
                    }
                    else
                    {
                        throw new WeltetiaSuggestionLimitExceededException();
                    }
                }

                throw new WeltetiaSuggestionLimitExceededException(Weltetia.Charts.DAL.ChartsLocalizationHelper.Settings.GetLocalizedCommonString("WPExceptionUnableTofetchDistCount"));
            }
            else
            {
                // The return value is not needed. The call exists for its ArgumentException on
                // blocked keywords, raised before the query runs.
                GetAllowedQuery(this.Configuration.QueryVariables + " " + this.Configuration.Query);
                queryCommand = this.Configuration.QueryVariables + " " + this.Configuration.Query;

                dataTable = this.RetrieveData(queryCommand, false);

                if (chartConfig.DynamicFilterConfiguration.FilterType == DynamicFilterType.FilterOnChartField
                            &&
                                    this.Configuration.GroupBy.Enabled()
                            &&
                                    this.Configuration.GroupBy.GroupDatesBy != GroupDatesPart.None)
                {
                    dataTable = DataTableHelper.ApplyGroupBy(dataTable, this.Configuration.GroupBy, chartConfig);
                }

                try
                {
                    // GetDistinctElements receives the same cap of 500. An
                    // ArgumentOutOfRangeException from it is reported as the suggestion limit
                    // exception, matching the entity path.
                    return dataTable.GetDistinctElements<string>(fieldName, 500);
                }
                catch (ArgumentOutOfRangeException)
                {
                    throw new WeltetiaSuggestionLimitExceededException();
                }
            }
        }

        /// <summary>
        /// Main chart query. Entity and view sources build 'select {top}{fields} from {source}
        /// {where} {group by} {order by}', and grouping runs in SQL unless it is split or empty
        /// records are requested. A custom query is fetched whole, then filters, web-part consumer
        /// conditions, grouping, sorting and top are applied in memory. consumedWebPartConnection
        /// may be null or empty.
        /// </summary>
        protected override DataTable GetDataFromStorage(
            ChartConfiguration ChartConfiguration, IList<ConnectionInformation> consumedWebPartConnection)
        {
            var source = string.Empty;
            var viewFields = string.Empty;
            var filterQuery = string.Empty;
            var orderByQuery = string.Empty;
            var GrpByQuery = string.Empty;
            string strTop = string.Empty;
            // The _isfielddrilldown setting switches SQL grouping, for this query only, to the
            // category column with no date part.
            var isDrillDown = ChartConfiguration.Settings.AttributeExists("_isfielddrilldown");
            DataTable dataTable;
            if (string.IsNullOrEmpty(this.Configuration.Query))
            {
                if (string.IsNullOrEmpty(this.Configuration.Entity))
                {
                    if (!string.IsNullOrEmpty(this.Configuration.SQLView))
                    {
                        source = this.Configuration.SQLView;
                    }
                }
                else
                {
                    source = this.Configuration.Entity;
                }

                // SQL grouping is skipped when the first filter asks for empty records. Those
                // records are added after the query and then grouped in memory further down. Split
                // grouping is never done in SQL here.
                if (this.Configuration.FilterOperations.Count <= 0 || !this.Configuration.FilterOperations[0].AddEmptyRecords)
                {
                    if (this.Configuration.GroupBy.Enabled() && !this.Configuration.GroupBy.SplitEnabled())
                    {
                        var GroupDatesBy = this.Configuration.GroupBy.GroupDatesBy;
                        var groupByClmName = this.Configuration.GroupBy.ColumnName;
                        // BuildGroupByViewFields and GetGroupBySqlQuery read GroupBy from the
                        // configuration rather than from parameters, so drill-down rewrites
                        // GroupDatesBy and ColumnName just before them. The saved values are put
                        // back right after both calls.
                        if (isDrillDown)
                        {
                            this.Configuration.GroupBy.GroupDatesBy = GroupDatesPart.None;
                            this.Configuration.GroupBy.ColumnName = ChartConfiguration.Categories.ColumnName;
                        }

                        viewFields = this.BuildGroupByViewFields();
                        // When the grouping expression is empty, the list starts with ', min(...)'
                        // or a similar item, so the leading comma is cut.
                        if (viewFields.StartsWith(",")) viewFields = viewFields.Substring(1);
                        GrpByQuery = this.GetGroupBySqlQuery(source, ChartConfiguration.Categories);

                        if (isDrillDown)
                        {
                            this.Configuration.GroupBy.GroupDatesBy = GroupDatesBy;
                            this.Configuration.GroupBy.ColumnName = groupByClmName;
                        }

                    }
                    else
                    {
                        viewFields = this.BuildViewFields(this.Configuration.ViewFields);
                    }
                }
                else
                {
                    viewFields = this.BuildViewFields(this.Configuration.ViewFields);
                }

                // An order by is built here only without grouping, since grouped queries get their
                // ordering from GetGroupBySqlQuery. It requires both SortColumn and Sort to be
                // set, and Sort must not be (None) in any letter case.
                if (!this.Configuration.GroupBy.Enabled() && !string.IsNullOrEmpty(ChartConfiguration.Categories.SortColumn) && !string.IsNullOrEmpty(ChartConfiguration.Categories.Sort) && !ChartConfiguration.Categories.Sort.Equals("(None)", StringComparison.OrdinalIgnoreCase))
                {
                    string Sort = ChartConfiguration.Categories.Sort;
                    // (None) was excluded above, so Sort becomes the direction with a leading
                    // space, for example 'desc' becomes ' desc'.
                    Sort = Sort == "(None)" ? string.Empty : " " + Sort;

                    var orderBy = ChartConfiguration.Categories.ColumnName;
                    var sortColumn = ChartConfiguration.Categories.SortColumn;
                    if (!string.IsNullOrEmpty(sortColumn))
                    {
                        orderBy = sortColumn;
                    }

                    // Example: SortColumn Sales with Sort desc gives ' order by ' + formatted
                    // Sales + ' desc'.
                    orderByQuery = string.IsNullOrEmpty(Sort)
                                    ? string.Empty
                                    : string.Format(" order by {0}{1}", this.GetFormattedColumnName(orderBy), Sort);
                }

                // BuildWehereQuery makes the condition text, ApplyParameters inlines parameter
                // values, and BuildCombinedWhereFilter adds ' where ' and ANDs in consumer and
                // drill-down date conditions. If all parts are empty, the where clause is an empty
                // string.
                filterQuery = this.BuildCombinedWhereFilter(
                    (string)this.ApplyParameters(this.BuildWehereQuery(ChartConfiguration)), consumedWebPartConnection);
                // The MSSQL top is a select prefix, while the Oracle top wraps the finished query.
                // Both are skipped for split grouping, because split results are trimmed in memory
                // after ApplySplitBy. They also need a positive TopValue and a TopFormat other
                // than None.
                if (this.Configuration.Type == ProviderType.MSSQL && this.Configuration.TopOperation != null)
                {
                    if ((!this.Configuration.GroupBy.Enabled() || !this.Configuration.GroupBy.SplitEnabled()) && this.Configuration.TopOperation.TopFormat != TopValueFormat.None && this.Configuration.TopOperation.TopValue > 0)
                    {
                        strTop = this.GetTopQuery();
                    }
                }

                // Placeholder {5} comes first, so the top text sits directly after 'select '.
                // Example: if GetTopQuery returned 'top 10 ', fields 'a,b' from T with no other
                // parts give 'select top 10 a,b from T   '.
                var queryCommand = string.Format(
                    "select {5}{0} from {1} {2} {3} {4}",
                    viewFields,
                    source,
                    filterQuery,
                    GrpByQuery,
                    orderByQuery, strTop);

                if (this.Configuration.Type == ProviderType.Oracle && this.Configuration.TopOperation != null)
                {
                    if ((!this.Configuration.GroupBy.Enabled() || !this.Configuration.GroupBy.SplitEnabled()) && this.Configuration.TopOperation.TopFormat != TopValueFormat.None && this.Configuration.TopOperation.TopValue > 0)
                    {
                        // For Oracle the whole select built above becomes {0} of the GetTopQuery
                        // format.
                        queryCommand = string.Format(this.GetTopQuery(), queryCommand);
                    }
                }

                // The isPreview flag only changes how RetrieveData rewords one kind of
                // SqlException.
                dataTable = this.RetrieveData(queryCommand, ChartConfiguration.Settings.AttributeExists("isPreview"));
                // Oracle fallback: when the top-wrapped query returns no rows, the plain select is
                // formatted again from the same parts and wrapped by GetOrclTopSmallPercentQuery.
                // That wrapper keeps at least one row when any exist.
                if (dataTable.Rows.Count == 0 && this.Configuration.Type == ProviderType.Oracle && this.Configuration.TopOperation != null)
                {
                    if ((!this.Configuration.GroupBy.Enabled() || !this.Configuration.GroupBy.SplitEnabled()) && this.Configuration.TopOperation.TopFormat != TopValueFormat.None && this.Configuration.TopOperation.TopValue > 0)
                    {
                        // queryCommand already holds the wrapped text, so the unwrapped select is
                        // rebuilt before the new wrap.
                        queryCommand = string.Format(
                            "select {5}{0} from {1} {2} {3} {4}",
                            viewFields,
                            source,
                            filterQuery,
                            GrpByQuery,
                            orderByQuery, strTop);
                        queryCommand = string.Format(this.GetOrclTopSmallPercentQuery(), queryCommand);
                        dataTable = this.RetrieveData(queryCommand, ChartConfiguration.Settings.AttributeExists("isPreview"));
                    }
                }

                // A second identical attempt runs if the table is still empty; it differs only in
                // passing isPreview as false.
                if (dataTable.Rows.Count == 0 && this.Configuration.Type == ProviderType.Oracle && this.Configuration.TopOperation != null)
                {
                    if ((!this.Configuration.GroupBy.Enabled() || !this.Configuration.GroupBy.SplitEnabled()) && this.Configuration.TopOperation.TopFormat != TopValueFormat.None && this.Configuration.TopOperation.TopValue > 0)
                    {
                        queryCommand = string.Format(
                            "select {5}{0} from {1} {2} {3} {4}",
                            viewFields,
                            source,
                            filterQuery,
                            GrpByQuery,
                            orderByQuery, strTop);
                        queryCommand = string.Format(this.GetOrclTopSmallPercentQuery(), queryCommand);
                        dataTable = this.RetrieveData(queryCommand, false);
                    }
                }

                // Empty records are added after the query using the first filter operation of a
                // time-based type (Last, Current, Range or CurrentLast). criteria is null when no
                // operation has such a type.
                if (this.Configuration.FilterOperations.Count > 0 && this.Configuration.FilterOperations[0].AddEmptyRecords)
                {
                    var criteria =
                        this.Configuration.FilterOperations
                            .FirstOrDefault(
                                x =>
                                x.Type == OperationType.Last || x.Type == OperationType.Current ||
                                x.Type == OperationType.Range || x.Type == OperationType.CurrentLast);

                    dataTable = AddEmptyRecords(dataTable, criteria);
                    if (this.Configuration.GroupBy.Enabled() && !this.Configuration.GroupBy.SplitEnabled())
                    {
                        // Non-split grouping, skipped in SQL for empty records, is done here in
                        // memory on the padded table.
                        dataTable = DataTableHelper.ApplyGroupBy(dataTable, this.Configuration.GroupBy, ChartConfiguration);
                    }
                }

                // SQL aliases aggregates by DisplayName, so those columns are renamed back to
                // ColumnName, with DisplayName kept as the caption. Lookups by source column name
                // then work. A column is left alone when the alias matches the name ignoring case
                // or is absent from the table.
                if (this.Configuration.GroupBy.Enabled())
                {
                    foreach (AggregateCase item in this.Configuration.GroupBy.Functions)
                    {
                        if (!string.IsNullOrEmpty(item.DisplayName) &&
                            !item.DisplayName.Equals(item.ColumnName, StringComparison.OrdinalIgnoreCase) &&
                            dataTable.Columns.Contains(item.DisplayName))
                        {
                            dataTable.Columns[item.DisplayName].Caption = item.DisplayName;
                            dataTable.Columns[item.DisplayName].ColumnName = item.ColumnName;
                        }
                    }
                }

                // Split grouping runs entirely in memory. Top is applied to the split rows,
                // because the SQL top was skipped for split. A Percentage top is first turned into
                // a row count by Utils.GetPercentageValue over the split row count.
                if (this.Configuration.GroupBy.Enabled() && this.Configuration.GroupBy.SplitEnabled())
                {
                    dataTable = DataTableHelper.ApplySplitBy(dataTable, this.Configuration.GroupBy, ChartConfiguration);
                    if (this.Configuration.TopOperation != null)
                    {
                        if (this.Configuration.TopOperation.TopFormat != TopValueFormat.None && this.Configuration.TopOperation.TopValue > 0)
                        {
                            int topValue = this.Configuration.TopOperation.TopValue;
                            if (this.Configuration.TopOperation.TopFormat == TopValueFormat.Percentage)
                            {
                                topValue = Utils.GetPercentageValue(dataTable.Rows.Count, this.Configuration.TopOperation.TopValue);
                            }

                            dataTable = dataTable.GetTopRows(topValue);
                        }
                    }
                }

                // When IsAggregateOnly holds, the result is pivoted into two columns, Fields and
                // Values, with one row per cell. Example: a single row with Total=10 and Avg=2
                // gives rows (Total, 10) and (Avg, 2). Columns added by name only are typed as
                // string.
                if (this.IsAggregateOnly(this.Configuration.GroupBy.ColumnName))
                {
                    var dtResult = new DataTable();
                    dtResult.Columns.Add("Fields");
                    dtResult.Columns.Add("Values");
                    foreach (DataRow row in dataTable.Rows)
                    {
                        foreach (DataColumn clm in dataTable.Columns)
                        {
                            dtResult.Rows.Add(clm.ColumnName, row[clm.ColumnName]);
                        }
                    }

                    return dtResult;
                }
            }
            else
            {
                // Custom query path: the text is checked by GetAllowedQuery, then run without any
                // SQL filtering or top.
                GetAllowedQuery(this.Configuration.QueryVariables + " " + this.Configuration.Query);
                source = this.Configuration.QueryVariables + " " + this.Configuration.Query;
                var dt = this.RetrieveData(source, ChartConfiguration.Settings.AttributeExists("isPreview"));

                string where = "";
                var DataTableOp = new DataTableOperations(this.Configuration);
                // The provider type on the operations object's configuration is set to Excel
                // before the filter text is built. The text is then used as a DataTable.Select
                // expression rather than as SQL.
                DataTableOp.Configuration.Type = ProviderType.Excel;
                where = DataTableOp.BuildFilter(ChartConfiguration.DynamicFilterConfiguration.FilterType == DynamicFilterType.FilterOnChartField);
                where = DataTableOp.ApplyParameter(where);

                // Without a configured filter, only consumer conditions, when present, select
                // rows. Otherwise the fetched table is used as is.
                if (string.IsNullOrEmpty(where))
                {
                    if (consumedWebPartConnection != null && consumedWebPartConnection.Count > 0)
                    {
                        // ModifyQueryForConsumer builds the Select expression from the
                        // connections. CopyRowsOrEmpty turns the selected rows back into a table,
                        // with dt passed in.
                        dataTable = dt.Select(this.ModifyQueryForConsumer(dt, consumedWebPartConnection)).CopyRowsOrEmpty(dt);
                    }
                    else
                    {
                        dataTable = dt;
                    }
                }
                else
                {
                    if (consumedWebPartConnection != null && consumedWebPartConnection.Count > 0)
                    {
                        where = "(" + where + ") AND " + this.ModifyQueryForConsumer(dt, consumedWebPartConnection);
                    }

                    // Example: filter 'A = 1' plus a consumer condition C gives the expression '(A
                    // = 1) AND C'.
                    dataTable = dt.Select(where).CopyRowsOrEmpty(dt);
                }

                if (this.Configuration.FilterOperations.Count > 0 && this.Configuration.FilterOperations[0].AddEmptyRecords)
                {
                    var criteria =
                        this.Configuration.FilterOperations
                            .FirstOrDefault(
                                x =>
                                x.Type == OperationType.Last || x.Type == OperationType.Current ||
                                x.Type == OperationType.Range || x.Type == OperationType.CurrentLast);

                    dataTable = AddEmptyRecords(dataTable, criteria);
                }

                // In-memory grouping is either split or plain. Without grouping, columns that were
                // not selected are removed instead.
                if (this.Configuration.GroupBy.Enabled())
                {
                    if (this.Configuration.GroupBy.SplitEnabled())
                    {
                        dataTable = DataTableHelper.ApplySplitBy(dataTable, this.Configuration.GroupBy, ChartConfiguration);
                    }
                    else
                    {
                        dataTable = DataTableHelper.ApplyGroupBy(dataTable, this.Configuration.GroupBy, ChartConfiguration);
                    }
                }
                else
                {
                    this.RemoveNotSelectedColumns(dataTable);
                }

                // Sorting needs the source schema from GetColumns, which probes the custom query
                // again, so this costs another database call.
                dataTable = this.SortDataTable(
                   ChartConfiguration.Categories.SortColumn, ChartConfiguration.Categories.Sort, ChartConfiguration.Categories.ColumnName, dataTable, this.GetColumns());

                // Top runs after sorting, so the first rows in sort order are kept. A Percentage
                // TopValue is converted by GetPercentageValue against the current row count.
                if (this.Configuration.TopOperation != null)
                {
                    if (this.Configuration.TopOperation.TopFormat != TopValueFormat.None && this.Configuration.TopOperation.TopValue > 0)
                    {
                        int topValue = this.Configuration.TopOperation.TopValue;
                        if (this.Configuration.TopOperation.TopFormat == TopValueFormat.Percentage)
                        {
                            topValue = Utils.GetPercentageValue(dataTable.Rows.Count, this.Configuration.TopOperation.TopValue);
                        }

                        dataTable = dataTable.GetTopRows(topValue);
                    }
                }
            }

            return dataTable;
        }

        /// <summary>
        /// Same pipeline as the other overload, with switches for partial data. includeFiltering
        /// adds the where or Select filter, includeGrouping enables grouping, includeSelectedFields
        /// limits columns, and includeTop applies top and sorting. This overload passes no consumer
        /// connections, does no drill-down rewrite and always runs queries with isPreview false.
        /// </summary>
        protected override DataTable GetDataFromStorage(
            bool includeFiltering, bool includeGrouping, bool includeSelectedFields, bool includeTop, ChartConfiguration ChartConfiguration)
        {
            var source = string.Empty;
            var viewFields = string.Empty;
            var filterQuery = string.Empty;
            var orderByQuery = string.Empty;
            var GrpByQuery = string.Empty;
            string strTop = string.Empty;
            DataTable dataTable;
            if (string.IsNullOrEmpty(this.Configuration.Query))
            {
                if (string.IsNullOrEmpty(this.Configuration.Entity))
                {
                    if (!string.IsNullOrEmpty(this.Configuration.SQLView))
                    {
                        source = this.Configuration.SQLView;
                    }
                }
                else
                {
                    source = this.Configuration.Entity;
                }

                if (includeSelectedFields)
                {
                    // SQL grouping needs includeGrouping, an enabled non-split GroupBy and no
                    // empty-record filter. With empty records the plain fields are fetched and
                    // grouped after AddEmptyRecords below.
                    if (includeGrouping && this.Configuration.GroupBy.Enabled() && !this.Configuration.GroupBy.SplitEnabled())
                    {
                        if (this.Configuration.FilterOperations.Count <= 0 || !this.Configuration.FilterOperations[0].AddEmptyRecords)
                        {
                            viewFields = this.BuildGroupByViewFields();
                            GrpByQuery = this.GetGroupBySqlQuery(source, ChartConfiguration.Categories);
                        }
                        else
                        {
                            viewFields = this.BuildViewFields(this.Configuration.ViewFields);
                        }
                    }
                    else
                    {
                        viewFields = this.BuildViewFields(this.Configuration.ViewFields);
                    }
                }
                else
                {
                    // Without selected fields, BuildViewFields receives null instead of the
                    // configured list.
                    viewFields = this.BuildViewFields(null);
                }

                // The leading-comma trim applies to every select list built here, not only the
                // grouped one.
                if (viewFields.StartsWith(",")) viewFields = viewFields.Substring(1);

                // This condition checks ChartConfiguration for null before reading its sort
                // settings; the rules otherwise match the other overload.
                if (!this.Configuration.GroupBy.Enabled() && ChartConfiguration != null && !string.IsNullOrEmpty(ChartConfiguration.Categories.SortColumn) && !string.IsNullOrEmpty(ChartConfiguration.Categories.Sort) && !ChartConfiguration.Categories.Sort.Equals("(None)", StringComparison.OrdinalIgnoreCase))
                {
                    string Sort = ChartConfiguration.Categories.Sort;
                    Sort = Sort == "(None)" ? string.Empty : " " + Sort;

                    var orderBy = ChartConfiguration.Categories.ColumnName;
                    var sortColumn = ChartConfiguration.Categories.SortColumn;
                    if (!string.IsNullOrEmpty(sortColumn))
                    {
                        orderBy = sortColumn;
                    }

                    orderByQuery = string.IsNullOrEmpty(Sort)
                                    ? string.Empty
                                    : string.Format(" order by {0}{1}", this.GetFormattedColumnName(orderBy), Sort);
                }
                // Only filters and the drill-down date condition reach the where clause here;
                // consumer connections are passed as null. With includeFiltering false, even the
                // date condition is left out.
                if (includeFiltering) filterQuery = this.BuildCombinedWhereFilter((string)this.ApplyParameters(this.BuildWehereQuery(ChartConfiguration)), null);

                if (includeTop && this.Configuration.Type == ProviderType.MSSQL && this.Configuration.TopOperation != null)
                {
                    if ((!this.Configuration.GroupBy.Enabled() || !this.Configuration.GroupBy.SplitEnabled()) && this.Configuration.TopOperation.TopFormat != TopValueFormat.None && this.Configuration.TopOperation.TopValue > 0)
                    {
                        strTop = this.GetTopQuery();
                    }
                }

                var queryCommand = string.Format(
                    "select {5}{0} from {1} {2} {3} {4}",
                    viewFields,
                    source,
                    filterQuery,
                    GrpByQuery,
                    orderByQuery, strTop);

                // Oracle top wrapping happens only when includeTop is set, under the same
                // TopOperation conditions as MSSQL.
                if (includeTop && this.Configuration.Type == ProviderType.Oracle && this.Configuration.TopOperation != null)
                {
                    if ((!this.Configuration.GroupBy.Enabled() || !this.Configuration.GroupBy.SplitEnabled()) && this.Configuration.TopOperation.TopFormat != TopValueFormat.None && this.Configuration.TopOperation.TopValue > 0)
                    {
                        queryCommand = string.Format(this.GetTopQuery(), queryCommand);
                    }
                }

                dataTable = this.RetrieveData(queryCommand, false);

                // A single Oracle fallback runs with GetOrclTopSmallPercentQuery when the topped
                // query returns nothing.
                if (includeTop && dataTable.Rows.Count == 0 && this.Configuration.Type == ProviderType.Oracle && this.Configuration.TopOperation != null)
                {
                    if ((!this.Configuration.GroupBy.Enabled() || !this.Configuration.GroupBy.SplitEnabled()) && this.Configuration.TopOperation.TopFormat != TopValueFormat.None && this.Configuration.TopOperation.TopValue > 0)
                    {
                        queryCommand = string.Format(
                            "select {5}{0} from {1} {2} {3} {4}",
                            viewFields,
                            source,
                            filterQuery,
                            GrpByQuery,
                            orderByQuery, strTop);
                        queryCommand = string.Format(this.GetOrclTopSmallPercentQuery(), queryCommand);
                        dataTable = this.RetrieveData(queryCommand, false);
                    }
                }

                // Empty records depend only on the configuration, so they are added even when
                // includeFiltering is false.
                if (this.Configuration.FilterOperations.Count > 0 && this.Configuration.FilterOperations[0].AddEmptyRecords)
                {
                    var criteria =
                        this.Configuration.FilterOperations
                            .FirstOrDefault(
                                x =>
                                x.Type == OperationType.Last || x.Type == OperationType.Current ||
                                x.Type == OperationType.Range || x.Type == OperationType.CurrentLast);

                    dataTable = AddEmptyRecords(dataTable, criteria);
                    if (includeGrouping && this.Configuration.GroupBy.Enabled() && !this.Configuration.GroupBy.SplitEnabled())
                    {
                        dataTable = DataTableHelper.ApplyGroupBy(dataTable, this.Configuration.GroupBy, ChartConfiguration);
                    }
                }

                // Aggregate columns are renamed from DisplayName back to ColumnName only when
                // grouping was requested.
                if (includeGrouping && this.Configuration.GroupBy.Enabled())
                {
                    foreach (AggregateCase item in this.Configuration.GroupBy.Functions)
                    {
                        if (!string.IsNullOrEmpty(item.DisplayName) &&
                            !item.DisplayName.Equals(item.ColumnName, StringComparison.OrdinalIgnoreCase) &&
                            dataTable.Columns.Contains(item.DisplayName))
                        {
                            dataTable.Columns[item.DisplayName].Caption = item.DisplayName;
                            dataTable.Columns[item.DisplayName].ColumnName = item.ColumnName;
                        }
                    }
                }

                if (includeGrouping && this.Configuration.GroupBy.Enabled() && this.Configuration.GroupBy.SplitEnabled())
                {
                    dataTable = DataTableHelper.ApplySplitBy(dataTable, this.Configuration.GroupBy, ChartConfiguration);
                    if (this.Configuration.TopOperation != null)
                    {
                        if (this.Configuration.TopOperation.TopFormat != TopValueFormat.None && this.Configuration.TopOperation.TopValue > 0)
                        {
                            int topValue = this.Configuration.TopOperation.TopValue;
                            if (this.Configuration.TopOperation.TopFormat == TopValueFormat.Percentage)
                            {
                                topValue = Utils.GetPercentageValue(dataTable.Rows.Count, this.Configuration.TopOperation.TopValue);
                            }

                            dataTable = dataTable.GetTopRows(topValue);
                        }
                    }
                }

                // The Fields/Values pivot is applied whenever IsAggregateOnly holds, whatever
                // includeGrouping says.
                if (this.IsAggregateOnly(this.Configuration.GroupBy.ColumnName))
                {
                    var dtResult = new DataTable();
                    dtResult.Columns.Add("Fields");
                    dtResult.Columns.Add("Values");
                    foreach (DataRow row in dataTable.Rows)
                    {
                        foreach (DataColumn clm in dataTable.Columns)
                        {
                            dtResult.Rows.Add(clm.ColumnName, row[clm.ColumnName]);
                        }
                    }

                    return dtResult;
                }
            }
            else
            {
                GetAllowedQuery(this.Configuration.QueryVariables + " " + this.Configuration.Query);
                source = this.Configuration.QueryVariables + " " + this.Configuration.Query;
                var dt = this.RetrieveData(source, false);

                string where = "";
                if (includeFiltering)
                {
                    var DataTableOp = new DataTableOperations(this.Configuration);
                    DataTableOp.Configuration.Type = ProviderType.Excel;
                    where = DataTableOp.BuildFilter(ChartConfiguration.DynamicFilterConfiguration.FilterType == DynamicFilterType.FilterOnChartField);
                    where = DataTableOp.ApplyParameter(where);
                }

                // With includeFiltering false, where stays empty, and DataTable.Select with an
                // empty expression returns every row.
                dataTable = dt.Select(where).CopyRowsOrEmpty(dt);

                if (this.Configuration.FilterOperations.Count > 0 && this.Configuration.FilterOperations[0].AddEmptyRecords)
                {
                    var criteria =
                        this.Configuration.FilterOperations
                            .FirstOrDefault(
                                x =>
                                x.Type == OperationType.Last || x.Type == OperationType.Current ||
                                x.Type == OperationType.Range || x.Type == OperationType.CurrentLast);

                    dataTable = AddEmptyRecords(dataTable, criteria);
                }

                if (includeGrouping && this.Configuration.GroupBy.Enabled())
                {
                    if (this.Configuration.GroupBy.SplitEnabled())
                    {
                        dataTable = DataTableHelper.ApplySplitBy(dataTable, this.Configuration.GroupBy, ChartConfiguration);
                    }
                    else
                    {
                        dataTable = DataTableHelper.ApplyGroupBy(dataTable, this.Configuration.GroupBy, ChartConfiguration);
                    }
                }
                else
                {
                    // Columns are removed only when not grouping and when selected fields were
                    // requested.
                    if (includeSelectedFields)
                        this.RemoveNotSelectedColumns(dataTable);
                }

                // Sorting and top are both tied to includeTop, so top rows are taken in sort
                // order.
                if (includeTop)
                {
                    dataTable = this.SortDataTable(ChartConfiguration.Categories.SortColumn, ChartConfiguration.Categories.Sort, ChartConfiguration.Categories.ColumnName, dataTable, this.GetColumns());
                    if (this.Configuration.TopOperation != null)
                    {
                        if (this.Configuration.TopOperation.TopFormat != TopValueFormat.None && this.Configuration.TopOperation.TopValue > 0)
                        {
                            int topValue = this.Configuration.TopOperation.TopValue;
                            if (this.Configuration.TopOperation.TopFormat == TopValueFormat.Percentage)
                            {
                                topValue = Utils.GetPercentageValue(dataTable.Rows.Count, this.Configuration.TopOperation.TopValue);
                            }

                            dataTable = dataTable.GetTopRows(topValue);
                        }
                    }
                }
            }

            return dataTable;
        }

        /// <summary>
        /// Builds the grouping select item. A date part wraps the formatted column in
        /// GetDateGroupField's format; any other value uses the column alone. The item is then
        /// aliased back to the formatted column, so results keep the source name. Example with
        /// GroupDatesBy None and column Region: formatted Region + ' as ' + formatted Region.
        /// </summary>
        private string GetGroupingColumnName()
        {
            string strgroupByColumn = string.Empty;
            switch (this.Configuration.GroupBy.GroupDatesBy)
            {
                case GroupDatesPart.Year:
                case GroupDatesPart.Month:
                case GroupDatesPart.Quarter:
                case GroupDatesPart.Day:
                case GroupDatesPart.Hour:
                case GroupDatesPart.Minute:
                case GroupDatesPart.HalfYear:
                    strgroupByColumn = string.Format(this.GetDateGroupField(this.Configuration.GroupBy.GroupDatesBy), this.GetFormattedColumnName(this.Configuration.GroupBy.ColumnName));
                    break;
                default:
                    strgroupByColumn = string.Format("{0}", this.GetFormattedColumnName(this.Configuration.GroupBy.ColumnName));
                    break;
            }

            // Empty only when the formatted column text is empty; then no alias is added.
            if (string.IsNullOrEmpty(strgroupByColumn))
            {
                return string.Empty;
            }
            else
            {
                return strgroupByColumn + string.Format(" as {0}", this.GetFormattedColumnName(this.Configuration.GroupBy.ColumnName));
            }
        }

        /// <summary>
        /// Returns the 'group by ... order by ...' tail of the grouped query. Date parts take both
        /// formats from GetDateGroupByFunc. Otherwise the tail groups by the formatted column,
        /// unless IsAggregateOnly holds, in which case there is neither a group by nor an order
        /// format. source is used only in the Oracle order format.
        /// </summary>
        private string GetGroupBySqlQuery(string source, Categories categories)
        {
            var clmAggregate = string.Empty;
            var orderBy = string.Empty;
            var orderByColumn = string.Empty;
            switch (this.Configuration.GroupBy.GroupDatesBy)
            {
                case GroupDatesPart.Year:
                case GroupDatesPart.Month:
                case GroupDatesPart.Quarter:
                case GroupDatesPart.Day:
                case GroupDatesPart.Hour:
                case GroupDatesPart.Minute:
                case GroupDatesPart.HalfYear:
                    clmAggregate = string.Format(GetDateGroupByFunc(this.Configuration.GroupBy.GroupDatesBy, out orderBy), this.GetFormattedColumnName(this.Configuration.GroupBy.ColumnName));
                    break;
                default:
                    if (!IsAggregateOnly(this.Configuration.GroupBy.ColumnName))
                    {
                        clmAggregate = string.Format("group by {0}", this.GetFormattedColumnName(this.Configuration.GroupBy.ColumnName));
                        if (this.Configuration.Type == ProviderType.Oracle)
                        {
                            orderBy = "order by {1}.{0} {2}";
                        }
                        else
                        {
                            orderBy = "order by {0} {1}";
                        }
                    }
                    else
                    {
                        clmAggregate = string.Empty;
                    }
                    break;
            }
            // First pass of a two-pass format: the column, plus the source for Oracle, are filled
            // in, and the literal text '{0}' is written back as the slot for the direction.
            // Example (names unformatted): 'order by {0} {1}' becomes 'order by Region {0}', and
            // then with desc 'order by Region desc'.
            if (this.Configuration.Type == ProviderType.Oracle)
            {
                orderBy = string.Format(orderBy, this.GetFormattedColumnName(this.Configuration.GroupBy.ColumnName), this.GetFormattedColumnName(source), "{0}");
            }
            else
            {

                orderBy = string.Format(orderBy, this.GetFormattedColumnName(this.Configuration.GroupBy.ColumnName), "{0}");
            }

            if (string.IsNullOrEmpty(categories.SortColumn) || string.IsNullOrEmpty(categories.Sort) || categories.Sort.Equals("(None)", StringComparison.OrdinalIgnoreCase))
            {
                // Without a category sort, MSSQL orders by select position 2 when the group column
                // is also the first aggregate's column. BuildGroupByViewFields puts the first
                // aggregate at position 2. This check reads the first aggregate, so at least one
                // function must be configured.
                if (this.Configuration.Type == ProviderType.MSSQL && this.Configuration.GroupBy.ColumnName.Equals(this.Configuration.GroupBy.Functions.FirstOrDefault().ColumnName))
                {
                    orderByColumn = "order by 2";
                }
                else
                {
                    // An empty direction leaves a trailing space, for example 'order by Region '.
                    orderByColumn = string.Format(orderBy, "");
                }

                clmAggregate = string.Format("{0} {1}", clmAggregate, orderByColumn);
            }
            else
            {
                orderByColumn = this.Configuration.GroupBy.ColumnName;
                // Sorting by the group column reuses the order format with the chosen direction,
                // or 'order by 2' plus the direction under the MSSQL condition above.
                if (categories.SortColumn.Equals(this.Configuration.GroupBy.ColumnName))
                {
                    if (this.Configuration.Type == ProviderType.MSSQL && this.Configuration.GroupBy.ColumnName.Equals(this.Configuration.GroupBy.Functions.FirstOrDefault().ColumnName))
                    {
                        orderByColumn = string.Format("order by 2 {0}", categories.Sort);
                    }
                    else
                    {
                        orderByColumn = string.Format(orderBy, categories.Sort);
                    }
                }
                else
                {
                    // Sorting by an aggregated column orders by its DisplayName alias, since the
                    // select list names aggregates that way. The match on ColumnName is
                    // case-sensitive.
                    var aggCase = this.Configuration.GroupBy.Functions.FirstOrDefault(x => x.ColumnName.Equals(categories.SortColumn));
                    if (aggCase != null && !string.IsNullOrEmpty(aggCase.DisplayName))
                    {
                        orderByColumn = string.Format("order by {0} {1}", this.GetFormattedColumnName(aggCase.DisplayName), categories.Sort);
                    }
                }

                clmAggregate = string.Format("{0} {1}", clmAggregate, orderByColumn);
            }

            return clmAggregate;
        }

        /// <summary>
        /// Joins the filter operations' condition texts in configuration order through the
        /// operation provider. Each operation after the first is joined with GetCombineOperation
        /// when its LogicalType is "0", and with GetOrOperation otherwise, and is closed with ')'.
        /// </summary>
        protected override string BuildFilterQuery(bool DynamicFilterOnChartField)
        {
            var queryBuilder = new StringBuilder();

            if (this.Configuration.FilterOperations.Count > 0)
            {
                queryBuilder.Append(this.OperationProvider.ProcessOperation(this.Configuration.FilterOperations[0]));
            }

            for (var i = 1; i < this.Configuration.FilterOperations.Count; i++)
            {
                var temp = this.OperationProvider.ProcessOperation(this.Configuration.FilterOperations[i]);
                queryBuilder.Insert(1, "(");
                if (this.Configuration.FilterOperations[i].LogicalType == "0")
                {
                    queryBuilder.Append(this.OperationProvider.GetCombineOperation(temp));
                }
                else
                {
                    queryBuilder.Append(this.OperationProvider.GetOrOperation(temp));
                }

                queryBuilder.Append(")");
            }

            return queryBuilder.ToString();
        }

        /// <summary>
        /// Replaces each parameter name in the query text with a literal built from its Value1;
        /// parameters with an empty Value1 are skipped. A Value1 containing [me], in any letter
        /// case, is expanded to the current user name. The query then becomes two copies: one using
        /// the name without domain and one using the name with domain.
        /// </summary>
        protected override object ApplyParameters(object queryCommand)
        {
            var query = (string)queryCommand;
            foreach (Parameter confParam in this.Parameters)
            {
                if (!string.IsNullOrEmpty(confParam.Value1))
                {
                    var param = (string)confParam.Value1.Clone();

                    decimal outval;
                    // Only the first [me] occurrence decides SearchValue, but Replace then
                    // substitutes every occurrence of that exact spelling. Value1 itself is
                    // overwritten with the expanded text, so later calls on the same Parameter no
                    // longer see [me].
                    if (confParam.Value1.ToLower().Contains("[me]"))
                    {
                        int userParameterStartPosition = confParam.Value1.ToLower().IndexOf("[me]");
                        var SearchValue = confParam.Value1.Substring(
                            userParameterStartPosition, 4);
                        var userParameterValue = confParam.Value1;
                        confParam.Value1 = userParameterValue.Replace(SearchValue, this.GetUserName());
                        param = XMLHelper.XmlDecode(confParam.Value1);
                        param = param.Replace("'", "''");
                        param = param.Replace("&apos;", "''");
                        param = string.Format("'{0}'", param);
                        string userNameParameter = XMLHelper.XmlDecode(userParameterValue.Replace(SearchValue, this.GetUserNameWithDomain()));
                        userNameParameter = XMLHelper.XmlDecode(userNameParameter);
                        userNameParameter = userNameParameter.Replace("'", "''");
                        userNameParameter = userNameParameter.Replace("&apos;", "''");
                        userNameParameter = string.Format("'{0}'", userNameParameter);
                        string userFilter = query;
                        // The operator is the three characters before the first occurrence of the
                        // parameter name, trimmed. For 'Owner = @p' they are ' = ', giving '='.
                        // The name must appear after at least three characters, or Substring
                        // throws.
                        string userOperator = userFilter.Substring((userFilter.IndexOf(confParam.Name)) - 3, 3).Trim();
                        if (userOperator.Equals("="))
                        {
                            query = "(" + query.Replace(confParam.Name, param) + " or " + userFilter.Replace(confParam.Name, userNameParameter) + ")";
                        }
                        else if (userOperator.Equals("<>"))
                        {
                            query = "(" + query.Replace(confParam.Name, param) + " and " + userFilter.Replace(confParam.Name, userNameParameter) + ")";
                        }
                        else
                        {
                            throw new WeltetiaChartsException(ChartsLocalizationHelper.Settings.GetLocalizedCommonString("WPEqualNotEqualOperator"));
                        }
                    }
                    else
                    {
                        // Text, Date/Time and system.string values are XML-decoded, have single
                        // quotes doubled, and are wrapped in quotes. The escaped apostrophe entity
                        // is also turned into two quotes.
                        if (confParam.ValueType == "Text" || confParam.ValueType == "Date/Time" || confParam.ValueType.ToLower() == "system.string")
                        {
                            param = XMLHelper.XmlDecode(confParam.Value1);
                            param = param.Replace("'", "''");
                            param = param.Replace("&apos;", "''");
                            param = string.Format("'{0}'", param);
                        }
                        else if (decimal.TryParse(confParam.Value1, out outval))
                        {
                            // Integers above zero without a dot get '.0' appended, so '5' becomes
                            // '5.0'. '0', '-3' and '2.5' stay as they are.
                            if (Math.Truncate(outval) > 0 && !param.Contains("."))
                            {
                                param = param + ".0";
                            }
                        }
                        else
                        {
                            // A non-text type whose value does not parse as a decimal is still
                            // inlined as a quoted, quote-doubled string.
                            param = string.Format("'{0}'", XMLHelper.XmlDecode(confParam.Value1).Replace("'", "''"));
                        }

                        query = query.Replace(confParam.Name, param);
                    }
                }
            }

            return query;
        }

        /// <summary>
        /// The single place that executes SQL. It builds a command on a new connection and fills a
        /// fresh DataTable through the subclass adapter, then drops byte[] columns.
        /// Winauthentication picks direct execution (True, False, 0, 1, empty) or impersonated
        /// execution (2). Any other value runs nothing and returns null.
        /// </summary>
        protected virtual DataTable RetrieveData(string query, bool isPreview)
        {
            DataTable dataTable = null;
            try
            {
                if (this.Configuration.Winauthentication == "True" ||
                      this.Configuration.Winauthentication == "False" ||
                      this.Configuration.Winauthentication == "0" ||
                      this.Configuration.Winauthentication == "1" ||
                      string.IsNullOrEmpty(this.Configuration.Winauthentication))
                {
                    using (var connection = this.CreateConnection())
                    using (var command = connection.CreateCommand())
                    {
                        // Only command text is set, no parameters, so every value has already been
                        // inlined by ApplyParameters or CreateConsumerFilter.
                        command.CommandText = query;
                        var dataAdapter = this.CreateDataAdapter();
                        dataAdapter.SelectCommand = command;
                        dataTable = new DataTable();

                        // Fill opens the closed connection for the call and closes it again. The
                        // using blocks then dispose the command and connection.
                        dataAdapter.Fill(dataTable);
                        dataAdapter.Dispose();
                    }
                }

                if (this.Configuration.Winauthentication == "2")
                {
                    using (Impersonator.RevertToAppPool())
                    using (
                        new Impersonator(
                            this.Configuration.Login, this.Configuration.Domain, this.Configuration.Password))
                    {
                        using (var connection = this.CreateConnection())
                        using (var command = connection.CreateCommand())
                        {
                            command.CommandText = query;
                            var dataAdapter = this.CreateDataAdapter();
                            dataAdapter.SelectCommand = command;
                            dataTable = new DataTable();

                            dataAdapter.Fill(dataTable);
                            dataAdapter.Dispose();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are rewrapped. A preview SqlException with number 8117 becomes an
                // exception with an 'Invalid use of group function' message. Otherwise an entity
                // or view source gets an ArgumentException with CUSTOM_QUERY_ERROR, and a custom
                // query gets an Exception whose message ends with the query text. The first and
                // last keep the original as InnerException.
                if (isPreview && ex is SqlException &&
                        ((SqlException)ex).Number == 8117)
                {
                    throw new Exception(string.Format("Invalid use of group function : {0}", ((SqlException)ex).Message), ex);
                }
                else
                {
                    if (string.IsNullOrEmpty(this.Configuration.Query))
                    {
                        throw new ArgumentException(CUSTOM_QUERY_ERROR);
                    }
                    else
                    {
                        throw new Exception(string.Format("{0} : {1}", ex.Message, query), ex);
                    }
                }
            }

            // Returns at once when dataTable is still null, which happens when no authentication
            // branch matched.
            RemoveUnsupportedColumns(dataTable);
            return dataTable;
        }

        /// <summary>
        /// Builds one aggregate expression from the first configured function only. First throws
        /// InvalidOperationException when none are configured, and a function outside the five
        /// handled ones gives an empty string. An Oracle average is wrapped in ROUND(..., 25).
        /// </summary>
        private string GetSplitByFunction()
        {
            AggregateCase aggFunc = this.Configuration.GroupBy.Functions.First();
            switch (aggFunc.Function)
            {
                case AggregateFunction.Average:
                    if (this.Configuration.Type == ProviderType.Oracle)
                    {
                        return string.Format("ROUND(avg({0}), 25)", this.GetFormattedColumnName(aggFunc.ColumnName));
                    }
                    else
                    {
                        return string.Format("avg({0})", this.GetFormattedColumnName(aggFunc.ColumnName));
                    }

                case AggregateFunction.Count:
                    return string.Format("count({0})", this.GetFormattedColumnName(aggFunc.ColumnName));
                case AggregateFunction.Max:
                    return string.Format("max({0})", this.GetFormattedColumnName(aggFunc.ColumnName));
                case AggregateFunction.Min:
                    return string.Format("min({0})", this.GetFormattedColumnName(aggFunc.ColumnName));
                case AggregateFunction.Sum:
                    return string.Format("sum({0})", this.GetFormattedColumnName(aggFunc.ColumnName));
                default:
                    return string.Empty;
            }
        }
        /// <summary>
        /// Select list for SQL grouping: the grouping item, then ', fn(col) as alias' for each
        /// function, aliased by DisplayName. Example (names unformatted): Region grouping with a
        /// Sum of Sales shown as Total gives 'Region as Region, sum(Sales) as Total'. A function
        /// outside the five handled ones adds nothing.
        /// </summary>
        private string BuildGroupByViewFields()
        {
            var builder = new StringBuilder();
            builder.AppendFormat("{0}", this.GetGroupingColumnName());
            foreach (AggregateCase aggFunc in this.Configuration.GroupBy.Functions)
            {
                switch (aggFunc.Function)
                {
                    case AggregateFunction.Min:
                        builder.AppendFormat(", min({0}) as {1}", this.GetFormattedColumnName(aggFunc.ColumnName), this.GetFormattedColumnName(aggFunc.DisplayName));
                        break;
                    case AggregateFunction.Max:
                        builder.AppendFormat(", max({0}) as {1}", this.GetFormattedColumnName(aggFunc.ColumnName), this.GetFormattedColumnName(aggFunc.DisplayName));
                        break;
                    case AggregateFunction.Sum:
                        builder.AppendFormat(", sum({0}) as {1}", this.GetFormattedColumnName(aggFunc.ColumnName), this.GetFormattedColumnName(aggFunc.DisplayName));
                        break;
                    case AggregateFunction.Average:
                        if (this.Configuration.Type == ProviderType.Oracle)
                        {
                            builder.AppendFormat(", ROUND(avg({0}), 25) as {1}", this.GetFormattedColumnName(aggFunc.ColumnName), this.GetFormattedColumnName(aggFunc.DisplayName));
                        }
                        else
                        {
                            builder.AppendFormat(", avg({0}) as {1}", this.GetFormattedColumnName(aggFunc.ColumnName), this.GetFormattedColumnName(aggFunc.DisplayName));
                        }

                        break;
                    case AggregateFunction.Count:
                        builder.AppendFormat(", count({0}) as {1}", this.GetFormattedColumnName(aggFunc.ColumnName), this.GetFormattedColumnName(aggFunc.DisplayName));
                        break;
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// True, 1 or 2 produce an integrated-security prefix followed by the configured Connection
        /// text and ';'. Every other value, including False, 0 and empty, appends User ID and
        /// Password from the configuration. Example: Connection 'Server=s' with login u gives
        /// 'Server=s; User ID=u; Password=...;'.
        /// </summary>
        protected virtual string GetConnectionString()
        {
            if (this.Configuration.Winauthentication == "True" || this.Configuration.Winauthentication == "1" || this.Configuration.Winauthentication == "2")
            {
                return string.Format(
                    "Integrated Security=SSPI;Persist Security Info=False;{0};", this.Configuration.Connection);
            }

            return string.Format(
                "{0}; User ID={1}; Password={2};",
                this.Configuration.Connection,
                this.Configuration.Login,
                this.Configuration.Password);
        }

        /// <summary>
        /// Rejects a query that contains any of nine keywords as separate words: delete, drop,
        /// alter, update, create, insert, exec, execute or truncate. Tabs and line breaks become
        /// spaces, the text is padded with a space on each side and lower-cased, then ' delete '
        /// and the others are searched. Example: 'select deleted from t' passes; 'select 1\ndelete
        /// from t' is rejected. The input is returned unchanged.
        /// </summary>
        private static string GetAllowedQuery(string query)
        {
            var newQuery = string.Format(" {0} ", ClearSeperator(query)).ToLowerInvariant();
            if (newQuery.Contains(" delete ") || newQuery.Contains(" drop ") || newQuery.Contains(" alter ") || newQuery.Contains(" update ") || newQuery.Contains(" create ") || newQuery.Contains(" insert ") || newQuery.Contains(" exec ") || newQuery.Contains(" execute ") || newQuery.Contains(" truncate "))
            {
                throw new ArgumentException(Weltetia.Charts.DAL.ChartsLocalizationHelper.Settings.GetLocalizedCommonString("WPArguemntErrorInvalidQuery"));
            }

            return query;
        }

        /// <summary>
        /// Runs the keyword check before executing, always without preview handling.
        /// </summary>
        private DataTable CheckCustomQuery(string query)
        {
            var newQuery = GetAllowedQuery(query);
            return this.RetrieveData(newQuery, false);
        }

        /// <summary>
        /// Removes every byte[] column from the filled table. The columns are collected first
        /// because removing them inside the index loop would shift later columns and skip some. A
        /// null or column-less table is left as is.
        /// </summary>
        private static void RemoveUnsupportedColumns(DataTable dataTable)
        {
            IList<DataColumn> columnsToBeDropped = new List<DataColumn>();
            if (dataTable == null)
            {
                return;
            }

            if (dataTable.Columns.Count == 0)
            {
                return;
            }

            for (int i = 0; i < dataTable.Columns.Count; i++)
            {
                if (dataTable.Columns[i].DataType == typeof(byte[]))
                {
                    columnsToBeDropped.Add(dataTable.Columns[i]);
                }
            }

            foreach (DataColumn column in columnsToBeDropped)
            {
                dataTable.Columns.Remove(column);
            }
        }

        /// <summary>
        /// Case-sensitive test for YEAR(, MONTH(, DAY( or DATEPART( preceded by a space; the
        /// padding also covers the start of the text. Example: 'YEAR(d)' matches, while 'year(d)'
        /// and 'MAX(YEAR(d))' do not.
        /// </summary>
        protected static bool ContainsSqlDateFunction(string sql)
        {
            sql = string.Format(" {0} ", sql);
            return sql.Contains(" YEAR(") || sql.Contains(" MONTH(") || sql.Contains(" DAY(")
                   || sql.Contains(" DATEPART(");
        }

        /// <summary>
        /// Builds the where text from filter operations. Dynamic filter operations are skipped when
        /// filtering on a chart field with DynamicFilterOperations set. Every included operation
        /// wraps the text built so far: for A then B, '(A)' becomes '((A)' + GetCombineOperation(B)
        /// + ')'. It calls GetColumns, which queries the database, to learn column types.
        /// </summary>
        private string BuildWehereQuery(ChartConfiguration chartConfiguration)
        {
            var queryBuilder = new StringBuilder();
            var columns = this.GetColumns();
            DataColumnDefinition retriveColumn = null;
            for (int i = 0; i < this.Configuration.FilterOperations.Count; i++)
            {
                if (string.IsNullOrEmpty(this.Configuration.FilterOperations[i].IsDynamicFilter)
                    ||
                        chartConfiguration.DynamicFilterConfiguration.FilterType
                     != DynamicFilterType.FilterOnChartField || this.Configuration.DynamicFilterOperations == null)
                {
                    string query;
                    // A filter with no Value1 and no Values becomes an emptiness test. Text
                    // columns treat null and '' alike, and NotEqual flips the test to 'not empty'.
                    // Other types, and columns not found by a case-insensitive name match, only
                    // test for null.
                    if ((string.IsNullOrEmpty(this.Configuration.FilterOperations[i].Parameter.Value1)) &&
                        (this.Configuration.FilterOperations[i].Parameter.Values.Count == 0))
                    {
                        retriveColumn =
                            columns.FirstOrDefault(
                                x =>
                                x.ColumnName.Equals(
                                    this.Configuration.FilterOperations[i].ColumnName, StringComparison.OrdinalIgnoreCase));
                        if (retriveColumn != null && retriveColumn.DataType.Equals("Text", StringComparison.OrdinalIgnoreCase))
                        {
                            if (this.Configuration.FilterOperations[i].Type == OperationType.NotEqual)
                            {
                                query = string.Format(
                                    "({0} is not null and {0} != '')",
                                    this.GetFormattedColumnName(this.Configuration.FilterOperations[i].ColumnName));
                            }
                            else
                            {
                                query = string.Format(
                                    "({0} is null or {0} = '')",
                                    this.GetFormattedColumnName(this.Configuration.FilterOperations[i].ColumnName));
                            }
                        }
                        else
                        {
                            if (this.Configuration.FilterOperations[i].Type == OperationType.NotEqual)
                            {
                                query = string.Format(
                                    "({0} is not null)",
                                    this.GetFormattedColumnName(this.Configuration.FilterOperations[i].ColumnName));
                            }
                            else
                            {
                                query = string.Format(
                                    "({0} is null)",
                                    this.GetFormattedColumnName(this.Configuration.FilterOperations[i].ColumnName));
                            }
                        }
                    }
                    else
                    {
                        query = this.OperationProvider.ProcessOperation(this.Configuration.FilterOperations[i]);
                    }

                    queryBuilder.Insert(0, "(");
                    if (this.Configuration.FilterOperations[i].LogicalType == "0")
                    {
                        queryBuilder.Append(i > 0 ? this.OperationProvider.GetCombineOperation(query) : query);
                    }
                    else
                    {
                        queryBuilder.Append(i > 0 ? this.OperationProvider.GetOrOperation(query) : query);
                    }

                    queryBuilder.Append(")");
                }
            }

            return queryBuilder.ToString();
        }

        /// <summary>
        /// Wraps a query as 'select * from (query) temp where ...' when filters or consumer
        /// connections exist. A trailing ' order by ' is moved outside the subquery. Example:
        /// 'select a from t order by a' with filter X gives 'select * from (select a from t) temp
        /// where X  order by a'. The query comes back unchanged when the combined filter is empty.
        /// </summary>
        private string BuildCombinedQuery(
            string query, string filterQuery, IList<ConnectionInformation> consumedWebPartConnection)
        {
            if (string.IsNullOrEmpty(filterQuery)
                && (consumedWebPartConnection == null
                  || (consumedWebPartConnection != null && consumedWebPartConnection.Count == 0)))
            {
                return query;
            }
            else
            {
                var orderByPos = query.IndexOf(" order by ", StringComparison.OrdinalIgnoreCase);

                var combinedFilterQuery = this.BuildCombinedWhereFilter(filterQuery, consumedWebPartConnection);

                if (string.IsNullOrEmpty(combinedFilterQuery))
                {
                    return query;
                }
                else
                {
                    if (orderByPos > -1)
                    {
                        return string.Format(
                            "select * from ({0}) temp {1} {2}", query.Substring(0, orderByPos), combinedFilterQuery, query.Substring(orderByPos));
                    }
                    else
                    {
                        return string.Format(
                            "select * from ({0}) temp {1}", query, combinedFilterQuery);
                    }
                }
            }
        }

        /// <summary>
        /// Every part is appended followed by ' AND ', then the last five characters are cut and
        /// trailing space trimmed. Example: filter 'X' alone gives ' where X AND ', which becomes '
        /// where X'. When nothing was added, the trimmed text equals 'where' and an empty string is
        /// returned.
        /// </summary>
        private string BuildCombinedWhereFilter(string filterQuery, IList<ConnectionInformation> consumedWebPartConnection)
        {
            var queryBuilder = new StringBuilder();
            queryBuilder.Append(" where ");

            if (!string.IsNullOrEmpty(filterQuery))
            {
                queryBuilder.Append(filterQuery).Append(" AND ");
            }

            if (consumedWebPartConnection != null && consumedWebPartConnection.Count > 0)
            {
                queryBuilder.Append("(").Append(this.CreateConsumerFilter(consumedWebPartConnection)).Append(")")
                    .Append(" AND ");
            }

            if (this.Configuration.GroupBy.FilterGroupDateType != GroupDatesPart.None)
            {
                queryBuilder.Append("(").Append(this.CreateDrillDownDateFilter()).Append(")")
                    .Append(" AND ");
            }

            if (!queryBuilder.ToString().Trim().Equals("where"))
            {
                return queryBuilder.ToString().Substring(0, queryBuilder.Length - 5).TrimEnd();
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Builds one parenthesized condition from the web-part connections, ANDing one term per
        /// connection; multi-valued connections OR their values inside their own parentheses.
        /// Numeric columns compare with FormatNumericLiteral output, and text columns with a
        /// quoted, quote-doubled value. Empty values test for null, and text also tests for ''.
        /// Each ConsumerField must exist in GetColumns, matched ignoring case.
        /// </summary>
        private string CreateConsumerFilter(IList<ConnectionInformation> consumedWebPartConnection)
        {
            if (consumedWebPartConnection == null || consumedWebPartConnection.Count == 0)
            {
                return string.Empty;
            }

            var columns = this.GetColumns();
            var queryBuilder = new StringBuilder();
            queryBuilder.Append("(");
            foreach (ConnectionInformation info in consumedWebPartConnection)
            {
                var column =
                    columns.FirstOrDefault(x => x.ColumnName.Equals(info.ConsumerField, StringComparison.OrdinalIgnoreCase));
                if (info.ConsumerConnectionType == ConnectionInformation.ConnectionType.MultiValued)
                {
                    queryBuilder.Append("(");
                    // An empty value list adds '1 = 1 or ', which the trim below turns into '(1 =
                    // 1)', matching every row.
                    if (info.ConsumedMultiValue.Count == 0) queryBuilder.Append("1 = 1 or ");
                    foreach (string val in info.ConsumedMultiValue)
                    {
                        if (DataTypeHelper.IsNumeric(column.DataType))
                        {
                            if (string.IsNullOrEmpty(val))
                            {
                                queryBuilder.AppendFormat(
                                    "{0} is null or ",
                                    this.GetFormattedColumnName(info.ConsumerField));
                            }
                            else
                            {
                                queryBuilder.AppendFormat("{0} = {1} or ", this.GetFormattedColumnName(info.ConsumerField), FormatNumericLiteral(val));
                            }
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(val))
                            {
                                queryBuilder.AppendFormat(
                                    "{0} is null or {0} = '' or ", this.GetFormattedColumnName(info.ConsumerField));
                            }
                            else
                            {
                                queryBuilder.AppendFormat("{0} = '{1}' or ", this.GetFormattedColumnName(info.ConsumerField), val.Replace("'", "''"));
                            }
                        }
                    }

                    // Cuts the final ' or ' (four characters) before closing this connection's
                    // group.
                    queryBuilder.Remove(queryBuilder.Length - 4, 4).Append(") and ");
                }
                else
                {
                    if (DataTypeHelper.IsNumeric(column.DataType))
                    {
                        if (info.Value == null || string.IsNullOrEmpty(info.Value.ToString()))
                        {
                            queryBuilder.AppendFormat("({0} is null) and ", this.GetFormattedColumnName(info.ConsumerField));
                        }
                        else
                        {
                            queryBuilder.AppendFormat(
                                "({0} = {1}) and ", this.GetFormattedColumnName(info.ConsumerField), FormatNumericLiteral(info.Value));
                        }
                    }
                    else
                    {
                        if (info.Value == null || string.IsNullOrEmpty(info.Value.ToString()))
                        {
                            queryBuilder.AppendFormat(
                                "({0} is null or {0} = '') and ", this.GetFormattedColumnName(info.ConsumerField));
                        }
                        else
                        {
                            queryBuilder.AppendFormat(
                                "({0} = '{1}') and ", this.GetFormattedColumnName(info.ConsumerField), info.Value.ToString().Replace("'", "''"));
                        }
                    }
                }
            }

            // Cuts the last ' and ' (five characters) and closes the outer parenthesis. Example:
            // one text connection Region with value North gives "((Region = 'North'))" (name
            // unformatted).
            return queryBuilder.Remove(queryBuilder.Length - 5, 5).Append(")").ToString();
        }

        /// <summary>
        /// Turns a value into a numeric literal in invariant culture. Decimal parsing comes first,
        /// so ' 12.50 ' gives '12.50' and '1e3' gives '1000'. Values outside decimal's range fall
        /// back to double in round-trip form, so '1e30' gives '1E+30'. Text that is not a number,
        /// NaN or infinity throws FormatException.
        /// </summary>
        private static string FormatNumericLiteral(object value)
        {
            var text = Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
            decimal number;
            if (decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                return number.ToString(CultureInfo.InvariantCulture);
            }

            double real;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out real) && !double.IsNaN(real) && !double.IsInfinity(real))
            {
                return real.ToString("R", CultureInfo.InvariantCulture);
            }

            throw new FormatException(string.Format("The value '{0}' is not a valid number.", text));
        }

        /// <summary>
        /// Each tab, newline or carriage return becomes one space, so 'a\r\nb' becomes 'a  b'.
        /// </summary>
        private static string ClearSeperator(string inputString)
        {
            return Regex.Replace(inputString, "\\t|\\n|\\r", " ");
        }

        /// <summary>
        /// Probes a custom query for its schema while reading as few rows as possible. In order it
        /// tries 'select ' replaced with 'select top 1 ', then 'select distinct ' replaced with
        /// 'select top 1 ', then the text cut before ' order by ', and finally the query unchanged.
        /// A failure moves to the next attempt. Only an ArgumentException carrying the localized
        /// irregular-query text stops early, as CUSTOM_QUERY_ERROR. The last attempt's errors
        /// propagate unchanged.
        /// </summary>
        private DataTable GetCustomQueryData(string query)
        {
            string selectTopQuery;

            // Replacing the select to restricting the count to 1.
            try
            {
                selectTopQuery = query.FastReplace("select ", "select top 1 ", StringComparison.OrdinalIgnoreCase);
                return this.CheckCustomQuery(selectTopQuery);
            }
            catch (ArgumentException ex)
            {
                if (ex.Message.Contains(
                        Weltetia.Charts.DAL.ChartsLocalizationHelper.Settings.GetLocalizedCommonString("WPIrregularQueryStringError"), StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException(CUSTOM_QUERY_ERROR);
                }
            }
            catch
            {
                // do nothing.
            }

            try
            {
                // Tried when the first form fails; this one drops distinct while adding top 1.
                selectTopQuery = query.FastReplace("select distinct ", "select top 1 ", StringComparison.OrdinalIgnoreCase);
                return this.CheckCustomQuery(selectTopQuery);
            }
            catch (ArgumentException ex)
            {
                if (ex.Message.Contains(
                        Weltetia.Charts.DAL.ChartsLocalizationHelper.Settings.GetLocalizedCommonString("WPIrregularQueryStringError"), StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException(CUSTOM_QUERY_ERROR);
                }
            }
            catch
            {
                // do nothing.
            }

            // Eliminating the Group by and Order By Clauses.
            // This String manipulation logic expects the Order By Clause to occur at the end of the Query string.
            try
            {
                int orderByIndex = query.IndexOf(" order by ", StringComparison.OrdinalIgnoreCase);

                if (orderByIndex >= 0)
                {
                    // orderByIndex + 1 keeps the space before ' order by ' and drops everything
                    // after it. For example, 'select a from t order by a' becomes 'select a from t
                    // '. Without ' order by ', this step is skipped.
                    selectTopQuery = query.Substring(0, orderByIndex + 1);
                    return this.CheckCustomQuery(selectTopQuery);
                }
            }
            catch (ArgumentException ex)
            {
                if (ex.Message.Contains(
                        Weltetia.Charts.DAL.ChartsLocalizationHelper.Settings.GetLocalizedCommonString("WPIrregularQueryStringError"), StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException(CUSTOM_QUERY_ERROR);
                }
            }
            catch
            {
                // do nothing.
            }

            return this.CheckCustomQuery(query);
        }

        /// <summary>
        /// Oracle wrapper whose {0} stands for the inner query in three places. It keeps rownum up
        /// to round(TopValue / 100 × row count), and at least 1 when that rounds to 0. Example:
        /// TopValue 10 over 4 rows gives round(0.4) = 0, so 1 row; over 26 rows it gives round(2.6)
        /// = 3. The ratio is written in invariant culture so the decimal point is a dot.
        /// </summary>
        private string GetOrclTopSmallPercentQuery()
        {
            return "select * from ({0}) where rownum <= case round(" + ((double)this.Configuration.TopOperation.TopValue / 100).ToString(CultureInfo.InvariantCulture) + " * " + "(select count(1) from ({0}))) " + "when 0 then 1 else round(" + ((double)this.Configuration.TopOperation.TopValue / 100).ToString(CultureInfo.InvariantCulture) + " * " + "(select count(1) from ({0}))) " + "end";
        }
    }
}
