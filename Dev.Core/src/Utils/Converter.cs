/*
 * Parses text into numbers with a fallback: each method tries the framework TryParse for its type
 * in the current culture and returns the parsed value or the given default. The nullable overloads
 * let the default be null.
 */
using System;

namespace Dev.Core.Utils
{
    public static class Converter
    {
        public static int ToInt32(string valueToConvert, int defaultValue)
        {
            int output;
            // Null, empty, non-numeric and out-of-range input all fail TryParse, so "42" gives 42,
            // while "4.2" or "99999999999" return defaultValue.
            bool isConverted = Int32.TryParse(valueToConvert, out output);
            return isConverted ? output : defaultValue;
        }

        public static int? ToInt32(string valueToConvert, int? defaultValue)
        {
            int output;
            bool isConverted = Int32.TryParse(valueToConvert, out output);
            // The cast gives both branches the int? type, so a successful parse comes back as a
            // value and a failure as the default, which may be null.
            return isConverted ? output : (int?)defaultValue;
        }

        public static double ToDouble(string valueToConvert, double defaultValue)
        {
            double output;
            bool isConverted = Double.TryParse(valueToConvert, out output);
            return isConverted ? output : defaultValue;
        }

        public static double? ToDouble(string valueToConvert, double? defaultValue)
        {
            double output;
            bool isConverted = Double.TryParse(valueToConvert, out output);
            return isConverted ? output : (double?)defaultValue;
        }

        public static float ToFloat(string valueToConvert, float defaultValue)
        {
            float output;
            bool isConverted = float.TryParse(valueToConvert, out output);
            return isConverted ? output : defaultValue;
        }

        public static decimal ToDecimal(string valueToConvert, decimal defaultValue)
        {
            decimal output;
            bool isConverted = decimal.TryParse(valueToConvert, out output);
            return isConverted ? output : defaultValue;
        }

        public static decimal? ToDecimal(string valueToConvert, decimal? defaultValue)
        {
            decimal output;
            bool isConverted = decimal.TryParse(valueToConvert, out output);
            return isConverted ? output : (decimal?)defaultValue;
        }
    }
}
