/*
 * Embeds a chart in the first worksheet of a spreadsheet. It adds a drawing part and a chart part,
 * anchors a graphic frame between two cells, and fills the chart by dispatching on the current
 * chart type to a builder such as ColumnBarStacketChart or LineInverseChart. The builders replace
 * the chart space and leave empty Title elements, which this method then fills from the stored
 * chart, X axis and Y axis titles through InsertExcelChartTitle. It reads static class state
 * (_currentChartType and the title fields) and sets the two rotate flags before the builder runs.
 * Failures while filling titles are swallowed, so the drawing is still saved.
 */
using System;
using System.Data;
using DataTable = System.Data.DataTable;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Drawing.Spreadsheet;
using DocumentFormat.OpenXml.Drawing.Charts;
using DrawingA = DocumentFormat.OpenXml.Drawing;



namespace Weltetia.Charts.Business.Helpers
{
    internal static partial class ExportFormat
    {

        #region Excel Export Routines
        #region Excel Export Chart Implementation
        // Creates embedded chart in excel based on data table data.
        private static void InsertExcelChart(SpreadsheetDocument spreadsheetDoc, DataTable data,
            ChartAxis[] chartAxis, int startRowId, int startColumnId, int endRowId, int endColumnId)
        {
            // Sheets come from the workbook's sheet list; with none there is nothing to anchor to,
            // so the method returns without changes.
            var sheetCollection =
                spreadsheetDoc.WorkbookPart.Workbook.Descendants<DocumentFormat.OpenXml.Spreadsheet.Sheet>();


            if (sheetCollection.Count() == 0)
                return;

            // Only the first listed sheet receives the chart; its Id is the relationship id of its
            // worksheet part.
            var worksheetPart =
                (WorksheetPart)spreadsheetDoc.WorkbookPart.GetPartById(sheetCollection.First().Id);

            // A new drawing part is added on each call. The worksheet's Drawing element refers to
            // it by relationship id, so that element is appended and saved before the chart is
            // built.
            var drawingsPart = worksheetPart.AddNewPart<DrawingsPart>();

            worksheetPart.Worksheet.Append(new OpenXmlElement[] {
	            new DocumentFormat.OpenXml.Spreadsheet.Drawing
	            {
	                Id = worksheetPart.GetIdOfPart(drawingsPart)
	            }
	        });
            worksheetPart.Worksheet.Save();

            // The chart part belongs to the drawing part, so the chart reference below must use
            // drawingsPart's id for it. The EditingLanguage and empty Chart written here are
            // replaced whole when a builder runs, and remain only if no case matches.
            var chartPart = drawingsPart.AddNewPart<ChartPart>();
            chartPart.ChartSpace = new ChartSpace();
            chartPart.ChartSpace.Append(new OpenXmlElement[]
	        {
	            new EditingLanguage {Val = new StringValue("en-US")}
	        });

            chartPart.ChartSpace.AppendChild<DocumentFormat.OpenXml.Drawing.Charts.Chart>(new DocumentFormat.OpenXml.Drawing.Charts.Chart());

            //Create two cell anchor
            drawingsPart.WorksheetDrawing =
                new DocumentFormat.OpenXml.Drawing.Spreadsheet.WorksheetDrawing();

            // A two-cell anchor stretches the chart between a start cell and an end cell, so its
            // size follows the given row and column ids rather than a fixed extent.
            var twoCellAnchor =
                 drawingsPart.WorksheetDrawing.AppendChild<DocumentFormat.OpenXml.Drawing.Spreadsheet.TwoCellAnchor>(new DocumentFormat.OpenXml.Drawing.Spreadsheet.TwoCellAnchor());

            twoCellAnchor.Append(new OpenXmlElement[]
	        {
	            new DocumentFormat.OpenXml.Drawing.Spreadsheet.FromMarker
	            {
	                // Marker ids are zero-based column and row indexes, and offsets are in EMUs.
	                // The chart therefore starts 1000 EMUs right of and 10000 EMUs below the
	                // top-left corner of the start cell.
	                ColumnId = new DocumentFormat.OpenXml.Drawing.Spreadsheet.ColumnId(startColumnId.ToString()),
	                ColumnOffset = new DocumentFormat.OpenXml.Drawing.Spreadsheet.ColumnOffset("1000"),
	                RowId = new DocumentFormat.OpenXml.Drawing.Spreadsheet.RowId(startRowId.ToString()),
	                RowOffset = new DocumentFormat.OpenXml.Drawing.Spreadsheet.RowOffset("10000")
	            }
	        });

            twoCellAnchor.Append(new OpenXmlElement[]
	        {
	            new DocumentFormat.OpenXml.Drawing.Spreadsheet.ToMarker
	            {
	                // The end edge stops 20000 EMUs above the top of the end row, because the
	                // offset is negative.
	                ColumnId = new DocumentFormat.OpenXml.Drawing.Spreadsheet.ColumnId(endColumnId.ToString()),
	                ColumnOffset = new DocumentFormat.OpenXml.Drawing.Spreadsheet.ColumnOffset("0"),
	                RowId = new DocumentFormat.OpenXml.Drawing.Spreadsheet.RowId(endRowId.ToString()),
	                RowOffset = new DocumentFormat.OpenXml.Drawing.Spreadsheet.RowOffset("-20000")
	            }
	        });


            var graphicFrame = twoCellAnchor.AppendChild(new DocumentFormat.OpenXml.Drawing.Spreadsheet.GraphicFrame
            {
                Macro = ""
            });
            graphicFrame.Append(
            new OpenXmlElement[]
	        {
	            new DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualGraphicFrameProperties(
	                new OpenXmlElement[]
	                {
	                    new DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualDrawingProperties()
	                    {
	                         // The frame's id and name are fixed. Each call adds its own drawing
	                         // part, so they do not repeat within one part.
	                         Id = 2U,
	                        Name = "Chart 1"
	                    },

	                    new DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualGraphicFrameDrawingProperties()
	                }),
	            new DocumentFormat.OpenXml.Drawing.Spreadsheet.Transform(
	                new OpenXmlElement[]
	                {
	                    new DrawingA.Offset()
	                    {
	                        // Offset and extents are zero; the anchor markers, not this transform,
	                        // decide where the frame sits.
	                        X = 0L,
	                        Y = 0L
	                    },

	                    new DrawingA.Extents()
	                    {
	                        Cx = 0L,
	                        Cy = 0L
	                    }
	                }),
	            new DocumentFormat.OpenXml.Drawing.Graphic(new OpenXmlElement[]{

	                new DocumentFormat.OpenXml.Drawing.GraphicData(
	                    new OpenXmlElement[]
	                    {
	                        new ChartReference
	                        {
	                            // The relationship id from drawingsPart to chartPart is what links
	                            // the frame to the chart XML.
	                            Id = drawingsPart.GetIdOfPart(chartPart)
	                        }
	                    })
	                    {
	                        // This namespace URI tells consumers that the graphic data holds a
	                        // chart reference.
	                        Uri = "http://schemas.openxmlformats.org/drawingml/2006/chart"
	                    }
	                })
	        });

            // ClientData closes the anchor, as the schema requires for every anchor.
            twoCellAnchor.Append(new OpenXmlElement[]
	        {
	            new DocumentFormat.OpenXml.Drawing.Spreadsheet.ClientData()
	        });

            // The chart type is lowered before matching, and an unmatched type runs no builder,
            // leaving the placeholder chart. Column, line, area, scatter and bubble types set the
            // X-axis rotate flag, bar types set the Y-axis flag, and pie, doughnut and radar set
            // neither. This method only ever sets the flags to true.
            switch (_currentChartType.ToLower())
            {
                case Column2D:
                    _RotateHorzXAxisTitle = true;
                    // Arguments are columnChart, stacked, _100PStacked and _2D. Example:
                    // StackedBar3D passes false, true, false, false, which gives a horizontal
                    // stacked 3D bar chart. No case here passes true for _100PStacked.
                    ColumnBarStacketChart(ref chartPart, data, chartAxis, true, false, false, true);
                    break;
                case Column3D:
                    _RotateHorzXAxisTitle = true;
                    ColumnBarStacketChart(ref chartPart, data, chartAxis, true, false, false, false);
                    break;
                case Bar2D:
                    _RotateHorzYAxisTitle = true;
                    ColumnBarStacketChart(ref chartPart, data, chartAxis, false, false, false, true);
                    break;
                case Line:
                    _RotateHorzXAxisTitle = true;
                    // The fourth argument is inverse; both line cases pass false, which keeps the
                    // value axis ascending.
                    LineInverseChart(ref chartPart, data, chartAxis, false, true);
                    break;
                case Area2D:
                    _RotateHorzXAxisTitle = true;
                    AreaStackedChart(ref chartPart, data, chartAxis, false, false, false, true);
                    break;
                case Pie2D:
                    PieDaughnutChart(ref chartPart, data, chartAxis, true, true);
                    break;
                case Pie3D:
                    PieDaughnutChart(ref chartPart, data, chartAxis, true, false);
                    break;
                case Doughnut2D:
                    PieDaughnutChart(ref chartPart, data, chartAxis, false, true);
                    break;
                case MSColumn2D:
                    _RotateHorzXAxisTitle = true;
                    ColumnBarStacketChart(ref chartPart, data, chartAxis, true, false, false, true);
                    break;
                case MSColumn3D:
                    _RotateHorzXAxisTitle = true;
                    ColumnBarStacketChart(ref chartPart, data, chartAxis, true, false, false, false);
                    break;
                case MSLine:
                    _RotateHorzXAxisTitle = true;
                    LineInverseChart(ref chartPart, data, chartAxis, false, true);
                    break;
                case MSArea:
                    _RotateHorzXAxisTitle = true;
                    AreaStackedChart(ref chartPart, data, chartAxis, false, false, false, true);
                    break;
                case MSBar2D:
                    _RotateHorzYAxisTitle = true;
                    ColumnBarStacketChart(ref chartPart, data, chartAxis, false, false, false, true);
                    break;
                case MSBar3D:
                    _RotateHorzYAxisTitle = true;
                    ColumnBarStacketChart(ref chartPart, data, chartAxis, false, false, false, false);
                    break;
                case Radar:
                    RadarChart(ref chartPart, data, chartAxis);
                    break;
                case StackedColumn2D:
                    _RotateHorzXAxisTitle = true;
                    ColumnBarStacketChart(ref chartPart, data, chartAxis, true, true, false, true);
                    break;
                case StackedColumn3D:
                    _RotateHorzXAxisTitle = true;
                    ColumnBarStacketChart(ref chartPart, data, chartAxis, true, true, false, false);
                    break;
                case StackedArea2D:
                    _RotateHorzXAxisTitle = true;
                    AreaStackedChart(ref chartPart, data, chartAxis, false, true, false, true);
                    break;
                case StackedBar2D:
                    _RotateHorzYAxisTitle = true;
                    ColumnBarStacketChart(ref chartPart, data, chartAxis, false, true, false, true);
                    break;
                case StackedBar3D:
                    _RotateHorzYAxisTitle = true;
                    ColumnBarStacketChart(ref chartPart, data, chartAxis, false, true, false, false);
                    break;
                case Scatter:
                    _RotateHorzXAxisTitle = true;
                    XYChart(ref chartPart, data, chartAxis, false);
                    break;
                case Bubble:
                    _RotateHorzXAxisTitle = true;
                    XYChart(ref chartPart, data, chartAxis, true);
                    break;
            }

            // The chart title is the chart's first Title descendant, because ColumnBarStacketChart
            // and LineInverseChart append it as the chart's first child. If the chart has no
            // Title, ElementAt throws and the outer catch skips every title.
            try
            {
                //Add the 'Title' and other tags
                //Chart
                InsertExcelChartTitle(
                    chartPart.ChartSpace.Descendants<DocumentFormat.OpenXml.Drawing.Charts.Chart>().ElementAt(0).Descendants<DocumentFormat.OpenXml.Drawing.Charts.Title>().ElementAt(0),
                    _ChartTitle,
                    _ChartSubTitle,
                    true);

                //XAxisTitle
                var catAxis = chartPart.ChartSpace.Descendants<DocumentFormat.OpenXml.Drawing.Charts.Chart>().ElementAt(0).Descendants<PlotArea>().ElementAt(0).Descendants<CategoryAxis>().ElementAt(0);
                // Each axis title has its own try, so a missing axis Title skips only that title.
                // If the plot area has no category axis, ElementAt throws on the line above and
                // the outer catch skips both axis titles.
                try
                {
                    InsertExcelChartTitle(
                        catAxis.Descendants<DocumentFormat.OpenXml.Drawing.Charts.Title>().ElementAt(0),
                        "",
                        _ChartXAxisTitle,
                        _RotateHorzXAxisTitle);
                }
                catch
                {
                    // Nothing special
                }

                //PrimaryYAxisTitle
                var valAxis = chartPart.ChartSpace.Descendants<DocumentFormat.OpenXml.Drawing.Charts.Chart>().ElementAt(0).Descendants<PlotArea>().ElementAt(0).Descendants<ValueAxis>().ElementAt(0);
                // LineInverseChart gives its value axis no Title, so for line charts this lookup
                // throws and the Y axis title is skipped.
                try
                {
                    InsertExcelChartTitle(
                        valAxis.Descendants<DocumentFormat.OpenXml.Drawing.Charts.Title>().ElementAt(0),
                        "",
                        _ChartPrimaryYAxisTitle,
                        _RotateHorzYAxisTitle);
                }
                catch
                {
                    // Nothing special
                }
            }
            catch
            {
                // Nothing special
            }

            // The drawing is saved last, after the chart XML and titles are complete.
            drawingsPart.WorksheetDrawing.Save();
        }
        #endregion



        #endregion
    }
}
