/*
 * Exposes the Converter parsing helpers as string extension methods, so text can be parsed with a
 * fallback in call-chain form; each method forwards to the matching Converter overload.
 */
using System;

namespace Dev.Core.Utils.Extensions
{
    public static class ConverterExtensions
    {
        public static int ToInt32(this string valueToConvert, int defaultValue)
        {
            return Converter.ToInt32(valueToConvert, defaultValue);
        }

        public static double ToDouble(this string valueToConvert, double defaultValue)
        {
            return Converter.ToDouble(valueToConvert, defaultValue);
        }

        public static decimal ToDecimal(this string valueToConvert, decimal defaultValue)
        {
            return Converter.ToDecimal(valueToConvert, defaultValue);
        }

        /// <summary>
        /// Overloads are chosen by the type of the default: "7".ToInt32(0) returns int 7, while
        /// "x".ToInt32(null) binds here and returns null.
        /// </summary>
        public static int? ToInt32(this string valueToConvert, int? defaultValue)
        {
            return Converter.ToInt32(valueToConvert, defaultValue);
        }

        public static double? ToDouble(this string valueToConvert, double? defaultValue)
        {
            return Converter.ToDouble(valueToConvert, defaultValue);
        }

        public static decimal? ToDecimal(this string valueToConvert, decimal? defaultValue)
        {
            return Converter.ToDecimal(valueToConvert, defaultValue);
        }
    }
}
