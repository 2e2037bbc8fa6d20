using System;
using System.Text;
using System.Web;
using System.Xml;

namespace Weltetia.Common.Utils.Extension
{
    public static class StringExtensions
    {
        /// <summary>
        /// Null for a null or empty string, else the string.
        /// </summary>
        public static string NullIfEmpty(this string value)
        {
            return string.IsNullOrEmpty(value) ? null : value;
        }

        /// <summary>
        /// Replaces every occurrence of oldValue, found with the given comparison, by newValue.
        /// </summary>
        public static string FastReplace(this string value, string oldValue, string newValue, StringComparison comparison)
        {
            StringBuilder result = new StringBuilder(value.Length);
            int start = 0;
            int index;
            while ((index = value.IndexOf(oldValue, start, comparison)) >= 0)
            {
                result.Append(value, start, index - start).Append(newValue);
                start = index + oldValue.Length;
            }
            return result.Append(value, start, value.Length - start).ToString();
        }

        /// <summary>
        /// The name with its _xHHHH_ escapes (as in "Unit_x0020_Price") turned back into characters.
        /// </summary>
        public static string DecodeName(this string name)
        {
            return XmlConvert.DecodeName(name);
        }

        /// <summary>
        /// The name with the characters a name may not hold escaped as _xHHHH_ (the reverse of DecodeName).
        /// </summary>
        public static string EncodeName(this string name)
        {
            return XmlConvert.EncodeName(name);
        }

        public static string HtmlEncode(this string value)
        {
            return HttpUtility.HtmlEncode(value);
        }

        public static string FirstLetterToUpper(this string value)
        {
            return string.IsNullOrEmpty(value) ? value : char.ToUpperInvariant(value[0]) + value.Substring(1);
        }
    }
}
