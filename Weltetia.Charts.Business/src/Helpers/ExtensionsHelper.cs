/*
 * Extension methods that copy DataRow arrays into new DataTables and label their columns. One
 * overload keeps the source schema when there are no rows. The other two set each column's Caption
 * from the first definition whose ColumnName matches exactly. The configuration overload then lets
 * a dataset's JSON attributes override that caption with their seriesName.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Weltetia.Charts.Business.ProviderResponse;
using Weltetia.Charts.DAL.Charts;
using Newtonsoft.Json;

namespace Weltetia.Charts.Business.Helpers
{
    public static class ExtensionsHelper
    {
        public static DataTable CopyRowsOrEmpty(this DataRow[] rows, DataTable source)
        {
            // CopyToDataTable throws on an empty array, so the empty case returns source.Clone(),
            // a row-less table with the same columns.
            return rows.Length > 0 ? rows.CopyToDataTable() : source.Clone();
        }

        public static DataTable CopyToDataTableWithColumnCaption(this DataRow[] data, IList<DataColumnDefinition> columns)
        {
            // With no rows the result has no columns, so the caption loop below does nothing.
            DataTable result = data.Length > 0 ? data.CopyToDataTable() : new DataTable();
            
            foreach (DataColumn column in result.Columns)
            {
                // Matching is case-sensitive, and the first definition wins when names repeat.
                DataColumnDefinition def = columns.FirstOrDefault(x => x.ColumnName.Equals(column.ColumnName));
                if (def != null)
                {
                    column.Caption = def.Title;
                }
            }

            return result;
        }


        public static DataTable CopyToDataTableWithColumnCaption(this DataRow[] data, IList<DataColumnDefinition> columns, ChartConfiguration configuration)
        {
            // Unlike the overload above, an empty array is not guarded here, so CopyToDataTable
            // throws.
            DataTable result = data.CopyToDataTable();

            foreach (DataColumn column in result.Columns)
            {
                DataColumnDefinition def = columns.FirstOrDefault(x => x.ColumnName.Equals(column.ColumnName));
                if (def != null)
                {
                    column.Caption = def.Title;
                }
            }

            if (configuration != null)
            {
                string sDisplayLabel = string.Empty;
                foreach (DataColumn colData in result.Columns)
                {
                    foreach (Weltetia.Charts.DAL.Charts.DataSet ds in configuration.DataSets)
                    {
                        if (colData.ColumnName.Equals(ds.ColumnName.ToString(), StringComparison.OrdinalIgnoreCase))
                        {
                            var labels = ds.Attributes == null || ds.Attributes == "" ? null : ds.Attributes.ToString();
                            if (labels == null)
                            {
                                // This leaves the dataset loop, so later datasets matching the
                                // same column are not checked.
                                break;
                            }

                            // Keys prefixed "_" are changed to "@" so Json.NET's XML conversion
                            // makes them attributes of the root "node" element, e.g.
                            // {"_seriesName":"Sales"} becomes node seriesName="Sales".
                            labels = labels.Replace("{\"_", "{\"@").Replace(",\"_", ",\"@");

                            var jsSerializer = JsonConvert.DeserializeXmlNode(labels, "node").ChildNodes[0].Attributes;

                            foreach (System.Xml.XmlNode listItem in jsSerializer)
                            {
                                if ((listItem.Name.Equals("seriesName", StringComparison.OrdinalIgnoreCase)))
                                {
                                    // A seriesName found here replaces any caption taken from the
                                    // column definitions.
                                    sDisplayLabel = listItem.Value.ToString();
                                    colData.Caption = sDisplayLabel;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }
    }
}
