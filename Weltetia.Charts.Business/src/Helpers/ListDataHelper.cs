/*
 * Prepares SharePoint list data for charts. It sorts fields into managed-metadata, multi-value
 * lookup and multi-choice groups, and replaces managed-metadata cells with their formatted text.
 * It also retypes text columns that hold dates or numbers, renames the Title column through a
 * transform dictionary, and leaves out or finds folder rows by ID. Most table methods change the
 * given DataTable in place, then log and swallow their own exceptions, so a failure leaves the
 * table partly processed instead of stopping the caller. GetSPFolderIDList instead turns an access
 * denial into a WeltetiaChartsException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Xml.Linq;
using Weltetia.Charts.Business.ProviderResponse;
using Weltetia.Charts.Logs;
using Weltetia.Common.Utils;
using Weltetia.Common.Utils.Extension;
using Newtonsoft.Json.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Taxonomy;
using JohnHolliday.Caml.Net;
using List = Microsoft.SharePoint.SPList;
using ListItem = Microsoft.SharePoint.SPListItem;


namespace Weltetia.Charts.Business.Helpers
{
    public static class ListDataHelper
    {
        /// <summary>
        /// Pairs a field's id with its internal name; the internal name is what gets matched
        /// against DataTable column names.
        /// </summary>
        public struct FieldInfo
        {
            public Guid Id;
            public string ColumnName;
        }

        /// <summary>
        /// Appends the internal names of every taxonomy field to the list passed in and returns
        /// that same list, so any entries already present are kept.
        /// </summary>
        private static List<string> GetTaxFields(SPListItemCollection items, List<string> internalNames)
        {
            var taxInternalNames = from x in items.Fields.OfType<TaxonomyField>()
                                   select x.InternalName;
            internalNames.AddRange(taxInternalNames);
            return internalNames;
        }

        /// <summary>
        /// process SP List field based on the type
        /// </summary>
        /// <param name="List">The SP List</param>
        /// <returns></returns>
        public static Dictionary<String, List<FieldInfo>> ProcessSPFields(List List)
        {
            var taxFields = new List<FieldInfo>();
            var lookupFields = new List<FieldInfo>();
            var multiFields = new List<FieldInfo>();
            foreach (SPField fld in List.Fields)
            {
                // Hidden fields are left out of every group.
                if (!fld.Hidden)
                {
                    FieldInfo info;
                    info.Id = fld.Id;
                    info.ColumnName = fld.InternalName;
                    // Grouping uses the type name string. "ModStat" and both taxonomy types share
                    // one group, and every other type, including single lookups and single
                    // choices, is dropped.
                    switch (fld.TypeAsString)
                    {
                        case "ModStat":
                        case "TaxonomyFieldTypeMulti":
                        case "TaxonomyFieldType":
                            taxFields.Add(info);
                            break;
                        case "LookupMulti":
                            lookupFields.Add(info);
                            break;
                        case "MultiChoice":
                            multiFields.Add(info);
                            break;
                        default:
                            break;
                    }
                }
            }

            // All three keys are always present, and each holds a list that may be empty.
            return new Dictionary<String, List<FieldInfo>>() { { "Taxonomy", taxFields }, { "Lookup", lookupFields }, { "MultiChoice", multiFields } };
        }

        /// <summary>
        /// change Metadata values
        /// </summary>
        /// <param name="table">DaataTable</param>
        /// <param name="items">ListItems</param>
        /// <returns></returns>
        public static void ChangeMetaDataValues(DataTable table, SPListItemCollection items)
        {
            try
            {
                var internalNames = new List<string>();
                var mmsfields = from x in items.List.Fields.OfType<SPFieldModStat>()
                                select x.InternalName;
                //Update Field Names for MMS
                internalNames.AddRange(mmsfields.ToList());
                // If reading taxonomy fields fails, the error is logged and the managed-metadata
                // names gathered so far are still used.
                try
                {
                    //Update Field Names for Taxonomy (Performance)
                    internalNames = GetTaxFields(items, internalNames);
                }
                catch (Exception e)
                {
                    LogManager.LogException(e, "List Data Error", "", "GetTaxFields()");
                }

                // Names with no matching column are dropped, so the assignment below never targets
                // a missing column.
                internalNames.RemoveAll(x => !table.Columns.Contains(x));

                // The ID column is needed to map each row back to its list item; without it,
                // nothing is changed.
                if (internalNames.Count > 0 && table.Columns.Contains("ID"))
                {
                    foreach (DataRow row in table.Rows)
                    {
                        foreach (var fieldName in internalNames)
                        {
                            // Each cell is overwritten with the string GetFormattedValue gives for
                            // that field of the item with the row's ID. This costs one item lookup
                            // per row and per field.
                            row[fieldName] = items.GetItemById(Convert.ToInt32(row["ID"])).GetFormattedValue(fieldName);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogManager.LogException(e, "List Data Error", "", "ChangeMetaDataValues()");
            }
        }

        /// <summary>
        /// Return the dictionary which conatins the tranform
        /// </summary>
        /// <param name="direction"></param>
        /// <param name="columns"></param>
        /// <returns></returns>
        public static IDictionary<string, string> GetTransformDictionary(bool direction, IList<DataColumnDefinition> columns)
        {
            IDictionary<string, string> transformDictionary = new Dictionary<string, string>();
            foreach (DataColumnDefinition SPcolumn in columns)
            {
                // Only a column whose internal name is "Title" and whose display title differs
                // gets an entry. For example, a Title column shown as "Product" gives {Title:
                // Product} when direction is true and {Product: Title} when false. Two such
                // definitions would make Add throw on the repeated key.
                if (SPcolumn.ColumnName != SPcolumn.Title && SPcolumn.ColumnName == "Title")
                {
                    if (direction)
                        transformDictionary.Add(SPcolumn.ColumnName, SPcolumn.Title);
                    else
                        transformDictionary.Add(SPcolumn.Title, SPcolumn.ColumnName);
                }
            }
            return transformDictionary;
        }

        public static bool ListHasFolder(List List)
        {
            bool flag = false;
            foreach (SPFolder folder in List.RootFolder.SubFolders)
            {
                // Only the root folder's direct subfolders are checked. A subfolder counts unless
                // it is named "Item" or "Attachments" and lacks the "vti_listname" property. For
                // example, a folder "Reports" counts, while "Attachments" counts only if it
                // carries that property.
                if (!(folder.Name.Equals("Item") || folder.Name.Equals("Attachments")) || folder.Properties.ContainsKey("vti_listname"))
                {
                    flag = true;
                    break;
                }
            }
            return flag;
        }

        /// <summary>
        /// Query to get SP list items based on folder.
        /// </summary>
        /// <param name="List">list</param>
        /// <returns>list of folder id</returns>
        /// <exception cref="WeltetiaChartsException">When current User does not have appropriate permission to access SP list</exception>
        public static List<int> GetSPFolderIDList(SPList List)
        {
            // Turning CatchAccessDeniedException off makes a denial reach this method as
            // UnauthorizedAccessException instead of being handled by SharePoint. The finally
            // block restores the previous setting on every path.
            var origMode = SPSecurity.CatchAccessDeniedException;
            SPSecurity.CatchAccessDeniedException = false;
            List<int> IDList = new List<int>();
            try
            {
                SPQuery query = new SPQuery();
                query.ViewFieldsOnly = true;
                query.ViewFields = "<FieldRef Name='ID' />";
                // FSObjType 1 selects folder items. With the RecursiveAll scope, folders at any
                // depth are returned, and only the ID field is fetched.
                query.Query = "<Where><Eq><FieldRef Name=\"FSObjType\" /><Value Type=\"Integer\">1</Value></Eq></Where>";
                query.ViewAttributes = "Scope=\"RecursiveAll\"";
                IDList = (from SPListItem i in List.GetItems(query) select i.ID).ToList();
            }
            catch (UnauthorizedAccessException)
            {
                // Callers receive a WeltetiaChartsException with the message "Access Denied" in
                // place of the raw exception.
                throw new WeltetiaChartsException("Access Denied");
            }
            finally
            {
                SPSecurity.CatchAccessDeniedException = origMode;
            }
            return IDList;
        }


        /// <summary>
        /// Reanme the datatable Column
        /// </summary>
        /// <param name="table">DataTable</param>
        /// <param name="changes">Dictioanry which contains the change</param>
        public static void RenameDataTableColumns(DataTable table, IDictionary<string, string> changes)
        {
            try
            {
                // A null or empty map leaves the table as it is.
                if (changes == null || changes.Count == 0)
                    return;
                for (int index = 0; index < table.Columns.Count; index++)
                {
                    // Keys are matched against the current column names using the dictionary's own
                    // comparer. Renaming to a name another column already uses throws; that is
                    // logged and stops the remaining renames, while earlier renames stay in place.
                    if (changes.ContainsKey(table.Columns[index].ColumnName))
                        table.Columns[index].ColumnName = changes[table.Columns[index].ColumnName];
                }
            }
            catch (Exception e)
            {
                LogManager.LogException(e, "List Data Error", "", "RenameDataTableColumns()");
            }
        }

        /// <summary>
        /// process Calculated/formula columns
        /// </summary>
        /// <param name="table">DataTable</param>
        /// <param name="columns">List of columns</param>
        public static void ProcessCalculatedColumns(DataTable table, IList<DataColumnDefinition> columns)
        {
            try
            {
                // A column is chosen when it exists in the table as a string column and its
                // definition says "Date/Time" or "Number".
                var calCulatedColumns = from c in columns
                                        where table.Columns[c.ColumnName] != null && table.Columns[c.ColumnName].DataType == typeof(string) && (c.DataType == "Date/Time" || c.DataType == "Number")
                                        select c;
                if (calCulatedColumns.Count() == 0)
                    return;
                var doubleValue = 0.0;
                var numFormat = NumberFormatInfo.InvariantInfo;
                foreach (DataColumnDefinition column in calCulatedColumns)
                {
                    var dataType = default(Type);
                    if (column.DataType.Equals("Date/Time"))
                    {
                        try
                        {
                            // Only the first row is test-parsed; if that fails, the column stays
                            // as text. An empty table makes Rows[0] throw, and the outer catch
                            // logs it and ends processing of all remaining columns.
                            DateTimeHelper.ParseTime(table.Rows[0][column.ColumnName]);
                        }
                        catch
                        {
                            continue;
                        }
                        dataType = typeof(DateTime);
                    }
                    else { dataType = typeof(double); }

                    // The text column is renamed out of the way so a new typed column can take its
                    // name. For example, the title "Cost" tries "Cost0", then "Cost00" and so on
                    // while the name is taken.
                    var tempName = column.Title + "0";
                    while (table.Columns.Contains(tempName))
                    {
                        tempName = tempName + "0";
                    }
                    table.Columns[column.ColumnName].ColumnName = tempName;
                    table.Columns.Add(column.ColumnName, dataType);
                    // Null is allowed because empty or unparsable cells are stored as DBNull.
                    table.Columns[column.ColumnName].AllowDBNull = true;

                    for (int index = 0; index < table.Rows.Count; index++)
                    {
                        if (dataType == typeof(DateTime))
                        {
                            // Empty text becomes DBNull, and other text goes through
                            // DateTimeHelper.ParseTime. An exception from a later row goes to the
                            // outer catch with this column only partly converted.
                            table.Rows[index][column.ColumnName] = (string.IsNullOrEmpty(table.Rows[index][tempName] as string)) ? DBNull.Value : (object)(DateTimeHelper.ParseTime(table.Rows[index][tempName]));
                        }
                        else
                        {
                            // Numbers are parsed with the invariant culture and NumberStyles.Any,
                            // so "1,234.5" gives 1234.5. A failed parse gives DBNull instead of an
                            // error.
                            table.Rows[index][column.ColumnName] = (string.IsNullOrEmpty(table.Rows[index][tempName] as string)) ? DBNull.Value : (double.TryParse(table.Rows[index][tempName].ToString(), NumberStyles.Any, numFormat, out doubleValue)) ? (object)doubleValue : (object)DBNull.Value;
                        }
                    }
                    // The caption is copied before the temporary column is dropped, so the
                    // column's label survives the retyping.
                    if (!string.IsNullOrEmpty(table.Columns[tempName].Caption))
                        table.Columns[column.ColumnName].Caption = table.Columns[tempName].Caption;
                    // Because the typed column was added last, the retyped column now sits at the
                    // end of the column order.
                    table.Columns.Remove(tempName);
                }
            }
            catch (Exception e)
            {
                LogManager.LogException(e, "List Data Error", "", "ProcessCalculatedColumns()");
            }
        }

        /// <summary>
        /// Remove Special character from MultiChoice field
        /// </summary>
        /// <param name="result">Datatable</param>
        /// <param name="columns">List of columns</param>
        public static void ManageMultiChoiceFieldValue(DataTable result, IList<DataColumnDefinition> columns)
        {
            try
            {
                // Trimming the special characters for 'Choice Multi Select' field.
                var multiColumns = from c in columns
                                   where c.DataType == Convert.ToString(typeof(SPFieldMultiChoiceValue))
                                   select c;
                if (multiColumns.Count() > 0)
                {
                    // One multi-choice column is enough to send the whole table through
                    // DataTableHelper.RemoveSpecialCharacter.
                    result = DataTableHelper.RemoveSpecialCharacter(result);
                }
            }
            catch (Exception e)
            {
                LogManager.LogException(e, "List Data Error", "", "ManageMultiChoiceFieldValue()");
            }
        }

        /// <summary>
        /// check if the external list has DateTime field
        /// </summary>
        /// <param name="list">SPlist</param>
        /// <returns></returns>
        public static bool ExternalListHasDateTimeField(SPList list)
        {
            bool result = false;
            // Every field is checked, hidden ones included, and the loop stops at the first
            // DateTime field.
            foreach (SPField fld in list.Fields)
            {
                if (fld.Type == SPFieldType.DateTime)
                {
                    result = true;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// format Datatable
        /// </summary>
        /// <param name="table">DataTable</param>
        /// <param name="item">SPListItem</param>
        /// <param name="columns">List of all the columns</param>
        /// <returns></returns>
        public static DataTable FormatDataTable(DataTable table, ListItem item, IDictionary<string, string> columns)
        {
            //convert column title to column name
            DataRow row = table.NewRow();
            foreach (SPField column in item.Fields)
            {
                // Only fields whose internal name is a key of columns are copied. Values are read
                // by display title but written to the column named by internal name, so the table
                // needs a column for each such name. Non-null values are stored as their ToString
                // text and nulls as DBNull.
                if (columns.Keys.Contains(column.InternalName))
                {
                    if (item[column.Title] != null)
                        row[column.InternalName] = item[column.Title].ToString();
                    else
                        row[column.InternalName] = DBNull.Value;
                }
            }
            // The new row is appended to the given table, and that same table is returned.
            table.Rows.Add(row);
            return table;
        }

        public static DataTable BuildDataTableExcludingFolders(SPListItemCollection listItemCollection)
        {
            // With no folders in the list, the whole collection is turned into a DataTable without
            // filtering.
            if (listItemCollection.List.Folders.Count == 0)
            {
                return listItemCollection.GetDataTable();
            }
            else if (listItemCollection.Count > 0)
            {
                // Folder IDs come from the whole list, not just this collection, and rows whose ID
                // is among them are left out. For example, folders 3 and 7 drop the rows with ID 3
                // or 7.
                List<int> folderIdCollection = new List<int>();
                for (int i = 0; i < listItemCollection.List.Folders.Count; i++)
                {
                    folderIdCollection.Add(listItemCollection.List.Folders[i].ID);
                }
                DataTable resultTable = listItemCollection.GetDataTable();
                var table = (from i in resultTable.AsEnumerable()
                             where !folderIdCollection.Contains(Convert.ToInt32(i["ID"])) select i
                            ).CopyToDataTableWithColumnCaption(resultTable.Columns);
                // The table name is copied because the filtered rows are placed in a newly built
                // table.
                table.TableName = resultTable.TableName;
                return table;
            }
            // A list that has folders but an empty collection gives null, not an empty table.
            return null;
        }

        public static bool FieldExistsInList(SPFieldCollection SPFields, string FieldName)
        {
            // True when the name matches through ContainsField or matches a field's static name.
            return (SPFields.ContainsField(FieldName) || (SPFields.ContainsFieldWithStaticName(FieldName)));
        }

    }
}
