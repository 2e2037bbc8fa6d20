/*
 * Turns one FilterOperation at a time into a text fragment of a filter expression, called through
 * the base class's ProcessFilterOperation. Each operator method gets the column name from
 * DataSource.GetFormattedColumnName. For date-type filters it picks a dialect by
 * DataSource.Configuration.Type: MSSQL uses YEAR/MONTH/DAY parts or CAST, Oracle uses to_date with
 * 'YYYY/mm/dd hh24:mi:ss', and any other type uses culture-dependent DateTime text in quotes.
 * Other values are quoted, escaped or left bare by FormatValues and FormatNonStringValue. Each
 * fragment carries its own spaces and parentheses, so GetCombineOperation and GetOrOperation can
 * join fragments by plain concatenation.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;

using Weltetia.Common.Utils;
using Weltetia.Common.Utils.Extension;
using Weltetia.Data.Sources.Base;
using Weltetia.Data.Sources.Components;

namespace Weltetia.Data.Sources.Operations.FilterQueryOperations
{
	public class DataTableFilterQueryOperations : FilterQueryOperationsBase
	{
		public DataTableFilterQueryOperations(IDataSource dataSource)
			: base(dataSource)
		{
		}

		/// <summary>
		/// Prepends " and " so the result can be appended directly after the previous fragment; for
		/// example "(A)" becomes " and (A)". The first fragment of a chain is therefore added
		/// without calling this.
		/// </summary>
		public override string GetCombineOperation(string operation)
		{
			return string.Format(" and {0}", operation);
		}

		public override string GetOrOperation(string operation)
		{
            return string.Format(" or {0}", operation);
		}

		protected override string Equal(FilterOperation operation)
		{
			var operationValue = String.Empty;
			// Only the first value is used. String types come back escaped and wrapped in single
			// quotes, date types come back as the raw text so GetClientDateTime can parse it, and
			// other types pass through FormatNonStringValue.
			var value = FormatValues(operation, "'{0}'", DataTableHelperUtil.DataTableEscapeEqualValue)[0];
			var fieldName = DataSource.GetFormattedColumnName(operation.ColumnName);

			if (IsDateTypeFilter(operation.FilterValue.ValueType))
			{
				var dateTime = DateTimeHelper.GetClientDateTime(value);
				// A value with no time part is widened to the whole day. MSSQL compares the year,
				// month and day parts, while Oracle and other types test from dateTime up to
				// lastDateTime, which is 23:59:59 of the same day.
				if (dateTime.IsDateOnly())
				{
					var lastDateTime = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, 23, 59, 59);
					switch (DataSource.Configuration.Type)
					{
						case DataSourceType.MSSQL:
							 operationValue = string.Format(" (YEAR({0}) = {1} and MONTH({0}) = {2} and DAY({0}) = {3}) ", fieldName, dateTime.Year, dateTime.Month, dateTime.Day);
							break;
						case DataSourceType.Oracle:
							operationValue = string.Format(" ({0} >= to_date('{1}', 'YYYY/mm/dd hh24:mi:ss') AND {0} <= to_date('{2}', 'YYYY/mm/dd hh24:mi:ss')) ", fieldName, dateTime.ToString("yyyy/MM/dd HH:mm:ss"), lastDateTime.ToString("yyyy/MM/dd HH:mm:ss"));
							break;
						default:
							// DateTime.ToString() without a format follows the current thread
							// culture, so this fragment's text changes with the culture.
							operationValue = string.Format(" ({0} >= '{1}' AND {0} <= '{2}') ", fieldName, dateTime.ToString(), lastDateTime.ToString());
							break;
					}
				}
				else
				{
					// With a time part, MSSQL matches down to the second through six part
					// functions, while Oracle and other types use plain equality against the
					// parsed value.
					switch (DataSource.Configuration.Type)
					{
						case DataSourceType.MSSQL:
							operationValue = string.Format(" (YEAR({0}) = {1} and MONTH({0}) = {2} and DAY({0}) = {3} and HOUR({0}) = {4} and MINUTE({0}) = {5} and SECOND({0}) = {6}) ", fieldName, dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second);
							break;
						case DataSourceType.Oracle:
							operationValue = string.Format(" ({0} = to_date('{1}', 'YYYY/mm/dd hh24:mi:ss')) ", fieldName, dateTime.ToString("yyyy/MM/dd HH:mm:ss"));
							break;
						default:
							operationValue = string.Format(" ({0} = '{1}') ", fieldName, dateTime.ToString());
							break;
					}
				}
			}
			else
			{
				// ParameterPrefix is placed directly before the formatted value; with an empty
				// prefix and the string value abc, this gives " (col = 'abc') ", where col is the
				// formatted column name.
				operationValue = string.Format(" ({0} = {2}{1}) ", fieldName, value, this.ParameterPrefix);
			}

			return operationValue;
		}

		/// <summary>
		/// Mirrors Equal with the test negated. MSSQL wraps the same part comparison in not (...),
		/// while Oracle and other types for a whole day match values before its start OR after its
		/// 23:59:59 end.
		/// </summary>
		protected override string NotEqual(FilterOperation operation)
		{
			var operationValue = String.Empty;
			var value = FormatValues(operation, "'{0}'", DataTableHelperUtil.DataTableEscapeEqualValue)[0];
			var fieldName = DataSource.GetFormattedColumnName(operation.ColumnName);

			if (IsDateTypeFilter(operation.FilterValue.ValueType))
			{
				var dateTime = DateTimeHelper.GetClientDateTime(value);
				if (dateTime.IsDateOnly())
				{
					var lastDateTime = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, 23, 59, 59);
					switch (DataSource.Configuration.Type)
					{
						case DataSourceType.MSSQL:
							operationValue = string.Format(" (not (YEAR({0}) = {1} and MONTH({0}) = {2} and DAY({0}) = {3})) ", fieldName, dateTime.Year, dateTime.Month, dateTime.Day);
							break;
						case DataSourceType.Oracle:
							operationValue = string.Format(" ({0} < to_date('{1}', 'YYYY/mm/dd hh24:mi:ss') OR {0} > to_date('{2}', 'YYYY/mm/dd hh24:mi:ss')) ", fieldName, dateTime.ToString("yyyy/MM/dd HH:mm:ss"), lastDateTime.ToString("yyyy/MM/dd HH:mm:ss"));
							break;
						default:
							operationValue = string.Format(" ({0} < '{1}' OR {0} > '{2}') ", fieldName, dateTime.ToString(), lastDateTime.ToString());
							break;
					}
				}
				else
				{
					switch (DataSource.Configuration.Type)
					{
						case DataSourceType.MSSQL:
							operationValue = string.Format(" (not (YEAR({0}) = {1} and MONTH({0}) = {2} and DAY({0}) = {3} and HOUR({0}) = {4} and MINUTE({0}) = {5} and SECOND({0}) = {6})) ", fieldName, dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second);
							break;
						case DataSourceType.Oracle:
							operationValue = string.Format(" ({0} <> to_date('{1}', 'YYYY/mm/dd hh24:mi:ss')) ", fieldName, dateTime.ToString("yyyy/MM/dd HH:mm:ss"));
							break;
						default:
							operationValue = string.Format(" ({0} <> '{1}') ", fieldName, dateTime.ToString());
							break;
					}
				}
			}
			else
			{
				operationValue = string.Format(" ({0} <> {2}{1}) ", fieldName, value, this.ParameterPrefix);
			}

			return operationValue;
		}

		/// <summary>
		/// A date-only value is moved to 23:59:59 of its day, so "greater than day D" excludes all
		/// of D. A value with a time keeps its hour, minute and second, and rebuilding the DateTime
		/// drops any milliseconds.
		/// </summary>
		protected override string Greater(FilterOperation operation)
		{
			var operationValue = String.Empty;
            // Reads the raw first value rather than going through FormatValues, so a string value
            // here goes through FormatNonStringValue: numeric text stays bare and anything else is
            // quoted and escaped.
            string filterValue = operation.FilterValue.Values[0];
			var fieldName = DataSource.GetFormattedColumnName(operation.ColumnName);

			if (IsDateTypeFilter(operation.FilterValue.ValueType))
			{
				var date = DateTimeHelper.GetClientDateTime(filterValue);
                int hour, minute, second;
				if (date.IsDateOnly())
				{
                    hour = 23;
                    minute = 59;
                    second = 59;
				}
				else
				{
					hour = date.Hour;
					minute = date.Minute;
					second = date.Second;
				}
				date = new DateTime(date.Year, date.Month, date.Day, hour, minute, second);
				switch (DataSource.Configuration.Type)
				{
					case DataSourceType.MSSQL:
						operationValue = string.Format(" ({0} > CAST('{1}' AS DATETIME)) ", fieldName, date.ToString("yyyyMMdd HH:mm:ss"));
						break;
					case DataSourceType.Oracle:
						operationValue = string.Format(" ({0} > to_date('{1}', 'YYYY/mm/dd hh24:mi:ss')) ", fieldName, date.ToString("yyyy/MM/dd HH:mm:ss"));
						break;
					default:
						operationValue = string.Format(" ({0} > '{1}') ", fieldName, date.ToString());
						break;
				}
			}
			else
			{
				operationValue = string.Format(" ({0} > {2}{1}) ", fieldName, FormatNonStringValue(filterValue), this.ParameterPrefix);
			}

			return operationValue;
		}

		/// <summary>
		/// Unlike Greater and LessEqual, the parsed date is used without adjusting its time of day.
		/// </summary>
		protected override string GreaterEqual(FilterOperation operation)
		{
			var operationValue = String.Empty;
			var value = operation.FilterValue.Values[0];
			var fieldName = DataSource.GetFormattedColumnName(operation.ColumnName);

			if (IsDateTypeFilter(operation.FilterValue.ValueType))
			{
				var date = DateTimeHelper.GetClientDateTime(value);
				switch (DataSource.Configuration.Type)
				{
					case DataSourceType.MSSQL:
						operationValue = string.Format(" ({0} >= CAST('{1}' AS DATETIME)) ", fieldName, date.ToString("yyyyMMdd HH:mm:ss"));
						break;
					case DataSourceType.Oracle:
						operationValue = string.Format(" ({0} >= to_date('{1}', 'YYYY/mm/dd hh24:mi:ss')) ", fieldName, date.ToString("yyyy/MM/dd HH:mm:ss"));
						break;
					default:
						operationValue = string.Format(" ({0} >= '{1}') ", fieldName, date.ToString());
						break;
				}
			}
			else
			{
				operationValue = string.Format(" ({0} >= {2}{1}) ", fieldName, FormatNonStringValue(value), this.ParameterPrefix);
			}
			
			return operationValue;
		}

		/// <summary>
		/// As in GreaterEqual, the parsed date is compared as is, with no day widening.
		/// </summary>
		protected override string Less(FilterOperation operation)
		{
			var operationValue = String.Empty;
			var value = operation.FilterValue.Values[0];
			var fieldName = DataSource.GetFormattedColumnName(operation.ColumnName);

			if (IsDateTypeFilter(operation.FilterValue.ValueType))
			{
				var date = DateTimeHelper.GetClientDateTime(value);
				switch (DataSource.Configuration.Type)
				{
					case DataSourceType.MSSQL:
						operationValue = string.Format(" ({0} < CAST('{1}' AS DATETIME)) ", fieldName, date.ToString("yyyyMMdd HH:mm:ss"));
						break;
					case DataSourceType.Oracle:
						operationValue = string.Format(" ({0} < to_date('{1}', 'YYYY/mm/dd hh24:mi:ss')) ", fieldName, date.ToString("yyyy/MM/dd HH:mm:ss"));
						break;
					default:
						operationValue = string.Format(" ({0} < '{1}') ", fieldName, date.ToString());
						break;
				}
			}
			else
			{
				operationValue = string.Format(" ({0} < {2}{1}) ", fieldName, FormatNonStringValue(value), this.ParameterPrefix);	
			}
			
			return operationValue;
		}

		/// <summary>
		/// A date-only value is moved to 23:59:59, so "up to day D" includes every time on D.
		/// Otherwise only hour, minute and second are kept.
		/// </summary>
		protected override string LessEqual(FilterOperation operation)
		{
			var operationValue = String.Empty;
			var value = operation.FilterValue.Values[0];
			var fieldName = DataSource.GetFormattedColumnName(operation.ColumnName);

			if (IsDateTypeFilter(operation.FilterValue.ValueType))
			{
				var date = DateTimeHelper.GetClientDateTime(value);
				int hour, minute, second;
				if (date.IsDateOnly())
				{
					hour = 23;
					minute = 59;
					second = 59;
				}
				else
				{
					hour = date.Hour;
					minute = date.Minute;
					second = date.Second;
				}
				date = new DateTime(date.Year, date.Month, date.Day, hour, minute, second);
				switch (DataSource.Configuration.Type)
				{
					case DataSourceType.MSSQL:
						operationValue = string.Format(" ({0} <= CAST('{1}' AS DATETIME)) ", fieldName, date.ToString("yyyyMMdd HH:mm:ss"));
						break;
					case DataSourceType.Oracle:
						operationValue = string.Format(" ({0} <= to_date('{1}', 'YYYY/mm/dd hh24:mi:ss')) ", fieldName, date.ToString("yyyy/MM/dd HH:mm:ss"));
						break;
					default:
						operationValue = string.Format(" ({0} <= '{1}') ", fieldName, date.ToString());
						break;
				}
			}
			else
			{
				operationValue = string.Format(" ({0} <= {2}{1}) ", fieldName, FormatNonStringValue(value), this.ParameterPrefix);
			}

			return operationValue;
		}

		/// <summary>
		/// For string types a column counts as empty when it is NULL or ''. For every other type
		/// only NULL matches.
		/// </summary>
		protected override string Empty(FilterOperation operation)
		{

			if (IsStringTypeFilter(operation.FilterValue.ValueType))
			{
				return string.Format(" ({0} IS NULL OR {0} = '')", DataSource.GetFormattedColumnName(operation.ColumnName));
			}

			return string.Format(" ({0} IS NULL)", DataSource.GetFormattedColumnName(operation.ColumnName));
		}

		/// <summary>
		/// The inverse of Empty: string columns must be non-NULL and not '', and other types only
		/// non-NULL.
		/// </summary>
		protected override string NotEmpty(FilterOperation operation)
		{

			if (IsStringTypeFilter(operation.FilterValue.ValueType))
			{
				return string.Format(" ({0} IS NOT NULL AND {0} <> '')", DataSource.GetFormattedColumnName(operation.ColumnName));
			}

			return string.Format(" ({0} IS NOT NULL)", DataSource.GetFormattedColumnName(operation.ColumnName));
		}

		/// <summary>
		/// The '%{0}%' pattern and LIKE escaping apply only to string types. For any other type,
		/// FormatValues ignores the pattern, so a numeric 5 yields "LIKE 5" with no wildcards.
		/// </summary>
		protected override string Contains(FilterOperation operation)
		{
			var value = FormatValues(operation, "'%{0}%'", DataTableHelperUtil.DataTableEscapeLikeValue)[0];

			return string.Format(" ({0} LIKE {2}{1}) ", DataSource.GetFormattedColumnName(operation.ColumnName), value, this.ParameterPrefix);
		}

		/// <summary>
		/// Same as Contains, but the pattern is only a trailing '%', which matches values starting
		/// with the text.
		/// </summary>
		protected override string BeginsWith(FilterOperation operation)
		{
			var value = FormatValues(operation, "'{0}%'", DataTableHelperUtil.DataTableEscapeLikeValue)[0];

			return string.Format(" ({0} LIKE {2}{1}) ", DataSource.GetFormattedColumnName(operation.ColumnName), value, this.ParameterPrefix);
		}

		/// <summary>
		/// The first value is a count parsed with int.Parse, so non-integer text throws. One day is
		/// subtracted from the start and the lower bound is strictly after 23:59:59 of that day. If
		/// GetStartDate returns day S and GetEndDate returns day E, the fragment matches from the
		/// start of S through E 23:59:59. ParameterPrefix goes before each CAST, to_date or
		/// literal.
		/// </summary>
		protected override string Last(FilterOperation operation)
		{
			var lastValue = operation.FilterValue.Values[0];
			var fieldName = DataSource.GetFormattedColumnName(operation.ColumnName);
			var startDate = DateRangeHelper.GetStartDate(operation.FilterValue.DateRangeType, int.Parse(lastValue)).AddDays(-1);
			var endDate = DateRangeHelper.GetEndDate(operation.FilterValue.DateRangeType, int.Parse(lastValue)).AddDays(0);

			switch (DataSource.Configuration.Type)
			{
				case DataSourceType.MSSQL:
					return string.Format(" ({0} > {3}CAST('{1} 23:59:59' AS DATETIME) AND {0} <= {3}CAST('{2} 23:59:59' AS DATETIME)) ", fieldName, startDate.ToString("yyyyMMdd"), endDate.ToString("yyyyMMdd"), this.ParameterPrefix);
				case DataSourceType.Oracle:
					return string.Format(" ({0} > {3}to_date('{1} 23:59:59', 'YYYY/mm/dd hh24:mi:ss') AND {0} <= {3}to_date('{2} 23:59:59', 'YYYY/mm/dd hh24:mi:ss')) ", fieldName, startDate.ToString("yyyy/MM/dd"), endDate.ToString("yyyy/MM/dd"), this.ParameterPrefix);
				default:
					// ToShortDateString is culture-dependent, so the literal's date order follows
					// the thread culture.
					return string.Format(" ({0} > {3}'{1} 23:59:59' AND {0} <= {3}'{2} 23:59:59') ", fieldName, startDate.ToShortDateString(), endDate.ToShortDateString(), this.ParameterPrefix);
			}
		}

		/// <summary>
		/// Takes no count. The lower bound is built as in Last. One day is added to the end and the
		/// upper bound is strict: MSSQL and Oracle keep that date's own time, and other types use
		/// 00:00:00 of it.
		/// </summary>
		protected override string Current(FilterOperation operation)
		{
			var fieldName = DataSource.GetFormattedColumnName(operation.ColumnName);
			var startDate = DateRangeHelper.GetStartDate(operation.FilterValue.DateRangeType).AddDays(-1);
			var endDate = DateRangeHelper.GetEndDate(operation.FilterValue.DateRangeType).AddDays(1);

			switch (DataSource.Configuration.Type)
			{
				case DataSourceType.MSSQL:
					return string.Format(" ({0} > {3}CAST('{1} 23:59:59' AS DATETIME) AND {0} < {3}CAST('{2}' AS DATETIME)) ", fieldName, startDate.ToString("yyyyMMdd"), endDate.ToString("yyyyMMdd HH:mm:ss"), this.ParameterPrefix);
				case DataSourceType.Oracle:
					return string.Format(" ({0} > {3}to_date('{1} 23:59:59', 'YYYY/mm/dd hh24:mi:ss') AND {0} < {3}to_date('{2}', 'YYYY/mm/dd hh24:mi:ss')) ", fieldName, startDate.ToString("yyyy/MM/dd"), endDate.ToString("yyyy/MM/dd HH:mm:ss"), this.ParameterPrefix);
				default:
					return string.Format(" ({0} > {3}'{1} 23:59:59' AND {0} < {3}'{2} 00:00:00') ", fieldName, startDate.ToShortDateString(), endDate.ToShortDateString(), this.ParameterPrefix);
			}
		}

		/// <summary>
		/// The DateTime.Now initial values are only placeholders; the out parameters replace both.
		/// The start keeps its time with an inclusive &gt;=, and the end is taken as its day up to
		/// 23:59:59.
		/// </summary>
		protected override string CurrentLast(FilterOperation operation)
		{
			var lastValue = operation.FilterValue.Values[0];
			var fieldName = DataSource.GetFormattedColumnName(operation.ColumnName);
			var startDate = DateTime.Now;
			var endDate = DateTime.Now;

			DateRangeHelper.GetStartEndDateCurrentLast(operation.FilterValue.DateRangeType, int.Parse(lastValue), out startDate, out endDate);

			switch (DataSource.Configuration.Type)
			{
				case DataSourceType.MSSQL:
					return string.Format(" ({0} >= {3}CAST('{1}' AS DATETIME) AND {0} <= {3}CAST('{2} 23:59:59' AS DATETIME)) ", fieldName, startDate.ToString("yyyyMMdd HH:mm:ss"), endDate.ToString("yyyyMMdd"), this.ParameterPrefix);
				case DataSourceType.Oracle:
					return string.Format(" ({0} >= {3}to_date('{1}', 'YYYY/mm/dd hh24:mi:ss') AND {0} <= {3}to_date('{2} 23:59:59', 'YYYY/mm/dd hh24:mi:ss')) ", fieldName, startDate.ToString("yyyy/MM/dd HH:mm:ss"), endDate.ToString("yyyy/MM/dd"), this.ParameterPrefix);
				default:
					return string.Format(" ({0} >= {3}'{1}  00:00:00' AND {0} <= {3}'{2} 23:59:59') ", fieldName, startDate.ToShortDateString(), endDate.ToShortDateString(), this.ParameterPrefix);
			}
		}

		/// <summary>
		/// Needs at least two values: the first is the start and the second is the end. For
		/// date-only inputs, the start drops to midnight and the end rises to 23:59:59, so the
		/// range D1 to D2 covers D1 00:00:00 through D2 23:59:59.
		/// </summary>
		protected override string Range(FilterOperation operation)
		{
			var operationValue = String.Empty;
			var fieldName = DataSource.GetFormattedColumnName(operation.ColumnName);

			if (IsDateTypeFilter(operation.FilterValue.ValueType))
			{
				var valueStart = DateTimeHelper.GetClientDateTime(operation.FilterValue.Values[0]);
                if (valueStart.IsDateOnly())
                {
                    valueStart = new DateTime(valueStart.Year, valueStart.Month, valueStart.Day);
                }
                var valueEnd = DateTimeHelper.GetClientDateTime(operation.FilterValue.Values[1]);
                if (valueEnd.IsDateOnly())
                {
                    valueEnd = new DateTime(valueEnd.Year, valueEnd.Month, valueEnd.Day, 23, 59, 59);
                }
				switch (DataSource.Configuration.Type)
				{
					case DataSourceType.MSSQL:
						operationValue =  string.Format(" ({0} >= CAST('{1}' AS DATETIME) AND {0} <= CAST('{2}' AS DATETIME)) ", fieldName, valueStart.ToString("yyyyMMdd HH:mm:ss"), valueEnd.ToString("yyyyMMdd HH:mm:ss"));
						break;
					case DataSourceType.Oracle:
						operationValue =  string.Format(" ({0} >= to_date('{1}', 'YYYY/mm/dd hh24:mi:ss') AND {0} <= to_date('{2}', 'YYYY/mm/dd hh24:mi:ss')) ", fieldName, valueStart.ToString("yyyy/MM/dd HH:mm:ss"), valueEnd.ToString("yyyy/MM/dd HH:mm:ss"));
						break;
					default:
						operationValue =  string.Format(" ({0} >= '{1}' AND {0} <= '{2}') ", fieldName, valueStart.ToString(), valueEnd.ToString());
						break;
				}
			}
			else
			{
				// The non-date branch formats both bounds with FormatNonStringValue and does not
				// use ParameterPrefix.
				operationValue = string.Format(" ({0} >= {1} AND {0} <= {2}) ", fieldName, FormatNonStringValue(operation.FilterValue.Values[0]), FormatNonStringValue(operation.FilterValue.Values[1]));
			}

			return operationValue;
		}

		/// <summary>
		/// For dates, every value becomes a whole-day test, whatever its time, and the tests are
		/// joined by " or ". The trailing " or " is 4 characters and is removed at the end. With an
		/// empty value list the builder holds only " (", so the Remove call fails.
		/// </summary>
		protected override string IN(FilterOperation operation)
		{
			StringBuilder operationBuilder = new StringBuilder();
			IList<string> values = FormatValues(operation, "'{0}'", DataTableHelperUtil.DataTableEscapeEqualValue);
			var fieldName = DataSource.GetFormattedColumnName(operation.ColumnName);

			if (IsDateTypeFilter(operation.FilterValue.ValueType))
			{
				operationBuilder.Append(" (");
				foreach (var value in values)
				{
					var dateTime = DateTimeHelper.GetClientDateTime(value);
					var lastDateTime = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, 23, 59, 59);

					switch (DataSource.Configuration.Type)
					{
						case DataSourceType.MSSQL:
							operationBuilder.AppendFormat("(YEAR({0}) = {1} and MONTH({0}) = {2} and DAY({0}) = {3}) or ", fieldName, dateTime.Year, dateTime.Month, dateTime.Day);
							break;
						case DataSourceType.Oracle:
							operationBuilder.AppendFormat("({0} >= to_date('{1}', 'YYYY/mm/dd hh24:mi:ss') AND {0} <= to_date('{2}', 'YYYY/mm/dd hh24:mi:ss')) or ", fieldName, dateTime.ToString("yyyy/MM/dd HH:mm:ss"), lastDateTime.ToString("yyyy/MM/dd HH:mm:ss"));
							break;
						default:
							operationBuilder.AppendFormat("({0} >= '{1}' AND {0} <= '{2}') or ", fieldName, dateTime.ToString(), lastDateTime.ToString());
							break;
					}
				}
				operationBuilder.Remove(operationBuilder.Length - 4, 4).Append(") ");
			}
			else
			{
				// Each formatted value is prefixed with ParameterPrefix and the values are
				// comma-joined; with an empty prefix, 'a' and 'b' give " (col IN ('a','b')) ".
				operationBuilder.AppendFormat(" ({0} IN ({1})) ", fieldName, String.Join(",", values.Select(x => string.Format("{0}{1}", this.ParameterPrefix, x)).ToArray()));
			}

			return operationBuilder.ToString();
		}

		/// <summary>
		/// Has three cases. For string types, each value is passed through formatStringValues
		/// (skipped when that is null) and then placed into returnFormat. Date types return the
		/// operation's own Values list untouched. All other types are mapped through
		/// FormatNonStringValue, and returnFormat is ignored.
		/// </summary>
		private IList<string> FormatValues(FilterOperation operation, string returnFormat, Func<string, string> formatStringValues)
		{
			if (IsStringTypeFilter(operation.FilterValue.ValueType))
			{
				IList<string> formattedValues = new List<string>(operation.FilterValue.Values.Count);
				foreach (var value in operation.FilterValue.Values)
				{
					formattedValues.Add(string.Format(returnFormat, formatStringValues != null ? formatStringValues(value) : value));
				}

				return formattedValues;
			}
			else if (IsDateTypeFilter(operation.FilterValue.ValueType))
			{
				return operation.FilterValue.Values;
			}
			else
			{
				return operation.FilterValue.Values.Select(FormatNonStringValue).ToList();
			}
		}

		/// <summary>
		/// Numeric text is returned bare, for example "-2.5" or "1.5e3", because NumberStyles.Float
		/// allows a sign, a decimal point and an exponent under the invariant culture. "1,5" fails
		/// that parse, since thousands separators are not allowed, and comes back quoted and
		/// escaped like any text. A null value is returned as null, which string.Format renders as
		/// empty.
		/// </summary>
		private static string FormatNonStringValue(string value)
		{
			decimal number;
			if (value == null || decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
			{
				return value;
			}

			return string.Format("'{0}'", DataTableHelperUtil.DataTableEscapeEqualValue(value));
		}

		private bool IsStringTypeFilter(string filterValueType)
		{
			// typeof(string).ToString() is "System.String" and is compared case-sensitively, while
			// "text" and "string" match in any case. A null type name falls through to Equals and
			// throws.
			return filterValueType == typeof(string).ToString() || filterValueType.Equals("text", StringComparison.OrdinalIgnoreCase) || filterValueType.Equals("string", StringComparison.OrdinalIgnoreCase);
		}

		private bool IsDateTypeFilter(string filterValueType)
		{
			// Matches "System.DateTime" or "Date/Time" exactly, or "date" in any case.
			return filterValueType == typeof(System.DateTime).ToString() || filterValueType == "Date/Time" || filterValueType.Equals("date", StringComparison.OrdinalIgnoreCase);
		}
	}
}
