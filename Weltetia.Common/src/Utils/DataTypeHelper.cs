/*
 * Turns .NET and SharePoint type names into short display labels and converts loosely typed values
 * to double. Three lookup lists group the numeric-decimal, integer and date/time names.
 * GetSimplifiedDataType checks them first, then a few single names, and returns any other name
 * unchanged. IsNumeric relies on that pass-through to accept either the raw or the simplified
 * name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;



namespace Weltetia.Common.Utils
{
    public static class DataTypeHelper
    {
        #region Private Static Fields

        /// <summary>
        /// Type names labelled "Number".
        /// </summary>
        private static readonly List<string> NumericNonIntegerType = new List<string>(new[]
             {
                 "System.Decimal",
                 "System.Double",
                 "System.Single"
             });

        /// <summary>
        /// Type names labelled "Integer Number". System.Byte belongs here, while System.Byte[] is
        /// handled separately as "Data".
        /// </summary>
        private static readonly List<string> IntegerType = new List<string>(new[]
             {
                 "System.Int16",
                 "System.Int32",
                 "System.Int64",
                 "System.Byte"
             });

        private static readonly List<string> DateTimeType = new List<string>(new[]
             {
                 "System.DateTime",
                 "System.DateTimeOffset",
                 "System.DateTimeKind"
             });

        #endregion


        #region Public Static Methods

        /// <summary>
        /// The comparisons are exact and case-sensitive, on full type names. An unmatched name,
        /// including an already simplified label or null, is returned as given.
        /// </summary>
        public static string GetSimplifiedDataType(string dataType)
        {
            if (NumericNonIntegerType.Contains(dataType))
            {
                return "Number";
            }

            if (IntegerType.Contains(dataType))
            {
                return "Integer Number";
            }

            if (DateTimeType.Contains(dataType))
            {
                return "Date/Time";
            }

            if (dataType == "Microsoft.SharePoint.SPFieldLookupValue")
            {
                return "Lookup Value";
            }

            if (dataType == "Microsoft.SharePoint.SPFieldCalculated")
            {
                return "Calculated Field";
            }

            if (dataType == "Microsoft.SharePoint.SPFieldUserValue")
            {
                return "User";
            }

            if (dataType == "System.String")
            {
                return "Text";
            }

            if (dataType == "System.Boolean")
            {
                return "Boolean";
            }

            if (dataType == "System.Byte[]")
            {
                return "Data";
            }

            return dataType;
        }

        /// <summary>
        /// Whether the data type (a .NET type name or its simplified name) is a number.
        /// </summary>
        public static bool IsNumeric(string dataType)
        {
            // A simplified label maps to itself, so both "System.Double" and "Number" give true.
            string simplified = GetSimplifiedDataType(dataType);
            return simplified == "Number" || simplified == "Integer Number";
        }

        /// <summary>
        /// The value as a double; defaultValue when it is null, DBNull or not a number.
        /// </summary>
        public static double ConvertToDoubleWithNullCheck(object value, double defaultValue)
        {
            double result;
            if (value == null || value == DBNull.Value)
            {
                return defaultValue;
            }
            // Numeric non-string values are converted with the invariant culture.
            if (value is IConvertible && !(value is string))
            {
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            // Strings are parsed with NumberStyles.Any in the invariant culture. For example,
            // "1,234.5" gives 1234.5, while "abc" falls back to defaultValue.
            return double.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out result) ? result : defaultValue;
        }

        #endregion
    }
}
