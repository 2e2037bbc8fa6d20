/*
 * Turns relative date ranges (last N days, weeks, months, quarters or years, or the current
 * period) and hierarchical date groupings into concrete dates or Range filter operations.
 * GetStartDate and GetEndDate both route to GetDate with a start/end flag, which reads
 * DateTime.Now and leans on week, month, quarter and year extension methods on DateTime for most
 * boundaries. GetStartEndDateCurrentLast computes ranges that run up to now instead of ending
 * before the current period. GetBusinessWeekOperations and GetHierarchicalDateOperations expand
 * one FilterOperation into a list of Range operations whose two values are start and end as
 * strings. Every result depends on the clock at the call, so calls on either side of a period
 * boundary can disagree.
 */
using System;
using System.Collections.Generic;
using Weltetia.Common.Utils.Extension;
using System.Linq;
using Weltetia.Data.Sources.Operations;

namespace Weltetia.Data.Sources.Components
{
    public static class DateRangeHelper
    {
        #region Functions

        /// <summary>
        /// To get startdate
        /// </summary>
        /// <param name="dateRangeType">DateRangeType</param>
        /// <param name="quantity">Quantity</param>
        /// <returns>Start date</returns>
        public static DateTime GetStartDate(DateRangeType dateRangeType, int quantity)
        {
            // quantity counts how many periods to go back; Today, ThisMonth and ThisYear ignore it
            // in GetDate.
            return GetDate(dateRangeType, quantity, true);
        }

        /// <summary>
        /// To get startdate
        /// </summary>
        /// <param name="dateRangeType">DateRangeType</param>
        /// <returns>Start date</returns>
        public static DateTime GetStartDate(DateRangeType dateRangeType)
        {
            // A quantity of 0 reaches GetDate unchanged; for Days that makes the start today while
            // the end stays yesterday.
            return GetStartDate(dateRangeType, 0); // With default 0
        }

        /// <summary>
        /// To get enddate 
        /// </summary>
        /// <param name="dateRangeType">DateRangeType</param>
        /// <param name="quantity">Quantity</param>
        /// <returns>End date</returns>
        public static DateTime GetEndDate(DateRangeType dateRangeType, int quantity)
        {
            // Same switch as GetStartDate, taking the end branch of each case.
            return GetDate(dateRangeType, quantity, false);
        }

        /// <summary>
        /// To get enddate 
        /// </summary>
        /// <param name="dateRangeType">DateRangeType</param>
        /// <returns>End date</returns>
        public static DateTime GetEndDate(DateRangeType dateRangeType)
        {
            return GetEndDate(dateRangeType, 0); // With default 0
        }

