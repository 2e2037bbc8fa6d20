/*
 * Writes a DataTable into the export sheet as a native spreadsheet table. InsertTable finds the
 * worksheet part through the sheet named by _sheetName and adds a table definition whose range
 * covers the header row plus one row per data row. It then appends a header row, the data rows and
 * a styled empty footer row to the sheet data. Header cells hold shared-string indexes, so the
 * shared string part is created last, with one entry per column in column order. The thread-static
 * fields carry one export's settings from Export to the methods that build the workbook.
 */
using System.Linq;
using System;
using System.Data;
using System.Globalization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;


namespace Weltetia.Charts.Business.Helpers
{
    internal static partial class ExportFormat
    {
        #region Private Internals

        private static void InsertTable(SpreadsheetDocument spreadsheetDocument
            , DataTable dt
            , UInt32 startRowIndex
            , UInt32 startColumnIndex
            )
        {
            // The sheet is looked up by name, so CreateWorkbookPart must already have set
            // _sheetName and added the matching Sheet; First throws when no sheet has that name.
            string relationshipId = spreadsheetDocument.WorkbookPart.Workbook.GetFirstChild<Sheets>().Elements<Sheet>().Where(s => s.Name == _sheetName).First().Id.Value;
            WorksheetPart worksheetPart = (WorksheetPart)spreadsheetDocument.WorkbookPart.GetPartById(relationshipId);

            // The fixed relationship id rId1 is the id the TablePart appended below points at, so
            // the two must stay equal.
            TableDefinitionPart tableDefinitionPart = worksheetPart.AddNewPart<TableDefinitionPart>("rId1");

            // The table range runs from the header cell to the last data row. For example, start
            // row 30, start column 2, 3 columns and 5 data rows give column 2 row 30 through
            // column 4 row 35. The footer row built below, row 36, lies outside this range.
            string reference = NumberToColumnName((int)startColumnIndex) + startRowIndex.ToString();
            reference = reference + ":" + NumberToColumnName((int)startColumnIndex + dt.Columns.Count - 1);
            reference = reference + ((int)startRowIndex + dt.Rows.Count).ToString();


            GenerateTablePartContent(tableDefinitionPart, dt, reference);

            TableParts tableParts1 = new TableParts() { Count = (UInt32Value)1U };
            TablePart tablePart1 = new TablePart() { Id = "rId1" };

            tableParts1.Append(tablePart1);
            worksheetPart.Worksheet.Append(tableParts1);

            SheetData sheetData = worksheetPart.Worksheet.Descendants<SheetData>().First();
            string rowSpans = startColumnIndex.ToString() + ":" + (startColumnIndex + dt.Columns.Count - 1).ToString();
            string curCol = string.Empty;
            double n;

            Row row;
            Cell cell;
            CellValue cellValue;

            // Construct header row
            row = new Row() { RowIndex = startRowIndex, Spans = new ListValue<StringValue>() { InnerText = rowSpans }, DyDescent = (DoubleValue)0.25 };

            for (int colInx = 0; colInx < dt.Columns.Count; colInx++)
            {
                curCol = NumberToColumnName((int)startColumnIndex + colInx) + startRowIndex.ToString();
                cell = new Cell() { CellReference = curCol, DataType = CellValues.SharedString, StyleIndex = 4 };

                // Insert cell value
                cellValue = new CellValue();
                // The value is an index into the shared string table, whose item at position
                // colInx is this column's trimmed caption.
                cellValue.Text = colInx.ToString();

                cell.Append(cellValue);
                row.Append(cell);
            }

            sheetData.Append(row);

            // Construct remaining rows
            UInt32 curRow = startRowIndex + 1;


            foreach (DataRow dr in dt.Rows)
            {
                row = new Row() { RowIndex = (uint)curRow, Spans = new ListValue<StringValue>() { InnerText = rowSpans }, DyDescent = (DoubleValue)0.25 };

                for (int colInx = 0; colInx < dt.Columns.Count; colInx++)
                {
                    curCol = NumberToColumnName((int)startColumnIndex + colInx) + curRow.ToString();
                    cell = new Cell() { CellReference = curCol, StyleIndex = 5 };

                    // A value that parses as a double under the current culture becomes a number
                    // cell; anything else, including an empty or DBNull value, becomes a text
                    // cell.
                    if (double.TryParse(dr[colInx].ToString(), out n))
                        cell.DataType = CellValues.Number;
                    else
                        cell.DataType = CellValues.String;

                    // Insert cell value
                    cellValue = new CellValue();
                    // Numbers are rewritten in invariant round-trip form, so the stored text
                    // always uses a period as the decimal separator whatever the request culture;
                    // text cells keep the value's ToString output.
                    cellValue.Text = cell.DataType.Value == CellValues.Number ? n.ToString("R", CultureInfo.InvariantCulture) : dr[colInx].ToString();

                    cell.Append(cellValue);
                    row.Append(cell);
                }

                sheetData.Append(row);
                curRow++;
            }


            // Construct footer row
            row = new Row() { RowIndex = curRow, Spans = new ListValue<StringValue>() { InnerText = rowSpans }, DyDescent = (DoubleValue)0.25 };

            for (int colInx = 0; colInx < dt.Columns.Count; colInx++)
            {
                curCol = NumberToColumnName((int)startColumnIndex + colInx) + curRow.ToString();
                cell = new Cell() { CellReference = curCol, StyleIndex = 9 };

                // Insert cell value
                cellValue = new CellValue();

                cell.Append(cellValue);
                row.Append(cell);
            }

            // The footer row takes the row after the last data row, which curRow already holds.
            // The shared string part added after it must list the captions in the same order as
            // the indexes written into the header cells.
            sheetData.Append(row);

            // Generate the string data
            GenerateSharedStringPartContent(spreadsheetDocument.WorkbookPart.AddNewPart<SharedStringTablePart>("rId6"), dt);
        }

