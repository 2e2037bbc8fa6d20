/*
 * Computes the bounds of calendar periods relative to a date: Monday–Sunday and Sunday–Saturday
 * weeks, and month, quarter and year starts, plus quarter and half-year labels. Each quantity
 * counts whole periods back, with 0 meaning the current period. Week, month and quarter results
 * keep the input's time of day, while last-week ends and year bounds are built at midnight.
 */
using System;

namespace Weltetia.Common.Utils.Extension
{
    /// <summary>
    /// Bounds of weeks, months, quarters and years counted back from a date.
    /// </summary>
    public static class DateTimeExtensions
    {
        public static bool IsDateOnly(this DateTime date)
        {
            return date.TimeOfDay == TimeSpan.Zero;
        }

        public static bool IsLeapYear(this int year)
        {
            return DateTime.IsLeapYear(year);
        }

        /// <summary>
        /// "Q1" to "Q4".
        /// </summary>
        public static string GetQuarter(this DateTime date)
        {
            return "Q" + ((date.Month - 1) / 3 + 1);
        }

        /// <summary>
        /// "HY1" or "HY2".
        /// </summary>
        public static string GetHalfYear(this DateTime date)
        {
            return "HY" + (date.Month <= 6 ? 1 : 2);
        }

        public static DateTime WeekMonStartDate(this DateTime currentDate, int quantity)
        {
            // Sunday is DayOfWeek 0, so it ends a Monday–Sunday week. On a Wednesday with quantity
            // 0 the shift is -3+1 = -2, which lands on Monday; on a Sunday it is 0+1-7 = -6, the
            // Monday before.
            int nextWeek = (int)currentDate.DayOfWeek == 0 ? quantity + 1 : quantity;

            return currentDate.AddDays(-(int)currentDate.DayOfWeek + 1 - (nextWeek) * 7);
        }

        public static DateTime WeekSunStartDate(this DateTime currentDate, int quantity)
        {
            return currentDate.AddDays(-(int)currentDate.DayOfWeek - (7 * quantity));
        }

        public static DateTime LastWeekMonSunEndDate(this DateTime currentDate)
        {
            // Sunday maps to 7, so it reaches the Sunday before itself. A Wednesday goes back 3
            // days.
            int daysToAdd = ((int)currentDate.DayOfWeek) == 0 ? 7 : ((int)currentDate.DayOfWeek);

            var sunday = currentDate.AddDays(-daysToAdd);
            return new DateTime(sunday.Year, sunday.Month, sunday.Day);
        }

        public static DateTime LastWeekSunSatEndDate(this DateTime currentDate)
        {
            // Goes back DayOfWeek+1 days: 4 days from a Wednesday and 1 day from a Sunday.
            var saturday = currentDate.AddDays(-((int)currentDate.DayOfWeek) - 1);
            return new DateTime(saturday.Year, saturday.Month, saturday.Day);
        }

        public static DateTime GetMonthStart(this DateTime currentDate, int quantity)
        {
            // Moves to day 1 before AddMonths, so no month length clamps the result.
            var monthStart = currentDate.AddDays(-(currentDate.Day) + 1);
            return monthStart.AddMonths(-quantity);
        }

        public static DateTime GetQuarterStartDate(this DateTime currentDate, int quantity)
        {
            var monthStart = GetMonthStart(currentDate, 0);

            int monthInteger = monthStart.Month;

            var yearStart = GetMonthStart(currentDate, 0);
            // Subtracts the month's position within its quarter. For month 8 that is 7-6 = 1,
            // giving month 7.
            yearStart = yearStart.AddMonths(-(monthInteger - 1 - ((monthInteger - 1) / 3 * 3)));

            return yearStart.AddMonths(-(quantity * 3));
        }

        public static DateTime GetQuarterEndDate(this DateTime currentDate, int quantity)
        {
            var quarterStart = GetQuarterStartDate(currentDate, quantity);
            // Adds 3×quantity months back to the start, or 3 when quantity is 0. For month 8 with
            // quantity 2, the start is month 1, +6 gives month 7, and -1 day gives the last day of
            // month 6, so two quarters are spanned.
            quarterStart = quarterStart.AddMonths(3 * ((quantity == 0) ? 1 : quantity));

            return quarterStart.AddDays(-1);
        }

        public static DateTime GetYearStartDate(this DateTime currentDate, int quantity)
        {
            return new DateTime(currentDate.Year, 1, 1).AddYears(-quantity);
        }

        public static DateTime GetLastYearEndDate(this DateTime currentDate)
        {
            return new DateTime(currentDate.Year, 1, 1).AddDays(-1);
        }
    }
}
