using System.Text;

namespace Weltetia.Common.Utils
{
    /// <summary>
    /// Escapes values put between quotes in filter expressions.
    /// </summary>
    public static class DataTableHelperUtil
    {
        /// <summary>
        /// A value compared with '=': a quote is doubled.
        /// </summary>
        public static string DataTableEscapeEqualValue(string value)
        {
            return value.Replace("'", "''");
        }

        /// <summary>
        /// A value in a LIKE pattern: a quote is doubled and the wildcard characters * % [ ] are bracketed.
        /// </summary>
        public static string DataTableEscapeLikeValue(string value)
        {
            StringBuilder escaped = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (c == '*' || c == '%' || c == '[' || c == ']')
                {
                    escaped.Append('[').Append(c).Append(']');
                }
                else if (c == '\'')
                {
                    escaped.Append("''");
                }
                else
                {
                    escaped.Append(c);
                }
            }
            return escaped.ToString();
        }
    }
}
