/*
 * Turns a chart web part's data into an in-memory xlsx workbook. Export stores the request's page,
 * title and chart settings in thread-static fields and decides through IsConversionSupported
 * whether the chart type can be rebuilt as a native spreadsheet chart. For a spreadsheetml content
 * type it runs GetExcelMemoryStream under SharePoint's elevated privileges. That method creates
 * one sheet, sets styles and column widths, writes a three-line header and reserves rows for the
 * chart. It then either records sheet formulas for each series and hands them with the data to the
 * chart and table builders, or writes plain styled cells below a picture of the chart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.IO;
using System.Data;
using System.Drawing;
using System.Web.UI;
using Weltetia.OfficeExporter;
using System.Drawing.Imaging;
using System.Windows.Forms;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Weltetia.Licensing;
using Weltetia.Charts.Business.Builders;
using Weltetia.Charts.Business.Helpers;
using Weltetia.Common.Utils;

namespace Weltetia.Charts.Business.Helpers
{
    internal static partial class ExportFormat
    {               
        #region Variable Decleration

        private const string Column2D = "column2d";
        private const string Column3D = "column3d";
        private const string Bar2D = "bar2d";
        private const string Line = "line";
        private const string Spline = "spline";
        private const string Area2D = "area2d";
        private const string SplineArea = "splinearea";
        private const string Pie2D = "pie2d";
        private const string Pie3D = "pie3d";
        private const string Doughnut2D = "doughnut2d";
        private const string Doughnut3D = "doughnut3d";
        private const string Funnel = "funnel";
        private const string Pyramid = "pyramid";
        private const string Waterfall2D = "waterfall2d";
        private const string Pareto2D = "pareto2d";
        private const string Pareto3D = "pareto3d";
        private const string Kagi = "kagi";

        private const string MSColumn2D = "mscolumn2d";
        private const string MSColumn3D = "mscolumn3d";
        private const string MSLine = "msline";
        private const string MSArea = "msarea";
        private const string MSBar2D = "msbar2d";
        private const string MSBar3D = "msbar3d";
        private const string MSSpline = "msspline";
        private const string MSSplineArea = "mssplinearea";
        private const string LogMSLine = "logmsline";
        private const string LogMSColumn2D = "logmscolumn2d";
        private const string Radar = "radar";
        private const string InverseMSArea = "inversemsarea";
        private const string InverseMSColumn2D = "inversemscolumn2d";
        private const string InverseMSLine = "inversemsline";
        private const string Marimekko = "marimekko";
        private const string ZoomLine = "zoomline";
        private const string StepLine = "stepline";

        private const string StackedColumn2D = "stackedcolumn2d";
        private const string StackedColumn3D = "stackedcolumn3d";
        private const string StackedArea2D = "stackedarea2d";
        private const string StackedBar2D = "stackedbar2d";
        private const string StackedBar3D = "stackedbar3d";

        private const string MSCombi2D = "mscombi2d";
        private const string MSCombi3D = "mscombi3d";
        private const string MSColumnLine3D = "mscolumnline3d";
        private const string MSCombiDY2D = "mscombidy2d";
        private const string MSColumn3DLineDY = "mscolumn3dlinedy";
        private const string StackedColumn3DLineDY = "stackedcolumn3dlinedy";
        private const string StackedColumn2DLine = "stackedcolumn2dline";
        private const string StackedColumn3DLine = "stackedcolumn3dline";

        private const string Scatter = "scatter";
        private const string Bubble = "bubble";


        private const string ScrollColumn2D = "scrollcolumn2d";
        private const string ScrollLine2D = "scrollline2d";
        private const string ScrollArea2D = "scrollarea2d";
        private const string ScrollStackedColumn2D = "scrollstackedcolumn2d";
        private const string ScrollCombi2D = "scrollcombi2d";
        private const string ScrollCombiDY2D = "scrollcombidy2d";

        #endregion

        #region public Methods

        /// <summary>
        /// Any content type that does not contain .spreadsheetml.sheet returns null. The fields
        /// must be set before GetExcelMemoryStream runs, because it reads them instead of taking
        /// parameters; _xlChartSupported decides which path it takes. Chart type names are compared
        /// lowercased, matching the lowercase constants.
        /// </summary>
        public static MemoryStream Export(string Type, DataTable dt, DataTable seriesConfiguration, MemoryStream chartImage, string WebPartId, string PageTitle, string PageURL, string Filters, string CurrentChartType, string ChartTitle, string ChartSubTitle, string XAxisTitle, string PrimaryYAxisTitle, bool RotateHorzXAxisTitle, bool RotateHorzYAxisTitle)
        {
            _WebPartId = WebPartId;
            _PageTitle = PageTitle;
            _PageURL = PageURL;
            _currentChartType = CurrentChartType;
            _ChartTitle = ChartTitle;
            _ChartSubTitle = ChartSubTitle;
            _ChartXAxisTitle = XAxisTitle;
            _ChartPrimaryYAxisTitle = PrimaryYAxisTitle;
            _RotateHorzXAxisTitle = RotateHorzXAxisTitle;
            _RotateHorzYAxisTitle = RotateHorzYAxisTitle;
            _xlChartSupported = IsConversionSupported(_currentChartType);

            MemoryStream finalStream = null;            
            if (Type.Contains(".spreadsheetml.sheet")) 
            {
                // The workbook is built inside the elevated delegate, and the stream reaches the
                // caller through the captured finalStream.
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    finalStream = GetExcelMemoryStream(dt, seriesConfiguration, chartImage);
                });        
            }
            return finalStream;     
        } 

        #endregion

        #region Private Methods

        private static MemoryStream GetExcelMemoryStream(DataTable table, DataTable seriesConfiguration, MemoryStream chartImage)
        {            
            MemoryStream finalStream = new MemoryStream();
            // An empty chart image gives no Image, and later steps fall back to fixed sizes; the
            // finally block disposes the Image.
            Image loImage = chartImage.Length > 0 ? Image.FromStream(chartImage) : null;
            try
            {
                //**DocumentFormat.OpenXml.Packaging.SpreadsheetDocument --Starts
                using (SpreadsheetDocument hsSpreadsheeDocument = SpreadsheetDocument.Create(finalStream, SpreadsheetDocumentType.Workbook , true))
                {                    
                    //**DocumentFormat.OpenXml.Packaging.WorkbookPart --Starts
                    WorkbookPart wbPart = hsSpreadsheeDocument.AddWorkbookPart();
                    _WebPartTitle = SharePointUtils.GetWebPartTitle(_PageURL, _WebPartId);
                    // CreateWorkbookPart sets _sheetName, so it must run before sheetReference is
                    // built and before InsertTable looks the sheet up.
                    CreateWorkbookPart(wbPart, _WebPartTitle);
                    // The sheet as chart formulas quote it: an apostrophe in its name is doubled.
                    string sheetReference = "'" + _sheetName.Replace("'", "''") + "'!$";
                    //**DocumentFormat.OpenXml.Packaging.WorkbookPart --Ends

                    //**DocumentFormat.OpenXml.Packaging.WorkbookStylesPart --Starts
                    WorkbookStylesPart wbstylesPart = wbPart.AddNewPart<WorkbookStylesPart>();                    
                    // Style index numbers used in the cells below refer to the cell formats of
                    // this stylesheet.
                    wbstylesPart.Stylesheet = CreateStylesheet();
                    wbstylesPart.Stylesheet.Save();
                    //*****DocumentFormat.OpenXml.Packaging.WorkbookStylesPart --Ends

                    //**DocumentFormat.OpenXml.Packaging.WorksheetPart --Starts                   
                    uint rowCellsCount = 0;
                    Worksheet worksheet = new Worksheet();
                    // Ignorable x14ac works only because the mc and x14ac namespace declarations
                    // are added next.
                    worksheet.MCAttributes = new MarkupCompatibilityAttributes() { Ignorable = "x14ac" };
                    //***DocumentFormat.OpenXml.Spreadsheet.Worksheet --Starts 
                    DocumentFormat.OpenXml.Spreadsheet.Worksheet workSheet = worksheet;
                    workSheet.AddNamespaceDeclaration("r", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");                     
                    workSheet.AddNamespaceDeclaration("mc", "http://schemas.openxmlformats.org/markup-compatibility/2006"); 
                    workSheet.AddNamespaceDeclaration("x14ac", "http://schemas.microsoft.com/office/spreadsheetml/2009/9/ac");



                    IEnumerable<Sheet> sheets =  hsSpreadsheeDocument.WorkbookPart.Workbook.Descendants<Sheet>();                    
                    WorksheetPart worksheetPart;                      
                    // The workbook just created holds one sheet with id rId101, so the else branch
                    // runs and the worksheet part gets rId101, the relationship that sheet names.
                    if (sheets.Count() == 0)
                    {                    
                        worksheetPart = wbPart.AddNewPart<WorksheetPart>("rId101");
                    }
                    else
                    {                        
                        worksheetPart = wbPart.AddNewPart<WorksheetPart>(sheets.First().Id);
                    }
                    worksheetPart.Worksheet = workSheet;

                    DocumentFormat.OpenXml.Spreadsheet.SheetViews sheetViews = new DocumentFormat.OpenXml.Spreadsheet.SheetViews();
                    DocumentFormat.OpenXml.Spreadsheet.SheetView sheetView = new DocumentFormat.OpenXml.Spreadsheet.SheetView() { WorkbookViewId = (UInt32Value)0U };
                    // Grid lines and row and column headings are hidden on the sheet.
                    sheetView.ShowGridLines = new BooleanValue(false);
                    sheetView.ShowRowColHeaders = new BooleanValue(false);

                    //***DocumentFormat.OpenXml.Spreadsheet.SheetView --Ends 
                    sheetViews.Append(sheetView);
                    // The sheet views are appended before SetColumnWidth adds the columns element,
                    // keeping the worksheet's required order: views, columns, then sheet data.
                    workSheet.Append(sheetViews);                    
                    
                    // First every column from 1 to 16384, the sheet's last column, gets width 9.
                    // Each later call carves its column off the front of that range, so column 1
                    // becomes its own entry and the range shrinks to start at column 2.
                    SetColumnWidth(workSheet, 1, 16384, 9, 5);
                    SetColumnWidth(workSheet, 1, 1, GetWidth(_FontName, _FontSize, "A"), 5);
                    //Calculate the column width
                    string sb = string.Empty;
                    {
                        if (table != null)
                        {
                        
                            for (int iColumn = 1; iColumn <= table.Columns.Count; iColumn++)
                            {
                                // Each data column gets the caption's measured width plus 3 and
                                // sits one sheet column to the right, since sheet column 1 is a
                                // margin; data column 1 goes to sheet column 2. Each width is also
                                // added to sb followed by a comma, for the merge below.
                                double columnWidth = GetWidth(_FontName, _FontSize, table.Columns[iColumn - 1].Caption.ToString()) + 3;
                                sb += columnWidth.ToString() + ",";

                                SetColumnWidth(workSheet, (uint)(iColumn + 1), (uint)(iColumn + 1), columnWidth, 5);                            
                            }
                        }
                    }
                    //***DocumentFormat.OpenXml.Spreadsheet.Columns --Ends 

                    // Constructing header  

                    string PageLabelCell = "";

                    DocumentFormat.OpenXml.Spreadsheet.SheetViews sheetViews2 = new DocumentFormat.OpenXml.Spreadsheet.SheetViews();
                    DocumentFormat.OpenXml.Spreadsheet.SheetView sheetView2 = new DocumentFormat.OpenXml.Spreadsheet.SheetView() { WorkbookViewId = (UInt32Value)1U };
                    DocumentFormat.OpenXml.Spreadsheet.Selection selection3 = new DocumentFormat.OpenXml.Spreadsheet.Selection() { ActiveCell = "A1" };

                    sheetView2.Append(selection3);
                    sheetViews2.Append(sheetView2);
                    DocumentFormat.OpenXml.Spreadsheet.SheetData sheetData1 = new DocumentFormat.OpenXml.Spreadsheet.SheetData();                    

                    // Header rows: row 1 holds the chart title, row 2 the export time, row 3 the
                    // page title, which becomes a link when a URL is given, and row 4 stays blank.
                    // Labels go in column 2 and values in column 3.
                    _startRow = 1;
                    ApplyRowStyle((uint)_startRow, sheetData1, 2);                    
                    UpdateCellValue((uint)_startRow, NumberToColumnName(2) + _startRow.ToString(), sheetData1, "Chart:", 7);
                    UpdateCellValue((uint)_startRow, NumberToColumnName(3) + _startRow.ToString(), sheetData1, SharePointUtils.GetWebPartTitle(_PageURL, _WebPartId), 1);

                    _startRow++;
                    ApplyRowStyle((uint)_startRow, sheetData1, 2);
                    UpdateCellValue((uint)_startRow, NumberToColumnName(2) + _startRow.ToString(), sheetData1, "Date:", 7);
                    UpdateCellValue((uint)_startRow, NumberToColumnName(3) + _startRow.ToString(), sheetData1, DateTime.Now.ToString("dddd, MMMM dd, yyyy - h:mm tt"), 7);
                    
                    //Add Header
                    _startRow++;
                    ApplyRowStyle((uint)_startRow, sheetData1, 2);                    
                    // Kept so that the hyperlink and the merge below target the page title cell,
                    // column 3 of row 3.
                    PageLabelCell = NumberToColumnName(3) + _startRow.ToString();
                    UpdateCellValue((uint)_startRow, NumberToColumnName(2) + _startRow.ToString(), sheetData1, "Page:", 7);
                    UpdateCellValue((uint)_startRow, NumberToColumnName(3) + _startRow.ToString(), sheetData1, _PageTitle, (uint)(_PageURL.Length > 0 ? 8 : 7));                   


                    _startRow++;
                    ApplyRowStyle((uint)_startRow, sheetData1, 2);

                    // _startRow is now 5, the first row of the chart area, and it does not change
                    // again, so the chart builders receive 4 as their start row.
                    _startRow++;
                    if (loImage != null)
                    {                    
                        int imageWidth = Convert.ToInt32((loImage.Width * 72) / loImage.HorizontalResolution);
                    }
                    // Image height in points is pixels times 72 over the vertical dpi: 447 pixels
                    // at 96 dpi give 335.25, rounded to 335. Without an image, 335 is used.
                    int imageHeight = loImage != null ? Convert.ToInt32((loImage.Height * 72) / loImage.VerticalResolution) : 335;

                    #region CHARTS
                    int dataRow = 0;
                    int dataEndRow = 0;
                    // For native charts the chart area ends at a fixed row 21. For a picture it
                    // follows the height: 335 / 15.12 = 22.16, which Convert.ToInt32 rounds to 22,
                    // plus 1 gives 23. Four rows are then added, giving 25 or 27.
                    if (_xlChartSupported)
                    {
                        dataRow = 21;
                    }
                    else
                    {
                        dataRow = Convert.ToInt32(imageHeight / 15.12) + 1;
                    }
                    dataRow = dataRow + 4;
                    for (int i = _startRow; i <= dataRow; i++)
                    {
                        ApplyRowStyle((uint)i, sheetData1, 0);
                    }
                    // After the styled chart rows, one row gets style 3 and the next becomes the
                    // data header row: row 27 in the native case, row 29 for a 335-point picture.
                    dataRow = dataRow + 1;
                    ApplyRowStyle((uint)dataRow, sheetData1, 3);
                    dataRow = dataRow + 1;
                    if (!_xlChartSupported)
                        ApplyRowStyle((uint)dataRow, sheetData1, 5);

        
                    // Axis entries are made only on the native path, sized to the larger of the
                    // data and series configuration column counts; seriesConfiguration is read
                    // only on that path.
                    ChartAxis[] hsAxisValue = new ChartAxis[0];
                    int columncount = 0;
                    if (table != null)
                    {
                        columncount = table.Columns.Count;

                        if (_xlChartSupported)
                        {
                            Array.Resize(ref hsAxisValue, table.Columns.Count);

                            if (table.Columns.Count < seriesConfiguration.Columns.Count)
                            {
                                Array.Resize(ref hsAxisValue, seriesConfiguration.Columns.Count);
                                columncount = seriesConfiguration.Columns.Count;
                            }
                        }
                    
                        for (int iColumn = 1; iColumn <= columncount; iColumn++)
                        {
                            if (_xlChartSupported)
                            {
                                int ColumnIndex = 0;
                                // For scatter and bubble, entry iColumn draws on configuration
                                // column iColumn from 1 up, so entry 0 stays empty; that is the
                                // entry XYChart skips. Other chart types fill entry iColumn - 1
                                // from configuration column iColumn - 1.
                                if (_currentChartType.ToLower() == Scatter || _currentChartType.ToLower() == Bubble)
                                {
                                    if (iColumn < hsAxisValue.Length)
                                    {                                       
                                        if (GetColumnIndex(table, seriesConfiguration, 0, iColumn, 0, out ColumnIndex))
                                        {
                                            // Series names point at the header cell of the matched
                                            // column. GetColumnIndex returns a 1-based position,
                                            // and adding 1 gives the sheet column, because data
                                            // starts in sheet column 2.
                                            hsAxisValue[iColumn]._SeriesName = sheetReference + NumberToColumnName(ColumnIndex + 1) + "$" + dataRow;
                                        }
                                    }
                                }
                                else
                                {
                                    if (GetColumnIndex(table, seriesConfiguration, 0, iColumn - 1, 0, out ColumnIndex))
                                    {
                                        hsAxisValue[iColumn - 1]._SeriesName = sheetReference + NumberToColumnName(ColumnIndex + 1) + "$" + dataRow;
                                    }
                                }
                            }
                            else
                            {
                                // On the picture path the captions are written directly as header
                                // cells with style 4.
                                UpdateCellValue((uint)dataRow, NumberToColumnName(iColumn + 1) + dataRow.ToString(), sheetData1, table.Columns[iColumn - 1].Caption.ToString(), 4);
                            }
                        }
                    }
                    // The header row number, later used as the table's start row.
                    rowCellsCount = (uint)dataRow;
                    if (table != null)
                    {
                        dataRow = dataRow + 1;
                        int endRow = 1;
                        columncount = table.Columns.Count;

                        if (_xlChartSupported && table.Columns.Count < seriesConfiguration.Columns.Count)
                        {
                            columncount = seriesConfiguration.Columns.Count;
                        }
                        // On the native path only the first pass records the range formulas, and
                        // then the loop breaks; InsertTable writes the cells. On the picture path
                        // every value is written, the last row with style 6 and the others with
                        // style 5.
                        foreach (DataRow dr in table.Rows)
                        {
                            for (int iColumn = 1; iColumn <= columncount; iColumn++)
                            {
                                if (_xlChartSupported)
                                {
                                    if (endRow == 1)
                                    {
                                        int ColumnIndex = 0;
                                        if (_currentChartType.ToLower() == Scatter || _currentChartType.ToLower() == Bubble)
                                        {
                                            if (iColumn < hsAxisValue.Length)
                                            {
                                                // Configuration parts for scatter and bubble: part 1
                                                // names the X column, part 0 the Y column and part 2
                                                // the bubble size column. Each range runs from the
                                                // first data row for Rows.Count rows; a header at
                                                // row 27 and 5 rows give rows 28 to 32.
                                                if (GetColumnIndex(table, seriesConfiguration, 0, iColumn, 1, out ColumnIndex))
                                                {
                                                    hsAxisValue[iColumn]._Category = sheetReference + NumberToColumnName(ColumnIndex + 1) + "$" + dataRow.ToString() + ":$" + NumberToColumnName(ColumnIndex + 1) + "$" + (dataRow + table.Rows.Count - 1).ToString();
                                                }
                                                if (GetColumnIndex(table, seriesConfiguration, 0, iColumn, 0, out ColumnIndex))
                                                {
                                                    hsAxisValue[iColumn]._ColumnName = sheetReference + NumberToColumnName(ColumnIndex + 1) + "$" + dataRow.ToString() + ":$" + NumberToColumnName(ColumnIndex + 1) + "$" + (dataRow + table.Rows.Count - 1).ToString();
                                                }
                                                if (GetColumnIndex(table, seriesConfiguration, 0, iColumn, 2, out ColumnIndex))
                                                {
                                                    hsAxisValue[iColumn]._ColumnNameZ = sheetReference + NumberToColumnName(ColumnIndex + 1) + "$" + dataRow.ToString() + ":$" + NumberToColumnName(ColumnIndex + 1) + "$" + (dataRow + table.Rows.Count - 1).ToString();
                                                }
                                            }
                                        }
                                        else
                                        {
                                            if (GetColumnIndex(table, seriesConfiguration, 0, iColumn - 1, 0, out ColumnIndex))
                                            {
                                                // The first configured column supplies the category
                                                // range. Later entries copy the previous entry's
                                                // category, which leads back to entry 0, and take
                                                // their own value range.
                                                if ((iColumn - 1) == 0)
                                                {
                                                    hsAxisValue[iColumn - 1]._Category = sheetReference + NumberToColumnName(ColumnIndex + 1) + "$" + dataRow.ToString() + ":$" + NumberToColumnName(ColumnIndex + 1) + "$" + (dataRow + table.Rows.Count - 1).ToString();
                                                }
                                                else
                                                {
                                                    hsAxisValue[iColumn - 1]._Category = hsAxisValue[(iColumn - 1) - 1]._Category;                                                    
                                                    hsAxisValue[iColumn - 1]._ColumnName = sheetReference + NumberToColumnName(ColumnIndex + 1) + "$" + dataRow.ToString() + ":$" + NumberToColumnName(ColumnIndex + 1) + "$" + (dataRow + table.Rows.Count - 1).ToString();
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    UpdateCellValue((uint)dataRow, NumberToColumnName(iColumn + 1) + dataRow.ToString(), sheetData1, dr[iColumn - 1].ToString(), (uint)(endRow != table.Rows.Count ? 5 : 6));
                                }
                            }//End for
                            if (_xlChartSupported)
                            {
                                break;
                            }
                            dataRow++;
                            endRow++;                            
                        }
                        dataEndRow = dataRow;
                    }

                    #endregion                    

                    workSheet.Append(sheetData1);

                    #region ADD PageURL
                    // With a URL, the page title cell becomes a link and is merged rightward
                    // across enough columns to cover its measured width.
                    if (_PageURL.Length > 0)
                    {
                        AddHyperlink(worksheetPart, PageLabelCell, "PageTitle", _PageURL);

                        double headerWidth = GetWidth(_FontName, _FontSize, _PageTitle);
                        // Two estimates of the columns the title needs are compared and the larger
                        // wins: the title width divided by 8.29 and rounded, and the count from
                        // summing data column widths until the sum passes the title width. A width
                        // of 20 gives 2.41, rounded to 2. Widths 13.13 and 10 give a count of 2,
                        // since 23.13 is the first sum over 20. The merge then runs from column 3
                        // to column 4 of row 3.
                        double blankColumnCount = (double)(headerWidth / 8.29);
                        blankColumnCount = Math.Round((double)(decimal.Round((decimal)blankColumnCount)));
                        if (sb.Length > 0)
                        {
                            double columnsWidth = 0d;
                            int columnCount = 1;
                            foreach (string columnWidth in sb.Split(','))
                            {
                                // The trailing comma in sb leaves an empty last entry, which is
                                // read as 0.
                                columnsWidth = columnsWidth + Convert.ToDouble(columnWidth.Length > 0 ? columnWidth : "0");
                                if (columnsWidth > headerWidth)
                                {
                                    break;
                                }
                                columnCount++;
                            }
                            if (columnCount > blankColumnCount)
                            {
                                blankColumnCount = columnCount;
                            }
                        }
                        MergeTwoCells(workSheet, PageLabelCell, NumberToColumnName(2 + Convert.ToInt32(blankColumnCount)) + "3");
                    }
                    #endregion

                    #region Chart Insert
                    if (_xlChartSupported)
                    {
                        // The native chart and the data table are added only when there is data;
                        // the table starts at the header row in sheet column 2.
                        if (table != null)
                        {
                        InsertExcelChart(hsSpreadsheeDocument, table, hsAxisValue, _startRow - 1 , 0, (int)rowCellsCount - 2, 15);
                            InsertTable(hsSpreadsheeDocument, table, rowCellsCount, 2);
                        }
                    }
                    else
                    {                        
                        // Without an image, the picture call gets 1123 by 447 pixels at 96 dpi.
                        InsertChartImage(worksheetPart, chartImage, _startRow - 1, 0, loImage != null ? loImage.Width : 1123, loImage != null ? loImage.Height : 447, loImage != null ? (int)loImage.HorizontalResolution : 96, loImage != null ? (int)loImage.VerticalResolution : 96);                        
                    }

                    #endregion

                    SetPackageProperties(hsSpreadsheeDocument);
                    // The workbook is saved before the using block disposes the document, which
                    // writes the package into finalStream.
                    wbPart.Workbook.Save();
                    
                }
            }
            finally
            {
                if (loImage != null)
                {
                    loImage.Dispose();
                }
            }
            return finalStream;
        }

        /// <summary>
        /// Reads cell [row][column] of table2, splits it at line breaks, takes the part at index,
        /// then trims and lowercases it. It looks for a column of table1 whose trimmed caption
        /// matches regardless of case. A match returns true with its 1-based position. Any failure,
        /// such as a missing row, column or part, or no match at all, ends in the catch and returns
        /// false with -1.
        /// </summary>
        private static bool GetColumnIndex(DataTable table1, DataTable table2, int row, int column, int index, out int outvalue)
        {
            try
            {
                string data = table2.Rows[row][column].ToString().Split('\n')[index].ToString().Trim().ToLower();

                outvalue = -1;
                for (int iColumn = 0; iColumn <= table1.Columns.Count; iColumn++)
                {
                    if (data == table1.Columns[iColumn].Caption.Trim().ToLower())
                    {
                        outvalue = iColumn + 1;
                        return true;
                    }
                }            
            }
            catch { }
            outvalue = -1;
            return false;
        }

        //This function checks whether the Chart Type is supported from formated excel chart (xlChart)
        //or if the chart has to be treated as image
        private static bool IsConversionSupported(string chartName)
        {
            // A null name throws here. Types not listed, such as spline or funnel, give false and
            // are exported as a picture.
            string ChartType = chartName.ToLower();

            switch (ChartType)
            {


                case Column2D:
                case Column3D:
                case Bar2D:
                case Line:
                case Area2D:
                case Pie2D:
                case Pie3D:
                case Doughnut2D:

                case MSBar2D:
                case MSBar3D:
                case Radar:
                case MSColumn2D:
                case MSColumn3D:
                case MSLine:
                case MSArea:
    


                case StackedColumn2D:
                case StackedColumn3D:
                case StackedArea2D:
                case StackedBar2D:
                case StackedBar3D:


                case Scatter:
                case Bubble:

                    return true;
            }

            return false;
        }       
        private static void CreateWorkbookPart(WorkbookPart workbookPart, string sheetname)
        {
            Workbook workbook = new Workbook();
            Sheets sheets = new Sheets();

            // Characters not allowed in sheet names are removed, then spaces and apostrophes are
            // trimmed from both ends, and an empty result becomes Chart. Names over 27 characters
            // are cut to 27 plus an ellipsis, 30 in all, under the 31-character limit for sheet
            // names.
            sheetname = RemoveInvalidChar(sheetname).Trim().Trim('\'');
            _sheetName = sheetname.Length > 0 ? sheetname : "Chart";
            if (_sheetName.Length > 27)
            {
                _sheetName = _sheetName.Substring(0, 27) + "...";
            }
            // Sheet id 101 and relationship rId101 here must match the id the worksheet part is
            // added with.
            Sheet sheet1 = new Sheet() { Name = _sheetName, SheetId = (UInt32Value)Convert.ToUInt32(101), Id = "rId101" };
            sheets.Append(sheet1);
            CalculationProperties calculationProperties1 = new CalculationProperties() { CalculationId = (UInt32Value)123456U };
            workbook.Append(sheets);
            workbook.Append(calculationProperties1);

            workbookPart.Workbook = workbook;
        }
        private static string RemoveInvalidChar(string sheetname)
        {
            // Splitting on the forbidden characters and joining the pieces drops them, so Sales:
            // Q1/Q2 becomes Sales Q1Q2. A null name throws and gives Chart.
            char[] illegalchars = { '<', '>', '*', '?', '"', '|', ':', '/','\\','[',']' };
            try 
	        {	 
                return String.Join("", sheetname.Split(illegalchars, StringSplitOptions.RemoveEmptyEntries));
            }
	        catch (Exception)
	        {
                return "Chart";
	        }
        }
        private static double GetWidth(string font, int fontSize, string text)
        {
            System.Drawing.Font stringFont = new System.Drawing.Font(font, fontSize);
            double width = GetWidth(stringFont, text);
            stringFont.Dispose();
            return width;       
        }
        private static double GetWidth(System.Drawing.Font stringFont, string text)
        {
            try
            {
                text = text.Trim();
                if (text.Length == 0)
                {
                    return 15;
                }
                Size constraintSize = TextRenderer.MeasureText(text, stringFont);
                // Pixel width becomes a column width as ((px / 7) * 256 - 18) / 256 + 0.2, rounded
                // to 2 places: 70 pixels give 9.93 + 0.2 = 10.13. Empty or blank text, or a
                // failure while measuring, gives 15.
                return (double)(decimal.Round((decimal)(((constraintSize.Width / 7d) * 256d - 18d) / 256d) + 0.2m, 2));
            }
            catch (Exception)
            {                
                return 15;
            }
        }
        private static void SetColumnWidth(Worksheet worksheet, uint StartColumnIndex, uint EndColumnIndex, double ColumnWidth, UInt32Value styleIndex)
        {
            // One columns element, its ranges apart: a width set later is cut out of the range it starts.
            Columns cols = worksheet.GetFirstChild<Columns>() ?? worksheet.AppendChild(new Columns());
            // The range to split is the one that starts at this start column and reaches past its
            // end. After the first call sets 1 to 16384, a call for 1 to 1 turns that range into 2
            // to 16384 and inserts the new entry before it. Calls must therefore go left to right
            // without gaps; otherwise no range matches and the new entry is appended at the end.
            Column rest = cols.Elements<Column>().FirstOrDefault(c => c.Min.Value == StartColumnIndex && c.Max.Value > EndColumnIndex);
            Column column = new Column
            {
                Min = StartColumnIndex,
                Max = EndColumnIndex,
                Width = ColumnWidth,
                CustomWidth = true,
                BestFit = true,
                Style = styleIndex
            };

            if (rest != null)
            {
                rest.Min = EndColumnIndex + 1;
                cols.InsertBefore(column, rest);
            }
            else
            {
                cols.Append(column);
            }
        }
        #endregion
    }
    
}
