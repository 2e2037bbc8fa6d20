/*
 * The chart side of the DataTable work: grouping rows by the chart's category column (dates by
 * period) with the configured aggregate functions, splitting the aggregate into one column per
 * value of the split column, and typing CSV or Excel data (handed to the data sources'
 * DataTableHelper). Groups come in ascending order of their key, as the SQL providers order them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Weltetia.Charts.DAL.Charts;
using Weltetia.Charts.DAL.Operations;
using Weltetia.Charts.DAL.Providers;
using Weltetia.Common.Utils;
using Weltetia.Data.Sources.Configuration;
using NumberFormatType = Weltetia.Data.Sources.Operations.NumberFormatType;
using SourceTableHelper = Weltetia.Data.Sources.Components.DataTableHelper;

namespace Weltetia.Charts.Business.Helpers
{
    /// <summary>
    /// Both public grouping methods run the same pipeline: FilterGroupDate narrows the rows,
    /// AddGroupColumn types the first result column, GroupRows buckets and sorts the rows,
    /// GroupValue turns each key into its shown value, and Aggregate fills each cell.
    /// </summary>
    public static class DataTableHelper
    {
        /// <summary>
        /// One row per group of the group column (or per aggregate, as Fields/Values, when the
        /// group column is "(None)"), one column per aggregate function named after its column.
        /// </summary>
        public static DataTable ApplyGroupBy(this DataTable table, GroupByOperation groupBy, ChartConfiguration chartConfiguration)
        {
            DataTable result = new DataTable();
            // The drill-down filter runs before grouping, so only rows inside the clicked period
            // are counted. The sequence stays lazy, so the "(None)" branch re-runs the filter once
            // per function.
            IEnumerable<DataRow> rows = FilterGroupDate(table.AsEnumerable(), groupBy);
            // This is an exact, case-sensitive match, so only the literal "(None)" takes the
            // ungrouped path.
            if (string.Equals(groupBy.ColumnName, "(None)"))
            {
                result.Columns.Add("Fields", typeof(string));
                result.Columns.Add("Values", typeof(double));
                foreach (AggregateCase function in groupBy.Functions)
                    result.Rows.Add(function.DisplayName, Aggregate(rows, function));
                return result;
            }

            // The group column is always added first, because the rows below fill it by index 0.
            AddGroupColumn(result, table.Columns[groupBy.ColumnName], groupBy.GroupDatesBy);
            List<string> names = new List<string>();
            foreach (AggregateCase function in groupBy.Functions)
            {
                // A name that already exists falls back to the display name. For example, Sum and
                // Average of "Sales" produce columns "Sales" and the Average's DisplayName. The
                // same happens when the aggregate is over the group column itself.
                string name = result.Columns.Contains(function.ColumnName) ? function.DisplayName : function.ColumnName;
                result.Columns.Add(name, typeof(double)).Caption = function.DisplayName;
                // The names list stays index-aligned with groupBy.Functions, and the loop at the
                // aggregation step relies on that pairing.
                names.Add(name);
            }

            foreach (var group in GroupRows(rows, groupBy))
            {
                DataRow row = result.NewRow();
                // The value written here must fit the type AddGroupColumn chose: a double for
                // Year, a DateTime for Day to Minute, and a string label for HalfYear, Quarter and
                // Month.
                row[0] = GroupValue(group.Key, groupBy.GroupDatesBy);
                for (int i = 0; i < names.Count; i++)
                    row[names[i]] = Aggregate(group, groupBy.Functions[i]);
                result.Rows.Add(row);
            }
            return result;
        }

        /// <summary>
        /// One row per group of the group column and one column per value of the split column,
        /// holding the first aggregate function of the rows with both.
        /// </summary>
        public static DataTable ApplySplitBy(this DataTable table, GroupByOperation groupBy, ChartConfiguration chartConfiguration)
        {
            DataTable result = new DataTable();
            // The rows are materialised because they are read twice, once to collect the split
            // values and once to group them.
            IEnumerable<DataRow> rows = FilterGroupDate(table.AsEnumerable(), groupBy).ToList();
            AddGroupColumn(result, table.Columns[groupBy.ColumnName], groupBy.GroupDatesBy);
            // Split values keep the order of their first appearance. Empty values are dropped. A
            // value equal to the group column's name is also dropped, because the result already
            // has a column of that name.
            List<string> splitValues = rows.Select(r => Convert.ToString(r[groupBy.SplitByColumnName], CultureInfo.InvariantCulture))
                .Where(v => !string.IsNullOrEmpty(v) && v != groupBy.ColumnName).Distinct().ToList();
            foreach (string value in splitValues)
                result.Columns.Add(value, typeof(double));

            // Only the first function is applied. An empty Functions list makes First throw
            // InvalidOperationException.
            AggregateCase function = groupBy.Functions.First();
            foreach (var group in GroupRows(rows, groupBy))
            {
                DataRow row = result.NewRow();
                row[0] = GroupValue(group.Key, groupBy.GroupDatesBy);
                foreach (string value in splitValues)
                {
                    // Each cell rescans its group's rows for one split value. The cost therefore
                    // grows as groups × split values × rows per group.
                    var cell = group.Where(r => Convert.ToString(r[groupBy.SplitByColumnName], CultureInfo.InvariantCulture) == value).ToList();
                    // A group with no row for this split value gets DBNull rather than 0, so a
                    // chart can tell missing from zero.
                    row[value] = cell.Count == 0 ? DBNull.Value : Aggregate(cell, function);
                }
                result.Rows.Add(row);
            }
            return result;
        }

        public static bool IsNumeric(DataColumn column)
        {
            // TypeCode orders SByte through Decimal contiguously. The range therefore takes the
            // integer types, Single, Double and Decimal, and excludes Boolean, Char, DateTime and
            // String.
            TypeCode code = Type.GetTypeCode(column.DataType);
            return code >= TypeCode.SByte && code <= TypeCode.Decimal;
        }

        /// <summary>
        /// The table of a CSV text, its columns typed from their values.
        /// </summary>
        public static DataTable CreateDataTable(string text, ProviderConfiguration configuration)
        {
            return SourceTableHelper.CreateDataTable(text, new CSVDataSourceConfiguration { NumberFormat = GetNumberFormat(configuration) });
        }

        public static DataTable DefineAndSetColumnsDataType(DataTable table, ProviderConfiguration configuration)
        {
            return SourceTableHelper.DefineAndSetColumnsDataType(table, GetNumberFormat(configuration));
        }

        public static DataTable RemoveSpecialCharacter(DataTable table)
        {
            return SourceTableHelper.RemoveSpecialCharacter(table);
        }

        private static NumberFormatType GetNumberFormat(ProviderConfiguration configuration)
        {
            // The European format applies only when Numbers is set and IsEuropeanFormat is exactly
            // "1". A null Numbers or any other string means Regular.
            return configuration.Numbers != null && configuration.Numbers.IsEuropeanFormat == "1" ? NumberFormatType.European : NumberFormatType.Regular;
        }

        private static void AddGroupColumn(DataTable result, DataColumn source, GroupDatesPart datePart)
        {
            // This relies on Day, Hour and Minute lying contiguously in GroupDatesPart, so every
            // DateTime-valued period maps to a DateTime column.
            Type type = datePart == GroupDatesPart.None ? source.DataType
                : datePart == GroupDatesPart.Year ? typeof(double)
                : datePart >= GroupDatesPart.Day && datePart <= GroupDatesPart.Minute ? typeof(DateTime) : typeof(string);
            result.Columns.Add(source.ColumnName, type).Caption = source.Caption;
        }

        // The groups in ascending order of their key: the value, or the start of the date's period.
        private static IEnumerable<IGrouping<object, DataRow>> GroupRows(IEnumerable<DataRow> rows, GroupByOperation groupBy)
        {
            // The keys use the period start rather than the label. Sorting dates this way keeps
            // chronological order, which sorting the labels alphabetically would break.
            return rows.GroupBy(r => GroupKey(r[groupBy.ColumnName], groupBy.GroupDatesBy))
                .OrderBy(g => g.Key, Comparer<object>.Create(CompareKeys));
        }

        private static int CompareKeys(object x, object y)
        {
            // DBNull sorts before everything else: both DBNull gives 0, x alone gives -1, and y
            // alone gives 1. All other keys must share one IComparable type for the default
            // comparer.
            if (x == DBNull.Value || y == DBNull.Value)
                return (x == DBNull.Value ? 0 : 1) - (y == DBNull.Value ? 0 : 1);
            return Comparer<object>.Default.Compare(x, y);
        }

        private static object GroupKey(object value, GroupDatesPart datePart)
        {
            // Null becomes DBNull, while an empty string stays as-is. The two therefore form
            // separate groups, and neither is parsed as a date.
            if (datePart == GroupDatesPart.None || value == null || value == DBNull.Value || string.IsNullOrEmpty(value.ToString()))
                return value ?? DBNull.Value;
            DateTime date = value is DateTime ? (DateTime)value : DateTimeHelper.ParseTime(value.ToString());
            switch (datePart)
            {
                case GroupDatesPart.Year: return new DateTime(date.Year, 1, 1);
                case GroupDatesPart.HalfYear: return new DateTime(date.Year, date.Month <= 6 ? 1 : 7, 1);
                // Month 8 gives (7 / 3) * 3 + 1 = 7, so the key is 1 July.
                case GroupDatesPart.Quarter: return new DateTime(date.Year, (date.Month - 1) / 3 * 3 + 1, 1);
                case GroupDatesPart.Month: return new DateTime(date.Year, date.Month, 1);
                case GroupDatesPart.Day: return date.Date;
                case GroupDatesPart.Hour: return date.Date.AddHours(date.Hour);
                // Minute truncation is the fallback for any part not listed above.
                default: return date.Date.AddHours(date.Hour).AddMinutes(date.Minute);
            }
        }

        // The value shown for a group: 2013, HY1'2013, Q1'2013, Jan'2013, or the date itself.
        private static object GroupValue(object key, GroupDatesPart datePart)
        {
            // Non-date keys, such as DBNull, raw values or ungrouped columns, pass through
            // unchanged.
            if (!(key is DateTime) || datePart == GroupDatesPart.None)
                return key;
            DateTime start = (DateTime)key;
            switch (datePart)
            {
                case GroupDatesPart.Year: return (double)start.Year;
                case GroupDatesPart.HalfYear: return string.Format("HY{0}'{1}", start.Month <= 6 ? 1 : 2, start.Year);
                case GroupDatesPart.Quarter: return string.Format("Q{0}'{1}", (start.Month - 1) / 3 + 1, start.Year);
                // "MMM" uses the invariant culture, so labels read Jan, Feb and so on under any UI
                // culture. DateRangeHelper parses back exactly these labels.
                case GroupDatesPart.Month: return start.ToString("MMM", CultureInfo.InvariantCulture) + "'" + start.Year;
                default: return start;
            }
        }

        // A date drill-down keeps the rows whose date lies in the period clicked upon.
        private static IEnumerable<DataRow> FilterGroupDate(IEnumerable<DataRow> rows, GroupByOperation groupBy)
        {
            GroupDatesPart part = groupBy.FilterGroupDateType;
            if (part == GroupDatesPart.None || groupBy.FilterGroupDateValue == null)
                return rows;
            string clicked = groupBy.FilterGroupDateValue;
            // Period labels such as quarters are compared as given. For Day to Minute, the clicked
            // text is parsed and re-labelled first, so it matches the invariant DateTime string
            // that Label yields for each row.
            if (part >= GroupDatesPart.Day && part <= GroupDatesPart.Minute && clicked.Length > 0)
                clicked = Label(GroupKey(clicked, part), part);
            return rows.Where(r => Label(GroupKey(r[groupBy.ColumnName], part), part) == clicked);
        }

        private static string Label(object key, GroupDatesPart datePart)
        {
            // Invariant formatting makes a Year key print as "2013" rather than a
            // culture-formatted number, and dates print in one fixed format.
            return Convert.ToString(GroupValue(key, datePart), CultureInfo.InvariantCulture);
        }

        private static object Aggregate(IEnumerable<DataRow> rows, AggregateCase function)
        {
            // Null, DBNull and empty-text values are skipped. Count counts everything left,
            // including non-numeric text: for "3", "x", "" and 5 the Count is 3.
            List<object> values = rows.Select(r => r[function.ColumnName]).Where(v => v != DBNull.Value && v != null && v.ToString().Length > 0).ToList();
            if (function.Function == AggregateFunction.Count)
                return (double)values.Count;
            double number;
            // Only values that parse as numbers survive. For the same "3", "x", "" and 5, the
            // numbers are 3 and 5: Sum gives 8 and Average gives 4.
            List<double> numbers = values.Where(v => double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out number))
                .Select(v => Convert.ToDouble(v, CultureInfo.InvariantCulture)).ToList();
            if (function.Function == AggregateFunction.Sum)
                return numbers.Sum();
            if (numbers.Count == 0)
                return DBNull.Value;
            switch (function.Function)
            {
                case AggregateFunction.Min: return numbers.Min();
                case AggregateFunction.Max: return numbers.Max();
                // Average, and any function not named above, falls through to the mean.
                default: return numbers.Average();
            }
        }
    }
}
