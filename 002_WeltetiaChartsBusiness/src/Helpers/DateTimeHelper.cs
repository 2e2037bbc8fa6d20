using System;
using System.Collections.Generic;
using System.Globalization;



namespace Weltetia.Charts.Business.Helpers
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
                return DateTime.ParseExact(time, supportedDateFormats.ToArray(), invariantCulture, DateTimeStyles.AssumeLocal);
            }
            catch
            {
            }

            return DateTime.Parse(time);
        }

    }
}