        /// <summary>
        /// To get start Mon & end Fri dates in FilterOperations
        /// </summary>
        /// <param name="sourceOperation">Sectiosn snippet</param>
        /// <returns>Filter Operations</returns>
        public static List<FilterOperation> GetBusinessWeekOperations(this FilterOperation sourceOperation)
        {
            List<FilterOperation> operations = new List<FilterOperation>();
            // The quantity is the first filter value parsed as an int. A non-numeric value throws
            // FormatException, and an empty list makes First throw. For BusinessWeeksMonFri the
            // first start comes from WeekMonStartDate(quantity).
            DateTime StartDate = GetStartDate(sourceOperation.FilterValue.DateRangeType, int.Parse(sourceOperation.FilterValue.Values.First()));
            // sourceOperation.FilterValue.Values.First()-- quantity
            for (int i = int.Parse(sourceOperation.FilterValue.Values.First()); i > 0; i--)
            {
                // All but the last range are joined with AND, and the last carries the source's
                // LogicalType; quantity 3 gives AND, AND, then the source type.
                FilterOperation operation = new FilterOperation(sourceOperation.ColumnName, FilterOperationType.Range, (i - 1 == 0) ? sourceOperation.LogicalType : LogicalType.AND, sourceOperation.FilterType);
                // Each week spans the start and the day four days later, Monday to Friday when the
                // start is a Monday. Both values use the current culture's default DateTime
                // format.
                operation.FilterValue = new FilterValue(new List<string> { StartDate.ToString(), StartDate.AddDays(4).ToString() }, sourceOperation.FilterValue.ValueType);
                operation.FilterValue.ValueType = sourceOperation.FilterValue.ValueType;
                operations.Add(operation);

                // Steps to the same weekday of the following week.
                StartDate = StartDate.AddDays(7);
            }

            // CurrentLast adds the running business week after the completed ones.
            if (sourceOperation.OperationType == FilterOperationType.CurrentLast)
            {
                DateTime now = DateTime.Now;
                DateTime endDate;
                // On Sunday (0) the range covers the week just ended: previous Monday at midnight
                // to Friday at the current time of day.
                if ((int)now.DayOfWeek == 0)
                {
                    StartDate = now.Date.AddDays(-6);
                    endDate = now.AddDays(-2);
                }
                else
                {
                    // Monday-based offset: Wednesday (3) gives -3+1 = -2 days and Saturday (6)
                    // gives -5, both landing on this week's Monday at midnight.
                    StartDate = now.Date.AddDays(-(int)now.DayOfWeek + 1);
                    endDate = now;

                    // Saturday ends on Friday so the range holds business days only; other days
                    // end at the current moment.
                    if (now.DayOfWeek == DayOfWeek.Saturday)
                    {
                        endDate = now.AddDays(-1);
                    }
                }

                FilterOperation operation = new FilterOperation(sourceOperation.ColumnName, FilterOperationType.Range, sourceOperation.LogicalType, sourceOperation.FilterType);
                operation.FilterValue = new FilterValue(new List<string> { StartDate.ToString(), endDate.ToString() }, sourceOperation.FilterValue.ValueType);
                operations.Add(operation);
            }
            return operations;
        }


