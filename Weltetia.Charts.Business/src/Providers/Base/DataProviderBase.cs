/*
 * Supplies chart data for a web part and the shared helpers that concrete providers build on.
 * GetData serves a cached table at the top drill level when caching is enabled for the web part;
 * otherwise it loads the table through the subclass's GetDataFromStorage and caches it only at
 * that top level. Parameters collect through RegisterParameter, and GetValue turns their text into
 * typed values. The protected helpers sort tables, drop unselected columns and build DataTable
 * filter expressions from consumed web part connections. The static AddEmptyRecords pads date
 * series with one row per missing day. Optional lookups such as GetEntities, GetViews and
 * GetInstances return null unless a subclass overrides them.
 */
using Microsoft.SharePoint;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using Weltetia.Charts.Business.Helpers;
using Weltetia.Charts.Business.OperationProviders;
using Weltetia.Charts.Business.ProviderResponse;
using Weltetia.Charts.DAL.Charts;
using Weltetia.Charts.DAL.Operations;
using Weltetia.Charts.DAL.Providers;
using Weltetia.Common.Utils;
using Weltetia.Common.Utils.Extension;

namespace Weltetia.Charts.Business.Providers.Base
{
    public abstract class DataProviderBase : IDataProvider
    {
        protected const int SUGGESTION_LIMIT = 500;
        protected abstract OperationProvider OperationProvider { get; }

        public ProviderConfiguration Configuration { get; protected set; }

        /// <summary>
        /// Starts empty in the constructor and only grows through RegisterParameter, which ignores
        /// any parameter the list already contains.
        /// </summary>
        protected IList<Parameter> Parameters { get; private set; }

        /// <summary>
        /// Get cahce key
        /// </summary>
        protected string CacheKey
        {
            get
            {
                // GetData reads through this key, but it stores results by passing WebPartId and
                // Name straight to AddToCache.
                return CacheManager.GenerateKey(Configuration.WebPartId, Configuration.Name);
            }
        }

        protected DataProviderBase(ProviderConfiguration configuration)
        {
            this.Configuration = configuration;
            this.Parameters = new List<Parameter>();
        }

        public virtual string GetFormattedColumnName(string columnName)
        {
            return columnName;
        }

        public abstract IList<DataColumnDefinition> GetColumns();
        public abstract IList<DataColumnDefinition> GetColumnsToView(ChartConfiguration ChartConfiguration, bool IsDynamicFilter);
        public abstract InfoResponse Connect(params Object[] values);
        public virtual IList<Entity> GetEntities() { return null; }
        public virtual IList<EntityView> GetViews() { return null; }
        public virtual void SetView(string viewId) { }
        protected abstract DataTable GetDataFromStorage(ChartConfiguration ChartConfiguration, IList<Helpers.ConnectionInformation> consumedWebPartConnection);
        protected abstract DataTable GetDataFromStorage(bool includeFiltering, bool includeGrouping, bool includeSelectedFields, bool includeTop, ChartConfiguration ChartConfiguration);
        protected abstract List<string> GetDataForSuggestion(string fieldName, ChartConfiguration chartConfig);
        protected virtual string GetViewFields() { return string.Empty; }
        protected abstract string BuildFilterQuery(bool DynamicFilterOnChartField);

        protected abstract object ApplyParameters(object queryCommand);

        public virtual DataTable GetData(ChartConfiguration ChartConfiguration, IList<Helpers.ConnectionInformation> consumedWebPartConnection, string DrillDownLevel)
        {
            DataTable result;
            // Caching is switched on per web part by a boolean setting stored under a key derived
            // from the web part id.
            bool isEnabled = DAL.SettingsHelper.GetSettingBoolean(CacheManager.GenerateEnabledKey(Configuration.WebPartId));
            // The cache is consulted only at the top drill level, meaning DrillDownLevel is null,
            // empty or "0". A level such as "1" always goes to storage.
            if (isEnabled && CacheManager.Current.Contains(CacheKey)
                && (string.IsNullOrEmpty(DrillDownLevel) || String.Equals(DrillDownLevel, "0")))
            {
                result = CacheManager.Current.Get(CacheKey);
            }
            else
            {
                // The cache is off, missed, or this is a drilled-down request, so the concrete
                // provider loads the table.
                result = GetDataFromStorage(ChartConfiguration, consumedWebPartConnection);

                if (isEnabled)
                {
                    // Only top-level results are stored, so a drilled-down table never replaces
                    // the cached top-level table.
                    if (string.IsNullOrEmpty(DrillDownLevel) || String.Equals(DrillDownLevel, "0"))
                    {
                        CacheManager.Current.AddToCache(Configuration.WebPartId, Configuration.Name, result);
                    }
                }
            }
            return result;
        }

