using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Collections;
using System.Data;
using System.ComponentModel;
using System.Web;

namespace Weltetia.Charts.Business.Helpers
{
    public static class TableConsumerHelper
    {
        public static DataTable TableData;

        public static DataTable GetTableData(string WebPartId)
        {
            string connectionKey = "DataTableConnection_" + WebPartId;
            return (DataTable)HttpContext.Current.Cache.Get(connectionKey);
        }

        public static void ProcessAndStoreTableData(ICollection tableData, PropertyDescriptorCollection schema, string WebPartId)
        {
            DataTable table = new DataTable("Table Data");

            foreach (PropertyDescriptor prop in schema)
            {
                table.Columns.Add(prop.DisplayName, prop.PropertyType);
            }

            // Populate the table depending upon the type of the stuff stored in it

            // In case of ADO.NET, you get DataTable in a few cases
            // and DataView/DataRowView in the other cases. 
            // Handle both the cases.

            IEnumerable<DataRow> dataRow = tableData.OfType<DataRow>();
            IEnumerable<DataRowView> dataRowView = tableData.OfType<DataRowView>();

            if (dataRow.Count() > 0)
            {
                foreach (DataRow row in dataRow)
                {
                    table.ImportRow(row);
                }
            }
            else if (dataRowView.Count() > 0)
            {
                foreach (DataRowView viewRow in dataRowView)
                {
                    table.ImportRow(viewRow.Row);
                }
            }

            // Cache the stuff through 'connection key'.
            string connectionKey = "DataTableConnection_" + WebPartId;

            if (HttpContext.Current.Cache[connectionKey] != null)
            {
                HttpContext.Current.Cache.Remove(connectionKey);
            }

            HttpContext.Current.Cache.Insert(connectionKey, table, null, DateTime.Now.AddMinutes(1440), TimeSpan.Zero);

        }

    }
}