        /// <summary>
        /// Get start and end date for CurrentLast
        /// </summary>
        /// <param name="dateRangeType">DateRangeType</param>
        /// <param name="quantity">Quantity</param>
        /// <param name="startDate">start date</param>
        /// <param name="endDate">end date</param>
        public static void GetStartEndDateCurrentLast(DateRangeType dateRangeType, int quantity, out DateTime startDate, out DateTime endDate)
        {
            // endDate defaults to now with its time of day, so most ranges run up to the current
            // moment; only the business-week case moves it.
            DateTime now = DateTime.Now;
            int businessweeks;

            endDate = now;
            switch (dateRangeType)
            {
                // Unlike GetDate, the Days range keeps today, because the end is now rather than
                // yesterday.
                case DateRangeType.Days:
                    // Ex: 3 days (09/02/2013 to 12/02/2013) would include 09/02/2013, 10/02/2013, 11/02/2013
                    startDate = now.Date.AddDays(-quantity);
                    break;
                case DateRangeType.WeeksSunSat:
                    // Ex: Last 2 Weeks (Today is Wed 22nd Jan). So start date would be Sunday 5th Jan
                    startDate = now.WeekSunStartDate(quantity);
                    break;
                case DateRangeType.WeeksMonSun:
                    // Ex: Last 2 Weeks (Today is Wed 22nd Jan). So start date would be Monday 6th Jan
                    startDate = now.WeekMonStartDate(quantity);
                    break;
                case DateRangeType.BusinessWeeksMonFri:
                    // Ex: Last 2 Weeks (Today is Wed 22nd Jan). So start date would be Monday 13rd Jan
                    businessweeks = 0;
                    // On Sunday, today minus DayOfWeek plus 1 lands on tomorrow, so a full extra
                    // week is subtracted: Sunday the 26th with quantity 2 gives 26+1-14 = the
                    // 13th, a Monday. Other days already land on this week's Monday, so one week
                    // fewer is subtracted.
                    if ((int)now.DayOfWeek == 0)
                    {
                        businessweeks = quantity;
                    }
                    else
                    {
                        businessweeks = quantity - 1;
                    }

                    startDate = now.Date.AddDays(-(int)now.DayOfWeek + 1 - (businessweeks * 7));

                    // Weekend days end on Friday at the current time of day: Saturday minus 1,
                    // Sunday minus 2.
                    if (now.DayOfWeek == DayOfWeek.Saturday)
                    {
                        endDate = now.AddDays(-1);
                    }
                    else if ((int)now.DayOfWeek == 0)
                    {
                        endDate = now.AddDays(-2);
                    }
                    break;
                // Month, quarter and year starts come from the DateTime extensions, given now with
                // its time of day.
                case DateRangeType.Months:
                    // Ex: Jan 2013, if actual is 30/01/2013, dt would be 01/01/2013
                    startDate = now.GetMonthStart(quantity);
                    break;
                case DateRangeType.Quarters:
                    // Ex: Today is 5/09/2013 and quantity is 2, the beginning of the previous quarter is 1/04/2013
                    startDate = now.GetQuarterStartDate(quantity);
                    break;
                case DateRangeType.Years:
                    // Ex: year 2013, if actual date is 20/08/2013, dt would be 01/01/2013
                    startDate = now.GetYearStartDate(quantity);
                    break;
                // Types handled only in GetDate, such as Today or ThisMonth, land here. The throw
                // also meets the rule that both out parameters be assigned on every path that
                // returns.
                default:
                    throw new WeltetiaDataSourceException(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Exception_InvalidDateRange"));
            }
        }

        /// <summary>
        /// Get Date operations
        /// </summary>
        /// <param name="baseFilterOperation">QuestionSnippet</param>
        /// <param name="dateOperations">Date Operations</param>
        /// <returns>Filter Operations for Hierarchical Datefields</returns>
        internal static List<FilterOperation> GetHierarchicalDateOperations(FilterOperation baseFilterOperation, List<KeyValuePair<GroupDatesPart, string>> dateOperations)
        {
            // The dates live outside the loop and are not reset. An entry that fails to parse or
            // matches no case reuses the previous entry's range, and a failing first entry yields
            // MaxValue and MinValue.
            List<FilterOperation> filterOperations = new List<FilterOperation>();
            DateTime startdt = DateTime.MaxValue;
            DateTime enddt = DateTime.MinValue;
            // Starts at -1 so the first entry gets 0 and keeps the LogicalType the parameterless
            // constructor leaves, while each later entry is joined with OR.
            int operationCount = -1;
            foreach (KeyValuePair<GroupDatesPart, string> operationPart in dateOperations)
            {
                operationCount += 1;

                FilterOperation operation = new FilterOperation()
                {
                    ColumnName = baseFilterOperation.ColumnName,
                    OperationType = FilterOperationType.Range,
                    FilterValue = new FilterValue(),
                };

                if (operationCount > 0)
                {
                    operation.LogicalType = LogicalType.OR;
                }

                switch (operationPart.Key)
                {
                    case GroupDatesPart.Year:
                        int year;
                        // A plain integer year covers midnight on 1 January through 23:59:59 on 31
                        // December of that year.
                        if (int.TryParse(operationPart.Value, out year))
                        {
                            startdt = new DateTime(year, 1, 1, 0, 0, 0);
                            enddt = new DateTime(year, 12, 31, 23, 59, 59);

                        }
                        break;
                    case GroupDatesPart.HalfYear:
                        // Splitting on HY and the apostrophe, with empty entries removed, turns
                        // HY1, an apostrophe and a year into 1 and the year. A value with fewer
                        // than two parts throws IndexOutOfRangeException, and half-years other
                        // than 1 or 2 leave the dates unchanged.
                        string[] strHalfYear = operationPart.Value.Split(new string[] { "HY", "'" }, StringSplitOptions.RemoveEmptyEntries);
                        int halfyear;
                        if (int.TryParse(strHalfYear[0], out halfyear) && int.TryParse(strHalfYear[1], out year))
                        {
                            switch (halfyear)
                            {
                                case 1:
                                    startdt = new DateTime(year, 1, 1, 0, 0, 0);
                                    enddt = new DateTime(year, 6, 30, 23, 59, 59);
                                    break;
                                case 2:
                                    startdt = new DateTime(year, 7, 1, 0, 0, 0);
                                    enddt = new DateTime(year, 12, 31, 23, 59, 59);
                                    break;
                            }
                        }
                        break;
                    case GroupDatesPart.Quarter:
                        // Same pattern with Q, so Q3 and a year give 1 July to 30 September;
                        // quarters outside 1 to 4 leave the dates unchanged.
                        string[] strHalfQuarter = operationPart.Value.Split(new string[] { "Q", "'" }, StringSplitOptions.RemoveEmptyEntries);
                        int quarter;
                        if (int.TryParse(strHalfQuarter[0], out quarter) && int.TryParse(strHalfQuarter[1], out year))
                        {
                            switch (quarter)
                            {
                                case 1:
                                    startdt = new DateTime(year, 1, 1, 0, 0, 0);
                                    enddt = new DateTime(year, 3, 31, 23, 59, 59);
                                    break;
                                case 2:
                                    startdt = new DateTime(year, 4, 1, 0, 0, 0);
                                    enddt = new DateTime(year, 6, 30, 23, 59, 59);
                                    break;
                                case 3:
                                    startdt = new DateTime(year, 7, 1, 0, 0, 0);
                                    enddt = new DateTime(year, 9, 30, 23, 59, 59);
                                    break;
                                case 4:
                                    startdt = new DateTime(year, 10, 1, 0, 0, 0);
                                    enddt = new DateTime(year, 12, 31, 23, 59, 59);
                                    break;
                            }
                        }
                        break;
                    case GroupDatesPart.Month:
                        // Splits on the apostrophe into a month name and a year. The name must be
                        // one of these exact three-letter English abbreviations, case included, or
                        // the dates stay unchanged; a value with no second part throws.
                        string[] strMonth = operationPart.Value.Split(new string[] { "'" }, StringSplitOptions.RemoveEmptyEntries);
                        if (int.TryParse(strMonth[1], out year))
                        {
                            switch (strMonth[0])
                            {
                                case "Jan":
                                    startdt = new DateTime(year, 1, 1, 0, 0, 0);
                                    enddt = new DateTime(year, 1, 31, 23, 59, 59);
                                    break;
                                case "Feb":
                                    startdt = new DateTime(year, 2, 1, 0, 0, 0);
                                    // February's last day comes from the IsLeapYear extension on
                                    // the year.
                                    enddt = new DateTime(year, 2, year.IsLeapYear() ? 29 : 28, 23, 59, 59);
                                    break;
                                case "Mar":
                                    startdt = new DateTime(year, 3, 1, 0, 0, 0);
                                    enddt = new DateTime(year, 3, 31, 23, 59, 59);
                                    break;
                                case "Apr":
                                    startdt = new DateTime(year, 4, 1, 0, 0, 0);
                                    enddt = new DateTime(year, 4, 30, 23, 59, 59);
                                    break;
                                case "May":
                                    startdt = new DateTime(year, 5, 1, 0, 0, 0);
                                    enddt = new DateTime(year, 5, 31, 23, 59, 59);
                                    break;
                                case "Jun":
                                    startdt = new DateTime(year, 6, 1, 0, 0, 0);
                                    enddt = new DateTime(year, 6, 30, 23, 59, 59);
                                    break;
                                case "Jul":
                                    startdt = new DateTime(year, 7, 1, 0, 0, 0);
                                    enddt = new DateTime(year, 7, 31, 23, 59, 59);
                                    break;
                                case "Aug":
                                    startdt = new DateTime(year, 8, 1, 0, 0, 0);
                                    enddt = new DateTime(year, 8, 31, 23, 59, 59);
                                    break;
                                case "Sep":
                                    startdt = new DateTime(year, 9, 1, 0, 0, 0);
                                    enddt = new DateTime(year, 9, 30, 23, 59, 59);
                                    break;
                                case "Oct":
                                    startdt = new DateTime(year, 10, 1, 0, 0, 0);
                                    enddt = new DateTime(year, 10, 31, 23, 59, 59);
                                    break;
                                case "Nov":
                                    startdt = new DateTime(year, 11, 1, 0, 0, 0);
                                    enddt = new DateTime(year, 11, 30, 23, 59, 59);
                                    break;
                                case "Dec":
                                    startdt = new DateTime(year, 12, 1, 0, 0, 0);
                                    enddt = new DateTime(year, 12, 31, 23, 59, 59);
                                    break;
                            }
                        }
                        break;
                    case GroupDatesPart.Day:
                        DateTime day;
                        // Day values parse with the current culture and cover that whole calendar
                        // day.
                        if (DateTime.TryParse(operationPart.Value, out day))
                        {
                            startdt = new DateTime(day.Year, day.Month, day.Day, 0, 0, 0);
                            enddt = new DateTime(day.Year, day.Month, day.Day, 23, 59, 59);
                        }
                        break;
                }

                // Only the value type is copied from the base operation; the column name was set
                // in the initializer above.
                operation.FilterValue.ValueType = baseFilterOperation.FilterValue.ValueType;
                // MM/dd/yyyy drops the time parts, so both values are whole dates. The / becomes
                // the current culture's date separator, a dot under de-DE for example.
                operation.FilterValue.Values = new List<string> { startdt.ToString("MM/dd/yyyy"), enddt.ToString("MM/dd/yyyy") };
                filterOperations.Add(operation);
            }
            return filterOperations;
        }

        /// <summary>
        /// To get startdate/enddate
        /// </summary>
        /// <param name="dateRangeType">DateRangeType</param>
        /// <param name="quantity">Quantity</param>
        /// <param name="isStartDate">To get start date or end date</param>
        /// <returns>Start date or End date</returns>
        private static DateTime GetDate(DateRangeType dateRangeType, int quantity, bool isStartDate)
        {
            // Each case returns either the start or the end of its range. Most start branches
            // defer to DateTime extension methods with quantity, and the end branches mostly
            // ignore quantity.
            switch (dateRangeType)
            {
                // Today returns the same midnight value for start and end.
                case DateRangeType.Today:
                    return new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);

                case DateRangeType.Days:
                    // Ex: Last 3 Days (03-03-2013) - exclude today
                    // Get dates for 03-01-2013, 03-02-2013 for start & end (for single days)
                    if (isStartDate)
                    {
                        // Quantity 3 on the 10th gives the 7th as start, and the end is always the
                        // 9th, yesterday, whatever the quantity.
                        return DateTime.Now.Date.AddDays(-quantity);
                    }
                    else
                    {
                        return DateTime.Now.Date.AddDays(-1); // Exclude Today
                    }

                case DateRangeType.WeeksSunSat:
                    // Ex: Last 2 Weeks (Today is Wed 22nd Jan). So start date would be Sunday 5th Jan & end date would be Sat 18th Jan
                    if (!isStartDate)
                    {
                        // The end does not depend on quantity; only the start moves back with it.
                        return DateTime.Now.Date.LastWeekSunSatEndDate();
                    }
                    return DateTime.Now.Date.WeekSunStartDate(quantity);

                case DateRangeType.WeeksMonSun:
                    // Ex: Last 2 Weeks (Today is Wed 22nd Jan). So start date would be Monday 6th Jan & end date would be Sun 19th Jan
                    if (!isStartDate)
                    {
                        return DateTime.Now.Date.LastWeekMonSunEndDate();
                    }
                    return DateTime.Now.Date.WeekMonStartDate(quantity);

                // Both ThisWeek types end at today's midnight. They share the week-start
                // extensions with the full-week types and differ from them only in the end date.
                case DateRangeType.ThisWeekSunToday:
                    // Ex: Last 2 Weeks from today (Wed 22nd Jan). So start date would be Sunday 20th Jan & end date would be Today's date
                    if (!isStartDate)
                    {
                        return new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
                    }
                    return DateTime.Now.Date.WeekSunStartDate(quantity);

                case DateRangeType.ThisWeekMonToday:
                    // Ex: Last 2 Weeks from today (Wed 22nd Jan). So start date would be Mon 21st Jan & end date would be Today's date
                    if (!isStartDate)
                    {
                        return new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
                    }
                    return DateTime.Now.Date.WeekMonStartDate(quantity);

                case DateRangeType.BusinessWeeksMonFri:
                    // Ex: Last 2 Weeks (Today is Wed 22nd Jan). So start date would be Monday 6th Jan & end date would be Friday 17th Jan
                    if (!isStartDate)
                    {
                        // The end is one day before the Sunday-to-Saturday end, while the start
                        // reuses the Monday-based week start.
                        return DateTime.Now.Date.LastWeekSunSatEndDate().AddDays(-1);
                    }
                    return DateTime.Now.Date.WeekMonStartDate(quantity);

                case DateRangeType.ThisMonth:
                    // Ex: Today is 08-03-2013 - start date would be 01/03/2013 & end date will be 08/03/2013-today
                    if (!isStartDate)
                    {
                        // ThisMonth ignores quantity: on the 8th of a month it gives the 1st to
                        // the 8th at midnight.
                        return new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
                    }
                    return new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);


                case DateRangeType.Months:
                    // Ex: Today is 08-03-2013 - Months 3 would be (from Dec 1 to 31
                    if (!isStartDate)
                    {
                        var now = DateTime.Now;
                        var firstDayOfTheMonth = new DateTime(now.Year, now.Month, 1);
                        // One day before this month's first is the last day of the previous month
                        // at midnight, so any day in March gives the last day of February.
                        return firstDayOfTheMonth.AddDays(-1); // Exclude current month
                    }
                    return DateTime.Now.Date.GetMonthStart(quantity);

                case DateRangeType.Quarters:
                    // Ex: Today is 08-03-2013 - Quarter would be Jan 1 to Mar 31
                    if (!isStartDate)
                    {
                        return DateTime.Now.GetQuarterEndDate(quantity);
                    }
                    return DateTime.Now.GetQuarterStartDate(quantity);

                // Quarters and ThisQuarter run identical code, so they differ only through the
                // quantity the caller passes. Both hand DateTime.Now with its time of day to the
                // quarter extensions, unlike cases that pass .Date.
                case DateRangeType.ThisQuarter:
                    if (!isStartDate)
                    {
                        return DateTime.Now.GetQuarterEndDate(quantity);
                    }
                    return DateTime.Now.GetQuarterStartDate(quantity);
                case DateRangeType.ThisYear:
                    // Ex: Today is 03-13-2013, dt would be 01-01-2013 to 03-13-2013                
                    if (!isStartDate)
                    {
                        // ThisYear ignores quantity and ends at today's midnight.
                        return new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
                    }
                    return new DateTime(DateTime.Now.Year, 1, 1);

                case DateRangeType.Years:
                    // Eg: lasta 2 years, if actual date is 08/03/2013; start date would be 01/01/2012 & end date would be 31/12/2012
                    if (!isStartDate)
                    {
                        // The end comes from GetLastYearEndDate and does not depend on quantity;
                        // only the start moves back with it.
                        return DateTime.Now.GetLastYearEndDate();
                    }
                    return DateTime.Now.GetYearStartDate(quantity);

                // Any type without a case here, including undefined enum values, throws the
                // localized invalid-range exception.
                default:
                    throw new WeltetiaDataSourceException(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Exception_InvalidDateRange"));
            }
        }

        #endregion
    }
}
