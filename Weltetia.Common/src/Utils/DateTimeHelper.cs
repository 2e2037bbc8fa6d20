/*
 * Parses date and time text from several sources. ParseTime tries every invariant-culture pattern
 * plus a few extra slash, dot and dash layouts. If none matches exactly, it falls back to
 * DateTime.Parse in the current thread culture, which throws on text it cannot read. The client
 * helpers parse with the invariant culture only, one throwing and one reporting failure through
 * its return value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;



namespace Weltetia.Common.Utils
{
    public static class DateTimeHelper
    {
        public static DateTime ParseTime(string time)
        {
            CultureInfo invariantCulture = CultureInfo.InvariantCulture;
            var supportedDateFormats = new List<string>(invariantCulture.DateTimeFormat.GetAllDateTimePatterns());

            supportedDateFormats.Add("yyyy/MM/dd HH:mm:ss");
            supportedDateFormats.Add("yyyy/MM/ddTHH:mm:ss");
            supportedDateFormats.Add("yyyy/MM/dd HH:mm:ss.fff");
            supportedDateFormats.Add("yyyy/MM/ddTHH:mm:ss.fff");
            supportedDateFormats.Add("yyyy/MM/dd HH:mm:ss:fff");
            supportedDateFormats.Add("yyyy/MM/ddTHH:mm:ss:fff");
            supportedDateFormats.Add("yyyy.MM.dd");
            supportedDateFormats.Add("dd.MM.yy");
            supportedDateFormats.Add("MM/dd/yy");
            supportedDateFormats.Add("dd-MM-yy");
            supportedDateFormats.Add("MMMM");
            supportedDateFormats.Add("MMM");

            try
            {
                // AssumeLocal makes text without an offset a local time. A failed exact match is
                // swallowed so the lenient parse below can try.
                return DateTime.ParseExact(time, supportedDateFormats.ToArray(), invariantCulture, DateTimeStyles.AssumeLocal);
            }
            catch
            {
            }

            // Parses with the current thread culture, so the same text can give different dates on
            // differently configured servers.
            return DateTime.Parse(time);
        }

        public static DateTime ParseTime(object time)
        {
            // A null argument throws NullReferenceException before any parsing.
            return ParseTime(time.ToString());
        }

        /// <summary>
        /// A date and time as the client sends it: month before day (MM/dd/yyyy) or ISO 8601.
        /// </summary>
        public static DateTime GetClientDateTime(string clientDateTime)
        {
            return DateTime.Parse(clientDateTime, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Whether the client's text is a date; the date in result.
        /// </summary>
        public static bool ParseDateTime(string clientDateTime, out DateTime result)
        {
            // On failure this returns false and result is DateTime.MinValue.
            return DateTime.TryParse(clientDateTime, CultureInfo.InvariantCulture, DateTimeStyles.None, out result);
        }

    }
}
