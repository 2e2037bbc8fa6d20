/*
 * Builds the chart XML for scatter and bubble exports into a given chart part. Each ChartAxis
 * entry becomes one series whose name, X values, Y values and, for bubbles, sizes are sheet
 * formulas prepared by GetExcelMemoryStream, so the chart reads its numbers from the table on the
 * sheet rather than holding them. The plot area gets the scatter or bubble group, then two value
 * axes that cross each other by id. A legend at the bottom follows, and the finished chart goes
 * into a fresh ChartSpace.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing.Charts;
using DocumentFormat.OpenXml.Packaging;
using System;
using System.Data;
using DataTable = System.Data.DataTable;
using Index = DocumentFormat.OpenXml.Drawing.Charts.Index;

namespace Weltetia.Charts.Business.Helpers
{
    internal static partial class ExportFormat
    {
        /// <summary>
        /// Replaces the part's ChartSpace with a new one. When bubble is true, a bubble group with
        /// a size range per series is built; otherwise a scatter group with line style. With data
        /// null no series are added, but the axes and legend still are.
        /// </summary>
        private static void XYChart(ref ChartPart chartPart, DataTable data, ChartAxis[] chartAxis, bool bubble)
        {
            chartPart.ChartSpace = new ChartSpace();
            var chart = new Chart();
            Title title = new Title();
            var view3D = new View3D();
            RightAngleAxes rightAngleAxes = new RightAngleAxes { Val = true };
            PlotArea plotArea = new PlotArea();
            EditingLanguage editingLanguage = new EditingLanguage() { Val = "en-US" };

            view3D.Append(rightAngleAxes);
            // These locals are given new instances wherever they are used, because an Open XML
            // element that already has a parent cannot be appended a second time.
            ChartShapeProperties chartShapeProperties = null;
            DocumentFormat.OpenXml.Drawing.Outline outline = null;
            ScatterChart scatterChart = null;
            BubbleChart bubbleChart = null;

            if (bubble)
            {
                bubbleChart = new BubbleChart();
                bubbleChart.Append(new OpenXmlElement[] 
                                      {
                                          new VaryColors() {Val = true}
                                      });
            }
            else
            {
                // Children of each chart group follow the schema sequence: style, vary colors,
                // series, data labels, then axis ids. They are appended in that order.
                scatterChart = new ScatterChart();
                var scatterStyle = new ScatterStyle { Val = ScatterStyleValues.Line };
                scatterChart.Append(scatterStyle);
                scatterChart.Append(new OpenXmlElement[] 
                                          { 
                                              new VaryColors() {Val = true}
                                          });
            }
            if (data != null)
            {
                // i numbers series from 0 for Index and Order independently of j, so starting j at
                // 1 leaves no gap in the numbering.
                uint i = 0;
                // The two checks leave lastCount equal to chartAxis.Length in every case: 5
                // columns with 3 entries give 3, and 2 columns with 3 entries also give 3.
                int lastCount = data.Columns.Count;
                if (data.Columns.Count < chartAxis.Length)
                    lastCount = chartAxis.Length;

                if (lastCount > chartAxis.Length)
                    lastCount = chartAxis.Length;

                // When there is more than one entry, entry 0 is skipped. This matches
                // GetExcelMemoryStream, which fills scatter and bubble entries from index 1. With
                // 3 entries, entries 1 and 2 become series 0 and 1; a single entry is used as it
                // is.
                for (int j = lastCount > 1 ? 1 : 0; j <= lastCount - 1; j++)
                {
                    SeriesText seriesText = new SeriesText();

                    seriesText.StringReference = new StringReference()
                    { Formula = new Formula(chartAxis[j]._SeriesName) };

                    XValues xvalues = new XValues();

                    // X values are a string reference over the range stored in _Category.
                    xvalues.StringReference = new StringReference()
                    { Formula = new Formula(chartAxis[j]._Category) };

                    YValues yvalues = new YValues();

                    yvalues.NumberReference = new NumberReference()
                    { Formula = new Formula(chartAxis[j]._ColumnName) };

                    if (bubble)
                    {
                        BubbleSize bubbleSize = new BubbleSize();

                        bubbleSize.NumberReference = new NumberReference()
                        { Formula = new Formula(chartAxis[j]._ColumnNameZ) };

                        // Bubble series children go idx, order, tx, xVal, yVal, bubbleSize, then
                        // bubble3D, the order that this constructor call and the Append below
                        // keep.
                        var bubbleChartSeries = bubbleChart.AppendChild(new BubbleChartSeries(
                                                       new Index() { Val = new DocumentFormat.OpenXml.UInt32Value(i) },
                                                       new Order() { Val = new DocumentFormat.OpenXml.UInt32Value(i) },
                                                       seriesText, xvalues, yvalues, bubbleSize)
                                                );

                        bubbleChartSeries.Append(new OpenXmlElement[] 
                                                {
                                                    new Bubble3D() {Val = DocumentFormat.OpenXml.BooleanValue.FromBoolean(true) }
                                                });
                    }
                    else
                    {
                        // Each scatter series gets its own outline with no fill, which hides the
                        // line drawn between its points.
                        chartShapeProperties = new ChartShapeProperties();
                        outline = new DocumentFormat.OpenXml.Drawing.Outline();
                        var fill = new DocumentFormat.OpenXml.Drawing.NoFill();
                        outline.Append(fill);
                        chartShapeProperties.Append(outline);

                        //For each data series, create a new ScatterChartSeries.  
                        var scatterChartSeries = scatterChart.AppendChild<ScatterChartSeries>(new ScatterChartSeries(
                                                new Index() { Val = new DocumentFormat.OpenXml.UInt32Value(i) },
                                                new Order() { Val = new DocumentFormat.OpenXml.UInt32Value(i) },
                                                seriesText, chartShapeProperties, xvalues, yvalues)
                                                );
                    }
                    i++;
                }
            }

            AxisId axId = null;
            Scaling scaling = null;
            Orientation orientation = null;
            AxisPosition axisPosition = null;
            TickLabelPosition tickLabelPosition = null;
            CrossingAxis crossingAxis = null;
            Crosses crosses = null;
            // X axis: id 74774400 at the bottom, with an empty title element; its CrossingAxis
            // names the Y axis id 74775936.
            ValueAxis valueAxis = new ValueAxis();

            axId = new AxisId() { Val = 74774400 };
            scaling = new Scaling();
            orientation = new Orientation() { Val = OrientationValues.MinMax };
            scaling.Append(orientation);
            axisPosition = new AxisPosition() { Val = AxisPositionValues.Bottom };
            tickLabelPosition = new TickLabelPosition() { Val = TickLabelPositionValues.NextTo };
            crossingAxis = new CrossingAxis() { Val = 74775936 };
            crosses = new Crosses() { Val = CrossesValues.AutoZero };
            CrossBetween crossBetween = new CrossBetween() { Val = CrossBetweenValues.MidpointCategory };
            valueAxis.Append(new OpenXmlElement[] { axId });
            valueAxis.Append(new OpenXmlElement[] { scaling });
            valueAxis.Append(new OpenXmlElement[] { axisPosition });
            valueAxis.Append(new OpenXmlElement[] { new DocumentFormat.OpenXml.Drawing.Charts.Title() });
            valueAxis.Append(new OpenXmlElement[] { tickLabelPosition });
            valueAxis.Append(new OpenXmlElement[] { crossingAxis });
            valueAxis.Append(new OpenXmlElement[] { crosses });
            valueAxis.Append(new OpenXmlElement[] { crossBetween });

            // Y axis: id 74775936 at the left, with major gridlines and a General number format
            // linked to the source cells; it crosses the X axis id. Both ids also appear as the
            // group's AxisId children below, and every use must match for the axes to bind to the
            // series.
            ValueAxis valueAxis2 = new ValueAxis();
            axId = new AxisId() { Val = 74775936 };
            scaling = new Scaling();
            orientation = new Orientation() { Val = OrientationValues.MinMax };
            scaling.Append(orientation);
            axisPosition = new AxisPosition() { Val = AxisPositionValues.Left };
            MajorGridlines majorGridLines = new MajorGridlines();
            NumberingFormat numberingFormat = new NumberingFormat() { FormatCode = "General", SourceLinked = true };
            tickLabelPosition = new TickLabelPosition() { Val = TickLabelPositionValues.NextTo };
            var crossingAxis1 = new CrossingAxis() { Val = 74774400 };
            var crosses1 = new Crosses() { Val = CrossesValues.AutoZero };
            var crossBetween1 = new CrossBetween() { Val = CrossBetweenValues.MidpointCategory };

            valueAxis2.Append(new OpenXmlElement[] { axId });
            valueAxis2.Append(new OpenXmlElement[] { scaling });
            valueAxis2.Append(new OpenXmlElement[] { axisPosition });
            valueAxis2.Append(new OpenXmlElement[] { majorGridLines });
            valueAxis2.Append(new OpenXmlElement[] { numberingFormat });
            valueAxis2.Append(new OpenXmlElement[] { tickLabelPosition });
            valueAxis2.Append(new OpenXmlElement[] { crossingAxis1 });
            valueAxis2.Append(new OpenXmlElement[] { crosses1 });
            valueAxis2.Append(new OpenXmlElement[] { crossBetween1 });
            #region PlotArea
            plotArea.Append(new Layout());
            // Group-level data labels with legend key, value, category name, series name and
            // percent all turned off, so points carry no labels.
            DataLabels groupDataLabels = new DataLabels();

            var showLegendKey = new ShowLegendKey { Val = false };
            var showValue = new ShowValue { Val = false };
            var showCategoryName = new ShowCategoryName() { Val = false };
            var showSeriesName = new ShowSeriesName() { Val = false };
            var showPercent = new ShowPercent() { Val = false };

            groupDataLabels.Append(new OpenXmlElement[] { showLegendKey, showValue, showCategoryName, showSeriesName, showPercent });

            // In either group the data labels go after the series and before the two axis ids, as
            // the group's schema order requires.
            if (bubble)
            {
                bubbleChart.Append(new OpenXmlElement[] { groupDataLabels });
                #region axis
                bubbleChart.Append(new OpenXmlElement[] 
                                       {
                                            new AxisId() { Val = 74774400} //x
                                       });
                bubbleChart.Append(new OpenXmlElement[] 
                                       {
                                           new AxisId() { Val = 74775936} //y
                                       });
                #endregion
                plotArea.Append(new OpenXmlElement[] { bubbleChart });
            }
            else
            {
                scatterChart.Append(new OpenXmlElement[] { groupDataLabels });
                scatterChart.Append(new OpenXmlElement[] 
                                        {
                                            new AxisId() { Val = 74774400} //x
                                        });
                scatterChart.Append(new OpenXmlElement[] 
                                        {
                                            new AxisId() { Val = 74775936} //y
                                        });
                plotArea.Append(new OpenXmlElement[] { scatterChart });
            }
            // The axes are appended after the chart group, the order the plot area schema
            // requires.
            plotArea.Append(new OpenXmlElement[] { valueAxis });
            plotArea.Append(new OpenXmlElement[] { valueAxis2 });
            #endregion
            Legend legend = new Legend();
            LegendPosition legendPosition = new LegendPosition() { Val = LegendPositionValues.Bottom };
            // The legend needs its own shape properties with a solid fill and a solid outline; the
            // previous instance is already attached to the last scatter series.
            chartShapeProperties = new ChartShapeProperties();
            var solidFill = new DocumentFormat.OpenXml.Drawing.SolidFill() { RgbColorModelHex = new DocumentFormat.OpenXml.Drawing.RgbColorModelHex() { Val = "F2F2F2" } };
            chartShapeProperties.Append(solidFill);
            outline = new DocumentFormat.OpenXml.Drawing.Outline();
            var outlineFill = new DocumentFormat.OpenXml.Drawing.SolidFill() { RgbColorModelHex = new DocumentFormat.OpenXml.Drawing.RgbColorModelHex() { Val = "7F7F7F" } };
            outline.Append(outlineFill);
            chartShapeProperties.Append(outline);
            // Overlay false keeps the legend outside the plot area.
            Overlay overlay = new Overlay() { Val = false };
            legend.Append(new OpenXmlElement[] { legendPosition });
            legend.Append(new OpenXmlElement[] { new Layout() });
            legend.Append(new OpenXmlElement[] { overlay });
            legend.Append(new OpenXmlElement[] { chartShapeProperties });

            // Only visible cells are plotted, so hidden sheet rows and columns drop out of the
            // chart.
            PlotVisibleOnly plotVisibleOnly = new PlotVisibleOnly() { Val = true };
            // Chart children are appended in schema order: title, 3D view, plot area, legend, then
            // plot-visible-only.
            chart.Append(new OpenXmlElement[] { title });
            chart.Append(new OpenXmlElement[] { view3D });
            chart.Append(new OpenXmlElement[] { plotArea });
            chart.Append(new OpenXmlElement[] { legend });
            chart.Append(new OpenXmlElement[] { plotVisibleOnly });

            // Chart-space shape properties with a no-fill outline give the chart area no border;
            // they follow the chart element, as the schema requires.
            chartShapeProperties = new ChartShapeProperties();
            outline = new DocumentFormat.OpenXml.Drawing.Outline();
            var rectFill = new DocumentFormat.OpenXml.Drawing.NoFill();
            outline.Append(rectFill);
            chartShapeProperties.Append(outline);
            chartPart.ChartSpace.Append(new OpenXmlElement[] { editingLanguage });
            chartPart.ChartSpace.Append(new OpenXmlElement[] { chart });
            chartPart.ChartSpace.Append(new OpenXmlElement[] { chartShapeProperties });
        }
    }
}
