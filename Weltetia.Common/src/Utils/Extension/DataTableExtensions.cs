using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace Weltetia.Common.Utils.Extension
{
    public static class DataTableExtensions
    {
        public static bool IsNumeric(this DataColumn column)
        {
            return column.DataType.IsNumeric();
        }

        public static bool IsDateTime(this DataColumn column)
        {
            return column.DataType.IsDateTime();
        }

        /// <summary>
        /// The column's type as the grid names it: "number", "date" or "string".
        /// </summary>
        public static string GetSimplifiedColumnType(this DataColumn column)
        {
            return column.IsNumeric() ? "number" : column.IsDateTime() ? "date" : "string";
        }

        public static List<T> GetDistinctElements<T>(this DataTable table, string columnName)
        {
            return table.GetDistinctElements<T>(columnName, long.MaxValue);
        }

        /// <summary>
        /// The distinct values of a column that are not empty, as T; an ArgumentOutOfRangeException
        /// when there are more than limit of them.
        /// </summary>
        public static List<T> GetDistinctElements<T>(this DataTable table, string columnName, long limit)
        {
            List<T> values = new List<T>();
            foreach (object value in table.AsEnumerable().Select(row => row[columnName]).Where(value => value != DBNull.Value).Distinct())
            {
                if (values.Count >= limit)
                {
                    throw new ArgumentOutOfRangeException("limit", string.Format("The column {0} has more than {1} distinct values.", columnName, limit));
                }
                values.Add(value is T ? (T)value : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture));
            }
            return values;
        }

        /// <summary>
        /// The distinct values of a column in the rows, as text, empty ones left out.
        /// </summary>
        public static IEnumerable<string> GetDistinctElements(this IEnumerable<DataRow> rows, string columnName)
        {
            return rows.Select(row => row[columnName]).Where(value => value != DBNull.Value && value != null)
                .Select(value => value.ToString()).Where(value => value.Length > 0).Distinct();
        }

        /// <summary>
        /// The lowest and the highest number in a column (0 and 0 when it has none).
        /// </summary>
        public static List<double> GetMinMaxValue(this DataTable table, string columnName)
        {
            List<double> numbers = table.AsEnumerable().Select(row => row[columnName]).Where(value => value != DBNull.Value)
                .Select(value => DataTypeHelper.ConvertToDoubleWithNullCheck(value, double.NaN)).Where(number => !double.IsNaN(number)).ToList();
            return numbers.Count == 0 ? new List<double> { 0, 0 } : new List<double> { numbers.Min(), numbers.Max() };
        }

        public static DataTable RemoveColumnsExcept(this DataTable table, IList<string> columnNames)
        {
            foreach (DataColumn column in table.Columns.Cast<DataColumn>().ToList())
            {
                if (!columnNames.Contains(column.ColumnName))
                {
                    table.Columns.Remove(column);
                }
            }
            return table;
        }

        /// <summary>
        /// A table with the same columns and the first count rows.
        /// </summary>
        public static DataTable GetTopRows(this DataTable table, int count)
        {
            DataTable top = table.Clone();
            foreach (DataRow row in table.AsEnumerable().Take(count))
            {
                top.ImportRow(row);
            }
            return top;
        }

        /// <summary>
        /// A table of the rows (of the columns' schema when there are none) with the columns' captions.
        /// </summary>
        public static DataTable CopyToDataTableWithColumnCaption(this IEnumerable<DataRow> rows, IEnumerable columns)
        {
            List<DataColumn> captions = columns.Cast<DataColumn>().ToList();
            DataTable table;
            if (rows.Any())
            {
                table = rows.CopyToDataTable();
            }
            else
            {
                table = new DataTable();
                foreach (DataColumn column in captions)
                {
                    table.Columns.Add(column.ColumnName, column.DataType);
                }
            }
            foreach (DataColumn column in table.Columns)
            {
                DataColumn definition = captions.FirstOrDefault(c => c.ColumnName.Equals(column.ColumnName));
                if (definition != null)
                {
                    column.Caption = definition.Caption;
                }
            }
            return table;
        }
    }
}
