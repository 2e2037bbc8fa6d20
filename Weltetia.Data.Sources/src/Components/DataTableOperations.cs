/*
 * Turns row-level query settings into operations on ADO.NET data: filters become a compiled
 * DataRow predicate or a provider-built query string, and rows are grouped, aggregated, pivoted,
 * sorted, trimmed to selected columns or cut to a top count. BuildWherePredicate merges the
 * explicit filter operations with filters derived from consumed connections, expands a
 * date-hierarchical filter, and then asks GetProcessedExpression for one expression tree per
 * operation before folding them together. The grouping and pivot methods write into a
 * caller-prepared result table whose columns must already carry the group-by, value and pivot
 * result names. No state is kept between calls; every method works only on its arguments.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using Weltetia.Common.Utils;
using Weltetia.Common.Utils.Extension;
using Weltetia.Common.Utils.Inderface;
using Weltetia.Data.Sources.Operations;
using Weltetia.Data.Sources.Operations.FilterQueryOperations;
using Newtonsoft.Json;

namespace Weltetia.Data.Sources.Components
{
    public static class DataTableOperations
    {
        #region Public Methods

        /// <summary>
        /// Returns null when there is neither a filter nor a connection to apply, so callers must
        /// treat null as "keep every row". Otherwise the result is a compiled delegate that
        /// evaluates each operation against the row, using the column types found in columns.
        /// </summary>
        public static Func<DataRow, bool> BuildWherePredicate(IList<FilterOperation> filterOperations, IList<ConsumedConnectionInformation> consumedConnection, IEnumerable<DataColumn> columns)
        {
            // When there are no explicit filters but there are connections, a fresh list is
            // created so the connection filters still have somewhere to go.
            if (filterOperations == null || filterOperations.Count == 0)
            {
                if (consumedConnection == null || consumedConnection.Count == 0)
                {
                    return null;
                }

                filterOperations = new List<FilterOperation>();
            }

            //Combine Where query and consumedconnection query
            filterOperations.AddRange(DataTableOperations.ConvertConsumedConnectionToFilterOperations(consumedConnection, columns));

            // Connections whose field matches no column add nothing, so the list can still be
            // empty here.
            if (filterOperations.Count == 0)
            {
                return null;
            }

            // Only the first DateHierarchical operation is expanded. Its first value is read as
            // JSON for a list of date-part/value pairs, DateRangeHelper turns that into plain
            // operations that are appended, and the original is removed because
            // GetProcessedExpression has no case for it.
            FilterOperation dateHieracrhicalOperation = filterOperations.FirstOrDefault(x => x.OperationType == FilterOperationType.DateHierarchical);

            if (dateHieracrhicalOperation != null)
            {
                filterOperations.AddRange(DateRangeHelper.GetHierarchicalDateOperations(dateHieracrhicalOperation, JsonConvert.DeserializeObject<List<KeyValuePair<GroupDatesPart, string>>>(dateHieracrhicalOperation.FilterValue.Values[0])));
                filterOperations.Remove(dateHieracrhicalOperation);
            }

            // This single parameter is shared by every sub-expression and by the final lambda;
            // building a new parameter per filter would leave the compiled lambda with unbound
            // parameters.
            ParameterExpression paramExpression = Expression.Parameter(typeof(DataRow), "sourceRow");

            // Generic method definition for DataRowExtensions.Field<T>(DataRow, string); it is
            // closed over each column's type inside the lambda below.
            MethodInfo rowFieldMethodInfo = typeof(DataRowExtensions).GetMethod("Field", new[] { typeof(DataRow), typeof(string) });

            Func<FilterOperation, Expression> compileAndGetExpression = (filter) =>
            {
                // First throws if no column's name equals the filter's column name exactly
                // (case-sensitive), so every operation must name an existing column. The type is
                // passed through GetNullableType before Field<T> is built for it.
                Type filterValueType = columns.First(col => col.ColumnName.Equals(filter.ColumnName)).DataType.GetNullableType();
                MethodInfo fieldToCompile = rowFieldMethodInfo.MakeGenericMethod(filterValueType);

                ConstantExpression filterKey = Expression.Constant(filter.ColumnName, typeof(string));

                ReadOnlyCollection<Expression> arguments = new ReadOnlyCollection<Expression>(new List<Expression> { paramExpression, filterKey });

                MethodCallExpression rowField = Expression.Call(null, fieldToCompile, arguments);

                // The result is the Field<T>(sourceRow, columnName) call expression, handed to
                // GetProcessedExpression to be wrapped in the operation's comparison.
                return GetProcessedExpression(filter.OperationType, filter.FilterValue, filterValueType, rowField);
            };

            // The first operation's LogicalType is never read; it only seeds the chain.
            Expression whereExpression = compileAndGetExpression(filterOperations[0]);

            // Operations are folded strictly left to right with no precedence. For example, A, B
            // (OR), C (AND) becomes (A || B) && C, not A || (B && C).
            for (int i = 1; i < filterOperations.Count; i++)
            {
                if (filterOperations[i].LogicalType == LogicalType.AND)
                {
                    whereExpression = Expression.AndAlso(whereExpression, compileAndGetExpression(filterOperations[i]));
                }
                else
                {
                    whereExpression = Expression.OrElse(whereExpression, compileAndGetExpression(filterOperations[i]));
                }
            }

            // Compilation happens on every call, so callers that filter repeatedly with the same
            // settings pay for it each time.
            return Expression.Lambda<Func<DataRow, bool>>(whereExpression, paramExpression).Compile();
        }

        /// <summary>
        /// Builds a query string through the given provider, one condition at a time, wrapping the
        /// text so far before adding each new condition. Returns an empty string for a null or
        /// empty list.
        /// </summary>
        public static string GetFilterQuery(this IList<FilterOperation> conditions, FilterQueryOperationsBase filterQueryOperationProvider)
        {
            if (conditions == null || conditions.Count == 0)
            {
                return string.Empty;
            }
            
            StringBuilder query = new StringBuilder();

            if (conditions.Count > 0)
            {    
                query.Append(filterQueryOperationProvider.ProcessFilterOperation(conditions[0]));
            }

            // If the first condition produced text, the loop starts at the second condition. If it
            // produced nothing, the loop restarts at index 0, so the first condition is processed
            // again.
            int start = string.IsNullOrEmpty(query.ToString()) ? 0 : 1;

            Action<int> appendToQuery = (i) =>
                {
                    // While start is still 0 or nothing has been written yet, a condition's text
                    // is appended as is, without any combining operator.
                    if (start == 0 || query.Length == 0)
                    {   
                        query.Append(filterQueryOperationProvider.ProcessFilterOperation(conditions[i]));
                    }
                    else
                    {   
                        // Despite its name, this holds the provider's text for condition i, the
                        // one being added now.
                        string previousCondition = filterQueryOperationProvider.ProcessFilterOperation(conditions[i]);
                        // The opening parenthesis goes in at position 1 of the existing text, and
                        // the matching one is appended after the new condition. Each later
                        // condition therefore nests the earlier ones one level deeper.
                        query.Insert(1, "(");

                        // AND goes through GetCombineOperation and every other logical type
                        // through GetOrOperation; the provider decides the exact operator text.
                        if (conditions[i].LogicalType == LogicalType.AND)
                        {
                            query.Append(filterQueryOperationProvider.GetCombineOperation(previousCondition));
                        }
                        else
                        {
                            query.Append(filterQueryOperationProvider.GetOrOperation(previousCondition));
                        }

                        query.Append(")");
                    }
                }
                ;

            for (int i = start; i < conditions.Count; i++)
            {
                appendToQuery(i);
                // Recording the index here makes every condition after the first processed one
                // take the combining branch.
                start = i;
            }

            return query.ToString();
        }

        /// <summary>
        /// Produces one result row per distinct combination of the group-by columns' values, in the
        /// order those columns are listed. resultTable must already have a column named after each
        /// group-by column and each group value; the ref parameter is never reassigned.
        /// </summary>
        public static void GroupData(IEnumerable<DataRow> rows, GroupByOperations groupOperations, ref DataTable resultTable)
        {
            // The group key is an NTuple of the row's values in GroupByColumns order, so key
            // position i matches GroupByColumns[i] below.
            foreach (IGrouping<NTuple<object>, DataRow> group in rows.GroupBy(row => new NTuple<object>(groupOperations.GroupByColumns.Select(groupColumn => row[groupColumn.ColumnName]))))
            {
                DataRow resultRow = resultTable.NewRow();

                //Nedd to display all the group by columns
                for (int i = 0; i < groupOperations.GroupByColumns.Count; i++)
                {
                    resultRow[groupOperations.GroupByColumns[i].ColumnName] = group.Key.Values[i];
                }

                // Each GroupValue writes into the column of the same name. A function with no case
                // here leaves that column at the new row's default value.
                for (int i = 0; i < groupOperations.GroupValues.Count; i++)
                {
                    GroupByFunctions function = groupOperations.GroupValues[i].GroupByFunction;

                    switch (function)
                    {
                        case GroupByFunctions.Sum:
                            // Sum, Average, Max and Min read each value through
                            // ConvertToDoubleWithNullCheck with 0 as its second argument, so
                            // results are doubles. The lambdas capture i but run immediately
                            // inside the LINQ call, so they see the current index.
                            resultRow[groupOperations.GroupValues[i].ColumnName] = group.Sum(row => DataTypeHelper.ConvertToDoubleWithNullCheck(row[groupOperations.GroupValues[i].ColumnName], 0));
                            break;
                        case GroupByFunctions.Average:
                            resultRow[groupOperations.GroupValues[i].ColumnName] = group.Average(row => DataTypeHelper.ConvertToDoubleWithNullCheck(row[groupOperations.GroupValues[i].ColumnName], 0));
                            break;
                        case GroupByFunctions.Count:
                            // Count counts only rows whose value is neither DBNull nor null, so a
                            // group of three rows with one DBNull gives 2.
                            resultRow[groupOperations.GroupValues[i].ColumnName] = group.Count(row => row[groupOperations.GroupValues[i].ColumnName] != System.DBNull.Value && row[groupOperations.GroupValues[i].ColumnName] != null);
                            break;
                        case GroupByFunctions.Max:
                            resultRow[groupOperations.GroupValues[i].ColumnName] = group.Max(row => DataTypeHelper.ConvertToDoubleWithNullCheck(row[groupOperations.GroupValues[i].ColumnName], 0));
                            break;
                        case GroupByFunctions.Min:
                            resultRow[groupOperations.GroupValues[i].ColumnName] = group.Min(row => DataTypeHelper.ConvertToDoubleWithNullCheck(row[groupOperations.GroupValues[i].ColumnName], 0));
                            break;
                    }
                }

                resultTable.Rows.Add(resultRow);
            }
        }

        /// <summary>
        /// Collapses all rows into a single result row holding one aggregate per GroupValue, with
        /// no grouping columns.
        /// </summary>
        public static void AggregateData(IEnumerable<DataRow> rows, GroupByOperations groupOperations, ref DataTable resultTable)
        {
            // Only one row is ever added, even when rows is empty.
            DataRow resultRow = resultTable.NewRow();

            for (int i = 0; i < groupOperations.GroupValues.Count; i++)
            {
                GroupByFunctions function = groupOperations.GroupValues[i].GroupByFunction;

                switch (function)
                {
                    case GroupByFunctions.Sum:
                        // On an empty rows sequence, Sum and Count give 0, but Average, Max and
                        // Min over doubles throw InvalidOperationException.
                        resultRow[groupOperations.GroupValues[i].ColumnName] = rows.Sum(row => DataTypeHelper.ConvertToDoubleWithNullCheck(row[groupOperations.GroupValues[i].ColumnName], 0));
                        break;
                    case GroupByFunctions.Average:
                        resultRow[groupOperations.GroupValues[i].ColumnName] = rows.Average(row => DataTypeHelper.ConvertToDoubleWithNullCheck(row[groupOperations.GroupValues[i].ColumnName], 0));
                        break;
                    case GroupByFunctions.Count:
                        resultRow[groupOperations.GroupValues[i].ColumnName] = rows.Count(row => row[groupOperations.GroupValues[i].ColumnName] != System.DBNull.Value && row[groupOperations.GroupValues[i].ColumnName] != null);
                        break;
                    case GroupByFunctions.Max:
                        resultRow[groupOperations.GroupValues[i].ColumnName] = rows.Max(row => DataTypeHelper.ConvertToDoubleWithNullCheck(row[groupOperations.GroupValues[i].ColumnName], 0));
                        break;
                    case GroupByFunctions.Min:
                        resultRow[groupOperations.GroupValues[i].ColumnName] = rows.Min(row => DataTypeHelper.ConvertToDoubleWithNullCheck(row[groupOperations.GroupValues[i].ColumnName], 0));
                        break;
                }
            }

            resultTable.Rows.Add(resultRow);
        }

        /// <summary>
        /// Cross-tabulates the rows: one result row per group-by key, and one result column per
        /// name in pivotResultColumns. Each cell holds the aggregate of the rows whose pivot column
        /// text equals that name.
        /// </summary>
        public static void PivotData(IEnumerable<DataRow> rows, IEnumerable<DataColumn> columns, GroupByOperations groupOperations, IEnumerable<string> pivotResultColumns, ref DataTable resultTable)
        {
            IEnumerable<IGrouping<NTuple<object>, DataRow>> groupCollection = rows.GroupBy(row => new NTuple<object>(groupOperations.GroupByColumns.Select(groupColumn => row[groupColumn.ColumnName])));
            // Only the first pivot column and the first group value are used; additional entries
            // are ignored.
            string pivotColumn = groupOperations.PivotColumns[0].ColumnName;
            GroupByValue groupValue = groupOperations.GroupValues[0];

            foreach (IGrouping<NTuple<object>, DataRow> group in groupCollection)
            {
                DataRow resultRow = resultTable.NewRow();

                //Nedd to display all the group by columns
                for (int i = 0; i < groupOperations.GroupByColumns.Count; i++)
                {
                    resultRow[groupOperations.GroupByColumns[i].ColumnName] = group.Key.Values[i];
                }

                // For example, with pivot column Region, a Sum over Amount and a group whose rows
                // are East 5, East 3 and West 4, the cells become East 8 and West 4. A "North"
                // result column in the same row gets DBNull.
                foreach (string pivotResultColumn in pivotResultColumns)
                {
                    // Rows match by the exact, case-sensitive text of the pivot value. Rows with a
                    // null, DBNull or empty pivot value never count toward any result column.
                    IEnumerable<DataRow> filteredRows =
                        group.Where(g => g[pivotColumn] != null && g[pivotColumn] != System.DBNull.Value && !string.IsNullOrEmpty(g[pivotColumn].ToString()) && g[pivotColumn].ToString().Equals(pivotResultColumn));

                    // An empty match gives DBNull rather than 0, which also keeps Average, Max and
                    // Min from throwing on an empty sequence.
                    if (filteredRows.Count() == 0)
                    {
                        resultRow[pivotResultColumn] = System.DBNull.Value;
                    }
                    else
                    {
                        GroupByFunctions function = groupValue.GroupByFunction;

                        switch (function)
                        {
                            case GroupByFunctions.Sum:
                                resultRow[pivotResultColumn] = filteredRows.Sum(row => DataTypeHelper.ConvertToDoubleWithNullCheck(row[groupValue.ColumnName], 0));
                                break;
                            case GroupByFunctions.Average:
                                resultRow[pivotResultColumn] = filteredRows.Average(row => DataTypeHelper.ConvertToDoubleWithNullCheck(row[groupValue.ColumnName], 0));
                                break;
                            case GroupByFunctions.Count:
                                resultRow[pivotResultColumn] = filteredRows.Count(row => row[groupValue.ColumnName] != System.DBNull.Value && row[groupValue.ColumnName] != null);
                                break;
                            case GroupByFunctions.Max:
                                resultRow[pivotResultColumn] = filteredRows.Max(row => DataTypeHelper.ConvertToDoubleWithNullCheck(row[groupValue.ColumnName], 0));
                                break;
                            case GroupByFunctions.Min:
                                resultRow[pivotResultColumn] = filteredRows.Min(row => DataTypeHelper.ConvertToDoubleWithNullCheck(row[groupValue.ColumnName], 0));
                                break;
                        }
                    }
                }

                resultTable.Rows.Add(resultRow);
            }

            // When the first column carrying a "checkbox" extended property is the pivot column,
            // result columns named "0" and "1" are renamed "No" and "Yes". This applies to every
            // column in resultTable, not only pivot results.
            DataColumn pivotedCheckboxColumn = columns.Where(c => c.ExtendedProperties.Contains("checkbox")).FirstOrDefault();

            if (pivotedCheckboxColumn != null && pivotedCheckboxColumn.ColumnName == pivotColumn)
            {
                foreach (DataColumn column in resultTable.Columns)
                {
                    column.ColumnName = column.ColumnName == "0" ? "No" : column.ColumnName == "1" ? "Yes" : column.ColumnName;
                }
            }
        }

        /// <summary>
        /// A null or empty selection returns the table untouched; otherwise the table returned by
        /// RemoveColumnsExcept is used.
        /// </summary>
        public static DataTable RemoveNotSelectedColumns(DataTable data, IList<string> selectedFields)
        {
            if (selectedFields != null && selectedFields.Count() > 0)
            {
                data = data.RemoveColumnsExcept(selectedFields);
            }

            return data;
        }

        /// <summary>
        /// Sorting goes through the table's DefaultView. ToTable then returns a new DataTable in
        /// the sorted order, and the input table's DefaultView keeps the sort string afterwards.
        /// </summary>
        public static DataTable SortData(DataTable data, IList<SortOperation> sortOperations)
        {
            if (sortOperations != null && sortOperations.Count > 0)
            {
                string sortQuery = DataTableOperations.GetSortQuery(data.Columns, sortOperations);

                // If no sort operation names an existing column, the sort string is empty and the
                // copy keeps the original row order.
                data.DefaultView.Sort = sortQuery;
                data = data.DefaultView.ToTable();
            }

            return data;
        }

        /// <summary>
        /// Builds a DataView sort string, for example "Name DESC, Age ASC". Operations naming
        /// columns not in the collection are skipped.
        /// </summary>
        public static string GetSortQuery(DataColumnCollection columns, IList<SortOperation> sortOperations)
        {
            StringBuilder sortQuery = new StringBuilder();

            if (sortOperations != null && sortOperations.Count > 0)
            {
                foreach (SortOperation sortOperation in sortOperations)
                {
                    if (columns.Contains(sortOperation.ColumnName))
                    {
                        // Any order other than Descending is written as ASC.
                        sortQuery.Append(string.Format("{0} {1}, ", sortOperation.ColumnName, sortOperation.SortOrder == SortOrder.Descending ? "DESC" : "ASC"));
                    }
                }
            }

            // Strips the trailing ", " left by the last entry; with nothing appended, the result
            // is an empty string.
            return sortQuery.Length >= 2 ? sortQuery.ToString(0, sortQuery.Length - 2) : string.Empty;
        }

        /// <summary>
        /// Keeps the first TopValue rows, or a percentage of the row count when TopFormat is
        /// Percentage. A null operation, format None or a value of 0 or less returns the input
        /// unchanged.
        /// </summary>
        public static DataTable GetTopData(DataTable data, TopValueOperation topOperation)
        {
            if (topOperation != null && topOperation.TopFormat != TopValueFormat.None && topOperation.TopValue > 0)
            {
                int topValue = topOperation.TopValue;

                if (topOperation.TopFormat == TopValueFormat.Percentage)
                {
                    // The percentage is turned into a row count from the table's current row count
                    // by Utils.GetPercentageValue.
                    topValue = Utils.GetPercentageValue(data.Rows.Count, topOperation.TopValue);
                }

                data = data.GetTopRows(topValue);
            }

            return data;
        }

        /// <summary>
        /// Same rules as the DataTable overload, applied to a row sequence.
        /// </summary>
        public static IEnumerable<DataRow> GetTopData(IEnumerable<DataRow> data, TopValueOperation topOperation)
        {
            if (topOperation != null && topOperation.TopFormat != TopValueFormat.None && topOperation.TopValue > 0)
            {
                int topValue = topOperation.TopValue;

                if (topOperation.TopFormat == TopValueFormat.Percentage)
                {
                    // Count() enumerates the sequence once to size the percentage, and Take
                    // enumerates it again later, so the source must be re-enumerable. Take stops
                    // early without error when topValue exceeds the row count.
                    topValue = Utils.GetPercentageValue(data.Count(), topOperation.TopValue);
                }

                data = data.Take(topValue);
            }

            return data;
        }

        public static void ApplyNumberFormat(DataTable data, IDictionary<string, NumberFormatting> numberFormattings)
        {
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Turns each consumed connection into an AND filter against the column whose name or
        /// caption matches the connection's consumer field, ignoring case. Connections that match
        /// no column are dropped without error.
        /// </summary>
        private static IList<FilterOperation> ConvertConsumedConnectionToFilterOperations(IList<ConsumedConnectionInformation> consumedWebPartConnection, IEnumerable<DataColumn> columns)
        {
            List<FilterOperation> filters = new List<FilterOperation>();

            if (consumedWebPartConnection != null && consumedWebPartConnection.Count > 0)
            {
                foreach (ConsumedConnectionInformation filter in consumedWebPartConnection)
                {
                    // The first matching column wins, and its ColumnName (not its caption) goes
                    // into the filter, which is what BuildWherePredicate's exact-name lookup
                    // needs.
                    DataColumn column = columns.FirstOrDefault(x => (x.Caption != null || x.ColumnName != null) && (x.ColumnName.Equals(filter.ConsumerField, StringComparison.OrdinalIgnoreCase) || x.Caption.Equals(filter.ConsumerField, StringComparison.OrdinalIgnoreCase)));
                    if (column != null)
                    {
                        if (filter.ConsumerConnectionType == ConsumedConnectionInformation.ConnectionType.MultiValued)
                        {
                            // Multi-valued connections become an IN over all consumed values;
                            // every other connection type becomes an Equal on Value's text.
                            filters.Add(new FilterOperation(column.ColumnName, FilterOperationType.IN, LogicalType.AND, FilterType.WebPartConnection, filter.ConsumedMultiValue.ToList(), "System.String"));
                        }
                        else
                        {
                            filters.Add(new FilterOperation(column.ColumnName, FilterOperationType.Equal, LogicalType.AND, FilterType.WebPartConnection, filter.Value.ToString(), "System.String"));
                        }
                    }
                }
            }

            return filters;
        }

        /// <summary>
        /// Wraps the Field&lt;T&gt; call for one column in the comparison for one operation type
        /// and returns the resulting boolean expression. Most cases start with a non-null test, so
        /// a null cell makes the row fail rather than reaching a comparison or string method call.
        /// </summary>
        private static Expression GetProcessedExpression(FilterOperationType filterOperationType, FilterValue filterValue, Type filterValueType, MethodCallExpression getColumnValueFromFieldMethod)
        {
            // Only the first value is used by most cases; Range and IN read further values. With
            // no values, the filter text is empty.
            string filterStrValue = (filterValue.Values != null && filterValue.Values.Count > 0) ? filterValue.Values[0] : string.Empty;

            //to check not null for all filter operations
            Expression checkNotNull = Expression.NotEqual(getColumnValueFromFieldMethod, Expression.Constant(null, typeof(object)));

            switch (filterOperationType)
            {
                case FilterOperationType.Equal:
                    Expression equalTo;

                    //For Equal Operation only, we handle Date Only comparison. In Other cases, we will handle DateTime Equal comparison
                    if (filterValueType.IsDateTime())
                    {
                        // DateTime filters are read through DateTimeHelper.GetClientDateTime, and
                        // IsDateOnly then decides between day-range and exact matching.
                        DateTime dateTimeValue = DateTimeHelper.GetClientDateTime(filterStrValue);
                        if (dateTimeValue.IsDateOnly())
                        {   
                            //If equal date string is passed, use Greater (Or Equal) and Less (Or Equal) condition
                            DateTime startDateTime = new DateTime(dateTimeValue.Year, dateTimeValue.Month, dateTimeValue.Day, 23, 59, 59);
                            
                            // For a date-only value such as 2015-07-01, this matches 2015-07-01
                            // 00:00:00 through 2015-07-01 23:59:59. The variable named
                            // startDateTime actually holds the upper bound.
                            Expression startRangeGreater = Expression.GreaterThanOrEqual(getColumnValueFromFieldMethod, Expression.Constant(dateTimeValue, filterValueType));
                            Expression endRangeLess = Expression.LessThanOrEqual(getColumnValueFromFieldMethod, Expression.Constant(startDateTime, filterValueType));

                            equalTo = Expression.AndAlso(startRangeGreater, endRangeLess);
                        }
                        else
                        {
                            equalTo = Expression.Equal(getColumnValueFromFieldMethod, Expression.Constant(dateTimeValue, filterValueType));
                        }
                    }
                    else if (filterValueType.IsNumeric())
                    {
                        // The filter text is converted to the column's underlying type and typed
                        // as the nullable column type so both sides match. Text that does not
                        // convert makes Convert.ChangeType throw.
                        equalTo = Expression.Equal(getColumnValueFromFieldMethod, Expression.Constant(Convert.ChangeType(filterStrValue, filterValueType.GetActualType()), filterValueType));
                    }
                    else
                    {
                        // String.Equals(string, StringComparison) with OrdinalIgnoreCase is called
                        // on the cell value. The preceding non-null test short-circuits, so the
                        // call never runs on null.
                        equalTo = Expression.Call(getColumnValueFromFieldMethod, typeof(string).GetMethod("Equals", new[] { typeof(string), typeof(StringComparison) }), Expression.Constant(filterStrValue), Expression.Constant(StringComparison.OrdinalIgnoreCase));
                    }

                    return Expression.AndAlso(checkNotNull, equalTo);

                case FilterOperationType.NotEqual:
                    // For NotEqual a null cell counts as a match, so the result is "is null OR
                    // differs" instead of the non-null guard.
                    Expression checkNull = Expression.Equal(getColumnValueFromFieldMethod, Expression.Constant(null, typeof(object)));

                    Expression notEqualTo;

                    //For Not Equal Operation only, we handle Date Only comparison. In Other cases, we will handle DateTime Not Equal comparison
                    if (filterValueType.IsDateTime())
                    {
                        DateTime dateTimeValue = DateTimeHelper.GetClientDateTime(filterStrValue);
                        if (dateTimeValue.IsDateOnly())
                        {   
                            //If not equal date string is passed, use Less (Or Equal) and greater (Or Equal) condition
                            DateTime startDateTime = new DateTime(dateTimeValue.Year, dateTimeValue.Month, dateTimeValue.Day, 23, 59, 59);

                            // A date-only value such as 2015-07-01 excludes that whole day: the
                            // row matches before 00:00:00 or after 23:59:59 of that day.
                            Expression blockValueLess = Expression.LessThan(getColumnValueFromFieldMethod, Expression.Constant(dateTimeValue, filterValueType));
                            Expression blockValueMore = Expression.GreaterThan(getColumnValueFromFieldMethod, Expression.Constant(startDateTime, filterValueType));

                            notEqualTo = Expression.OrElse(blockValueLess, blockValueMore);
                        }
                        else
                        {
                            notEqualTo = Expression.NotEqual(getColumnValueFromFieldMethod, Expression.Constant(dateTimeValue, filterValueType));
                        }
                    }
                    else if (filterValueType.IsNumeric())
                    {
                        notEqualTo = Expression.NotEqual(getColumnValueFromFieldMethod, Expression.Constant(Convert.ChangeType(filterStrValue, filterValueType.GetActualType()), filterValueType));
                    }
                    else
                    {
                        // Strings compare ignoring case, so "abc" and "ABC" count as equal and are
                        // excluded.
                        notEqualTo = Expression.Not(Expression.Call(getColumnValueFromFieldMethod, typeof(string).GetMethod("Equals", new[] { typeof(string), typeof(StringComparison) }), Expression.Constant(filterStrValue), Expression.Constant(StringComparison.OrdinalIgnoreCase)));
                    }
                    
                    return Expression.OrElse(checkNull, notEqualTo);
                    
                case FilterOperationType.Greater:
                    if (filterValueType.IsDateTime())
                    {   
                        DateTime dateTimeGreater = DateTimeHelper.GetClientDateTime(filterStrValue);
                        int hour;
                        int minute;
                        int second;
                        // A date-only value is pushed to 23:59:59 of its day, so Greater starts at
                        // the next day. A value with a time keeps hours, minutes and seconds but
                        // drops milliseconds when rebuilt.
                        if (dateTimeGreater.IsDateOnly())
                        {
                            hour = 23;
                            minute = 59;
                            second = 59;
                        }
                        else
                        {
                            hour = dateTimeGreater.Hour;
                            minute = dateTimeGreater.Minute;
                            second = dateTimeGreater.Second;
                        }

                        //if entered date is 01/07/2015 the filter should return dates > 07/01/2015 23:59:59.
                        dateTimeGreater = new DateTime(dateTimeGreater.Year, dateTimeGreater.Month, dateTimeGreater.Day, hour, minute, second);
                        Expression greaterThan = Expression.GreaterThan(getColumnValueFromFieldMethod, Expression.Constant(dateTimeGreater, filterValueType));
                        return Expression.AndAlso(checkNotNull, greaterThan);
                    }

                    Expression greaterThanNonDate = Expression.GreaterThan(getColumnValueFromFieldMethod, Expression.Constant(Convert.ChangeType(filterStrValue, filterValueType.GetActualType()), filterValueType));
                    return Expression.AndAlso(checkNotNull, greaterThanNonDate);

                case FilterOperationType.GreaterEqual:
                    if (filterValueType.IsDateTime())
                    {
                        // Unlike Greater and LessEqual, GreaterEqual and Less use the parsed date
                        // as is, with no end-of-day adjustment.
                        Expression greaterThanOrEqual = Expression.GreaterThanOrEqual(getColumnValueFromFieldMethod, Expression.Constant(DateTimeHelper.GetClientDateTime(filterStrValue), filterValueType));
                        return Expression.AndAlso(checkNotNull, greaterThanOrEqual);
                    }

                    Expression greaterThanOrEqualNonDate = Expression.GreaterThanOrEqual(getColumnValueFromFieldMethod, Expression.Constant(Convert.ChangeType(filterStrValue, filterValueType.GetActualType()), filterValueType));
                    return Expression.AndAlso(checkNotNull, greaterThanOrEqualNonDate);

                case FilterOperationType.Less:
                    Expression lessThan;
                    if (filterValueType.IsDateTime())
                    {
                        lessThan = Expression.LessThan(getColumnValueFromFieldMethod, Expression.Constant(DateTimeHelper.GetClientDateTime(filterStrValue), filterValueType));
                    }
                    else
                    {
                        lessThan = Expression.LessThan(getColumnValueFromFieldMethod, Expression.Constant(Convert.ChangeType(filterStrValue, filterValueType.GetActualType()), filterValueType));
                    }

                    return Expression.AndAlso(checkNotNull, lessThan);

                case FilterOperationType.LessEqual:
                    if (filterValueType.IsDateTime())
                    {
                        DateTime dateTimeLess = DateTimeHelper.GetClientDateTime(filterStrValue);
                        int hour;
                        int minute;
                        int second;
                        // A date-only value becomes 23:59:59 of that day, so LessEqual includes
                        // the whole day, as the comment below says.
                        if (dateTimeLess.IsDateOnly())
                        {
                            hour = 23;
                            minute = 59;
                            second = 59;
                        }
                        else
                        {
                            hour = dateTimeLess.Hour;
                            minute = dateTimeLess.Minute;
                            second = dateTimeLess.Second;
                        }

                        //if entered date is 01/07/2015 the filter should return dates <= 07/01/2015 23:59:59.
                        dateTimeLess = new DateTime(dateTimeLess.Year, dateTimeLess.Month, dateTimeLess.Day, hour, minute, second);
                        Expression lessThanOrEqual = Expression.LessThanOrEqual(getColumnValueFromFieldMethod, Expression.Constant(dateTimeLess, filterValueType));
                        return Expression.AndAlso(checkNotNull, lessThanOrEqual);
                    }

                    Expression lessThanOrEqualNonDate = Expression.LessThanOrEqual(getColumnValueFromFieldMethod, Expression.Constant(Convert.ChangeType(filterStrValue, filterValueType.GetActualType()), filterValueType));
                    return Expression.AndAlso(checkNotNull, lessThanOrEqualNonDate);

                case FilterOperationType.BeginsWith:
                    // StartsWith uses OrdinalIgnoreCase. An empty filter text matches every
                    // non-null value.
                    Expression startsWith = Expression.Call(getColumnValueFromFieldMethod, typeof(string).GetMethod("StartsWith", new[] { typeof(string), typeof(StringComparison) }), Expression.Constant(filterStrValue), Expression.Constant(StringComparison.OrdinalIgnoreCase));

                    return Expression.AndAlso(checkNotNull, startsWith);

                case FilterOperationType.Contains:
                    // Contains is expressed as IndexOf(..., OrdinalIgnoreCase) >= 0. An empty
                    // filter text gives index 0, so every non-null value matches.
                    Expression contains = Expression.GreaterThanOrEqual(Expression.Call(getColumnValueFromFieldMethod, typeof(string).GetMethod("IndexOf", new[] { typeof(string), typeof(StringComparison) }), Expression.Constant(filterStrValue), Expression.Constant(StringComparison.OrdinalIgnoreCase)), Expression.Constant(0));

                    return Expression.AndAlso(checkNotNull, contains);

                case FilterOperationType.IN:
                    if (filterValueType != typeof(string))
                    {
                        // For non-string columns, each value is converted to a DateTime or to the
                        // underlying type and boxed. The cell is boxed too, so
                        // List<object>.Contains compares with object.Equals and needs matching
                        // runtime types (an Int32 cell matches a boxed Int32 5).
                        List<object> typedValues = filterValue.Values.Select(v => filterValueType.IsDateTime() ? (object)DateTimeHelper.GetClientDateTime(v) : Convert.ChangeType(v, filterValueType.GetActualType())).ToList();
                        Expression isTypedInclude = Expression.Call(Expression.Constant(typedValues, typeof(List<object>)), typeof(List<object>).GetMethod("Contains", new[] { typeof(object) }), Expression.Convert(getColumnValueFromFieldMethod, typeof(object)));
                        return Expression.AndAlso(checkNotNull, isTypedInclude);
                    }

                    // For string columns the raw values list is used, and List<string>.Contains
                    // compares exactly, including case, unlike Equal.
                    Expression isInclude = Expression.Call(Expression.Constant(filterValue.Values, typeof(List<string>)), typeof(List<string>).GetMethod("Contains", new[] { typeof(string) }), getColumnValueFromFieldMethod);
                    return Expression.AndAlso(checkNotNull, isInclude);

                case FilterOperationType.Empty:
                    // For string columns, Empty matches null or ""; for other types, only a null
                    // cell matches.
                    Expression nullCheck = Expression.Equal(getColumnValueFromFieldMethod, Expression.Constant(null, typeof(object)));

                    if (filterValueType == typeof(string))
                    {
                        Expression emptyCheck = Expression.Equal(getColumnValueFromFieldMethod, Expression.Constant(string.Empty, typeof(string)));

                        return Expression.OrElse(nullCheck, emptyCheck);
                    }

                    Expression dbNullCheck = Expression.Equal(getColumnValueFromFieldMethod, Expression.Constant(null, typeof(object)));
                    return Expression.OrElse(nullCheck, dbNullCheck);

                case FilterOperationType.NotEmpty:
                    if (filterValueType == typeof(string))
                    {
                        // For strings, NotEmpty requires a value that is non-null and not "".
                        Expression emptyCheck = Expression.NotEqual(getColumnValueFromFieldMethod, Expression.Constant(string.Empty, typeof(string)));

                        return Expression.AndAlso(checkNotNull, emptyCheck);
                    }

                    Expression dbNullNotCheck = Expression.NotEqual(getColumnValueFromFieldMethod, Expression.Constant(null, typeof(object)));

                    //For Date and Number, check Not Null
                    return Expression.AndAlso(checkNotNull, dbNullNotCheck);

                case FilterOperationType.Current:
                    // The bounds are the day before the range start at 23:59:59 (exclusive) and
                    // the day after the range end at 00:00:00 (exclusive). For a start of July 1
                    // and an end of July 31, that covers July 1 00:00:00 to July 31 23:59:59.
                    DateTime currentDateGreater = DateRangeHelper.GetStartDate(filterValue.DateRangeType).AddDays(-1);
                    DateTime currentDateLess = DateRangeHelper.GetEndDate(filterValue.DateRangeType).AddDays(1);

                    Expression currentGreater = Expression.GreaterThan(getColumnValueFromFieldMethod, Expression.Constant(new DateTime(currentDateGreater.Year, currentDateGreater.Month, currentDateGreater.Day, 23, 59, 59), filterValueType));
                    Expression currentLess = Expression.LessThan(getColumnValueFromFieldMethod, Expression.Constant(new DateTime(currentDateLess.Year, currentDateLess.Month, currentDateLess.Day, 0, 0, 0), filterValueType));
                    Expression currentAv = Expression.AndAlso(currentGreater, currentLess);

                    return Expression.AndAlso(checkNotNull, currentAv);

                case FilterOperationType.Last:
                    // The filter text is the period count and must parse as an integer, otherwise
                    // int.Parse throws. The match runs from the start day through the end day,
                    // both whole.
                    DateTime lastDateGreater = DateRangeHelper.GetStartDate(filterValue.DateRangeType, int.Parse(filterStrValue)).AddDays(-1);
                    DateTime lastDateLess = DateRangeHelper.GetEndDate(filterValue.DateRangeType, int.Parse(filterStrValue));

                    Expression lastGreater = Expression.GreaterThan(getColumnValueFromFieldMethod, Expression.Constant(new DateTime(lastDateGreater.Year, lastDateGreater.Month, lastDateGreater.Day, 23, 59, 59), filterValueType));
                    Expression lastLessEqual = Expression.LessThanOrEqual(getColumnValueFromFieldMethod, Expression.Constant(new DateTime(lastDateLess.Year, lastDateLess.Month, lastDateLess.Day, 23, 59, 59), filterValueType));
                    Expression lastAv = Expression.AndAlso(lastGreater, lastLessEqual);

                    return Expression.AndAlso(checkNotNull, lastAv);

                case FilterOperationType.CurrentLast:
                    DateTime currentLastDateGreater;
                    DateTime currentLastDateLess;

                    // DateRangeHelper supplies both bounds through out parameters; the start is
                    // taken from 00:00:00 and the end up to 23:59:59 inclusive.
                    DateRangeHelper.GetStartEndDateCurrentLast(filterValue.DateRangeType, int.Parse(filterStrValue), out currentLastDateGreater, out currentLastDateLess);

                    Expression currentLastGreater = Expression.GreaterThanOrEqual(getColumnValueFromFieldMethod, Expression.Constant(new DateTime(currentLastDateGreater.Year, currentLastDateGreater.Month, currentLastDateGreater.Day, 0, 0, 0), filterValueType));
                    Expression currentLastLessEqual = Expression.LessThanOrEqual(getColumnValueFromFieldMethod, Expression.Constant(new DateTime(currentLastDateLess.Year, currentLastDateLess.Month, currentLastDateLess.Day, 23, 59, 59), filterValueType));
                    Expression currentLastAv = Expression.AndAlso(currentLastGreater, currentLastLessEqual);

                    return Expression.AndAlso(checkNotNull, currentLastAv);

                // Range reads both Values[0] and Values[1], so a range filter with a single value
                // throws when the upper bound is read.
                case FilterOperationType.Range:
                    if (filterValueType.IsDateTime())
                    {
                        DateTime filterDateTimeValue = DateTimeHelper.GetClientDateTime(filterStrValue);
                        if (filterDateTimeValue.IsDateOnly())
                        {   
                            // The lower bound is reset to midnight of its day, while a date-only
                            // upper bound is moved to 23:59:59.
                            filterDateTimeValue = new DateTime(filterDateTimeValue.Year, filterDateTimeValue.Month, filterDateTimeValue.Day);
                        }

                        DateTime filterValueMaxDateTimeValue = DateTimeHelper.GetClientDateTime(filterValue.Values[1]);
                        if (filterValueMaxDateTimeValue.IsDateOnly())
                        {   
                            filterValueMaxDateTimeValue = new DateTime(filterValueMaxDateTimeValue.Year, filterValueMaxDateTimeValue.Month, filterValueMaxDateTimeValue.Day, 23, 59, 59);
                        }

                        Expression rangeDateGreater = Expression.GreaterThanOrEqual(getColumnValueFromFieldMethod, Expression.Constant(filterDateTimeValue, filterValueType));
                        Expression rangeDateLessEqual = Expression.LessThanOrEqual(getColumnValueFromFieldMethod, Expression.Constant(filterValueMaxDateTimeValue, filterValueType));
                        Expression rangeDateAv = Expression.AndAlso(rangeDateGreater, rangeDateLessEqual);

                        return Expression.AndAlso(checkNotNull, rangeDateAv);
                    }

                    // For non-floating numeric columns, both bounds are floored and then
                    // converted, so "2.7" becomes 2 and "-1.5" becomes -2. The floored upper bound
                    // is also written back into filterValue.Values[1], so the passed FilterValue
                    // changes.
                    if (!filterValueType.IsFloatingNumeric())
                    {
                        filterStrValue = Convert.ToInt64(Math.Floor(double.Parse(filterStrValue))).ToString();
                        filterValue.Values[1] = Convert.ToInt64(Math.Floor(double.Parse(filterValue.Values[1]))).ToString();
                    }

                    Expression rangeGreater = Expression.GreaterThanOrEqual(getColumnValueFromFieldMethod, Expression.Constant(Convert.ChangeType(filterStrValue, filterValueType.GetActualType()), filterValueType));
                    Expression rangeLessEqual = Expression.LessThanOrEqual(getColumnValueFromFieldMethod, Expression.Constant(Convert.ChangeType(filterValue.Values[1], filterValueType.GetActualType()), filterValueType));
                    return Expression.AndAlso(checkNotNull, Expression.AndAlso(rangeGreater, rangeLessEqual));

                // Operation types without a case here return null instead of an expression.
                default:
                    return null;
            }
        }
        #endregion
    }
}
