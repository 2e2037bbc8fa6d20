/*
 * Opens an xlsx workbook from a path or a stream, with an optional password, and turns parts of it
 * into DataTables whose cells are strings. Each extraction method finds a sheet or defined name
 * case-insensitively and copies cell values into columns with placeholder GUID names.
 * TrimDataTable then drops leading empty rows and columns and passes the table to
 * ConvertDataRowToColumn, which promotes the first row to unique headers. GetDTByRange first tries
 * the selection as a defined name, and otherwise expands wildcards against the sheet's used area.
 * The package and stream set up by the constructor are shared by every member and released by
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Weltetia.Charts.DAL;
using OfficeOpenXml;

namespace Weltetia.Charts.Business.Helpers
{
    /// <summary>
    /// Helper class for reading data from Excel using the EPPplus library. (http://epplus.codeplex.com/)
    /// </summary>
    public class ExcelReader : IDisposable
    {
        /// <summary>
        /// Groups the stream, password and package that every member reads through the XLFile
        /// field.
        /// </summary>
        struct XLFileInfo
        {
            #region Data

            public Stream XLFileStream;
            public string Password;
            public ExcelPackage XLPackage;

            #endregion
        }

        /// <summary>
        /// XLFile is a struct field, so the constructors assign its members directly on the field;
        /// copying it into a local first would leave the field unchanged.
        /// </summary>
        private XLFileInfo XLFile;

        /// <summary>
        /// Opens the path read-only and builds the package over that stream; this reader owns both,
        /// and Dispose releases them.
        /// </summary>
        public ExcelReader(string xlsxFile)
        {
            this.XLFile.XLFileStream = new FileStream(xlsxFile, FileMode.Open, FileAccess.Read);
            this.XLFile.XLPackage = new ExcelPackage(this.XLFile.XLFileStream);
        }

        /// <summary>
        /// A null or empty password takes the same path as the one-argument constructor; otherwise
        /// the stream is opened with read/write access and the password is handed to the package.
        /// </summary>
        public ExcelReader(string xlsxFile, string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                this.XLFile.XLFileStream = new FileStream(xlsxFile, FileMode.Open, FileAccess.Read);
                this.XLFile.XLPackage = new ExcelPackage(this.XLFile.XLFileStream);
            }
            else
            {
                this.XLFile.XLFileStream = new FileStream(xlsxFile, FileMode.Open, FileAccess.ReadWrite);
                this.XLFile.Password = password;
                this.XLFile.XLPackage = new ExcelPackage(this.XLFile.XLFileStream, this.XLFile.Password);
            }
        }

        /// <summary>
        /// The caller's stream is used as is, and Dispose disposes it as well, so the caller cannot
        /// use it after this reader is disposed.
        /// </summary>
        public ExcelReader(Stream xlsxFile)
        {
            this.XLFile.XLFileStream = xlsxFile;
            this.XLFile.XLPackage = new ExcelPackage(this.XLFile.XLFileStream);
        }

        /// <summary>
        /// Same password fallback as the path overload, applied to a caller-supplied stream that
        /// Dispose also closes.
        /// </summary>
        public ExcelReader(Stream xlsxFile, string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                this.XLFile.XLFileStream = xlsxFile;
                this.XLFile.XLPackage = new ExcelPackage(this.XLFile.XLFileStream);
            }
            else
            {
                this.XLFile.XLFileStream = xlsxFile;
                this.XLFile.Password = password;
                this.XLFile.XLPackage = new ExcelPackage(this.XLFile.XLFileStream, this.XLFile.Password);
            }
        }

        /// <summary>
        /// The package is disposed before the stream it reads from, and both fields are then nulled
        /// so a second call, such as the one from the finalizer, does nothing. Every other member
        /// dereferences XLPackage, so none may be called after Dispose.
        /// </summary>
        public void Dispose()
        {
            if (this.XLFile.XLPackage != null)
            {
                this.XLFile.XLPackage.Dispose();
            }
            if (this.XLFile.XLFileStream != null)
            {
                this.XLFile.XLFileStream.Dispose();
            }

            this.XLFile.XLPackage = null;
            this.XLFile.XLFileStream = null;
        }

        /// <summary>
        /// Forwards to Dispose; because Dispose leaves both fields null, running after an explicit
        /// Dispose has no further effect.
        /// </summary>
        ~ExcelReader()
        {
            this.Dispose();
        }

        /// <summary>
        /// Data: Excel File worksheet names
        /// </summary>
        public string[] GetWorksheetNames
        {
            get
            {
                // Stays null rather than an empty array when the workbook has no sheets, so
                // callers must check for null.
                string[] worksheetNames = null;
                ExcelWorkbook excelWorkBook = this.XLFile.XLPackage.Workbook;
                if ((excelWorkBook != null) && (excelWorkBook.Worksheets.Count > 0))
                {
                    worksheetNames = excelWorkBook.Worksheets.Select(p => p.Name).ToArray();
                }
                return worksheetNames;
            }
        }

        /// <summary>
        /// Data: Defined Name Ranges
        /// </summary>
        public List<DefinedNamedRangedValue> GetNamedRange
        {
            get
            {
                // Null when the workbook defines no names; entries whose address lacks a sheet
                // part are dropped by the Where below.
                List<DefinedNamedRangedValue> namedRanges = null;
                ExcelWorkbook excelWorkBook = this.XLFile.XLPackage.Workbook;
                if ((excelWorkBook != null) && (excelWorkBook.Names.Count > 0))
                {
                    namedRanges = excelWorkBook.Names.ToList().Select(NamedRange =>
                    {
                        DefinedNamedRangedValue ranges = new DefinedNamedRangedValue();
                        if (NamedRange.Address.IndexOf('!') > -1)
                        {
                            ranges.NamedRange = NamedRange.Name;
                            ranges.FullAddress = NamedRange.Address;
                            ranges.SheetName = NamedRange.Address.Split('!')[0];

                            // For "Sheet1!$A$1:$C$10", the part after '!' splits on '$' into "",
                            // "A", "1:", "C", "10". Indexes 1 to 4 therefore map to start column,
                            // start row, end column and end row, and removing ':' turns "1:" into
                            // "1". A single-cell "$A$1" gives only three parts, so the end fields
                            // stay unset.
                            for (int addIndex = 1; addIndex < NamedRange.Address.Split('!')[1].Split('$').Length; addIndex++)
                            {
                                switch (addIndex)
                                {
                                    case 1:
                                        ranges.StartColumn = NamedRange.Address.Split('!')[1].Split('$')[1].Replace(":", string.Empty);
                                        break;
                                    case 2:
                                        ranges.StartRow = NamedRange.Address.Split('!')[1].Split('$')[2].Replace(":", string.Empty);
                                        break;
                                    case 3:
                                        ranges.EndColumn = NamedRange.Address.Split('!')[1].Split('$')[3].Replace(":", string.Empty);
                                        break;
                                    case 4:
                                        ranges.EndRow = NamedRange.Address.Split('!')[1].Split('$')[4].Replace(":", string.Empty);
                                        break;
                                }
                            }
                            return ranges;
                        }
                        return null;
                    }).Where(x => x != null).ToList();
                }
                return namedRanges;
            }
        }

        /// <summary>
        /// Get Excel Worksheet range
        /// </summary>
        /// <param name="worksheetName"></param>
        /// <returns></returns>
        public DefinedRangedValue GetRangeByWorksheetName(string worksheetName)
        {
            DefinedRangedValue namedRanges = null;
            ExcelWorkbook excelWorkBook = this.XLFile.XLPackage.Workbook;
            if ((excelWorkBook != null) && (excelWorkBook.Worksheets.Count > 0))
            {
                // Sheet names are compared case-insensitively, and the first match wins.
                var worksheet = excelWorkBook.Worksheets.FirstOrDefault(s => s.Name.Equals(worksheetName, StringComparison.OrdinalIgnoreCase));
                if (worksheet != null)
                {
                    // Any exception from ReadSheet is swallowed, so the Dimension read below still
                    // runs.
                    try
                    {
                        worksheet.ReadSheet();
                    }
                    catch
                    {
                        namedRanges = null; // bad performance while operating streams, avoiding extra streams!
                    }
                    // Dimension is the sheet's used area; it is null for an empty sheet, and the
                    // method then returns null.
                    var range = worksheet.Dimension;
                    if (range != null)
                    {
                        namedRanges = new DefinedRangedValue();
                        namedRanges.SheetName = worksheet.Name;
                        // Column indexes become letters through ColumnIndexToName, while rows stay
                        // numeric strings.
                        namedRanges.StartColumn = this.ColumnIndexToName(range.Start.Column);
                        namedRanges.StartRow = range.Start.Row.ToString();
                        namedRanges.EndColumn = this.ColumnIndexToName(range.End.Column);
                        namedRanges.EndRow = range.End.Row.ToString();
                        // A used-area address that already contains '$' is kept. Otherwise an
                        // absolute address is built; for example, sheet "Data" with a used area
                        // from A1 to C10 gives "Data!$A$1:$C$10".
                        namedRanges.FullAddress = range.Address.IndexOf('$') > -1 ? range.Address : string.Format("{0}!${1}${2}:${3}${4}", new object[] { worksheet.Name, namedRanges.StartColumn, namedRanges.StartRow, namedRanges.EndColumn, namedRanges.EndRow });
                    }
                }
            }
            return namedRanges;
        }

        /// <summary>
        /// Get Excel Worksheet DataTable
        /// </summary>
        /// <param name="worksheetName"></param>
        /// <returns></returns>
        public System.Data.DataTable GetDTByWorksheetName(string worksheetName)
        {
            System.Data.DataTable dt = null;
            ExcelWorkbook excelWorkBook = this.XLFile.XLPackage.Workbook;
            if ((excelWorkBook != null) && (excelWorkBook.Worksheets.Count > 0))
            {
                // The lambda fills the captured dt from the matching sheet. FirstOrDefault yields
                // null when no sheet name matches, and TrimDataTable then returns null as well.
                dt = excelWorkBook.Worksheets.Where(p => p.Name.Equals(worksheetName, StringComparison.OrdinalIgnoreCase)).
                                        Select(sheet =>
                                        {
                                            try
                                            {
                                                sheet.ReadSheet();
                                            }
                                            catch { }      // bad performance while operating streams, avoiding extra streams!
                                            var dimention = sheet.Dimension;
                                            if (dimention != null)
                                            {
                                                // The loops start at row 1 and column 1 rather than
                                                // at the used area's start, so blank leading rows
                                                // and columns are copied and later removed by
                                                // TrimDataTable.
                                                int rows = dimention.End.Row;
                                                int cols = dimention.End.Column;
                                                dt = new System.Data.DataTable(sheet.Name);
                                                System.Data.DataRow dr = null;
                                                for (int c = 1; c <= cols; c++)
                                                {
                                                    // GUID names are placeholders that keep column names
                                                    // unique until ConvertDataRowToColumn replaces them
                                                    // with the header row.
                                                    dt.Columns.Add(System.Guid.NewGuid().ToString());
                                                }
                                                for (int i = 1; i <= rows; i++)
                                                {
                                                    dr = dt.Rows.Add();
                                                    for (int j = 1; j <= cols; j++)
                                                    {
                                                        // Values are stored as strings; empty cells are
                                                        // assigned null, which the DataRow stores as DBNull.
                                                        dr[(j - 1)] = sheet.Cells[i, j].Value != null ? sheet.Cells[i, j].Value.ToString() : null;
                                                    }
                                                }
                                            }
                                            return dt;
                                        }).FirstOrDefault();
            }

            return this.TrimDataTable(dt);
        }

        /// <summary>
        /// Get excel named range data
        /// </summary>
        /// <param name="namedRange"></param>
        /// <returns></returns>
        public DataTable GetDTByNamedRange(string namedRange)
        {
            DataTable dt = null;
            ExcelWorkbook excelWorkBook = this.XLFile.XLPackage.Workbook;
            // The guard checks worksheets, not names; when no defined name matches, FirstOrDefault
            // yields null.
            if ((excelWorkBook != null) && (excelWorkBook.Worksheets.Count > 0))
            {
                dt = excelWorkBook.Names.Where(p => p.Name.Equals(namedRange, StringComparison.OrdinalIgnoreCase)).Select(range =>
                {
                    dt = new DataTable(range.Name);
                    DataRow dr = null;
                    try
                    {
                        range.ReadSheet();

                        if (range.Value != null)
                        {
                            // EPPlus returns a two-dimensional object array for a multi-cell range
                            // and a single value for one cell; an object[,] has System.Array as
                            // its base type.
                            if (range.Value.GetType().BaseType.Equals(typeof(System.Array)))
                            {
                                object[,] dataitem = (object[,])range.Value;
                                // Upper bounds are zero-based, so adding one gives the counts: a
                                // range of 3 rows by 2 columns has bounds 2 and 1.
                                var rows = dataitem.GetUpperBound(0) + 1;
                                var cols = dataitem.GetUpperBound(1) + 1;
                                for (int c = 0; c < cols; c++)
                                {
                                    dt.Columns.Add(System.Guid.NewGuid().ToString());
                                }

                                for (int i = 0; i < rows; i++)
                                {
                                    dr = dt.Rows.Add();
                                    for (int j = 0; j < cols; j++)
                                    {
                                        dr[j] = dataitem[i, j] != null ? dataitem[i, j].ToString() : null;
                                    }
                                }
                            }
                            else
                            {
                                // A single value becomes the name of the only column, and no rows
                                // are added.
                                dt.Columns.Add(range.Value != null ? range.Value.ToString() : null);
                            }
                        }
                    }
                    catch
                    {
                        // Any failure while reading or copying the range, including the cast
                        // above, is rethrown as a WeltetiaChartsException carrying a localized
                        // message.
                        throw new WeltetiaChartsException(ChartsLocalizationHelper.Settings.GetLocalizedCommonString("Exception_InvalidNamedRnageException"));
                    }
                    return dt;
                }).FirstOrDefault();
            }
            return this.TrimDataTable(dt);
        }

        /// <summary>
        /// Get Excel sheet range data
        /// </summary>
        /// <param name="worksheetName"></param>
        /// <param name="selectionRange"></param>
        /// <returns></returns>
        public DataTable GetDTByRange(string worksheetName, string selectionRange)
        {
            DataTable dt = null;

            ExcelWorkbook excelWorkBook = this.XLFile.XLPackage.Workbook;
            if ((excelWorkBook != null) && (excelWorkBook.Worksheets.Count > 0))
            {
                // exit if named range found.
                dt = excelWorkBook.Names.Where(p => p.Name.Equals(selectionRange, StringComparison.OrdinalIgnoreCase)).Select(selRange =>
                                          {
                                              return GetDTByNamedRange(selRange.Name);
                                          }).FirstOrDefault();
                if (dt != null)
                {
                    return dt;
                }

                dt = excelWorkBook.Worksheets.Where(p => p.Name.Equals(worksheetName, StringComparison.OrdinalIgnoreCase)).
                                        Select(sheet =>
                                        {
                                            try
                                            {
                                                sheet.ReadSheet();
                                            }
                                            catch { } // bad performance while operating streams, avoiding extra streams!
                                            var dimention = sheet.Dimension;
                                            if (dimention != null)
                                            {
                                                // Parse selection range has wildcard range.
                                                selectionRange = ParseWildCardRange(dimention.Address, selectionRange);
                                                var range = sheet.Cells[selectionRange];

                                                // The table is named after the argument, not after
                                                // the sheet's stored name.
                                                dt = new System.Data.DataTable(worksheetName);
                                                System.Data.DataRow dr = null;
                                                if (range.Value != null)
                                                {
                                                    // Same array test as in GetDTByNamedRange, made here
                                                    // on the base type's full name.
                                                    if (range.Value.GetType().BaseType.FullName.Equals("System.Array", StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        object[,] dataitem = (object[,])range.Value;
                                                        int rows = dataitem.GetUpperBound(0) + 1;
                                                        int cols = dataitem.GetUpperBound(1) + 1;
                                                        for (int c = 0; c < cols; c++)
                                                        {
                                                            dt.Columns.Add(System.Guid.NewGuid().ToString());
                                                        }

                                                        for (int i = 0; i < rows; i++)
                                                        {
                                                            dr = dt.Rows.Add();
                                                            for (int j = 0; j < cols; j++)
                                                            {
                                                                dr[j] = dataitem[i, j] != null ? dataitem[i, j].ToString() : null;
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        dt.Columns.Add(range.Value != null ? range.Value.ToString() : null);
                                                    }
                                                }
                                            }
                                            return dt;
                                        }).FirstOrDefault();
            }

            return this.TrimDataTable(dt);
        }

        /// <summary>
        /// Calculate Col name from index
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        private string ColumnIndexToName(int index)
        {
            // 16384 is the highest column index the xlsx format allows.
            if (index <= 0 || index > 16384)
            {
                throw new ArgumentOutOfRangeException(ChartsLocalizationHelper.Settings.GetLocalizedString("Exception_ArgumentOutOfBound"));
            }
            string colName = string.Empty;
            while (index > 0)
            {
                // Subtracting one before each step gives base 26 with no zero digit, so 1 maps to
                // A and 26 to Z. For 28: mod is 1, giving B, and index becomes 1; then mod is 0,
                // giving A, so the result is "AB".
                int mod = (index - 1) % 26;
                index = (index - 1) / 26;

                colName = ((char)('A' + mod)).ToString() + colName;
            }
            return colName;
        }

        /// <summary>
        /// Parse wild card range
        /// </summary>
        /// <param name="dimention">Sheet Used range</param>
        /// <param name="WCSelectionRange">Wild card string</param>
        /// <returns></returns>
        private string ParseWildCardRange(string dimention, string WCSelectionRange)
        {
            // The uppercased string is returned whether or not it holds a wildcard.
            string SelectionRange = WCSelectionRange.ToUpper();
            try
            {
                if (SelectionRange.Contains("*"))
                {
                    string prefix = string.Empty;
                    string sufix = string.Empty;
                    // Text before the first ':' is the prefix, which is never expanded; the suffix
                    // stays empty when there is no ':'.
                    prefix = SelectionRange.Split(':')[0];
                    if (SelectionRange.Split(':').GetUpperBound(0) > 0)
                    {
                        sufix = SelectionRange.Split(':')[1];
                    }
                    string dim = dimention;

                    //No prefix and sufix
                    if (sufix.Equals("*"))
                    {
                        SelectionRange = prefix + ":" + dim.Split(':')[1];
                    }
                    //Has prefix
                    else if (sufix.Substring(sufix.Length - 1, 1).Equals("*"))
                    {
                        // strip all non-numeric characters.
                        string rows = System.Text.RegularExpressions.Regex.Match(dim.Split(':')[1], @"\d+").Value;
                        SelectionRange = prefix + ":" + sufix.Replace("*", rows);
                    }
                    //Has sufix
                    else if (sufix.Substring(0, 1).Equals("*"))
                    {
                        // strip all non_alpha characters.
                        string cols = System.Text.RegularExpressions.Regex.Match(dim.Split(':')[1], @"[A-Za-z]+").Value;
                        SelectionRange = prefix + ":" + sufix.Replace("*", cols);
                    }
                }
                return SelectionRange;
            }
            catch
            {
                // A wildcard only in the prefix, such as "B*", leaves the suffix empty, so the
                // Substring call throws; a single-cell used area makes Split(':')[1] throw. In
                // both cases the uppercased input comes back unchanged.
                return WCSelectionRange.ToUpper();
            }
        }

        /// <summary>
        ///  Remove DBNull DataRecords
        /// </summary>
        /// <param name="sourceDataTable"></param>
        /// <returns></returns>
        private DataTable TrimDataTable(DataTable sourceDataTable)
        {
            // A null table passes straight through.
            if (sourceDataTable != null)
            {
                bool exit = false;
                do
                {
                    if (sourceDataTable.Rows.Count > 0)
                    {
                        // Each pass inspects only the first row and then breaks, since deleting
                        // inside foreach would invalidate the enumerator. The first non-empty row
                        // ends the loop, so only leading empty rows are removed; empty rows
                        // further down stay.
                        foreach (DataRow row in sourceDataTable.Rows)
                        {
                            // A cell counts as empty when it is null or its text is empty, which
                            // also covers DBNull, because its ToString is empty.
                            if (row.ItemArray.All(x => (x == null) || ((x != null) && string.IsNullOrEmpty(x.ToString()))))
                            {
                                // Rows are still in the Added state here, so Delete removes them
                                // at once and the next pass sees the following row.
                                row.Delete();
                                break;
                            }
                            else
                            {
                                exit = true;
                                break;
                            }
                        }
                    }
                    else
                    {
                        exit = true;
                    }
                } while (!exit);

                exit = false;
                do
                {
                    if (sourceDataTable.Columns.Count > 0)
                    {
                        // Leading columns are removed one at a time in the same way; Remove
                        // changes the collection, hence the break.
                        foreach (DataColumn column in sourceDataTable.Columns)
                        {
                            // Unlike the row test, IsNull matches only DBNull cells, so a column
                            // holding empty strings is kept.
                            if (sourceDataTable.Rows.Count > 0 && sourceDataTable.AsEnumerable().All(dr => dr.IsNull(column)))
                            {
                                sourceDataTable.Columns.Remove(column);
                                break;
                            }
                            else
                            {
                                exit = true;
                                break;
                            }
                        }
                    }
                    else
                    {
                        exit = true;
                    }
                } while (!exit);
                // Commits row state, so later Delete calls in ConvertDataRowToColumn mark rows
                // rather than removing them immediately.
                sourceDataTable.AcceptChanges();
                sourceDataTable = this.ConvertDataRowToColumn(sourceDataTable);
            }
            return sourceDataTable;
        }

        /// <summary>
        /// Convert DataRow item to Column
        /// </summary>
        /// <param name="dataTable"></param>
        /// <returns></returns>
        private DataTable ConvertDataRowToColumn(DataTable sourceDataTable)
        {
            // With no rows, the table is returned with its placeholder names.
            if (sourceDataTable.Rows.Count > 0)
            {
                //Storing row values into string array
                string[] columnNames = (from dc in sourceDataTable.Columns.Cast<DataColumn>()
                                        select (string.IsNullOrEmpty(sourceDataTable.Rows[0][dc].ToString().Trim()) ?
                           string.Format("Column{0}", dc.Ordinal.ToString()) : sourceDataTable.Rows[0][dc].ToString().Trim())).ToArray();

                for (int i = 0; i < columnNames.Length; i++)
                {
                    // Each name is compared with all earlier names and, on a match, gets its
                    // one-based position appended: "Year", "Sales", "Sales" becomes "Year",
                    // "Sales", "Sales (Col-3)".
                    for (int j = 0; j < i; j++)
                    {
                        if (columnNames[j] == columnNames[i])
                        {
                            columnNames[i] = string.Format("{0} (Col-{1})", columnNames[j], (i + 1).ToString());
                        }
                    }
                }
                foreach (DataColumn dc in sourceDataTable.Columns)
                {
                    // A DataTable rejects duplicate column names, which the renaming step above
                    // prevents for repeated header texts.
                    dc.ColumnName = columnNames[dc.Ordinal];
                }
                // The header row is Unchanged after the earlier AcceptChanges, so Delete only
                // marks it, and the AcceptChanges that follows removes it.
                sourceDataTable.Rows[0].Delete();
                sourceDataTable.AcceptChanges();
            }
            return sourceDataTable;
        }
    }
}