        public virtual List<string> GetSuggestions(string fieldName, ChartConfiguration chartConfig)
        {
            return GetDataForSuggestion(fieldName, chartConfig);
        }

        public virtual IList<DataColumnDefinition> GetFilterColumnsToView(ChartConfiguration ChartConfiguration)
        {
            var columns = GetColumns();
            // An empty FilterViewFields list offers every column. Otherwise only columns whose
            // ColumnName is listed are kept, in GetColumns order.
            if (ChartConfiguration.DynamicFilterConfiguration.FilterViewFields.Count == 0) return columns;
            return columns.Where(f => ChartConfiguration.DynamicFilterConfiguration.FilterViewFields.Contains(f.ColumnName)).ToList();
        }

        /// <summary>
        /// Loads data from adapter.
        /// </summary>        
        public DataTable GetPreviewData(bool includeFiltering, bool includeGrouping, bool includeSelectedFields, bool includeTop, ChartConfiguration ChartConfiguration)
        {
            // Unlike GetData, this never reads or writes the cache, and each include flag is
            // handed to the subclass unchanged.
            return GetDataFromStorage(includeFiltering, includeGrouping, includeSelectedFields, includeTop, ChartConfiguration);
        }

        public virtual void RegisterParameter(Parameter parameter)
        {
            // Duplicate detection relies on the list's Contains, so it follows Parameter's
            // equality.
            if (!Parameters.Contains(parameter))
                Parameters.Add(parameter);
        }

        #region receive Folder List

        /// <summary>
        /// Returns null here. Providers that have no folder structure keep this default.
        /// </summary>
        public virtual WebFolder GetWebFolder()
        {
            return null;
        }

        #endregion

        #region Instance List

        public virtual IList<Instance> GetInstances()
        {
            return null;
        }

        #endregion

        #region Named Range List

        public virtual IList<Instance> GetNamedRanged()
        {
            return null;
        }

        #endregion

        #region WebPart List

        public virtual IList<Instance> GetProviderWebParts(string url)
        {
            return null;
        }

        #endregion

        #region Default sheet

        public virtual string GetDefaultExcelRange(string workSheetName)
        {
            return null;
        }

        #endregion

        #region Data from a specific folder

        public virtual DataTable GetDataFromFolder(string folderUrl, string getDataRecursive)
        {
            return null;
        }

        #endregion

        #region View Queries

        public virtual string GetViewQuery(string viewID, string listID)
        {
            return null;
        }

        #endregion


        #region GetSQLViews

        public virtual IList<Entity> GetSQLViews()
        {
            return null;
        }

        #endregion

        #region SortDataTable
        /// <summary>
        /// Returns either the input table unchanged or a new table with the rows reordered. The
        /// sort column falls back to the category column.
        /// </summary>
        protected virtual DataTable SortDataTable(string sortColumn
            , string sortDirection, string categoryColumnName
            , DataTable data, IList<DataColumnDefinition> columns)
        {
            // Without a sort column nothing is reordered, whatever the direction says.
            if (string.IsNullOrEmpty(sortColumn)) return data;

            // The direction "(None)" becomes empty, and later that produces an empty sort string.
            // Any other direction gains a leading space, so "DESC" becomes " DESC".
            sortDirection = IsAggregateOnly(sortDirection) ? string.Empty : " " + sortDirection;
            string sortBy = categoryColumnName;

            //Selects column to sort by
            if (!string.IsNullOrEmpty(sortColumn))
            {
                // sortColumn wins when it matches a definition's ColumnName or Title, or a column
                // in the table. Otherwise categoryColumnName stays.
                if (columns.Any(x => x.ColumnName.Equals(sortColumn))
                    || columns.Any(x => x.Title.Equals(sortColumn))
                    || data.Columns.Contains(sortColumn))
                    sortBy = sortColumn;
            }

            //Sorts only if it's not: 
            //1) Grouped by date or second date type and column is not the same
            if (data.Columns.Contains(sortBy))
            {
                // Sorts when date grouping is off. With date grouping on, it sorts only if
                // grouping is enabled and the grouping column differs from the sort column, so
                // date buckets keep their own order.
                if (Configuration.GroupBy.GroupDatesBy == GroupDatesPart.None
                    || (Configuration.GroupBy.GroupDatesBy != GroupDatesPart.None && Configuration.GroupBy.Enabled() && !Configuration.GroupBy.ColumnName.Equals(sortBy)))
                {
                    // For sortBy "Amount" and direction " DESC" this gives "[Amount] DESC". An
                    // empty direction gives an empty sort string, and Select then keeps the
                    // table's row order.
                    var dataSortParam = string.IsNullOrEmpty(sortDirection.Trim()) ? string.Empty : string.Format("[{0}]{1}", sortBy, sortDirection);
                    DataRow[] selectSortedResult = data.Select(null, dataSortParam);
                    // The sorted rows are copied into a new table built from the original column
                    // collection, so the input table itself is not reordered.
                    return selectSortedResult.CopyToDataTableWithColumnCaption(data.Columns);
                }
            }

            return data;
        }
        #endregion