        private static void GenerateTablePartContent(TableDefinitionPart part, DataTable dt, string reference)
        {
            if (dt != null)
            {
                // Without a DataTable the part is left with no Table. The table and its AutoFilter
                // share the same range, which includes the header row.
                part.Table = new Table() { Id = (UInt32Value)1U, Name = "DataTable", DisplayName = "DataTable", Reference = reference, TotalsRowShown = false, AutoFilter = new AutoFilter() { Reference = reference } };


                TableColumns tableColumns1 = new TableColumns() { Count = (UInt32Value)(uint)dt.Columns.Count };

                for (int col = 0; col < dt.Columns.Count; col++)
                {
                    // Column names are the trimmed captions, the same text the header cells show
                    // through the shared strings; ids count from 1.
                    TableColumn tableColumn = new TableColumn() { Id = (UInt32Value)(uint)(col + 1), Name = dt.Columns[col].Caption.Trim().ToString() };
                    tableColumns1.Append(tableColumn);
                }

                TableStyleInfo tableStyleInfo1 = new TableStyleInfo() { Name = "weltetia table", ShowFirstColumn = false, ShowLastColumn = false, ShowRowStripes = true, ShowColumnStripes = false };

                part.Table.Append(tableColumns1);
                part.Table.Append(tableStyleInfo1);
            }
        }

        private static void GenerateSharedStringPartContent(SharedStringTablePart part, DataTable dt)
        {
            if (dt != null)
            {

                // Count and UniqueCount both equal the column count, because each caption is
                // stored once in column order, even when two captions are the same.
                SharedStringTable sharedStringTable1 = new SharedStringTable()
                {
                    Count = (uint)dt.Columns.Count,
                    UniqueCount = (uint)dt.Columns.Count
                };

                for (int col = 0; col < dt.Columns.Count; col++)
                {
                    SharedStringItem sharedStringItem1 = new SharedStringItem();
                    DocumentFormat.OpenXml.Spreadsheet.Text text1 = new DocumentFormat.OpenXml.Spreadsheet.Text();
                    text1.Text = dt.Columns[col].Caption.Trim().ToString();

                    sharedStringItem1.Append(text1);
                    sharedStringTable1.Append(sharedStringItem1);
                }

                part.SharedStringTable = sharedStringTable1;
            }
        }
        #endregion
        // One export's values: each request thread keeps its own.
        [ThreadStatic] private static string _WebPartId = string.Empty;
        [ThreadStatic] private static string _WebPartTitle = string.Empty;
        [ThreadStatic] private static string _PageTitle = string.Empty;
        [ThreadStatic] private static string _PageURL = string.Empty;
        /// <summary>
        /// Not thread-static, so one value is shared by every thread.
        /// </summary>
        private static string _Filters = string.Empty;
        [ThreadStatic] private static string _ChartTitle = string.Empty;
        [ThreadStatic] private static string _ChartSubTitle = string.Empty;
        [ThreadStatic] private static string _ChartXAxisTitle = string.Empty;
        [ThreadStatic] private static string _ChartPrimaryYAxisTitle = string.Empty;
        /// <summary>
        /// Font and size that GetWidth uses to turn caption and title text into column widths;
        /// shared by every thread.
        /// </summary>
        private static string _FontName = "Calibri";
        private static int _FontSize = 11;
        /// <summary>
        /// A [ThreadStatic] initializer runs only on the first thread to touch the class, so on
        /// other threads these fields start as null, false or 0 until assigned.
        /// GetExcelMemoryStream resets this one to 1 and advances it once per header row; after
        /// that it marks the first row of the chart area.
        /// </summary>
        [ThreadStatic] private static int _startRow = 1;
        /// <summary>
        /// Set by CreateWorkbookPart; InsertTable finds the sheet by this name, and chart formulas
        /// quote it.
        /// </summary>
        [ThreadStatic] private static string _sheetName = string.Empty;
        /// <summary>
        /// Set by Export from IsConversionSupported; true selects the native chart and table path,
        /// false the picture path.
        /// </summary>
        [ThreadStatic] private static bool _xlChartSupported = false;
        [ThreadStatic] private static string _currentChartType = string.Empty;
        [ThreadStatic] private static bool _RotateHorzXAxisTitle = true;
        [ThreadStatic] private static bool _RotateHorzYAxisTitle = false;

        /// <summary>
        /// One chart series expressed as sheet formulas. _SeriesName points at a header cell,
        /// _Category and _ColumnName at the X or category range and the value range, and
        /// _ColumnNameZ at bubble sizes. GetExcelMemoryStream fills an array of these in place and
        /// XYChart reads it; fields that are not set stay null.
        /// </summary>
        private struct ChartAxis
        {
            public string _Category;
            public string _SeriesName;
            public string _ColumnName;
            public string _ColumnNameZ;
        }
    }
}
