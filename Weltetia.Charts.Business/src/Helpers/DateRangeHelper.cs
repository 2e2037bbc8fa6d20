/*
 * Converts the charts' relative time-range names, such as "Day(s)", "Week(s) (Mon-Sun)" and "This
 * Quarter", into concrete start and end dates counted back from DateTime.Now, and builds Range
 * filter operations from them. GetStartDate and GetEndDate both route through GetDate, which picks
 * a branch by the trimmed range name and relies on the private week, month, quarter and year
 * helpers. GetStartEndDateCurrentLast reuses those helpers but ends its range at the present
 * moment. The label parsers read back period labels of the forms "HY1'…", "Q3'…" and "Jan'…".
 * GetBusinessWeekOperations and GetHierarchicalDateOperations turn dates or drill-down labels into
 * lists of Range operations that copy the source operation's column and parameter value type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Weltetia.Charts.DAL;
using Weltetia.Charts.DAL.Operations;
using Weltetia.Charts.Logs;
using Weltetia.Common.Utils.Extension;
using Weltetia.Data.SharePoint.SharePointExceptions;

namespace Weltetia.Charts.Business.Helpers
{
    public static class DateRangeHelper
    {
        /// <summary>
        /// Quantity is how many whole periods to step back from the current one; 0 gives the start
        /// of the current period.
        /// </summary>
        public static DateTime GetStartDate(string timeRange, int quantity)
        {
            return GetDate(timeRange, quantity, true);
        }

        public static DateTime GetStartDate(string timeRange)
        {
            return GetStartDate(timeRange, 0);
        }
        /// <summary>
        /// Of the end dates, only the quarter branches use quantity. The others end at a fixed
        /// point relative to today.
        /// </summary>
        public static DateTime GetEndDate(string timeRange, int quantity)
        {
            return GetDate(timeRange, quantity, false);
        }

        public static DateTime GetEndDate(string timeRange)
        {
            return GetEndDate(timeRange, 0);
        }

        /// <summary>
        /// Returns Start and End Date of the specified TimeRange precedded by "Current and Last",
        /// for e.g. if quantity = 1 and Timerange = Week(s) then method will return
        /// start date of the week coming previous to the current week by one week
        /// </summary>
        /// <exception cref="WeltetiaChartsException">Thrown when the time range is not recognised.</exception>
        public static void GetStartEndDateCurrentLast(string timeRange, int quantity, out DateTime startDate, out DateTime endDate)
        {
            // The end keeps the current time of day, while each start is truncated to midnight.
            DateTime today = DateTime.Now;
            endDate = today;
            switch (timeRange.Trim())
            {
                case "Day(s)":
                    // A quantity of 3 gives midnight three days ago, with the range ending now.
                    startDate = today.Date.AddDays(-quantity);
                    break;
                case "Week(s) (Sun-Sat)":
                    startDate = WeekSunStartDate(today.Date, quantity);

                    break;
                case "Week(s) (Mon-Sun)":
                    startDate = WeekMonStartDate(today.Date, quantity);

                    break;
                case "Business week(s) (Mon-Fri)":
                    // In this branch the quantity includes the current week, and on Sunday the
                    // week just ended counts as current. On a Wednesday with quantity 2, nextWeek
                    // is 1, giving last week's Monday. On a Sunday with quantity 1, the result is
                    // the Monday six days earlier.
                    int nextWeek = (int)today.DayOfWeek == 0 ? quantity : quantity - 1;
                    startDate = today.Date.AddDays(-(int)today.DayOfWeek + 1 - (nextWeek) * 7);
                    // A weekend end is pulled back to Friday, still carrying the current time of
                    // day.
                    if (today.DayOfWeek == DayOfWeek.Saturday)
                    {
                        endDate = today.AddDays(-1);
                    }
                    else if ((int)today.DayOfWeek == 0)
                    {
                        endDate = today.AddDays(-2);
                    }

                    break;
                case "Month(s)":
                    startDate = GetMonthStart(today.Date, quantity);

                    break;
                case "Quarter(s)":
                    startDate = GetQuarterStartDate(today.Date, quantity);

                    break;
                case "Year(s)":
                    // Today is passed with its time, but GetYearStartDate rebuilds 1 January, so
                    // the time is dropped.
                    startDate = GetYearStartDate(today, quantity);

                    break;
                default:
                    throw new WeltetiaChartsException(ChartsLocalizationHelper.Settings.GetLocalizedCommonString("Exception_InvalidTimerange"));
            }

            
        }

        public static int GetMonthNumber(string monthExpression)
        {
            // Only the first three characters are matched, so "Jan'…" and "January" both give 1.
            // Any unmatched prefix falls back to 1.
            switch (monthExpression.Remove(3))
            {
                case "Jan":
                    return 1;

                case "Feb":
                    return 2;

                case "Mar":
                    return 3;

                case "Apr":
                    return 4;

                case "May":
                    return 5;

                case "Jun":
                    return 6;

                case "Jul":
                    return 7;

                case "Aug":
                    return 8;

                case "Sep":
                    return 9;

                case "Oct":
                    return 10;

                case "Nov":
                    return 11;

                case "Dec":
                    return 12;
            }
            return 1;
        }

        public static int GetQuarterNumber(string quarterExpression)
        {
            // This reads the single digit after "Q", so "Q3'…" gives 3.
            return int.Parse(quarterExpression[1].ToString());
        }

        public static int GetHalfYearNumber(string HalfYearExpression)
        {
            // This reads the single digit after "HY", so "HY2'…" gives 2.
            return int.Parse(HalfYearExpression[2].ToString());
        }
        public static int GetYearNumber(string dateExpression)
        {
            string yeaExtractor;
            // The "Q" check comes first, and no month abbreviation contains an uppercase Q. A
            // quarter label loses three leading characters ("Q3'"), while half-year and month
            // labels lose four ("HY2'", "Jan'").
            if (dateExpression.Contains("Q"))
            {
                yeaExtractor = dateExpression.Substring(3);
            }
            else if(dateExpression.Contains("HY"))
            {
                yeaExtractor = dateExpression.Substring(4);
            }
            else
            {
                yeaExtractor = dateExpression.Substring(4);
            }

            return int.Parse(yeaExtractor);
        }

        public static List<Weltetia.Charts.DAL.Operations.Operation> GetBusinessWeekOperations(Weltetia.Charts.DAL.Operations.Operation sourceOperation,
           bool includeSunday, bool isCurrentLast)
        {
            List<Weltetia.Charts.DAL.Operations.Operation> newOperations = new List<Weltetia.Charts.DAL.Operations.Operation>();

            // Value2 holds the time-range name and Value1 the number of weeks. The same count also
            // drives the loop below, one Range per week.
            DateTime startDate = GetStartDate(sourceOperation.Parameter.Value2, int.Parse(sourceOperation.Parameter.Value1));
            if (includeSunday)
            {
                // Moving back one day makes each week start on the preceding Sunday. The range
                // length below grows from 4 to 5 days to match.
                startDate = startDate.AddDays(-1);
            }

            for (int i = int.Parse(sourceOperation.Parameter.Value1); i > 0; i--)
            {

                Weltetia.Charts.DAL.Operations.Operation operation = new Weltetia.Charts.DAL.Operations.Operation();
                operation.ColumnName = sourceOperation.ColumnName;
                operation.AddEmptyRecords = sourceOperation.AddEmptyRecords;

                // Only the last operation of the loop (i = 1) keeps the source's LogicalType;
                // every earlier week gets "0".
                operation.LogicalType = (i - 1) == 0 ? sourceOperation.LogicalType : "0";

                // With includeSunday false, a Monday start yields Monday to Friday. The next pass
                // starts seven days later, so weeks never overlap.
                operation.Parameter = new Parameter(startDate.ToString(), startDate.AddDays(includeSunday ? 5 : 4).ToString(), sourceOperation.Parameter.ValueType);
                operation.Type = OperationType.Range;
                newOperations.Add(operation);
                startDate = startDate.AddDays(7);
            }
            // Adds the current business week as one more Range. It starts on this week's Monday
            // whatever includeSunday says; on a Sunday that is the Monday six days back.
            if (isCurrentLast)
            {
                DateTime today = DateTime.Now;
                if ((int)today.DayOfWeek == 0)
                {
                    startDate = today.Date.AddDays(-6);
                }
                else
                {
                    startDate = today.Date.AddDays(-(int)today.DayOfWeek + 1);
                }

                DateTime endDate;

                // The end mirrors GetStartEndDateCurrentLast: on Sunday and Saturday it is clipped
                // back to Friday, and on other days it is now, with the time of day kept.
                if ((int)today.DayOfWeek == 0)
                {
                    endDate = today.AddDays(-2);
                }
                else if ((int)today.DayOfWeek != 6)
                {
                    endDate = today;
                }
                else
                {
                    endDate = today.AddDays(-1);
                }

                Weltetia.Charts.DAL.Operations.Operation operation = new Weltetia.Charts.DAL.Operations.Operation();
                operation.ColumnName = sourceOperation.ColumnName;
                operation.AddEmptyRecords = sourceOperation.AddEmptyRecords;

                operation.LogicalType = sourceOperation.LogicalType;

                operation.Parameter = new Parameter(startDate.ToString(), endDate.ToString(), sourceOperation.Parameter.ValueType);

                operation.Type = OperationType.Range;
                newOperations.Add(operation);
            }

            return newOperations;
        }

        public static int GetQuarter(int monthNumber)
        {
            // Months 1–3 give 1 and month 11 gives (10 / 3) + 1 = 4.
            int quarterNumber = (monthNumber - 1) / 3 + 1;
            return quarterNumber;
        }
        public static int GetHalfYearByQuarterNumber(int QuarterNumber)
        {
            // Quarters 1 and 2 give half-year 1; quarters 3 and 4 give 2.
            int halfYearNumber = (QuarterNumber - 1) / 2 + 1;
            return halfYearNumber;
        }

        private static DateTime GetDate(string timeRange, int quantity, bool isStartDate)
        {
            // After trimming, names are matched exactly and case-sensitively, and the first
            // matching branch returns.
            timeRange = timeRange.Trim();

            if (timeRange.Equals("Today"))
            {
                // "Today" yields today's midnight for both start and end, so the range is a single
                // day.
                return new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
            }

            if (timeRange.Equals("Day(s)"))
            {
                var today = DateTime.Now;
                if (!isStartDate)
                    return today.Date.AddDays(-1);

                return today.Date.AddDays(-quantity);
            }

            if (timeRange.Equals("Week(s) (Sun-Sat)"))
            {
                var today = DateTime.Now;

                if (!isStartDate)
                    return LastWeekSunSutEndDate(today.Date);

                return WeekSunStartDate(today.Date, quantity);
            }

            if (timeRange.Equals("Week(s) (Mon-Sun)"))
            {
                var today = DateTime.Now;
                if (!isStartDate)
                    return LastWeekMonSunEndDate(today.Date);

                return WeekMonStartDate(today.Date, quantity);
            }

            if (timeRange.Equals("This Week (Sun-Today)"))
            {
                var today = DateTime.Now;
                // The "This Week" variants end at today's midnight. Their start is the current
                // week's first day, moved back by quantity weeks.
                if (!isStartDate)
                    return new DateTime(today.Year, today.Month, today.Day);

                return WeekSunStartDate(today.Date, quantity);
            }

            if (timeRange.Equals("This Week (Mon-Today)"))
            {
                var today = DateTime.Now;
                if (!isStartDate)
                    return new DateTime(today.Year, today.Month, today.Day);

                return WeekMonStartDate(today.Date, quantity);
            }


            if (timeRange.Equals("Business week(s) (Mon-Fri)"))
            {
                var today = DateTime.Now;

                if (!isStartDate)
                {
                    // The Saturday before the current week, minus one day, gives the previous
                    // Friday.
                    var sunday = LastWeekSunSutEndDate(today.Date);
                    return sunday.AddDays(-1);
                }

                return WeekMonStartDate(today.Date, quantity);
            }

            if (timeRange.Equals("This Month"))
            {
                var today = DateTime.Now;

                if (!isStartDate)
                    return new DateTime(today.Year, today.Month, today.Day);

                return new DateTime(today.Year, today.Month, 1);
            }

            if (timeRange.Equals("Month(s)"))
            {
                var today = DateTime.Now;

                if (!isStartDate)
                {
                    // The day before the first of this month is the last day of the previous
                    // month.
                    var end = new DateTime(today.Year, today.Month, 1);
                    return end.AddDays(-1);
                }

                return GetMonthStart(today.Date, quantity);
            }

            if (timeRange.Equals("Quarter(s)"))
            {


                if (!isStartDate)
                    return GetQuarterEndDate(DateTime.Now.Date, quantity);

                return GetQuarterStartDate(DateTime.Now.Date, quantity);
            }

            if (timeRange.Equals("This Quarter"))
            {


                // "This Quarter" is handled the same way as "Quarter(s)"; with quantity 0 it spans
                // the whole current quarter.
                if (!isStartDate)
                    return GetQuarterEndDate(DateTime.Now.Date, quantity);

                return GetQuarterStartDate(DateTime.Now.Date, quantity);
            }

            if (timeRange.Equals("This Year"))
            {
                var today = DateTime.Now;

                if (!isStartDate)
                    return new DateTime(today.Year, today.Month, today.Day);

                return new DateTime(today.Year, 1, 1);
            }

            if (timeRange.Equals("Year(s)"))
            {


                if (!isStartDate)
                    return GetLastYearEndDate(DateTime.Now);

                return GetYearStartDate(DateTime.Now, quantity);
            }

            throw new WeltetiaChartsException(ChartsLocalizationHelper.Settings.GetLocalizedCommonString("Exception_InvalidTimerange"));
        }

        private static DateTime WeekMonStartDate(DateTime currentDate, int quantity)
        {
            // On Sunday the week that started six days ago counts as current, hence the extra
            // week. On a Wednesday (3) with quantity 0, the result is the date minus 2 days, which
            // is Monday. On a Sunday with quantity 0, it is the date minus 6 days, which is also
            // Monday.
            int nextWeek = (int)currentDate.DayOfWeek == 0 ? quantity + 1 : quantity;

            return currentDate.AddDays(-(int)currentDate.DayOfWeek + 1 - (nextWeek) * 7);
        }

        private static DateTime WeekSunStartDate(DateTime currentDate, int quantity)
        {
            // On a Wednesday (3) with quantity 1, the date moves back 3 + 7 = 10 days, to the
            // previous week's Sunday.
            return currentDate.AddDays(-(int)currentDate.DayOfWeek - (7 * quantity));

        }

        private static DateTime LastWeekMonSunEndDate(DateTime currentDate)
        {
            // Sunday steps back a full week; any other day steps back by its index. Either way the
            // result is the Sunday that ends the previous Monday-to-Sunday week.
            int daysToAdd = ((int)currentDate.DayOfWeek) == 0 ? 7 : ((int)currentDate.DayOfWeek);

            var sunday = currentDate.AddDays(-daysToAdd);
            return new DateTime(sunday.Year, sunday.Month, sunday.Day);
        }

        private static DateTime LastWeekSunSutEndDate(DateTime currentDate)
        {
            // On a Wednesday the date moves back 3 + 1 = 4 days, to the preceding Saturday.
            var saturday = currentDate.AddDays(-((int)currentDate.DayOfWeek) - 1);
            return new DateTime(saturday.Year, saturday.Month, saturday.Day);
        }

        private static DateTime GetMonthStart(DateTime currentDate, int quantity)
        {
            // Subtracting Day − 1 gives the first of the month. AddMonths on day 1 never has to
            // clamp a day.
            var monthStart = currentDate.AddDays(-(currentDate.Day) + 1);
            return monthStart.AddMonths(-quantity);
        }

        private static DateTime GetMonthEnd(DateTime currentDate, int quantity)
        {
            var end = currentDate.AddDays(-(currentDate.Day) + 1);
            end = end.AddMonths(-quantity + 1);

            return end.AddDays(-1);
        }

        private static DateTime GetQuarterStartDate(DateTime currentDate, int quantity)
        {
            var monthStart = GetMonthStart(currentDate, 0);

            int monthInteger = monthStart.Month;

            var yearStart = GetMonthStart(currentDate, 0);
            // This moves back (month − 1) mod 3 months to the quarter's first month. For May, 5 −
            // 1 − 3 = 1 month back gives 1 April; quantity 1 then gives 1 January.
            yearStart = yearStart.AddMonths(-(monthInteger - 1 - ((monthInteger - 1) / 3 * 3)));

            return yearStart.AddMonths(-(quantity * 3));
        }

        private static DateTime GetQuarterEndDate(DateTime currentDate, int quantity)
        {
            var quarterStart = GetQuarterStartDate(currentDate, quantity);
            // Moving forward by quantity quarters (at least one) and back one day ends the range
            // just before the current quarter. For a day in May with quantity 2, the start is 1
            // October of the previous year, plus six months gives 1 April, so the end is 31 March.
            quarterStart = quarterStart.AddMonths(3 * ((quantity == 0) ? 1 : quantity));

            return quarterStart.AddDays(-1);
        }

        private static DateTime GetYearStartDate(DateTime currentDate, int quantity)
        {
            return new DateTime(currentDate.Year, 1, 1).AddYears(-quantity);
        }

        private static DateTime GetYearEndDate(DateTime currentDate, int quantity)
        {
            return new DateTime(currentDate.Year, 12, 31).AddYears(-quantity);
        }

        private static DateTime GetLastYearEndDate(DateTime currentDate)
        {
            // The day before 1 January is 31 December of the previous year.
            return new DateTime(currentDate.Year, 1, 1).AddDays(-1);
        }



        internal static List<Operation> GetHierarchicalDateOperations(Operation baseFilterOperation, List<KeyValuePair<GroupDatesPart, string>> dateOperations)
        {
            // Each list entry becomes one Range operation covering its period, in list order.
            List<Operation> retValue = new List<Operation>();

            // The bounds persist across entries. An entry whose value does not parse, or whose
            // part is not handled here, such as Hour, reuses the previous entry's bounds; on the
            // first entry these are MaxValue and MinValue.
            DateTime startDate = DateTime.MaxValue;
            DateTime endDate = DateTime.MinValue;

            int dateOperationsInLoop = -1;

            foreach (var dateOperation in dateOperations)
            {
                dateOperationsInLoop++;

                Operation operation = new Operation
                {
                    ColumnName = baseFilterOperation.ColumnName,
                    Type = OperationType.Range,
                    Parameter = new Parameter()
                };

                if (dateOperationsInLoop > 0)
                {
                    // Every entry after the first is given LogicalType "1"; the first keeps the
                    // default.
                    operation.LogicalType = "1";
                }


                switch (dateOperation.Key)
                {
                    case GroupDatesPart.Year:

                        int year;
                        if (int.TryParse(dateOperation.Value, out year))
                        {
                            startDate = new DateTime(year, 1, 1, 0, 0, 0);
                            endDate = new DateTime(year, 12, 31, 23, 59, 59);
                        }
                        break;

                    case GroupDatesPart.HalfYear:
                        // Splitting on "HY" and the apostrophe turns "HY2'…" into the digit and
                        // the year. A half-year other than 1 or 2 leaves the bounds unchanged.
                        var halfYearValues = dateOperation.Value.Split(new[] { "HY", "'" }, StringSplitOptions.RemoveEmptyEntries);

                        int halfYear;
                        if (int.TryParse(halfYearValues[0], out halfYear) && int.TryParse(halfYearValues[1], out year))
                        {
                            switch (halfYear)
                            {
                                case 1:
                                    // the first half year
                                    startDate = new DateTime(year, 1, 1, 0, 0, 0);
                                    endDate = new DateTime(year, 6, 30, 23, 59, 59);
                                    break;
                                case 2:
                                    // the second half year
                                    startDate = new DateTime(year, 7, 1, 0, 0, 0);
                                    endDate = new DateTime(year, 12, 31, 23, 59, 59);
                                    break;
                            }
                        }
                        break;

                    case GroupDatesPart.Quarter:
                        // "Q3'…" splits into "3" and the year. Quarter numbers outside 1–4 leave
                        // the bounds unchanged.
                        var quarterValues = dateOperation.Value.Split(new[] { "Q", "'" }, StringSplitOptions.RemoveEmptyEntries);

                        int quarter;
                        if (int.TryParse(quarterValues[0], out quarter) && int.TryParse(quarterValues[1], out year))
                        {
                            switch (quarter)
                            {
                                case 1:
                                    // the period between Jan to Mar
                                    startDate = new DateTime(year, 1, 1, 0, 0, 0);
                                    endDate = new DateTime(year, 3, 31, 23, 59, 59);
                                    break;
                                case 2:
                                    // the period between Apr to Jun
                                    startDate = new DateTime(year, 4, 1, 0, 0, 0);
                                    endDate = new DateTime(year, 6, 30, 23, 59, 59);
                                    break;
                                case 3:
                                    // the period between Jul to Sep
                                    startDate = new DateTime(year, 7, 1, 0, 0, 0);
                                    endDate = new DateTime(year, 9, 30, 23, 59, 59);
                                    break;
                                case 4:
                                    // the period between Oct to Dec
                                    startDate = new DateTime(year, 10, 1, 0, 0, 0);
                                    endDate = new DateTime(year, 12, 31, 23, 59, 59);
                                    break;
                            }
                        }
                        break;

                    case GroupDatesPart.Month:
                        var monthValues = dateOperation.Value.Split(new[] { "'" }, StringSplitOptions.RemoveEmptyEntries);

                        if (int.TryParse(monthValues[1], out year))
                        {
                            // The month must be an English three-letter abbreviation, the form
                            // GroupValue writes with the invariant culture.
                            switch (monthValues[0])
                            {
                                case "Jan":
                                    startDate = new DateTime(year, 1, 1, 0, 0, 0);
                                    endDate = new DateTime(year, 1, 31, 23, 59, 59);
                                    break;
                                case "Feb":
                                    startDate = new DateTime(year, 2, 1, 0, 0, 0);
                                    endDate = new DateTime(year, 2, year.IsLeapYear()? 29 : 28, 23, 59, 59);
                                    break;
                                case "Mar":
                                    startDate = new DateTime(year, 3, 1, 0, 0, 0);
                                    endDate = new DateTime(year, 3, 31, 23, 59, 59);
                                    break;
                                case "Apr":
                                    startDate = new DateTime(year, 4, 1, 0, 0, 0);
                                    endDate = new DateTime(year, 4, 30, 23, 59, 59);
                                    break;
                                case "May":
                                    startDate = new DateTime(year, 5, 1, 0, 0, 0);
                                    endDate = new DateTime(year, 5, 31, 23, 59, 59);
                                    break;
                                case "Jun":
                                    startDate = new DateTime(year, 6, 1, 0, 0, 0);
                                    endDate = new DateTime(year, 6, 30, 23, 59, 59);
                                    break;
                                case "Jul":
                                    startDate = new DateTime(year, 7, 1, 0, 0, 0);
                                    endDate = new DateTime(year, 7, 31, 23, 59, 59);
                                    break;
                                case "Aug":
                                    startDate = new DateTime(year, 8, 1, 0, 0, 0);
                                    endDate = new DateTime(year, 8, 31, 23, 59, 59);
                                    break;
                                case "Sep":
                                    startDate = new DateTime(year, 9, 1, 0, 0, 0);
                                    endDate = new DateTime(year, 9, 30, 23, 59, 59);
                                    break;
                                case "Oct":
                                    startDate = new DateTime(year, 10, 1, 0, 0, 0);
                                    endDate = new DateTime(year, 10, 31, 23, 59, 59);
                                    break;
                                case "Nov":
                                    startDate = new DateTime(year, 11, 1, 0, 0, 0);
                                    endDate = new DateTime(year, 11, 30, 23, 59, 59);
                                    break;
                                case "Dec":
                                    startDate = new DateTime(year, 12, 1, 0, 0, 0);
                                    endDate = new DateTime(year, 12, 31, 23, 59, 59);
                                    break;
                            }
                        }

                        break;

                    case GroupDatesPart.Day:
                        DateTime dateValue;
                        // The day is parsed with the current culture's date format.
                        if (DateTime.TryParse(dateOperation.Value, out dateValue))
                        {
                            startDate = new DateTime(dateValue.Year, dateValue.Month, dateValue.Day, 0, 0, 0);
                            endDate = new DateTime(dateValue.Year, dateValue.Month, dateValue.Day, 23, 59, 59);
                        }
                        break;
                }

                operation.Parameter.ValueType = baseFilterOperation.Parameter.ValueType;
                operation.Parameter.Name = baseFilterOperation.Parameter.Name;

                // Only the date part is written, so the 23:59:59 end time is lost. The end value
                // is simply the period's last day, in invariant MM/dd/yyyy form.
                operation.Parameter.Value1 = startDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                operation.Parameter.Value2 = endDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);

                retValue.Add(operation);
            }

            return retValue;

        }
    }
}
