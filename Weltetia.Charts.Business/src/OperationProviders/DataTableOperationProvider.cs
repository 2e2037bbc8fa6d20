/*
 * Turns a filter Operation into a SQL WHERE fragment and picks the text by
 * Provider.Configuration.Type: MSSQL, Oracle, or a generic form for any other type. Non-date
 * values are mostly written as named parameters (ParameterPrefix plus the parameter name). Date
 * values and relative date ranges are written into the SQL as literals, built from
 * DateTimeHelper.GetClientDateTime or Helpers.DateRangeHelper. Several methods also rewrite
 * operation.Parameter before returning, so the Operation is both input and output. Every fragment
 * is wrapped in spaces and parentheses so it can sit next to the " and "/" or " joiners.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Text;
using Weltetia.Charts.Business.Providers;
using Weltetia.Charts.DAL.Operations;
using Weltetia.Charts.Business.Providers.Base;
using Weltetia.Charts.DAL.Providers;
using Weltetia.Common.Utils;
using Weltetia.Common.Utils.Extension;

namespace Weltetia.Charts.Business.OperationProviders
{
    /// <summary>
    /// Each override below maps one comparison to a fragment; the Provider from the base class
    /// supplies both the database type and the quoted column name.
    /// </summary>
    public class DataTableOperationProvider : OperationProvider
    {
        #region Constructor

        /// <summary>
        /// The provider passed here is the one each method reads Configuration.Type and
        /// GetFormattedColumnName from.
        /// </summary>
        public DataTableOperationProvider(IDataProvider provider)
            : base(provider)
        {

        }

        #endregion Constructor

        #region  Overrides

        /// <summary>
        /// Prepends " and " with no extra parentheses, so grouping depends on the parentheses each
        /// fragment already carries.
        /// </summary>
        public override string GetCombineOperation(string operation)
        {
            return String.Format(" and {0}", operation);
        }

        /// <summary>
        /// Same as GetCombineOperation but joins with " or "; the fragment is used unchanged.
        /// </summary>
        public override string GetOrOperation(string operation)
        {
            return String.Format(" or {0}", operation);
        }

        #endregion

        #region ProtectedMethods

        /// <summary>
        /// Builds an equality test. Date types become literal comparisons whose shape depends on
        /// whether the value is a whole day; every other type compares the column with the named
        /// parameter.
        /// </summary>
        protected override string Equal(Operation operation)
        {
            string filter = "";

            // Only these three exact type strings take the date path; IsDateTypeFilter also
            // accepts "date" in any case, but this check does not.
            if (operation.Parameter.ValueType == "System.DateTime" || operation.Parameter.ValueType == "Date/Time" || operation.Parameter.ValueType == "Date")
            {
                // Value1 is the raw text of the filter value; the parsed DateTime drives every
                // branch below.
                DateTime filterDate = DateTimeHelper.GetClientDateTime(operation.Parameter.Value1);

                // When the parsed value counts as date-only, equality means "anywhere inside that
                // day" rather than a match at midnight.
                if(filterDate.IsDateOnly())
                {
                    // Last whole second of the same day, used as the inclusive upper bound. For
                    // day D the Oracle and generic forms test D 00:00:00 through D 23:59:59.
                    DateTime toDate = new DateTime(filterDate.Year, filterDate.Month, filterDate.Day, 23, 59, 59);
                    if (Provider.Configuration.Type == ProviderType.MSSQL)
                    {
                        // MSSQL matches on the YEAR, MONTH and DAY parts, so any time of day on
                        // that date passes.
                        filter = String.Format(" (YEAR({0}) = {1} and MONTH({0}) = {2} and DAY({0}) = {3}) ", Provider.GetFormattedColumnName(operation.ColumnName),
                            filterDate.Year, filterDate.Month, filterDate.Day);
                    }
                    else if (Provider.Configuration.Type == ProviderType.Oracle)
                    {
                        // Oracle gets an inclusive range parsed by to_date; the .NET "yyyy/MM/dd
                        // HH:mm:ss" pattern lines up with the Oracle mask given here.
                        filter = String.Format(" ({0} >= to_date('{1}', 'YYYY/mm/dd hh24:mi:ss') AND {0} <= to_date('{2}', 'YYYY/mm/dd hh24:mi:ss')) ",
                            Provider.GetFormattedColumnName(operation.ColumnName), filterDate.ToString("yyyy/MM/dd HH:mm:ss"), toDate.ToString("yyyy/MM/dd HH:mm:ss"));
                    }
                    else
                    {
                        // The generic form writes DateTime.ToString(), so the literal follows the
                        // current culture's date format.
                        filter = String.Format(" ({0} >= '{1}' AND {0} <= '{2}') ", Provider.GetFormattedColumnName(operation.ColumnName),
                            filterDate.ToString(), toDate.ToString());
                    }
                }
                else
                {
                    if (Provider.Configuration.Type == ProviderType.MSSQL)
                    {
                        // With a time part, MSSQL matches down to the second by comparing six date
                        // parts; anything below a second is not compared.
                        filter = String.Format(" (YEAR({0}) = {1} and MONTH({0}) = {2} and DAY({0}) = {3} and HOUR({0}) = {4} and MINUTE({0}) = {5} and SECOND({0}) = {6}) ",
                            Provider.GetFormattedColumnName(operation.ColumnName), filterDate.Year, filterDate.Month, filterDate.Day, filterDate.Hour,
                            filterDate.Minute, filterDate.Second);
                    }
                    else if (Provider.Configuration.Type == ProviderType.Oracle)
                    {
                        // Oracle compares for exact equality with the value truncated to seconds
                        // by the format string.
                        filter = String.Format(" ({0} = to_date('{1}', 'YYYY/mm/dd hh24:mi:ss')) ",
                            Provider.GetFormattedColumnName(operation.ColumnName), filterDate.ToString("yyyy/MM/dd HH:mm:ss"));
                    }
                    else
                    {
                        // Generic exact match against the culture-formatted value.
                        filter = String.Format(" ({0} = '{1}') ", Provider.GetFormattedColumnName(operation.ColumnName),
                            filterDate.ToString());
                    }
                }
            }
            else
                filter = String.Format(" ({0} = {2}{1}) ", Provider.GetFormattedColumnName(operation.ColumnName),
                    operation.Parameter.Name, ParameterPrefix);

            // For a non-date type the result looks like " (col = <prefix>name) "; the value itself
            // is left for the named parameter.
            return filter;
        }

        /// <summary>
        /// Mirror of Equal: each date case is the logical opposite of the matching Equal case, and
        /// other types use &lt;&gt;.
        /// </summary>
        protected override string NotEqual(Operation operation)
        {
            string filter = "";

            if (operation.Parameter.ValueType == "System.DateTime" || operation.Parameter.ValueType == "Date/Time" || operation.Parameter.ValueType == "Date")
            {
                DateTime filterDate = DateTimeHelper.GetClientDateTime(operation.Parameter.Value1);

                if (filterDate.IsDateOnly())
                {
                    DateTime toDate = new DateTime(filterDate.Year, filterDate.Month, filterDate.Day, 23, 59, 59);
                    if (Provider.Configuration.Type == ProviderType.MSSQL)
                    {
                        // MSSQL negates the day-part match, so any row on a different calendar day
                        // passes.
                        filter = String.Format(" (not (YEAR({0}) = {1} and MONTH({0}) = {2} and DAY({0}) = {3})) ", Provider.GetFormattedColumnName(operation.ColumnName),
                            filterDate.Year, filterDate.Month, filterDate.Day);
                    }
                    else if (Provider.Configuration.Type == ProviderType.Oracle)
                    {
                        // Oracle passes rows before D 00:00:00 or after D 23:59:59, which is
                        // outside the whole day.
                        filter = String.Format(" ({0} < to_date('{1}', 'YYYY/mm/dd hh24:mi:ss') OR {0} > to_date('{2}', 'YYYY/mm/dd hh24:mi:ss')) ",
                            Provider.GetFormattedColumnName(operation.ColumnName), filterDate.ToString("yyyy/MM/dd HH:mm:ss"), toDate.ToString("yyyy/MM/dd HH:mm:ss"));
                    }
                    else
                    {
                        filter = String.Format(" ({0} < '{1}' OR {0} > '{2}') ", Provider.GetFormattedColumnName(operation.ColumnName),
                            filterDate.ToString(), toDate.ToString());
                    }
                }
                else
                {
                    if (Provider.Configuration.Type == ProviderType.MSSQL)
                    {
                        // With a time part, the six-part equality is negated, so the row passes
                        // unless it matches to the second.
                        filter = String.Format(" (not (YEAR({0}) = {1} and MONTH({0}) = {2} and DAY({0}) = {3} and HOUR({0}) = {4} and MINUTE({0}) = {5} and SECOND({0}) = {6})) ",
                            Provider.GetFormattedColumnName(operation.ColumnName), filterDate.Year, filterDate.Month, filterDate.Day, filterDate.Hour,
                            filterDate.Minute, filterDate.Second);
                    }
                    else if (Provider.Configuration.Type == ProviderType.Oracle)
                    {
                        filter = String.Format(" ({0} <> to_date('{1}', 'YYYY/mm/dd hh24:mi:ss')) ",
                            Provider.GetFormattedColumnName(operation.ColumnName), filterDate.ToString("yyyy/MM/dd HH:mm:ss"));
                    }
                    else
                    {
                        // Generic inequality against the culture-formatted literal.
                        filter = String.Format(" ({0} <> '{1}') ",
                           Provider.GetFormattedColumnName(operation.ColumnName), filterDate.ToString());
                    }
                }
            }
            else
                filter = String.Format(" ({0} <> {2}{1}) ", Provider.GetFormattedColumnName(operation.ColumnName),
                    operation.Parameter.Name, ParameterPrefix);

            return filter;
        }

        /// <summary>
        /// Builds a strict "after" test. For a whole day the bound is moved to 23:59:59 so the
        /// whole of that day is left out.
        /// </summary>
        protected override string Greater(Operation operation)
        {
            string filter = "";

            if (operation.Parameter.ValueType == "System.DateTime" || operation.Parameter.ValueType == "Date/Time" || operation.Parameter.ValueType == "Date")
            {
                DateTime filterDate = DateTimeHelper.GetClientDateTime(operation.Parameter.Value1);

                int hour, minute, second;
                // Example: a date-only value for day D gives bound D 23:59:59, so only rows on
                // later days qualify.
                if (filterDate.IsDateOnly())
                {
                    hour = 23;
                    minute = 59;
                    second = 59;
                }
                else
                {
                    hour = filterDate.Hour;
                    minute = filterDate.Minute;
                    second = filterDate.Second;
                }

                // Rebuilding from parts also drops any milliseconds in the parsed value.
                filterDate = new DateTime(filterDate.Year, filterDate.Month, filterDate.Day, hour, minute, second);

                if (Provider.Configuration.Type == ProviderType.MSSQL)
                {
                    // MSSQL uses the "yyyyMMdd HH:mm:ss" text inside CAST to DATETIME.
                    filter = String.Format(" ({0} > CAST('{1}' AS DATETIME)) ",
                       Provider.GetFormattedColumnName(operation.ColumnName),
                       filterDate.ToString("yyyyMMdd HH:mm:ss"));
                }
                else if (Provider.Configuration.Type == ProviderType.Oracle)
                {
                    // Oracle applies the same bound through to_date with a matching mask.
                    filter = String.Format(" ({0} > to_date('{1}', 'YYYY/mm/dd hh24:mi:ss')) ",
                        Provider.GetFormattedColumnName(operation.ColumnName), filterDate.ToString("yyyy/MM/dd HH:mm:ss"));
                }
                else
                {
                    // Generic strict comparison against the culture-formatted literal.
                    filter = String.Format(" ({0} > '{1}') ",
                       Provider.GetFormattedColumnName(operation.ColumnName),
                       filterDate.ToString());
                }
            }
            else
                filter = String.Format(" ({0} > {2}{1}) ", Provider.GetFormattedColumnName(operation.ColumnName),
                operation.Parameter.Name, ParameterPrefix);

            return filter;
        }

        /// <summary>
        /// Builds an inclusive "from" test. Unlike Greater, the parsed value is used as is, so a
        /// date-only value acts as the start of that day.
        /// </summary>
        protected override string GreaterEqual(Operation operation)
        {
            string filter = "";

            if (operation.Parameter.ValueType == "System.DateTime" || operation.Parameter.ValueType == "Date/Time" || operation.Parameter.ValueType == "Date")
            {
                DateTime filterDate = DateTimeHelper.GetClientDateTime(operation.Parameter.Value1);

                // Only Oracle gets to_date here; MSSQL shares the generic branch below.
                if (Provider.Configuration.Type == ProviderType.Oracle)
                {
                    filter = String.Format(" ({0} >= to_date('{1}', 'YYYY/mm/dd hh24:mi:ss')) ",
                        Provider.GetFormattedColumnName(operation.ColumnName), filterDate.ToString("yyyy/MM/dd HH:mm:ss"));
                }
                else
                {
                    // MSSQL and any other provider compare against DateTime.ToString(), which
                    // follows the current culture.
                    filter = String.Format(" ({0} >= '{1}') ",
                       Provider.GetFormattedColumnName(operation.ColumnName),
                       filterDate.ToString());
                }
            }
            else
                filter = String.Format(" ({0} >= {2}{1}) ", Provider.GetFormattedColumnName(operation.ColumnName),
                operation.Parameter.Name, ParameterPrefix);

            return filter;
        }

        /// <summary>
        /// Builds a strict "before" test. Only Oracle with a date type gets a literal date; every
        /// other case, dates on other providers included, compares with the named parameter.
        /// </summary>
        protected override string Less(Operation operation)
        {
            if (operation.Parameter.ValueType == "System.DateTime" || operation.Parameter.ValueType == "Date/Time" || operation.Parameter.ValueType == "Date")
            {
                // Checked inside the date branch, so a non-Oracle date type falls through to the
                // parameter form at the end.
                if (Provider.Configuration.Type == ProviderType.Oracle)
                {
                    DateTime filterDate = DateTimeHelper.GetClientDateTime(operation.Parameter.Value1);

                    // The parsed value is used unchanged, so a date-only value excludes that day
                    // and everything after it.
                    return String.Format(" ({0} < to_date('{1}', 'YYYY/mm/dd hh24:mi:ss')) ",
                    Provider.GetFormattedColumnName(operation.ColumnName), filterDate.ToString("yyyy/MM/dd HH:mm:ss"));
                }
            }
            // Parameter form, e.g. " (col < <prefix>name) "; the value is supplied through the
            // parameter.
            return String.Format(" ({0} < {2}{1}) ", Provider.GetFormattedColumnName(operation.ColumnName),
                operation.Parameter.Name, ParameterPrefix);
        }

        /// <summary>
        /// Builds an inclusive "up to" test. A whole-day value is stretched to 23:59:59 so rows
        /// later that day still match.
        /// </summary>
        protected override string LessEqual(Operation operation)
        {
            string filter = "";

            if (operation.Parameter.ValueType == "System.DateTime" || operation.Parameter.ValueType == "Date/Time" || operation.Parameter.ValueType == "Date")
            {
                DateTime filterDate = DateTimeHelper.GetClientDateTime(operation.Parameter.Value1);

                int hour, minute, second;

                // Example: a date-only value for day D gives D 23:59:59, so a row at D 18:00
                // passes.
                if (filterDate.IsDateOnly())
                {
                    hour = 23;
                    minute = 59;
                    second = 59;
                }
                else
                {
                    hour = filterDate.Hour;
                    minute = filterDate.Minute;
                    second = filterDate.Second;
                }

                // Same rebuild as in Greater; milliseconds are dropped.
                filterDate = new DateTime(filterDate.Year, filterDate.Month, filterDate.Day, hour, minute, second);

                if (Provider.Configuration.Type == ProviderType.MSSQL)
                {
                    // MSSQL reuses the CAST form from Greater with <=.
                    filter = String.Format(" ({0} <= CAST('{1}' AS DATETIME)) ",
                      Provider.GetFormattedColumnName(operation.ColumnName),
                      filterDate.ToString("yyyyMMdd HH:mm:ss"));
                }
                else if (Provider.Configuration.Type == ProviderType.Oracle)
                {
                    filter = String.Format(" ({0} <= to_date('{1}', 'YYYY/mm/dd hh24:mi:ss')) ",
                        Provider.GetFormattedColumnName(operation.ColumnName), filterDate.ToString("yyyy/MM/dd HH:mm:ss"));
                }
                else
                {
                    // Generic inclusive comparison against the culture-formatted literal.
                    filter = String.Format(" ({0} <= '{1}') ",
                      Provider.GetFormattedColumnName(operation.ColumnName), filterDate.ToString());
                }
            }
            else
                filter = String.Format(" ({0} <= {2}{1}) ", Provider.GetFormattedColumnName(operation.ColumnName),
                operation.Parameter.Name, ParameterPrefix);

            return filter;
        }

        /// <summary>
        /// Tests for a missing value. It also flags the parameter and clears Value1, so code that
        /// reads the Operation afterwards sees these changes; the fragment itself uses no
        /// parameter.
        /// </summary>
        protected override string Empty(Operation operation)
        {
            // The flag and the cleared Value1 are set before the type check, so both apply to
            // every value type.
            operation.Parameter.IsEmptyFilterDefined = true;
            operation.Parameter.Value1 = string.Empty;
            // Only the exact "System.String" or "Text" also treat '' as empty; a lowercase "text"
            // takes the IS NULL-only branch.
            if (operation.Parameter.ValueType == "System.String" || operation.Parameter.ValueType == "Text")
                return String.Format(" ({0} IS NULL OR {0} = '')",
                    Provider.GetFormattedColumnName(operation.ColumnName));
            else
                return String.Format(" ({0} IS NULL)", Provider.GetFormattedColumnName(operation.ColumnName));
        }

        /// <summary>
        /// Opposite of Empty, with the same side effects on the parameter: it sets the flag and
        /// clears Value1.
        /// </summary>
        protected override string NotEmpty(Operation operation)
        {
            operation.Parameter.IsEmptyFilterDefined = true;
            operation.Parameter.Value1 = string.Empty;
            // String types need both a non-null value and a non-empty string; other types only
            // need a non-null value.
            if (operation.Parameter.ValueType == "System.String" || operation.Parameter.ValueType == "Text")
                return String.Format(" ({0} IS NOT NULL AND {0} <> '')",
                    Provider.GetFormattedColumnName(operation.ColumnName));
            else
                return String.Format(" ({0} IS NOT NULL)", Provider.GetFormattedColumnName(operation.ColumnName));
        }

        /// <summary>
        /// Substring match. Value1 is rewritten in place, so the named parameter is expected to
        /// carry the wrapped value, not the raw input.
        /// </summary>
        protected override string Contains(Operation operation)
        {
            // The value is escaped first and then wrapped, e.g. "ab" becomes "%ab%", so wildcard
            // characters typed by the user are escaped and only the added % signs act as
            // wildcards.
            operation.Parameter.Value1 = string.Format("%{0}%", DataTableHelperUtil.DataTableEscapeLikeValue(operation.Parameter.Value1));
            return String.Format(" ({0} LIKE {2}{1}) ", Provider.GetFormattedColumnName(operation.ColumnName),
                operation.Parameter.Name, ParameterPrefix);
        }

        /// <summary>
        /// Prefix match; Value1 gets only a trailing %, e.g. "ab" becomes "ab%".
        /// </summary>
        protected override string BeginsWith(Operation operation)
        {
            operation.Parameter.Value1 = string.Format("{0}%", DataTableHelperUtil.DataTableEscapeLikeValue(operation.Parameter.Value1));
            return String.Format(" ({0} LIKE {2}{1}) ", Provider.GetFormattedColumnName(operation.ColumnName),
                operation.Parameter.Name, ParameterPrefix);
        }

        /// <summary>
        /// Builds a membership test over operation.Parameter.Values. Dates become OR-ed whole-day
        /// ranges; other types become an SQL IN list.
        /// </summary>
        protected override string IN(Operation operation)
        {
            StringBuilder filter = new StringBuilder();

            // For string types each value is escaped and quoted as '...'; for other types the
            // original Values list is returned as is.
            List<string> formattedValues = FormatValues(operation, "'{0}'", DataTableHelperUtil.DataTableEscapeEqualValue);
            var columnName = Provider.GetFormattedColumnName(operation.ColumnName);
            // Each value in the date branch is treated as a whole day, whatever time it carries.
            if (IsDateTypeFilter(operation.Parameter.ValueType))
            {
                filter.Append(" (");
                foreach (var formattedValue in formattedValues)
                {
                    // For a date type FormatValues does not add quotes, so the raw text is parsed
                    // here.
                    var filterDate = DateTimeHelper.GetClientDateTime(formattedValue);
                    var toDate = new DateTime(filterDate.Year, filterDate.Month, filterDate.Day, 23, 59, 59);
                    if (Provider.Configuration.Type == ProviderType.MSSQL)
                    {
                        // Each value adds a day-part match followed by " or "; the trailing joiner
                        // is removed after the loop.
                        filter.AppendFormat("(YEAR({0}) = {1} and MONTH({0}) = {2} and DAY({0}) = {3}) or ", columnName,
                            filterDate.Year, filterDate.Month, filterDate.Day);
                    }
                    else if (Provider.Configuration.Type == ProviderType.Oracle)
                    {
                        filter.AppendFormat("({0} >= to_date('{1}', 'YYYY/mm/dd hh24:mi:ss') AND {0} <= to_date('{2}', 'YYYY/mm/dd hh24:mi:ss')) or ", columnName,
                            filterDate.ToString("yyyy/MM/dd HH:mm:ss"), toDate.ToString("yyyy/MM/dd HH:mm:ss"));
                    }
                    else
                    {
                        filter.AppendFormat("({0} >= '{1}' AND {0} <= '{2}') or ", columnName,
                            filterDate.ToString(), toDate.ToString());
                    }
                }
                // Example: two dates produce "(A) or (B) or ", and removing the last four
                // characters drops the final " or ".
                if (formattedValues.Count > 0)
                {
                    filter.Remove(filter.Length - 4, 4);
                }
                else
                {
                    // With no values the fragment becomes " (1 = 0) ", which matches no row
                    // instead of leaving empty parentheses.
                    filter.Append("1 = 0");
                }
                filter.Append(") ");
            }
            else
            {
                // Each list item is ParameterPrefix followed by the value. String types use the
                // quoted value from FormatValues; other types go through FormatRangeValue, which
                // gives a plain number or a quoted string.
                filter.AppendFormat(" ({0} IN ({1})) ", columnName,
                    String.Join(",", formattedValues.Select(x => String.Format("{0}{1}", ParameterPrefix,
                        IsStringTypeFilter(operation.Parameter.ValueType) ? x : FormatRangeValue(operation, x)))
                    .ToArray()));
            }

            return filter.ToString();
        }

        /// <summary>
        /// Filters a trailing period: Value1 is the period count and Value2 is handed to
        /// DateRangeHelper together with it. Int32.Parse throws if Value1 is not an integer.
        /// </summary>
        protected override string Last(Operation operation)
        {
            // One day is subtracted so that "after 23:59:59 of the previous day" works as an
            // inclusive start of the first day.
            DateTime startDate = Helpers.DateRangeHelper.GetStartDate(operation.Parameter.Value2, Int32.Parse(operation.Parameter.Value1)).AddDays(-1);
            DateTime endDate = Helpers.DateRangeHelper.GetEndDate(operation.Parameter.Value2, Int32.Parse(operation.Parameter.Value1));
            // The range is from after the day before the start, at 23:59:59, to the end date at
            // 23:59:59 inclusive, written as a literal for each provider.
            if (Provider.Configuration.Type == ProviderType.MSSQL)
            {
                return string.Format(" ({0} > {3}CAST('{1} 23:59:59' AS DATETIME) AND {0} <= {3}CAST('{2} 23:59:59' AS DATETIME)) ",
                           Provider.GetFormattedColumnName(operation.ColumnName),
                           startDate.ToString("yyyyMMdd"), endDate.ToString("yyyyMMdd"), ParameterPrefix);
            }
            else if (Provider.Configuration.Type == ProviderType.Oracle)
            {
                return string.Format(" ({0} > {3}to_date('{1} 23:59:59', 'YYYY/mm/dd hh24:mi:ss') AND {0} <= {3}to_date('{2} 23:59:59', 'YYYY/mm/dd hh24:mi:ss')) ",
                           Provider.GetFormattedColumnName(operation.ColumnName),
                           startDate.ToString("yyyy/MM/dd"), endDate.ToString("yyyy/MM/dd"), ParameterPrefix);
            }
            else
            {
                // Generic form uses ToShortDateString, so the dates follow the current culture,
                // with the time appended as text.
                return string.Format(" ({0} > {3}'{1} 23:59:59' AND {0} <= {3}'{2} 23:59:59') ",
                       Provider.GetFormattedColumnName(operation.ColumnName),
                       startDate.ToShortDateString(), endDate.ToShortDateString(), ParameterPrefix);
            }
        }

        /// <summary>
        /// Filters the current period named by Value1. The lower bound is exclusive from 23:59:59
        /// of the day before the start; the upper bound is exclusive at the day after the end.
        /// </summary>
        protected override string Current(Operation operation)
        {
            DateTime startDate = Helpers.DateRangeHelper.GetStartDate(operation.Parameter.Value1).AddDays(-1);
            // One day is added so that the strict "<" still includes the whole end date.
            DateTime endDate = Helpers.DateRangeHelper.GetEndDate(operation.Parameter.Value1).AddDays(1);
            if (Provider.Configuration.Type == ProviderType.MSSQL)
            {
                // The MSSQL and Oracle upper bounds format endDate with its own time, while the
                // generic form below always uses 00:00:00.
                return string.Format(" ({0} > {3}CAST('{1} 23:59:59' AS DATETIME) AND {0} < {3}CAST('{2}' AS DATETIME)) ",
                           Provider.GetFormattedColumnName(operation.ColumnName),
                           startDate.ToString("yyyyMMdd"), endDate.ToString("yyyyMMdd HH:mm:ss"), ParameterPrefix);
            }
            else if (Provider.Configuration.Type == ProviderType.Oracle)
            {
                return string.Format(" ({0} > {3}to_date('{1} 23:59:59', 'YYYY/mm/dd hh24:mi:ss') AND {0} < {3}to_date('{2}', 'YYYY/mm/dd hh24:mi:ss')) ",
                           Provider.GetFormattedColumnName(operation.ColumnName),
                           startDate.ToString("yyyy/MM/dd"), endDate.ToString("yyyy/MM/dd HH:mm:ss"), ParameterPrefix);
            }
            else
            {
                // Generic form: both bounds use culture short dates with fixed time text.
                return string.Format(" ({0} > {3}'{1} 23:59:59' AND {0} < {3}'{2} 00:00:00') ",
                   Provider.GetFormattedColumnName(operation.ColumnName),
                   startDate.ToShortDateString(), endDate.ToShortDateString(), ParameterPrefix);
            }
        }

        /// <summary>
        /// Filters a span that begins at a computed start and runs through the whole end date; both
        /// dates come from DateRangeHelper.
        /// </summary>
        protected override string CurrentLast(Operation operation)
        {
            // These initial values are always overwritten, because the out parameters must be
            // assigned by the call below.
            DateTime startDate = DateTime.Now; DateTime endDate = DateTime.Now;
            // Value1 must parse as Int32, as in Last; Value2 is passed first.
            Helpers.DateRangeHelper.GetStartEndDateCurrentLast(operation.Parameter.Value2, Int32.Parse(operation.Parameter.Value1), out startDate, out endDate);
            if (Provider.Configuration.Type == ProviderType.MSSQL)
            {
                // Unlike Last and Current, the lower bound is inclusive and keeps startDate's own
                // time on MSSQL and Oracle.
                return string.Format(" ({0} >= {3}CAST('{1}' AS DATETIME) AND {0} <= {3}CAST('{2} 23:59:59' AS DATETIME)) ",
                           Provider.GetFormattedColumnName(operation.ColumnName),
                           startDate.ToString("yyyyMMdd HH:mm:ss"), endDate.ToString("yyyyMMdd"), ParameterPrefix);
            }
            else if (Provider.Configuration.Type == ProviderType.Oracle)
            {
                return string.Format(" ({0} >= {3}to_date('{1}', 'YYYY/mm/dd hh24:mi:ss') AND {0} <= {3}to_date('{2} 23:59:59', 'YYYY/mm/dd hh24:mi:ss')) ",
                           Provider.GetFormattedColumnName(operation.ColumnName),
                           startDate.ToString("yyyy/MM/dd HH:mm:ss"), endDate.ToString("yyyy/MM/dd"), ParameterPrefix);
            }
            else
            {
                // The generic form fixes the start at 00:00:00 and the end at 23:59:59 on culture
                // short dates.
                return string.Format(" ({0} >= {3}'{1}  00:00:00' AND {0} <= {3}'{2} 23:59:59') ",
                   Provider.GetFormattedColumnName(operation.ColumnName),
                   startDate.ToShortDateString(), endDate.ToShortDateString(), ParameterPrefix);
            }
        }

        /// <summary>
        /// Builds an inclusive between test from Value1 to Value2. Dates are widened to whole days
        /// where they have no time; other types are written as inline literals rather than
        /// parameters.
        /// </summary>
        protected override string Range(Operation operation)
        {
            if (IsDateTypeFilter(operation.Parameter.ValueType))
            {
                var fromDate = DateTimeHelper.GetClientDateTime(operation.Parameter.Value1);

                // A date-only start is rebuilt at midnight, which also clears any milliseconds.
                if (fromDate.IsDateOnly())
                {
                    fromDate = new DateTime(fromDate.Year, fromDate.Month, fromDate.Day);
                }

                var toDate = DateTimeHelper.GetClientDateTime(operation.Parameter.Value2);

                // A date-only end is pushed to 23:59:59, so the whole last day is included.
                if (toDate.IsDateOnly())
                {
                    toDate = new DateTime(toDate.Year, toDate.Month, toDate.Day, 23, 59, 59);
                }

                string filter;

                // MSSQL and Oracle use fixed formats; the generic form uses culture-dependent
                // ToString.
                if (Provider.Configuration.Type == ProviderType.MSSQL)
                {
                    filter = String.Format(" ({0} >= CAST('{1}' AS DATETIME) AND {0} <= CAST('{2}' AS DATETIME)) ",
                        Provider.GetFormattedColumnName(operation.ColumnName), fromDate.ToString("yyyyMMdd HH:mm:ss"),
                        toDate.ToString("yyyyMMdd HH:mm:ss"));
                }
                else if (Provider.Configuration.Type == ProviderType.Oracle)
                {
                    filter = String.Format(" ({0} >= to_date('{1}', 'YYYY/mm/dd hh24:mi:ss') AND {0} <= to_date('{2}', 'YYYY/mm/dd hh24:mi:ss')) ",
                        Provider.GetFormattedColumnName(operation.ColumnName), fromDate.ToString("yyyy/MM/dd HH:mm:ss"),
                        toDate.ToString("yyyy/MM/dd HH:mm:ss"));
                }
                else
                {
                    filter = String.Format(" ({0} >= '{1}' AND {0} <= '{2}') ", Provider.GetFormattedColumnName(operation.ColumnName),
                        fromDate.ToString(), toDate.ToString());
                }

                return filter;
            }
            else
            {
                // Example: numeric text "5" and "1e1" gives " (col >= 5 AND col <= 10) ", while
                // non-numeric text is quoted and escaped.
                return String.Format(" ({0} >= {1} AND {0} <= {2}) ", Provider.GetFormattedColumnName(operation.ColumnName),
                    FormatRangeValue(operation, operation.Parameter.Value1), FormatRangeValue(operation, operation.Parameter.Value2));
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Returns a new list built through returnFormat for string types only. For any other type
        /// it returns operation.Parameter.Values itself, so callers must not change the result.
        /// </summary>
        private List<string> FormatValues(Operation operation, string returnFormat, Func<string, string> formatStringValues)
        {
            var values = new List<string>(operation.Parameter.Values.Count);
            // The list above was sized for the string case; for other types it is discarded.
            if (IsStringTypeFilter(operation.Parameter.ValueType))
            {
                foreach (var value in operation.Parameter.Values)
                {
                    // A null formatter skips escaping but still applies returnFormat.
                    values.Add(string.Format(returnFormat, formatStringValues != null ? formatStringValues.Invoke(value) : value));
                }

                return values;
            }

            return operation.Parameter.Values;
        }

        /// <summary>
        /// Makes a SQL literal. Non-string values that parse as a decimal under the invariant
        /// culture become an unquoted number; everything else becomes a quoted, escaped string.
        /// </summary>
        private string FormatRangeValue(Operation operation, string value)
        {
            decimal number;
            // NumberStyles.Float allows a sign, a decimal point and an exponent but no thousands
            // separators, so "1,000" falls through to the quoted form.
            if (!IsStringTypeFilter(operation.Parameter.ValueType)
                && decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                return number.ToString(CultureInfo.InvariantCulture);

            // String types always land here, even when the text looks numeric.
            return String.Format("'{0}'", DataTableHelperUtil.DataTableEscapeEqualValue(value));
        }

        /// <summary>
        /// "System.String" must match exactly, while "text" and "string" match in any case.
        /// filterValueType must not be null, or the Equals calls throw.
        /// </summary>
        private Boolean IsStringTypeFilter(string filterValueType)
        {
            return (filterValueType == "System.String" || filterValueType.Equals("text", StringComparison.OrdinalIgnoreCase)
                || filterValueType.Equals("string", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The same rule as IsStringTypeFilter: "date" matches in any case, while the other two
        /// must match exactly, and a null type throws.
        /// </summary>
        private Boolean IsDateTypeFilter(string filterValueType)
        {
            return filterValueType == "System.DateTime" || filterValueType == "Date/Time"
                                   || filterValueType.Equals("date", StringComparison.OrdinalIgnoreCase);
        }

        #endregion
    }
}
