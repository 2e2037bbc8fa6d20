namespace Weltetia.Data.Sources.Components.SPListHelpers
{
    using Weltetia.Common.Utils;
    using Weltetia.Common.Utils.Extension;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Taxonomy;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Globalization;
    using System.Linq;
    using System.Web;

    /// <summary>
    /// A set of utility methods for the SharePoint list data source data handling.
    /// </summary>
    public static class SPListDataHelper
    {
        #region Public methods
        /// <summary>
        /// Swaps returned values from the SharePoint Taxonomy fields (Managed Metadata fields) with their readable text label.
        /// </summary>
        /// <param name="table">The DataTable filled in with the raw taxonomy value (label|TermId).</param>
        /// <param name="items">The collection of SharePoint items.</param>
        public static void ChangeMetaDataValues(DataTable table, SPListItemCollection items)
        {
            try
            {
                List<string> taxInternalName = new List<string>();
                var internalName = (
                    from SPField field in items.List.Fields 
                    where field is SPFieldModStat 
                    select field.InternalName).ToList();
                taxInternalName.AddRange(internalName);

                try
                {
                    taxInternalName = SPListDataHelper.GetTaxFields(items, taxInternalName);
                }
                catch (Exception)
                {
                }

                taxInternalName.RemoveAll((x) => !table.Columns.Contains(x));

                if (taxInternalName.Count> 0 && table.Columns.Contains("ID"))
                {
                    foreach (DataRow item in table.Rows)
                    {
                        foreach (var metadataColumn in taxInternalName)
                        {
                            item[metadataColumn] = items.GetItemById(Convert.ToInt32(item["ID"])).GetFormattedValue(metadataColumn);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public static IDictionary<string, string> GetTransformDictionary(bool direction, IEnumerable<DataColumn> columns)
        {
            IDictionary<string, string> changes = new Dictionary<string, string>();
            foreach (DataColumn column in columns)
            {
                if (column.ColumnName != column.Caption && column.ColumnName == "Title")
                {
                    if (direction)
                    {
                        changes.Add(column.ColumnName, column.Caption);
                    }
                    else
                    {
                        changes.Add(column.Caption, column.ColumnName);
                    }
                }
            }

            return changes;
        }

        /// <summary>
        /// Verifies if the list has sub-folders.
        /// </summary>
        /// <param name="List">The SharePoint list.</param>
        /// <returns>True if it has sub-folders.</returns>
        public static bool ListHasFolder(this SPList List)
        {
            bool hasFolder = false;
            foreach (SPFolder folder in List.RootFolder.SubFolders)
            {
                if ((folder.Name.Equals("Item") || folder.Name.Equals("Attachments")) && !folder.Properties.ContainsKey("vti_listname"))
                {
                    continue;
                }

                hasFolder = true;
                break;
            }

            return hasFolder;
        }

        /// <summary>
        /// Gets the set of SPFolders in the SPList.
        /// </summary>
        /// <param name="List">Sharepoint list.</param>
        /// <returns>List of folder IDs.</returns>
        public static List<int> GetSPFolderIDList(SPList List)
        {
            bool previousCatchAccessDenied = SPSecurity.CatchAccessDeniedException;
            SPSecurity.CatchAccessDeniedException = false;
            
            List<int> ids = new List<int>();
            try
            {
                var query = new SPQuery();
                query.ViewFieldsOnly = true;
                query.ViewFields = "<FieldRef Name='ID' />";
                query.Query = "<Where><Eq><FieldRef Name=\"FSObjType\" /><Value Type=\"Integer\">1</Value></Eq></Where>";
                query.ViewAttributes = "Scope=\"RecursiveAll\"";
                ids = List.GetItems(query).Cast<SPItem>().Select(i => i.ID).ToList();
            }
            catch (UnauthorizedAccessException)
            { 
            }
            finally
            {
                SPSecurity.CatchAccessDeniedException = previousCatchAccessDenied;
            }
            return ids;
        }

        /// <summary>
        /// Changes the display names of each datatable column that matches the keys of the
        /// dictionary. The dictionary collection is represented as [DisplayName, Alias]. <br />
        /// E.g.: column.DisplayName = [Employees] change it to alias = Employee <br />
        /// [DisplayName, Alias] = [Employees, Employee].
        /// </summary>
        /// <param name="table">Table with columns that must be changed.</param>
        /// <param name="changes">[DisplayName, Alias].</param>
        public static void RenameDataTableColumns(this DataTable table, IDictionary<string, string> changes)
        {
            try
            {
                if (changes == null || changes.Count == 0)
                {
                    return;
                }

                for (int count = 0; count < table.Columns.Count; count++)
                {
                    if (changes.ContainsKey(table.Columns[count].ColumnName))
                    {
                        table.Columns[count].ColumnName = changes[table.Columns[count].ColumnName];
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Takes care of columns that are re-calculated (exmple: Datediff (today, date)).<br />
        /// Changes each column of this type to a 'string' column. This is done in the query ([ColumnName] + '0'). <br />
        /// Then this methods goes through each DataTable row, parses each string value to either a double or a DateTime.
        /// Then it adds a new column which is linked to the alias ([ColumnName]). The old format column is removed afterwards.
        /// </summary>
        /// <param name="table">The data table.</param>
        /// <param name="columns">List of columns</param>
        public static void ProcessCalculatedColumns(DataTable table, IEnumerable<DataColumn> columns)
        {
            try
            {
                var calcColumns = columns.Where(c => table.Columns[c.ColumnName] != null && table.Columns[c.ColumnName].DataType == typeof(string) && (c.DataType == typeof(DateTime) || c.DataType.IsNumeric()));
                if (calcColumns.Count() == 0)
                {
                    return;
                }

                double result = 0;
                NumberFormatInfo provider = NumberFormatInfo.InvariantInfo;

                foreach (var column in calcColumns)
                {
                    Type type = null;
                    if (column.DataType == typeof(DateTime))
                    {
                        try
                        {
                            DateTimeHelper.ParseTime(table.Rows[0][column.ColumnName]);
                        }
                        catch
                        {
                            continue;
                        }

                        type = typeof(DateTime);
                    }
                    else
                    {
                        type = typeof(double);
                    }

                    var oldRecordTypeColumnName = column.Caption + '0';
                    while (table.Columns.Contains(oldRecordTypeColumnName))
                    {
                        oldRecordTypeColumnName = oldRecordTypeColumnName + '0';
                    }

                    table.Columns[column.ColumnName].ColumnName = oldRecordTypeColumnName;
                    table.Columns.Add(column.ColumnName, type);
                    table.Columns[column.ColumnName].AllowDBNull = true;

                    for (int count = 0; count < table.Rows.Count; count++)
                    {
                        if (type == typeof(DateTime))
                        {
                            table.Rows[count][column.ColumnName] = string.IsNullOrEmpty(table.Rows[count][oldRecordTypeColumnName] as string) ? (object)DBNull.Value : DateTimeHelper.ParseTime(table.Rows[count][oldRecordTypeColumnName]);
                        }
                        else
                        {
                            table.Rows[count][column.ColumnName] =
                                !string.IsNullOrEmpty(table.Rows[count][oldRecordTypeColumnName] as string) ? (double.TryParse(table.Rows[count][oldRecordTypeColumnName].ToString(), NumberStyles.Any, provider, out result) ? (object)result : DBNull.Value) :
                                (object)DBNull.Value;
                        }
                    }

                    if (!string.IsNullOrEmpty(table.Columns[oldRecordTypeColumnName].Caption))
                    {
                        table.Columns[column.ColumnName].Caption = table.Columns[oldRecordTypeColumnName].Caption;
                    }

                    table.Columns.Remove(oldRecordTypeColumnName);
                }
            }
            catch (Exception)
            {
            }
        }

        public static void ManageMultiChoiceFieldValue(DataTable result, IEnumerable<DataColumn> columns)
        {
            try
            {
                var multichoiceColumn = columns.Where(c => c.DataType == typeof(SPFieldMultiChoiceValue));
                if (multichoiceColumn.Count() > 0)
                {
                    result = DataTableHelper.RemoveSpecialCharacter(result);
                }
            }
            catch (Exception)
            {
            }
        }

        public static bool ExternalListHasDateTimeField(SPList list)
        {
            bool flag = false;
            foreach (object obj2 in list.Fields)
            {
                if (((SPField)obj2).Type == SPFieldType.DateTime)
                {
                    flag = true;
                    break;
                }
            }

            return flag;
        }

        /// <summary>
        /// De-normalizes the DataTable. If a column is not present in the columns DataSource, then
        /// it's skipped. Otherwise, the value is either retrieved from the user defined property or
        /// the value is parsed to a string and assigned to the reference table column. The reference table
        /// is returned at the end of the call.
        /// </summary>
        /// <param name="item">The SPListItem that has to be parsed and put in the reference table.</param>
        /// <param name="table">The table to act as a reference. Mainly the ExternalData object created
        /// for sub-system 1 expects us to pass a DataTable instance that acts as a reference.</param>
        /// <param name="columns">The columns that are required in the reference table.</param>
        /// <returns>The reference data table.</returns>
        public static DataTable FormatDataTable(this DataTable table, SPListItem item, IDictionary<string, Type> columns)
        {
            DataRow row = table.NewRow();

            foreach (SPField field in item.Fields)
            {
                if (!columns.Keys.Contains(field.InternalName))
                {
                    continue;
                }

                if (item[field.Title] != null)
                {
                    row[field.InternalName] = item[field.Title].ToString();
                }
                else
                {
                    row[field.InternalName] = DBNull.Value;
                }
            }

            table.Rows.Add(row);

            return table;
        }

        /// <summary>
        /// Filters out SYSTEM folders and any sub-folders from the SPListItemCollection. 
        /// </summary>
        /// <param name="listItemCollection">The SPListItemCollection instance, must not be null.</param>
        /// <returns>The data table containing just valid list items, no SYSTEM folders.</returns>
        public static DataTable BuildDataTableExcludingFolders(SPListItemCollection listItemCollection)
        {
            if (listItemCollection.List.Folders.Count == 0)
            {
                return listItemCollection.GetDataTable();
            }

            if (listItemCollection.Count > 0)
            {
                List<int> folderIdCollection = new List<int>();
                for (int folderCount = 0; folderCount < listItemCollection.List.Folders.Count; folderCount++)
                {
                    folderIdCollection.Add(listItemCollection.List.Folders[folderCount].ID);
                }

                DataTable initialTable = listItemCollection.GetDataTable();
                DataTable resultantTable = (from i in initialTable.AsEnumerable()
                    where !folderIdCollection.Contains(Convert.ToInt32(i["ID"]))
                    select i).CopyToDataTableWithColumnCaption(initialTable.Columns);
                resultantTable.TableName = initialTable.TableName;

                return resultantTable;
            }

            return null;
        }

        public static bool FieldExistsInList(this SPFieldCollection SPFields, string FieldName)
        {
            return SPFields.ContainsField(FieldName) || SPFields.ContainsFieldWithStaticName(FieldName);
        }

        public static IDictionary<string, Type> GetColumnsAsDictionary(this IList<DataColumn> list)
        {
            IDictionary<string, Type> result = new Dictionary<string, Type>();
            foreach (DataColumn column in list)
            {
                if (!result.ContainsKey(column.ColumnName))
                {
                    result.Add(column.ColumnName, column.DataType);
                }
            }

            return result;
        }
        #endregion

        #region Nested types
        public struct FieldInfo
        {
            public Guid Id;
            public string ColumnName;
        }

        #endregion

        /// <summary>
        /// Gets the SharePoint taxonomy fields and merges the list.
        /// </summary>
        /// <param name="items">The collections of SharePoint items.</param>
        /// <param name="internalNames">The exisisting internal name.</param>
        /// <returns>An internal names list.</returns>
        private static List<string> GetTaxFields(SPListItemCollection items, List<string> internalNames)
        {
            var taxInternalNameColl =
                    from taxonomyColumn in items.Fields.OfType<TaxonomyField>()
                    select taxonomyColumn.InternalName;
            internalNames.AddRange(taxInternalNameColl);  
            return internalNames;
        }

        public static Dictionary<string, List<FieldInfo>> ProcessSPFields(SPList List)
        {
            List<FieldInfo> TaxonomyFields = new List<FieldInfo>();
            List<FieldInfo> LookUpMultiFields = new List<FieldInfo>();
            List<FieldInfo> MultiChoiceFields = new List<FieldInfo>();

            foreach (SPField field in List.Fields)
            {
                if (field.Hidden)
                {
                    continue;
                }

                var fieldInfo = new FieldInfo() { Id = field.Id, ColumnName = field.InternalName };
                switch (field.TypeAsString)
                {
                    case "ModStat": // approval status
                    case "TaxonomyFieldTypeMulti":
                    case "TaxonomyFieldType":
                        TaxonomyFields.Add(fieldInfo);
                        break;
                    case "LookupMulti":
                        LookUpMultiFields.Add(fieldInfo);
                        break;
                    case "MultiChoice":
                        MultiChoiceFields.Add(fieldInfo);
                        break;
                }
            }

            Dictionary<string, List<FieldInfo>> Result = new Dictionary<string, List<FieldInfo>>()
            {
                { "Taxonomy", TaxonomyFields },
                { "Lookup", LookUpMultiFields },
                { "MultiChoice", MultiChoiceFields } 
            };

            return Result;
        }
    }
}
