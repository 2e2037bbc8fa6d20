/*
 * Turns filter operations into SQL WHERE fragments for the database-backed providers. Comparisons
 * and the LIKE filters emit a placeholder built from ParameterPrefix and the parameter name, so
 * their value is bound separately. The LIKE filters first rewrite Value1 with wildcards. Date
 * windows, Range and IN instead write their values into the SQL text, using the helpers at the end
 * to quote strings, double single quotes and normalize numbers. GetCombineOperation and
 * GetOrOperation prefix a finished fragment with its joining keyword.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Weltetia.Charts.Business.Providers.Base;
using Weltetia.Charts.DAL.Operations;
using Weltetia.Charts.Business.Extensions;
using Weltetia.Charts.Business.Helpers;
using Weltetia.Common.Utils;
using Weltetia.Charts.Logs;
using Weltetia.Charts.DAL.Providers;
using Weltetia.Charts.Business.Providers;

namespace Weltetia.Charts.Business.OperationProviders
{
    /// <summary>
    /// SQL Operation Provider.
    /// </summary>
    public class SqlOperationProvider : OperationProvider
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SqlOperationProvider"/> class.
        /// </summary>
        /// <param name="provider">The provider.</param>
        public SqlOperationProvider(IDataProvider provider) : base(provider) { }

        /// <summary>
        /// Gets the combine operation.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <returns></returns>
        public override string GetCombineOperation(string operation)
        {
            // Only prepends the keyword and spacing; the fragment passed in is used as given.
            return string.Format(" and {0}", operation);
        }

        /// <summary>
        /// Gets the OR operation.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <returns></returns>
        public override string GetOrOperation(string operation)
        {
            return string.Format(" or {0}", operation);
        }

        #region Implementation Members

        /// <summary>
        /// Represents the equal operation.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <returns></returns>
        protected override string Equal(Operation operation)
        {
            // The format slots are column, name and prefix, but they are written as column,
            // prefix, name. With a prefix of @ and parameter p1 on column Amount, the result is "
            // (Amount = @p1) ", with the column text as GetFormattedColumnName returns it.
            return string.Format(" ({0} = {2}{1}) ", Provider.GetFormattedColumnName(operation.ColumnName),
                                 operation.Parameter.Name, ParameterPrefix);
        }

        /// <summary>
        /// Represents the not equal operation.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <returns></returns>
        protected override string NotEqual(Operation operation)
        {
            // Uses the same slot layout as Equal; the value is bound through the parameter rather
            // than written into the text.
            return string.Format(" ({0} != {2}{1}) ", Provider.GetFormattedColumnName(operation.ColumnName), operation.Parameter.Name, ParameterPrefix);
        }

        /// <summary>
        /// Represents the greater operation.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <returns></returns>
        protected override string Greater(Operation operation)
        {
            return string.Format(" ({0} > {2}{1}) ", Provider.GetFormattedColumnName(operation.ColumnName), operation.Parameter.Name, ParameterPrefix);
        }

        /// <summary>
        /// Represents the greater equal operation.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <returns></returns>
        protected override string GreaterEqual(Operation operation)
        {
            return string.Format(" ({0} >= {2}{1}) ", Provider.GetFormattedColumnName(operation.ColumnName), operation.Parameter.Name, ParameterPrefix);
        }

        /// <summary>
        /// Represents the lesser operation.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <returns></returns>
        protected override string Less(Operation operation)
        {
            return string.Format(" ({0} < {2}{1}) ", Provider.GetFormattedColumnName(operation.ColumnName), operation.Parameter.Name, ParameterPrefix);
        }

        /// <summary>
        /// Represents the lesser equal operation.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <returns></returns>
        protected override string LessEqual(Operation operation)
        {
            return string.Format(" ({0} <= {2}{1}) ", Provider.GetFormattedColumnName(operation.ColumnName), operation.Parameter.Name, ParameterPrefix);
        }

        /// <summary>
        /// Represents the empty operation.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <returns></returns>
        protected override string Empty(Operation operation)
        {
            // Marks the parameter as used by an empty-value filter. The fragment built here
            // contains no placeholder.
            operation.Parameter.IsEmptyFilterDefined = true;
            if (operation.Parameter.ValueType == "System.String" || operation.Parameter.ValueType == "Text")
            {
                // Oracle is detected by the provider's class name. Oracle stores an empty string
                // as null, so trim(col) is null covers null, empty and all-space text.
                if (Provider.GetType().Name.Equals("OracleDataProvider"))
                {
                    return string.Format(" (trim({0}) is null)", Provider.GetFormattedColumnName(operation.ColumnName));
                }
                else
                {
                    // Other databases test null and the empty string as two separate conditions.
                    return string.Format(" ({0} is null or {0} = '')", Provider.GetFormattedColumnName(operation.ColumnName));
                }
            }

            // Non-text types can only be missing as null, so no empty-string test is added.
            return string.Format(" ({0} is null)", Provider.GetFormattedColumnName(operation.ColumnName));
        }

        /// <summary>
        /// Represents the not empty operation.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <returns></returns>
        protected override string NotEmpty(Operation operation)
        {
            operation.Parameter.IsEmptyFilterDefined = true;
            if (operation.Parameter.ValueType == "System.String" || operation.Parameter.ValueType == "Text")
            {
                if (Provider.GetType().Name.Equals("OracleDataProvider"))
                {
                    return string.Format(" (trim({0}) is not null)", Provider.GetFormattedColumnName(operation.ColumnName));
                }
                else
                {
                    return string.Format(" ({0} is not null and {0} <> '')", Provider.GetFormattedColumnName(operation.ColumnName));
                }
            }

            return string.Format(" ({0} is not null)", Provider.GetFormattedColumnName(operation.ColumnName));
        }

        /// <summary>
        /// Represents the contains operation.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <returns></returns>
        protected override string Contains(Operation operation)
        {
            // Value1 is rewritten in place: it is escaped with backslash as the escape character,
            // then wrapped in %, and the placeholder binds the rewritten value. The C# literal
            // '\\' reaches SQL as a single backslash, which matches the character passed to
            // SqlEscapeLike.
            operation.Parameter.Value1 = string.Format("%{0}%", Weltetia.Common.Utils.Utils.SqlEscapeLike(@"\", operation.Parameter.Value1));
            return string.Format(" ({0} like {2}{1} escape '\\') ", Provider.GetFormattedColumnName(operation.ColumnName), operation.Parameter.Name, ParameterPrefix);
        }

        /// <summary>
        /// Represents the begin with operation.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <returns></returns>
        protected override string BeginsWith(Operation operation)
        {
            // Works like Contains but adds only a trailing %, so the column must start with
            // Value1.
            operation.Parameter.Value1 = string.Format("{0}%", Weltetia.Common.Utils.Utils.SqlEscapeLike(@"\", operation.Parameter.Value1));
            return string.Format(" ({0} like {2}{1} escape '\\') ", Provider.GetFormattedColumnName(operation.ColumnName), operation.Parameter.Name, ParameterPrefix);
        }

        /// <summary>
        /// Represents the last operation.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <returns></returns>
        protected override string Last(Operation operation)
        {
            // Value1 must be an integer count and Value2 a unit understood by DateRangeHelper; a
            // non-numeric count throws FormatException. The bounds are written inline in the
            // sortable pattern: year-month-day, a T, then hours, minutes and seconds.
            DateTime start = DateRangeHelper.GetStartDate(operation.Parameter.Value2, int.Parse(operation.Parameter.Value1));
            DateTime end = DateRangeHelper.GetEndDate(operation.Parameter.Value2, int.Parse(operation.Parameter.Value1));
            return string.Format(" ({0} >= '{1:s}' and {0} <= '{2:s}') ", Provider.GetFormattedColumnName(operation.ColumnName), start, end);
        }

        /// <summary>
        /// Represents the current operation.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <returns></returns>
        protected override string Current(Operation operation)
        {
            // Builds the same text as Last from the same DateRangeHelper calls.
            DateTime start = DateRangeHelper.GetStartDate(operation.Parameter.Value2, int.Parse(operation.Parameter.Value1));
            DateTime end = DateRangeHelper.GetEndDate(operation.Parameter.Value2, int.Parse(operation.Parameter.Value1));
            return string.Format(" ({0} >= '{1:s}' and {0} <= '{2:s}') ", Provider.GetFormattedColumnName(operation.ColumnName), start, end);
        }

        /// <summary>
        /// Represents the current operation.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <returns></returns>
        protected override string CurrentLast(Operation operation)
        {
            DateTime start = DateTime.Now;
            DateTime end = DateTime.Now;
            // Both bounds come from the out parameters; the initial values are overwritten.
            DateRangeHelper.GetStartEndDateCurrentLast(operation.Parameter.Value2, int.Parse(operation.Parameter.Value1), out start, out end);
            return string.Format(" ({0} >= '{1:s}' and {0} <= '{2:s}') ", Provider.GetFormattedColumnName(operation.ColumnName), start, end);
        }

        /// <summary>
        /// Represents the between operation.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <returns></returns>
        protected override string Range(Weltetia.Charts.DAL.Operations.Operation operation)
        {
            // Date ranges inline both values as quoted text with single quotes doubled, keeping
            // the format as supplied. Other types go through FormatNumericLiteral, so 10 and 1e3
            // become 10 and 1000, while abc becomes 'abc'.
            if (IsDateTypeFilter(operation.Parameter.ValueType))
            {
                return string.Format(" ({0} >= '{1}' and {0} <= '{2}') ", Provider.GetFormattedColumnName(operation.ColumnName), EscapeSqlLiteral(operation.Parameter.Value1),
                    EscapeSqlLiteral(operation.Parameter.Value2));
            }
            else
            {
                return string.Format(" ({0} >= {1} and {0} <= {2}) ", Provider.GetFormattedColumnName(operation.ColumnName), FormatNumericLiteral(operation.Parameter.Value1), FormatNumericLiteral(operation.Parameter.Value2));
            }
        }

        /// <summary>
        /// Represents the in operation.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <returns></returns>
        protected override string IN(Operation operation)
        {
            var sb = new StringBuilder();
            // For text filters each value comes back quoted with its quotes doubled, so O'Neil
            // becomes 'O''Neil'. For other types the parameter's own Values list comes back
            // unchanged.
            var formattedValues = FormatValues(operation, "'{0}'", EscapeSqlLiteral);
            var formattedColumnName = Provider.GetFormattedColumnName(operation.ColumnName);

            if (IsDateTypeFilter(operation.Parameter.ValueType))
            {
                sb.Append(" (");

                foreach (var s in formattedValues)
                {
                    // Each raw value is parsed into a date that matches its whole day. MSSQL
                    // compares the year, month and day parts. Oracle and other databases compare
                    // against midnight through 23:59:59 of that day.
                    DateTime dateTimeValue = DateTimeHelper.GetClientDateTime(s);
                    DateTime endDateValue = new DateTime(dateTimeValue.Year, dateTimeValue.Month, dateTimeValue.Day, 23, 59, 59);
                    if (Provider.Configuration.Type == DAL.Providers.ProviderType.MSSQL)
                    {
                        sb.AppendFormat("(YEAR({0}) = {1} and MONTH({0}) = {2} and DAY({0}) = {3}) or ", formattedColumnName, dateTimeValue.Year, dateTimeValue.Month, dateTimeValue.Day);
                    }
                    else if (Provider.Configuration.Type == DAL.Providers.ProviderType.Oracle)
                    {
                        sb.AppendFormat("({0} >= to_date('{1}', 'YYYY/mm/dd hh24:mi:ss') AND {0} <= to_date('{2}', 'YYYY/mm/dd hh24:mi:ss')) or ", formattedColumnName, dateTimeValue.ToString("yyyy/MM/dd HH:mm:ss"), endDateValue.ToString("yyyy/MM/dd HH:mm:ss"));
                    }
                    else
                    {
                        sb.AppendFormat("({0} >= '{1}' AND {0} <= '{2}') or ", formattedColumnName, dateTimeValue.ToString("s"), endDateValue.ToString("s"));
                    }
                }

                // Every value appends a trailing " or " of four characters, which is cut from the
                // last one. With no values the group holds 1 = 0, which matches no rows.
                if (formattedValues.Count > 0)
                {
                    // remove last " or " separator
                    sb.Remove(sb.Length - 4, 4);
                }
                else
                {
                    sb.Append("1 = 0");
                }
                sb.Append(") ");
            }
            else
            {
                // Text values are already quoted. Other values pass through FormatNumericLiteral,
                // so 5, 2.50 and x become 5, 2.50 and 'x' in the IN list.
                var literals = IsStringTypeFilter(operation.Parameter.ValueType)
                    ? formattedValues
                    : formattedValues.Select(FormatNumericLiteral).ToList();
                sb.AppendFormat(" ({0} IN ({1})) ", formattedColumnName, string.Join(",", literals.ToArray()));
            }

            return sb.ToString();
        }

        #endregion

        #region Helpers

        private List<string> FormatValues(Operation operation, string returnFormat, Func<string, string> formatStringValues)
        {
            // The capacity matches the value count; the new list is used only for text filters.
            List<string> formattedValues = new List<string>(operation.Parameter.Values.Count);
            if (IsStringTypeFilter(operation.Parameter.ValueType))
            {
                foreach (var value in operation.Parameter.Values)
                {
                    formattedValues.Add(string.Format(returnFormat, formatStringValues != null ? formatStringValues.Invoke(value) : value));
                }
                return formattedValues;
            }
            // Non-text filters get the parameter's own list, not a copy, so callers must not
            // change it.
            return operation.Parameter.Values;
        }

        private bool IsStringTypeFilter(string filterValueType)
        {
            // System.String must match exactly; text and string are compared ignoring case.
            return filterValueType == "System.String" || filterValueType.Equals("text", StringComparison.OrdinalIgnoreCase) || filterValueType.Equals("string", StringComparison.OrdinalIgnoreCase);
        }

        private bool IsDateTypeFilter(string filterValueType)
        {
            // System.DateTime and Date/Time must match exactly; date is compared ignoring case.
            return filterValueType == "System.DateTime" || filterValueType == "Date/Time" || filterValueType.Equals("date", StringComparison.OrdinalIgnoreCase);
        }

        private static string EscapeSqlLiteral(string value)
        {
            // Doubling single quotes keeps a value inside its quoted literal, so it's becomes
            // it''s. Null stays null.
            return value == null ? null : value.Replace("'", "''");
        }

        private static string FormatNumericLiteral(string value)
        {
            decimal number;
            // Float style with the invariant culture accepts surrounding spaces, a sign, a point
            // and an exponent, but no thousands separator, so 1,000 falls back to a quoted string.
            if (!string.IsNullOrEmpty(value) && decimal.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                // Invariant output keeps the point separator whatever the server culture, and
                // decimal keeps the written scale, so 2.50 stays 2.50.
                return number.ToString(CultureInfo.InvariantCulture);
            }
            // Anything not numeric becomes a quoted literal. Null and empty values both give an
            // empty pair of quotes.
            return string.Format("'{0}'", EscapeSqlLiteral(value));
        }

        #endregion
    }
}