        #region ModifyQueryForConsumer
        /// <summary>
        /// Builds one DataTable filter expression that ANDs every consumed connection. A connection
        /// whose ConsumerField matches no column by ColumnName or Title, ignoring case, adds
        /// nothing. An empty or null connection list yields an empty string.
        /// </summary>
        protected virtual string ModifyQueryForConsumer(DataTable data, IList<Helpers.ConnectionInformation> consumedWebPartConnection)
        {
            if (consumedWebPartConnection != null && consumedWebPartConnection.Count > 0)
            {
                StringBuilder sb = new StringBuilder();
                foreach (var filter in consumedWebPartConnection)
                {
                    var columns = GetColumns().Where(x => (x.Title != null || x.ColumnName != null) &&
                        (string.Equals(x.ColumnName, filter.ConsumerField, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(x.Title, filter.ConsumerField, StringComparison.OrdinalIgnoreCase)));
                    // When several columns match, the first one in GetColumns order is used.
                    if (columns.Count() > 0)
                    {
                        // If there are multiple values, need to add an "OR" statement
                        if (filter.ConsumerConnectionType == Helpers.ConnectionInformation.ConnectionType.MultiValued)
                        {
                            // Values of a multi-valued connection are ORed inside parentheses. For
                            // text column Region with values A and B this gives "([Region] = 'A'
                            // OR [Region] = 'B') AND ".
                            sb.Append("(");
                            // No value chosen: this connection filters nothing, as in the list provider.
                            if (filter.ConsumedMultiValue.Count == 0) sb.Append("1 = 1 OR ");
                            foreach (var value in filter.ConsumedMultiValue)
                            {
                                sb.Append(GetConsumerQuery(columns.First().ColumnName, data, value)).Append(" OR ");
                            }
                            // Removes the trailing " OR ", which is four characters. With no
                            // values the "1 = 1 OR " prefix leaves "(1 = 1" here, so there is
                            // always something to trim.
                            sb.Remove(sb.Length - 4, 4);
                            sb.Append(") AND ");
                        }
                        else
                            sb.Append(GetConsumerQuery(columns.First().ColumnName, data, filter.Value.ToString())).Append(" AND ");
                    }
                }
                // Every clause ends in " AND ", which is five characters. A shorter builder means
                // no connection matched a column.
                if (sb.Length < 5) return string.Empty;
                // Strips the final " AND ", so a single text value X on column Name yields "[Name]
                // = 'X'".
                return sb.ToString().Substring(0, sb.Length - 5).Trim();
            }
            return string.Empty;

        }

        #endregion

        #region Helper Functions
        /// <summary>
        /// The comparison is exact and case-sensitive, so "(none)" does not count.
        /// </summary>
        protected bool IsAggregateOnly(string column)
        {
            return string.Equals(column, "(None)");
        }

        /// <summary>
        /// Converts the parameter's Value1 text according to ValueType. Numbers are parsed with the
        /// invariant culture, so "3.5" reads as 3.5 on any server locale. Decimal and Number both
        /// come back as double. Text that does not parse raises the parser's FormatException.
        /// </summary>
        protected object GetValue(Parameter parameter)
        {
            switch (parameter.ValueType)
            {
                case "System.Int32":
                case "Integer Number":
                    return int.Parse(parameter.Value1, CultureInfo.InvariantCulture);
                case "System.Double":
                    return double.Parse(parameter.Value1, CultureInfo.InvariantCulture);
                case "System.Decimal":
                    return double.Parse(parameter.Value1, CultureInfo.InvariantCulture);
                case "Number":
                    return double.Parse(parameter.Value1, CultureInfo.InvariantCulture);
                case "System.DateTime":
                case "Date/Time":
                    return DateTimeHelper.GetClientDateTime(parameter.Value1);
                case "System.String":
                case "Text":
                    // Text values are returned XML-encoded, not as the raw string.
                    return XMLHelper.XmlEncode(parameter.Value1);
                case "System.Boolean":
                case "Boolean":
                case "Bool":
                    return Boolean.Parse(parameter.Value1);
                case "Microsoft.SharePoint.SPFieldLookupValue":
                case "Lookup Value":
                    return parameter.Value1;
                case "Microsoft.SharePoint.SPFieldCalculated":
                case "Calculated Field":
                    return parameter.Value1;
            }
            // Lookup, calculated and unrecognised types all return Value1 unchanged.
            return parameter.Value1;
        }

        protected string GetUserName()
        {
            string name = SPContext.Current.Web.CurrentUser.Name;
            if (name.Contains('\\'))
            {
                name = name.Substring(name.IndexOf('\\') + 1);
            }
            else if (name.Contains('@'))
            {
                name = name.Substring(0, name.IndexOf('@'));
            }
            return name;
        }

        protected string GetUserNameWithDomain()
        {
            string name = SPContext.Current.Web.CurrentUser.Name;
            return name;
        }

        /// <summary>
        /// Maps each column name to its data type. When a name repeats, the first definition wins
        /// and later ones are skipped rather than throwing.
        /// </summary>
        protected IDictionary<string, string> GetColumnsAsDictionary(IList<DataColumnDefinition> list)
        {
            IDictionary<string, string> dict = new Dictionary<string, string>();
            foreach (DataColumnDefinition column in list)
            {
                if (!dict.ContainsKey(column.ColumnName))
                {
                    dict.Add(column.ColumnName, column.DataType);
                }
            }
            return dict;
        }

        /// <summary>
        /// Each DataColumn becomes a definition carrying its name, its type's full name such as
        /// "System.String", and its caption.
        /// </summary>
        protected IList<DataColumnDefinition> ConvertDataColumnToDataColumnDefenition(DataColumnCollection columns)
        {
            IList<DataColumnDefinition> list =
                columns.Cast<DataColumn>().Select(item => new Charts.Business.ProviderResponse.DataColumnDefinition(item.ColumnName, item.DataType.ToString(), item.Caption)).ToList();

            return list;
        }


        /// <summary>
        /// The two branches exclude each other. With no configured view fields, every column the
        /// provider reports is kept. Otherwise only the configured names survive.
        /// </summary>
        protected void RemoveNotSelectedColumns(DataTable data)
        {
            if (Configuration.ViewFields.Count == 0)
            {
                DeleteColumns(data, GetColumnsAsDictionary(this.GetColumns()));
            }
            if (Configuration.ViewFields.Count > 0)
            {
                // Each field name maps to itself, because DeleteColumns reads only the keys.
                DeleteColumns(data, Configuration.ViewFields.ToDictionary(i => i));
            }
        }

        /// <summary>
        /// Removes every column whose name is not a key, using the dictionary's default
        /// case-sensitive comparer. A null table is ignored.
        /// </summary>
        protected void DeleteColumns(DataTable table, IDictionary<string, string> dict)
        {
            if (table != null)
            {
                // Walks backwards so that removing a column does not shift the indices still to be
                // visited.
                for (int i = table.Columns.Count - 1; i >= 0; i--)
                {
                    if (!dict.Keys.Contains(table.Columns[i].ColumnName))
                    {
                        table.Columns.Remove(table.Columns[i]);
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Adds one row for each day in the operation's date range that has no row yet. It fills
        /// only the date column, mutates the input table and returns a sorted copy.
        /// </summary>
        public static DataTable AddEmptyRecords(DataTable dataTable, DAL.Operations.Operation operation)
        {

            // For Current only the start moves, so the range runs to now. Any other operation type
            // leaves both ends at now, which yields just today.
            DateTime startDate = DateTime.Now;
            DateTime endDate = DateTime.Now;
            var column = dataTable.Columns[operation.ColumnName];
            // A missing date column leaves the table untouched and unsorted.
            if (column == null) return dataTable;
            switch (operation.Type)
            {
                case DAL.Operations.OperationType.Current:
                    startDate = DateRangeHelper.GetStartDate(operation.Parameter.Value1);
                    break;
                case DAL.Operations.OperationType.Last:
                case DAL.Operations.OperationType.CurrentLast:
                    // Value1 is the count and Value2 the unit, and the count must parse as an
                    // integer.
                    startDate = DateRangeHelper.GetStartDate(operation.Parameter.Value2, int.Parse(operation.Parameter.Value1));
                    endDate = DateRangeHelper.GetEndDate(operation.Parameter.Value2, int.Parse(operation.Parameter.Value1));

                    break;
                case DAL.Operations.OperationType.Range:
                    startDate = DateTimeHelper.GetClientDateTime(operation.Parameter.Value1);
                    endDate = DateTimeHelper.GetClientDateTime(operation.Parameter.Value2);
                    break;
            }
            var AvailableDates = dataTable.AsEnumerable().Distinct().Select(i => i[column]).Cast<DateTime>().ToList();
            // Dates are cut to midnight so a row's time of day does not stop it matching a
            // generated day.
            AvailableDates = AvailableDates.Select(i => i.Date).ToList();
            // Both ends are inclusive. A start of the 1st at midnight and an end of the 7th at
            // midnight give 6 days, so 7 candidate dates. A fractional remainder is truncated by
            // the int cast.
            var days = (endDate - startDate).TotalDays;
            foreach (var date in Enumerable.Range(0, (int)days + 1).Select(i => startDate.AddDays(i).Date).Except(AvailableDates))
            {
                // For the business-week unit, missing Saturdays and Sundays are not padded.
                if (operation.Parameter.Value2 == "Business week(s) (Mon-Fri)" && (date.DayOfWeek == DayOfWeek.Saturday || date.DayOfWeek == DayOfWeek.Sunday))
                {
                    continue;
                }
                DataRow dr = dataTable.NewRow();
                // The padded row's other columns keep their defaults.
                dr[operation.ColumnName] = date.Date;
                dataTable.Rows.Add(dr);
            }
            // Marks the added rows as unchanged, so they will not appear as pending additions.
            dataTable.AcceptChanges();
            // Returns a new table ordered by the date column ascending, with the padded rows
            // merged in.
            return new DataView(dataTable) { Sort = operation.ColumnName + " ASC" }.ToTable();
        }

        /// <summary>
        /// Builds one equality clause whose syntax depends on the column type. Numbers are
        /// unquoted, as in "[Qty] = 5". Dates are wrapped in #, as in "[Due] = #value#". Text is
        /// single-quoted with quotes doubled, so O'Neil becomes 'O''Neil'. An empty value matches
        /// null, and for date and text columns also matches an empty string.
        /// </summary>
        public static string GetConsumerQuery(string columnName, DataTable data, string value)
        {
            StringBuilder sb = new StringBuilder();
            if (DataTableHelper.IsNumeric(data.Columns[columnName]))
            {
                if (String.IsNullOrEmpty(value))
                {
                    sb.AppendFormat("([{0}] IS NULL)", columnName);
                }
                else {
                    // Number fields.
                    sb.AppendFormat("[{0}] = {1}", columnName, value);
                }
            }
            else if (data.Columns[columnName].DataType == typeof(DateTime))
            {
                if (String.IsNullOrEmpty(value))
                {

                    // Date fields.
                    sb.AppendFormat("([{0}] = '' OR [{0}] IS NULL)", columnName);
                }
                else {

                    // Date fields.
                    sb.AppendFormat("[{0}] = #{1}#", columnName, value);
                }
            }
            else if (String.IsNullOrEmpty(value))
            {
                // Text Fields
                sb.AppendFormat("([{0}] = '' OR [{0}] IS NULL)", columnName);
            }
            else
            {
                // Text Fields
                sb.AppendFormat("[{0}] = '{1}'", columnName, value.Replace("'", "''"));
            }
            return sb.ToString();
        }
    }
}
