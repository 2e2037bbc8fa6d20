/*
 * Loads an .xlsx workbook into an EPPlus ExcelPackage and turns named ranges, or cell ranges of a
 * worksheet, into DataTables of string cells. It also lists sheet names, named ranges and each
 * sheet's used area. Every constructor stores the stream and package in one XLFileInfo value that
 * all members read, and Dispose releases both, including a stream the caller passed in. Range
 * reads copy the cell array into a table with placeholder GUID columns. TrimDataTable then drops
 * leading blank rows and columns, and ConvertDataRowToColumn turns the first remaining row into
 * column names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OfficeOpenXml;
using System.IO;
using System.Text.RegularExpressions;
using System.Data;
using Microsoft.SharePoint;

namespace Weltetia.Data.Sources.Components
{
    /// <summary>
    /// Create the reader, call its read members, then dispose it, because every member reads the
    /// package built by the constructor.
    /// </summary>
    public class ExcelReader : IDisposable
    {
        #region Private Structure

        /// <summary>
        /// Keeps the stream, optional password and package together so that Dispose can release the
        /// package and the stream it was built on.
        /// </summary>
        private struct XLFileInfo
        {
            public Stream XLFileStream;
            public string Password;
            public ExcelPackage XLPackage;
        }

        #endregion /Private Structure

        // Private Member Variable
        private XLFileInfo XLFile;

        // Return Sheet Names
        #region Public Properties

        public string[] GetWorksheetNames
        {
            // Returns null, not an empty array, when the workbook has no worksheets. Otherwise it
            // returns the sheet names in workbook order.
            get
            {
                string[] listSheets = null;

                var pckWorkbook = this.XLFile.XLPackage.Workbook;

                // Check if Workbook has atleast one sheet.
                if (pckWorkbook != null && pckWorkbook.Worksheets.Count > 0)
                    listSheets = pckWorkbook.Worksheets.Select(p => p.Name).ToArray();

                return listSheets;
            }
        }

        #endregion /Public Properties

        #region Public Members

        /// <summary>
        /// Opens the file read-only. If the package cannot be built, the file handle is released
        /// before rethrowing, because the caller never gets an object to dispose.
        /// </summary>
        public ExcelReader(string xlsxFile)
        {
            this.XLFile.XLFileStream = new FileStream(xlsxFile, FileMode.Open, FileAccess.Read);
            try
            {
                this.XLFile.XLPackage = new ExcelPackage(this.XLFile.XLFileStream);
            }
            catch
            {
                this.XLFile.XLFileStream.Dispose();
                this.XLFile.XLFileStream = null;
                throw;
            }
        }

        /// <summary>
        /// A non-empty password opens the file for reading and writing and passes the password to
        /// the package. A null or empty password opens the file read-only with no password.
        /// </summary>
        public ExcelReader(string xlsxFile, string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                // Read Access : With No Password
                this.XLFile.XLFileStream = new FileStream(xlsxFile, FileMode.Open, FileAccess.Read);
                this.XLFile.XLPackage = new ExcelPackage(this.XLFile.XLFileStream);
            }
            else
            {
                // Updateable Access : With Password
                this.XLFile.XLFileStream = new FileStream(xlsxFile, FileMode.Open, FileAccess.ReadWrite);
                this.XLFile.Password = password;
                this.XLFile.XLPackage = new ExcelPackage(this.XLFile.XLFileStream, this.XLFile.Password);
            }
        }

        /// <summary>
        /// The reader takes ownership of the given stream, and Dispose closes it along with the
        /// package.
        /// </summary>
        public ExcelReader(Stream xlsxFile)
        {
            this.XLFile.XLFileStream = xlsxFile;
            this.XLFile.XLPackage = new ExcelPackage(this.XLFile.XLFileStream);
        }

        /// <summary>
        /// Uses the same password rule as the file-path overload, but on a caller's stream, which
        /// Dispose will close.
        /// </summary>
        public ExcelReader(Stream xlsxFile, string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                // Read Access : With No Password
                this.XLFile.XLFileStream = xlsxFile;
                this.XLFile.XLPackage = new ExcelPackage(this.XLFile.XLFileStream);
            }
            else
            {
                // Updateable Access : With Password
                this.XLFile.XLFileStream = xlsxFile;
                this.XLFile.Password = password;
                this.XLFile.XLPackage = new ExcelPackage(this.XLFile.XLFileStream, this.XLFile.Password);
            }
        }

        /// <summary>
        /// Finds the first workbook name equal to namedRange, ignoring case, and copies its cells
        /// into a table. It then trims blank leading rows and columns and makes the first remaining
        /// row the header. Returns null when the workbook has no sheets or no name matches.
        /// </summary>
        public System.Data.DataTable GetDTByNamedRange(string namedRange)
        {
            System.Data.DataTable dt = null;

            var pckWorkbook = this.XLFile.XLPackage.Workbook;

            // Check if Workbook has atleast one sheet.
            if (pckWorkbook != null && pckWorkbook.Worksheets.Count > 0)
            {
                dt = pckWorkbook.Names.Where(p => p.Name.Equals(namedRange, StringComparison.OrdinalIgnoreCase)).Select(range =>
                {
                    // Initialize New Data Table
                    dt = new System.Data.DataTable(range.Name);

                    System.Data.DataRow row = null;

                    // Any exception from reading the sheet or the values, including a failed cast,
                    // is replaced by the localized invalid-named-range message.
                    try
                    {
                        range.ReadSheet();

                        // A null value leaves a table with no columns or rows.
                        if (range.Value != null)
                        {
                            // A multi-cell range gives an object[,] whose base type is Array. Any
                            // other value is a single cell, which becomes one column named after
                            // its text with no rows, since trimming and header conversion leave a
                            // row-less table unchanged.
                            if (range.Value.GetType().BaseType.Equals(typeof(System.Array)))
                            {
                                object[,] objVals = (object[,])range.Value;

                                // Convert Selected Range to DataTable
                                int iCount = objVals.GetUpperBound(0) + 1; // Get the Row Count.
                                // Both bounds start at zero, so a range of 3 rows by 4 columns
                                // gives iCount 3 and jCount 4.
                                int jCount = objVals.GetUpperBound(1) + 1; // Get the Column Count.

                                // Add Column(ds) to DataTable
                                for (int i = 0; i < jCount; i++)
                                {
                                    // GUIDs give unique placeholder names, which
                                    // ConvertDataRowToColumn later replaces with the first row's
                                    // text.
                                    dt.Columns.Add(Guid.NewGuid().ToString());
                                }

                                // Loop Through Rows
                                for (int x = 0; x < iCount; x++)
                                {
                                    // Add Row
                                    row = dt.Rows.Add();

                                    // Loop Through Columns
                                    for (int y = 0; y < jCount; y++)
                                    {
                                        // Cells are stored as their text, and empty cells as null.
                                        row[y] = (objVals[x, y] != null ? objVals[x, y].ToString() : null);
                                    }
                                }
                            }
                            else
                                dt.Columns.Add(range.Value != null ? range.Value.ToString() : null);
                        }
                    }
                    catch
                    {
                        throw new WeltetiaDataSourceException(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Exception_InvalidNamedRnageException"));
                    }

                    return dt;
                }).FirstOrDefault();
            }

            // TrimDataTable returns null unchanged when nothing matched.
            return TrimDataTable(dt);
        }

        /// <summary>
        /// Reads selectionRange from the named worksheet, resolving wildcards against the sheet's
        /// used area. If selectionRange is itself a workbook name, the name wins and worksheetName
        /// is ignored.
        /// </summary>
        public System.Data.DataTable GetDTByRange(string worksheetName, string selectionRange)
        {
            System.Data.DataTable dt = null;

            var pckWorkbook = this.XLFile.XLPackage.Workbook;

            // Check if Workbook has atleast one sheet.
            if (pckWorkbook != null && pckWorkbook.Worksheets.Count > 0)
            {
                // First Search Workbook For NamedRange are avialable else find for Worksheet.
                dt = pckWorkbook.Names.Where(p => p.Name.Equals(selectionRange, StringComparison.OrdinalIgnoreCase)).Select(selRange =>
                {
                    // This result already has its header row applied, so it is returned below
                    // without a second pass through TrimDataTable. A second pass would turn the
                    // next data row into headers.
                    return GetDTByNamedRange(selRange.Name);
                }).FirstOrDefault();

                if (dt == null)
                {
                    // Sheet names are matched ignoring case, and an unknown sheet leaves dt null.
                    dt = pckWorkbook.Worksheets.Where(p => p.Name.Equals(worksheetName, StringComparison.OrdinalIgnoreCase)).Select(sheet =>
                    {
                        try
                        {
                            // Failures here are ignored so that the sheet's Dimension is still
                            // consulted.
                            sheet.ReadSheet();
                        }
                        catch { }

                        // Dimension is null for a sheet with no cells. In that case no table is
                        // built and null is returned.
                        ExcelAddressBase dimention = sheet.Dimension;

                        if (dimention != null)
                        {
                            // For example, with a used area of A1:F20, a selection of a1:* becomes
                            // A1:F20.
                            selectionRange = ParseWildCardRange(dimention.Address, selectionRange);

                            ExcelRange range = sheet.Cells[selectionRange];

                            // Initialize New Data Table
                            dt = new System.Data.DataTable(worksheetName);

                            System.Data.DataRow row = null;

                            if (range.Value != null)
                            {
                                // Same Array check as in GetDTByNamedRange, made by comparing the
                                // base type's full name.
                                if (range.Value.GetType().BaseType.FullName.Equals("System.Array", StringComparison.OrdinalIgnoreCase))
                                {
                                    object[,] objVals = (object[,])range.Value;

                                    // Convert Selected Range to DataTable
                                    int iCount = objVals.GetUpperBound(0) + 1; // Get the Row Count.
                                    int jCount = objVals.GetUpperBound(1) + 1; // Get the Column Count.

                                    // Add Column(ds) to DataTable
                                    for (int x = 0; x < jCount; x++)
                                    {
                                        dt.Columns.Add(Guid.NewGuid().ToString());
                                    }

                                    // Loop Through Rows
                                    for (int i = 0; i < iCount; i++)
                                    {
                                        // Add Row
                                        row = dt.Rows.Add();

                                        // Loop Through Columns
                                        for (int j = 0; j < jCount; j++)
                                        {
                                            row[j] = (objVals[i, j] != null ? objVals[i, j].ToString() : null);
                                        }
                                    }
                                }
                                else
                                {
                                    // A single cell becomes one column named after its text, with
                                    // no rows.
                                    dt.Columns.Add(range.Value != null ? range.Value.ToString() : null);
                                }
                            }
                        }

                        return dt;
                    }).FirstOrDefault();
                }
                else
                    return dt;
            }

            // Reached when the workbook has no sheets or no workbook name matched. It trims the
            // table and sets the headers.
            return TrimDataTable(dt);
        }

        /// <summary>
        /// Replaces a * in the end cell of a range with the matching part of the used area's end
        /// cell, and returns the range upper-cased. With a used area of A1:F20, A1:* becomes
        /// A1:F20, A1:C* becomes A1:C20, and A1:*10 becomes A1:F10. A range without * is only
        /// upper-cased.
        /// </summary>
        private string ParseWildCardRange(string dimention, string WCSelectionRange)
        {
            string SelectionRange = WCSelectionRange.ToUpper();

            try
            {
                if (SelectionRange.Contains("*"))
                {
                    // Wild card range found.
                    string startRange = string.Empty;
                    string endRange = string.Empty;

                    startRange = SelectionRange.Split(':')[0];

                    // Without a colon, endRange stays empty. The Substring check below then
                    // throws, and the catch returns the upper-cased input.
                    if (SelectionRange.Split(':').GetUpperBound(0) > 0)
                        endRange = SelectionRange.Split(':')[1];


                    // The full-end case is tested first because a lone * would also pass both
                    // single-character checks.
                    if (endRange.Equals("*")) // Full
                        SelectionRange = string.Format("{0}:{1}", startRange, dimention.Split(':')[1]);
                    else if (endRange.Substring(endRange.Length - 1, 1).Equals("*")) // Row
                        SelectionRange = string.Format("{0}:{1}", startRange, endRange.Replace("*", Regex.Match(dimention.Split(':')[1], @"\d+").Value));
                    else if (endRange.Substring(0, 1).Equals("*")) // Column
                        SelectionRange = string.Format("{0}:{1}", startRange, endRange.Replace("*", Regex.Match(dimention.Split(':')[1], @"[A-Za-z]+").Value));

                }

                return SelectionRange;
            }
            catch { return WCSelectionRange.ToUpper(); }
        }

        /// <summary>
        /// Removes blank leading rows, then leading columns whose cells are all DBNull, and commits
        /// the changes. It then turns the first remaining row into column names. Blank rows or
        /// columns further in stay. Null input is returned as null.
        /// </summary>
        private System.Data.DataTable TrimDataTable(System.Data.DataTable sourceDataTable)
        {
            if (sourceDataTable != null)
            {
                bool isSuccess = false;

                // Delete Leading NULL Rows From Data Table
                do // While Delete operation is successful. (Check No More Rows To Delete.)
                {
                    // Check The First Row
                    if (sourceDataTable.Rows.Count > 0)
                    {
                        // Each pass looks only at the first row and then breaks out. The do loop
                        // repeats until the first row has content or the table is empty. A row
                        // counts as blank when every cell is null or has empty text, which
                        // includes DBNull.
                        foreach (System.Data.DataRow row in sourceDataTable.Rows)
                        {
                            // Check All Coloumns For NULL Value
                            if (row.ItemArray.All(x => x == null || (x != null && string.IsNullOrEmpty(x.ToString()))))
                            {
                                // Found Empty Row Delete It.
                                row.Delete();
                                // These rows were added and never committed, so Delete removes the
                                // row from the collection at once and the next pass sees the new
                                // first row.
                                break;
                            }
                            else
                            {
                                isSuccess = true;
                                break;
                            }
                        }
                    }
                    else
                        isSuccess = true;
                } while (!isSuccess);

                // Delete Leading NULL Columns From Data Table
                isSuccess = false;

                do // While Delete operation is successful. (Check No More Columns To Delete.)
                {
                    // Check The First Column
                    if (sourceDataTable.Columns.Count > 0)
                    {
                        // Only the first column is checked in each pass, and the loop breaks after
                        // a removal because the collection has changed. A table with no rows loses
                        // no columns.
                        foreach (System.Data.DataColumn column in sourceDataTable.Columns)
                        {

                            // Check If Column Contains All NULL Rows
                            if (sourceDataTable.Rows.Count > 0 && sourceDataTable.AsEnumerable().All(dr => dr.IsNull(column)))
                            {
                                // All Rows are NULL Delete The Column.
                                sourceDataTable.Columns.Remove(column);
                                break;
                            }
                            else
                            {
                                isSuccess = true;
                                break;
                            }
                        }
                    }
                    else
                        isSuccess = true;
                } while (!isSuccess);

                // Commit To Table.
                sourceDataTable.AcceptChanges();

                // Convert DataRow To Coloumn Headers.
                sourceDataTable = ConvertDataRowToColumn(sourceDataTable);
            }

            return sourceDataTable;
        }

        /// <summary>
        /// Uses the first row's trimmed text as column names. A blank cell is named Column plus the
        /// zero-based ordinal, so a blank third column becomes Column2. The header row is then
        /// deleted and committed. A table with no rows is returned unchanged.
        /// </summary>
        private System.Data.DataTable ConvertDataRowToColumn(System.Data.DataTable sourceDataTable)
        {

            if (sourceDataTable.Rows.Count > 0)
            {
                // Convert First Row to Column Headers / Dynamic Column Names.
                string[] names = sourceDataTable.Columns.Cast<DataColumn>().Select(column => (string.IsNullOrEmpty(sourceDataTable.Rows[0][column].ToString().Trim())) ? string.Format("Column{0}", column.Ordinal.ToString()) : sourceDataTable.Rows[0][column].ToString().Trim()).ToArray();

                for (int i = 0; i < names.Length; i++)
                {
                    for (int j = 0; j < i; j++)
                    {
                        // Each name is compared with every earlier one, and a repeat gets its
                        // 1-based position appended. So Name, Name, Name becomes Name, Name
                        // (Col-2), Name (Col-3).
                        if (names[j] == names[i])
                        {
                            names[i] = names[j] + string.Format(" (Col-{0})", (i + 1));
                        }
                    }
                }

                foreach (DataColumn dc in sourceDataTable.Columns)
                {
                    // Names are assigned by ordinal after the repeats have been renamed.
                    dc.ColumnName = names[dc.Ordinal];
                }

                // The row is Unchanged after the earlier AcceptChanges, so Delete only marks it,
                // and the AcceptChanges below removes it.
                sourceDataTable.Rows[0].Delete();

                // Commit The Values
                sourceDataTable.AcceptChanges();

            }

            return sourceDataTable;
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// The package is released before the stream it reads from. A second call does nothing,
        /// because both fields are checked before disposal and set to null after it.
        /// </summary>
        public void Dispose()
        {
            if (this.XLFile.XLPackage != null)
                this.XLFile.XLPackage.Dispose();

            if (this.XLFile.XLFileStream != null)
                this.XLFile.XLFileStream.Dispose();

            this.XLFile.XLPackage = null;

            this.XLFile.XLFileStream = null;
        }

        #endregion

        /// <summary>
        /// Returns List of Defined NamedRanges in the Workbook.
        /// </summary>
        /// <returns>List Objects</returns>
        public List<DefinedNamedRangedValue> GetNamedRange
        {
            // Returns null when the workbook defines no names. Otherwise it returns one entry for
            // each name whose address contains a sheet part.
            get
            {
                List<DefinedNamedRangedValue> listNamedRange = null;

                var pckWorkbook = this.XLFile.XLPackage.Workbook;

                // Check if Workbook has atleast one named range.
                if (pckWorkbook != null && pckWorkbook.Names.Count > 0)
                {
                    listNamedRange = pckWorkbook.Names.Select(NamedRange =>
                    {
                        DefinedNamedRangedValue namedRangeValue = new DefinedNamedRangedValue();

                        // Check Address if its a valid address range.
                        if (NamedRange.Address.IndexOf('!') > -1)
                        {
                            // Has Valid Ragned Defined.
                            namedRangeValue.NamedRange = NamedRange.Name;
                            namedRangeValue.FullAddress = NamedRange.Address;
                            // SheetName is the text before the !, exactly as written in the
                            // address.
                            namedRangeValue.SheetName = NamedRange.Address.Split('!')[0];

                            //Fill Start Column,Start Row, End Column, End Row based on the split.
                            for (int i = 1; i < NamedRange.Address.Split('!')[1].Split('$').Length; i++)
                            {
                                // For Sheet1!$A$1:$C$10, the part after the ! splits on $ into an
                                // empty string, A, 1:, C and 10. With colons removed, this sets
                                // StartColumn A, StartRow 1, EndColumn C and EndRow 10. A shorter
                                // address fills only the leading parts.
                                switch (i)
                                {
                                    case 1:
                                        namedRangeValue.StartColumn = NamedRange.Address.Split('!')[1].Split('$')[1].Replace(":", string.Empty);
                                        break;
                                    case 2:
                                        namedRangeValue.StartRow = NamedRange.Address.Split('!')[1].Split('$')[2].Replace(":", string.Empty);
                                        break;
                                    case 3:
                                        namedRangeValue.EndColumn = NamedRange.Address.Split('!')[1].Split('$')[3].Replace(":", string.Empty);
                                        break;
                                    case 4:
                                        namedRangeValue.EndRow = NamedRange.Address.Split('!')[1].Split('$')[4].Replace(":", string.Empty);
                                        break;
                                }
                            }

                            return namedRangeValue;

                        }
                        else
                            return null;
                    }).Where(x => x != null).ToList();
                }

                return listNamedRange;

            }
        }

        /// <summary>
        /// Returns Range/Dimention of the Worksheet.
        /// </summary>
        /// <param name="worksheetName">Worksheet Name</param>
        /// <returns>Object value </returns>
        public DefinedRangedValue GetRangeByWorksheetName(string worksheetName)
        {
            // Stays null when the sheet is missing or has no used cells.
            DefinedRangedValue rangeValue = null;

            var pckWorkbook = this.XLFile.XLPackage.Workbook;

            // Check if Workbook has atleast one sheet.
            if (pckWorkbook != null && pckWorkbook.Worksheets.Count > 0)
            {
                // Read Worksheet
                var sheet = pckWorkbook.Worksheets.FirstOrDefault(s => s.Name.Equals(worksheetName, StringComparison.OrdinalIgnoreCase));

                if (sheet != null)
                {

                    try
                    {
                        // A read failure is ignored, and Dimension is still consulted.
                        sheet.ReadSheet();
                    }
                    catch
                    {
                        rangeValue = null;
                    }

                    // Read DataRange in sheet
                    ExcelAddressBase dimention = sheet.Dimension;

                    // Convert Data In Legible Format
                    if (dimention != null)
                    {
                        rangeValue = new DefinedRangedValue();

                        rangeValue.SheetName = sheet.Name;
                        // Dimension gives 1-based column numbers, which are converted to letters
                        // here.
                        rangeValue.StartColumn = this.ColumnIndexToName(dimention.Start.Column);
                        rangeValue.StartRow = dimention.Start.Row.ToString();
                        rangeValue.EndColumn = this.ColumnIndexToName(dimention.End.Column);
                        rangeValue.EndRow = dimention.End.Row.ToString();
                        // Keeps the Dimension address when it already has $ markers. Otherwise it
                        // builds Sheet!$A$1:$F$20 style text from the parts, which
                        // GetDefaultExcelRange splits on the !.
                        rangeValue.FullAddress = (dimention.Address.IndexOf('$') > -1) ? dimention.Address : string.Format("{0}!${1}${2}:${3}${4}", sheet.Name, rangeValue.StartColumn, rangeValue.StartRow, rangeValue.EndColumn, rangeValue.EndRow);
                    }

                }
            }

            return rangeValue;
        }

        /// <summary>
        /// Convert Column index to Column Name
        /// </summary>
        /// <param name="index">Column Index</param>
        /// <returns>Column Name</returns>   
        public string ColumnIndexToName(int index)
        {

            // Valid indexes run from 1 to 16384, the column count of an xlsx sheet, whose last
            // column is XFD.
            if (index <= 0 || index > 16384)
                throw new WeltetiaDataSourceException(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Exception_ArgumentOutOfBound"));

            string name = string.Empty;

            // Check instead of >= 0 , since index is 1
            while (index > 0)
            {
                // This is base 26 with no zero digit: subtracting 1 before each step maps 1 to A
                // and 26 to Z. For 28, rem 1 gives B and index 1, then rem 0 gives A, so the
                // result is AB.
                int rem = (index - 1) % 26;
                index = (index - 1) / 26;

                name = ((char) ((int) 'A' + rem)) + name;
            }
            return name;
        }
    }
}
