/*
 * Turns a chart's active filters into one readable line of comma-separated conditions, listing
 * filter operations first and then drill-down filters parsed from the filter string.
 */
#region Using Directives
using System.Collections.Generic;
using System.Text;
using System.Xml;

using StringComparison = System.StringComparison;
using Operation = Weltetia.Charts.DAL.Operations.Operation;
#endregion

namespace Weltetia.Charts.Business.Helpers
{
    /// <summary>
    /// Class Helper
    /// </summary>
    internal static class Helper
    {
        /// <summary>
        /// Returns Filter Text
        /// </summary>
        /// <param name="Filters">Filters</param>
        /// <param name="FilterOperation">FilterOperation</param>
        /// <param name="WebPartId">WebPartId</param>
        /// <param name="DynamicFilter">DynamicFilter</param>
        /// <returns>string</returns>
        public static string GetFilterText(string Filters, List<Operation> FilterOperation, string WebPartId, string DynamicFilter)
        {
            // The builder's length picks the separator, so the first entry has no prefix and each
            // later one starts with ", ".
            StringBuilder sb = new StringBuilder();

            // FilterOperation must not be null, because foreach over a null list throws.
            foreach (Operation op in FilterOperation)
            {
                if (sb.Length == 0)
                {
                    // XmlConvert.DecodeName restores XML-escaped names, so "Order_x0020_Date"
                    // becomes "Order Date" in an entry shaped "column type value".
                    sb.AppendFormat("{0} {1} {2}", XmlConvert.DecodeName(op.ColumnName), op.Type.ToString(), op.Parameter.Value1);
                }
                else
                {
                    sb.AppendFormat(", {0} {1} {2}", XmlConvert.DecodeName(op.ColumnName), op.Type.ToString(), op.Parameter.Value1);
                }
            }

            // "None" comes back only when there are no operations and no filter string; a
            // non-empty string that yields no filters, with no operations, returns an empty
            // string.
            if (string.IsNullOrEmpty(Filters))
            {
                if (sb.Length != 0)
                {
                    return sb.ToString();
                }
                else
                {
                    return "None";
                }
            }
            else
            {
                foreach (DrillDownFilters filter in DrillDownHelper.GetFilters(Filters))
                {
                    if (sb.Length == 0)
                    {
                        // Drill-down entries always use "=", so label "Region" with value "West"
                        // gives "Region = West".
                        sb.AppendFormat("{0} {1} {2}", XmlConvert.DecodeName(filter.label), "=", filter.value);
                    }
                    else
                    {
                        sb.AppendFormat(", {0} {1} {2}", XmlConvert.DecodeName(filter.label), "=", filter.value);
                    }
                }
            }

            return sb.ToString();
        }
    }
}
