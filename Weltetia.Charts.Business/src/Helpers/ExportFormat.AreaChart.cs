/*
 * Builds the chart XML for an area chart inside a ChartPart, in either a 2D or a 3D variant, with
 * standard, stacked or percent-stacked grouping. Series come from the chartAxis entries, and each
 * series takes its name, categories and values from formula strings rather than from literal cell
 * values. The method creates every element, links the category axis and the value axis to each
 * other through a pair of shared axis ids, and then attaches the finished tree to the part's
 * ChartSpace. Children are appended in the sequence the chart schema expects, so the order of the
 * Append calls carries meaning.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using System.Data;

namespace Weltetia.Charts.Business.Helpers
{
    internal static partial class ExportFormat
    {
        #region [ chart ]
        /// <summary>
        /// Replaces chartPart.ChartSpace with a new tree, so anything the part held before is lost.
        /// If data is null, the chart still gets its axes, legend and styling but has no series.
        /// The inverse flag flips only the value axis, and _2D chooses between AreaChart and
        /// Area3DChart for the whole method.
        /// </summary>
        private static void AreaStackedChart(ref ChartPart chartPart, DataTable data, ExportFormat.ChartAxis[] chartAxis, bool inverse, bool stacked, bool _100PStacked, bool _2D)
        {
            // Assigned first so that the final Append calls can attach children to it; the chart,
            // title and other elements below stay detached until the end of the method.
            chartPart.ChartSpace = new DocumentFormat.OpenXml.Drawing.Charts.ChartSpace();
            DocumentFormat.OpenXml.Drawing.Charts.Chart chart = new DocumentFormat.OpenXml.Drawing.Charts.Chart();
            DocumentFormat.OpenXml.Drawing.Charts.Title title = new DocumentFormat.OpenXml.Drawing.Charts.Title();
            // A View3D with right-angle axes is added to the chart even when _2D is true.
            DocumentFormat.OpenXml.Drawing.Charts.View3D view3D = new DocumentFormat.OpenXml.Drawing.Charts.View3D();
            DocumentFormat.OpenXml.Drawing.Charts.PlotArea plotArea = new DocumentFormat.OpenXml.Drawing.Charts.PlotArea();
            DocumentFormat.OpenXml.Drawing.Charts.EditingLanguage editingLanguage = new DocumentFormat.OpenXml.Drawing.Charts.EditingLanguage() { Val = "en-US" };
            DocumentFormat.OpenXml.Drawing.Charts.RightAngleAxes rightAngleAxes = new DocumentFormat.OpenXml.Drawing.Charts.RightAngleAxes() { Val = true };
            view3D.Append(rightAngleAxes);

            // Only one of these two stays non-null, chosen by _2D. Every later branch on _2D must
            // use the matching variable, or it will dereference null.
            DocumentFormat.OpenXml.Drawing.Charts.Area3DChart area3DChart = null;
            DocumentFormat.OpenXml.Drawing.Charts.AreaChart areaChart = null;
            if (_2D)
            {
                areaChart = new DocumentFormat.OpenXml.Drawing.Charts.AreaChart();
            }
            else
            {
                area3DChart = new DocumentFormat.OpenXml.Drawing.Charts.Area3DChart();
            }

            // The grouping follows from two flags. If stacked is false, the result is Standard
            // whatever _100PStacked holds. If stacked is true and _100PStacked is false, the
            // result is Stacked. If both are true, it is PercentStacked.
            DocumentFormat.OpenXml.Drawing.Charts.BarGrouping barGrouping = new DocumentFormat.OpenXml.Drawing.Charts.BarGrouping() { Val = stacked ? !_100PStacked ? DocumentFormat.OpenXml.Drawing.Charts.BarGroupingValues.Stacked : DocumentFormat.OpenXml.Drawing.Charts.BarGroupingValues.PercentStacked : DocumentFormat.OpenXml.Drawing.Charts.BarGroupingValues.Standard };

            // Grouping and VaryColors go in before any series. Append keeps call order, and the
            // schema puts these elements ahead of the series elements.
            if (_2D)
            {
                areaChart.Append(new OpenXmlElement[] { barGrouping });
                areaChart.Append(new OpenXmlElement[]
				{
					new DocumentFormat.OpenXml.Drawing.Charts.VaryColors()
					{
						Val = true
					}
				});
            }
            else
            {
                area3DChart.Append(new OpenXmlElement[]
				{
					barGrouping
				});
                area3DChart.Append(new OpenXmlElement[]
				{
					new DocumentFormat.OpenXml.Drawing.Charts.VaryColors()
					{
						Val = true
					}
				});
            }

            // Without data, no series are written. chartAxis is read only inside this block.
            if (data != null)
            {
                uint x = 0;
                // len is the larger of the column count and the chartAxis length, and chartAxis is
                // indexed up to len - 1. chartAxis therefore needs at least as many entries as
                // data has columns.
                int len = data.Columns.Count;
                if (data.Columns.Count < chartAxis.Length)
                {
                    len = chartAxis.Length;
                }
                // When len is greater than 1, entry 0 is skipped. With 3 columns and 3 entries, y
                // takes the values 1 and 2 and produces two series. When len is 1, the single
                // entry 0 is used.
                for (int y = (len > 1) ? 1 : 0; y <= len - 1; y++)
                {
                    // The categories, the series name and the values are all references built from
                    // formula strings in the chartAxis entry. The chart reads the data from those
                    // references, not from the DataTable itself.
                    DocumentFormat.OpenXml.Drawing.Charts.CategoryAxisData categoryAxisData = new DocumentFormat.OpenXml.Drawing.Charts.CategoryAxisData()
                    {
                        StringReference = new DocumentFormat.OpenXml.Drawing.Charts.StringReference()
                        {
                            Formula = new DocumentFormat.OpenXml.Drawing.Charts.Formula(chartAxis[y]._Category)
                        }
                    };

                    DocumentFormat.OpenXml.Drawing.Charts.SeriesText seriesText1 = new DocumentFormat.OpenXml.Drawing.Charts.SeriesText()
                    {
                        StringReference = new DocumentFormat.OpenXml.Drawing.Charts.StringReference()
                        {
                            Formula = new DocumentFormat.OpenXml.Drawing.Charts.Formula(chartAxis[y]._SeriesName)
                        }
                    };

                    DocumentFormat.OpenXml.Drawing.Charts.Values values1 = new DocumentFormat.OpenXml.Drawing.Charts.Values()
                    {
                        NumberReference = new DocumentFormat.OpenXml.Drawing.Charts.NumberReference()
                        {
                            Formula = new DocumentFormat.OpenXml.Drawing.Charts.Formula(chartAxis[y]._ColumnName)
                        }
                    };

                    // Both branches build the same series. The only difference is which chart
                    // element the series is attached to.
                    DocumentFormat.OpenXml.Drawing.Charts.AreaChartSeries areaChartSeries1 = null;
                    if (_2D)
                    {
                        areaChartSeries1 = areaChart.AppendChild<DocumentFormat.OpenXml.Drawing.Charts.AreaChartSeries>(new DocumentFormat.OpenXml.Drawing.Charts.AreaChartSeries(new DocumentFormat.OpenXml.OpenXmlElement[]
                        {
                            new DocumentFormat.OpenXml.Drawing.Charts.Index()
                            {
                                // x starts at 0 and grows only when a series is added, so Index
                                // and Order are both 0, 1, 2… even though y starts at 1. The
                                // series therefore draw and stack in loop order.
                                Val = new DocumentFormat.OpenXml.UInt32Value(x)
                            },
                            new DocumentFormat.OpenXml.Drawing.Charts.Order()
                            {
                                Val = new DocumentFormat.OpenXml.UInt32Value(x)
                            },
                            seriesText1,
                            categoryAxisData,
                            values1
                        }));

                    }
                    else
                    {
                        areaChartSeries1 = area3DChart.AppendChild<DocumentFormat.OpenXml.Drawing.Charts.AreaChartSeries>(new DocumentFormat.OpenXml.Drawing.Charts.AreaChartSeries(new DocumentFormat.OpenXml.OpenXmlElement[]
                        {
                            new DocumentFormat.OpenXml.Drawing.Charts.Index()
                            {
                                Val = new DocumentFormat.OpenXml.UInt32Value(x)
                            },
                            new DocumentFormat.OpenXml.Drawing.Charts.Order()
                            {
                                Val = new DocumentFormat.OpenXml.UInt32Value(x)
                            },
                            seriesText1,
                            categoryAxisData,
                            values1
                        }));
                    }
                    ++x;
                }
            }

            DocumentFormat.OpenXml.Drawing.Charts.AxisId axisId1 = null;
            DocumentFormat.OpenXml.Drawing.Charts.Scaling scaling1 = null;
            DocumentFormat.OpenXml.Drawing.Charts.Orientation orientation1 = null;
            DocumentFormat.OpenXml.Drawing.Charts.AxisPosition axisPosition1 = null;
            DocumentFormat.OpenXml.Drawing.Charts.TickLabelPosition tickLabelPosition1 = null;
            DocumentFormat.OpenXml.Drawing.Charts.CrossingAxis crossingAxis1 = null;
            DocumentFormat.OpenXml.Drawing.Charts.Crosses crosses1 = null;
            DocumentFormat.OpenXml.Drawing.Charts.AutoLabeled autoLabeled1 = null;
            DocumentFormat.OpenXml.Drawing.Charts.LabelAlignment labelAlignment1 = null;
            DocumentFormat.OpenXml.Drawing.Charts.LabelOffset labelOffset1 = null;
            // The category axis uses id 74774400 and crosses the axis with id 74775936. The value
            // axis below uses the reverse pair, and the chart element lists both ids, which ties
            // the three together.
            DocumentFormat.OpenXml.Drawing.Charts.CategoryAxis categoryAxis = new DocumentFormat.OpenXml.Drawing.Charts.CategoryAxis();
            axisId1 = new DocumentFormat.OpenXml.Drawing.Charts.AxisId() { Val = 74774400u };
            scaling1 = new DocumentFormat.OpenXml.Drawing.Charts.Scaling();
            // The category axis always runs MinMax. The inverse flag affects only the value axis.
            orientation1 = new DocumentFormat.OpenXml.Drawing.Charts.Orientation() { Val = DocumentFormat.OpenXml.Drawing.Charts.OrientationValues.MinMax };

            scaling1.Append(new OpenXmlElement[] { orientation1 });

            axisPosition1 = new DocumentFormat.OpenXml.Drawing.Charts.AxisPosition() { Val = DocumentFormat.OpenXml.Drawing.Charts.AxisPositionValues.Bottom };
            tickLabelPosition1 = new DocumentFormat.OpenXml.Drawing.Charts.TickLabelPosition() { Val = DocumentFormat.OpenXml.Drawing.Charts.TickLabelPositionValues.NextTo };
            crossingAxis1 = new DocumentFormat.OpenXml.Drawing.Charts.CrossingAxis() { Val = 74775936u };
            crosses1 = new DocumentFormat.OpenXml.Drawing.Charts.Crosses() { Val = DocumentFormat.OpenXml.Drawing.Charts.CrossesValues.AutoZero };
            autoLabeled1 = new DocumentFormat.OpenXml.Drawing.Charts.AutoLabeled() { Val = true };
            labelAlignment1 = new DocumentFormat.OpenXml.Drawing.Charts.LabelAlignment() { Val = DocumentFormat.OpenXml.Drawing.Charts.LabelAlignmentValues.Center };
            labelOffset1 = new DocumentFormat.OpenXml.Drawing.Charts.LabelOffset() { Val = 100 };

            // These children are appended in schema sequence: id, scaling, position, an empty
            // title, tick label position, crossing axis, crosses, auto labels, alignment, offset.
            categoryAxis.Append(new OpenXmlElement[] { axisId1 });
            categoryAxis.Append(new OpenXmlElement[] { scaling1 });
            categoryAxis.Append(new OpenXmlElement[] { axisPosition1 });
            // An empty axis title element is added here with no text set.
            categoryAxis.Append(new OpenXmlElement[] { new DocumentFormat.OpenXml.Drawing.Charts.Title() });
            categoryAxis.Append(new OpenXmlElement[] { tickLabelPosition1 });
            categoryAxis.Append(new OpenXmlElement[] { crossingAxis1 });
            categoryAxis.Append(new OpenXmlElement[] { crosses1 });
            categoryAxis.Append(new OpenXmlElement[] { autoLabeled1 });
            categoryAxis.Append(new OpenXmlElement[] { labelAlignment1 });
            categoryAxis.Append(new OpenXmlElement[] { labelOffset1 });

            DocumentFormat.OpenXml.Drawing.Charts.AxisId axisId2 = null;
            DocumentFormat.OpenXml.Drawing.Charts.Scaling scaling2 = null;
            DocumentFormat.OpenXml.Drawing.Charts.Orientation orientation2 = null;
            DocumentFormat.OpenXml.Drawing.Charts.AxisPosition axisPosition2 = null;
            DocumentFormat.OpenXml.Drawing.Charts.MajorGridlines majorGridlines1 = null;
            DocumentFormat.OpenXml.Drawing.Charts.NumberingFormat numberingFormat1 = null;
            DocumentFormat.OpenXml.Drawing.Charts.TickLabelPosition tickLabelPosition2 = null;
            DocumentFormat.OpenXml.Drawing.Charts.CrossingAxis crossingAxis2 = null;
            DocumentFormat.OpenXml.Drawing.Charts.Crosses crosses2 = null;
            DocumentFormat.OpenXml.Drawing.Charts.CrossBetween crossBetween1 = null;
            DocumentFormat.OpenXml.Drawing.Charts.ValueAxis valueAxis = new DocumentFormat.OpenXml.Drawing.Charts.ValueAxis();
            axisId2 = new DocumentFormat.OpenXml.Drawing.Charts.AxisId() { Val = 74775936u };
            scaling2 = new DocumentFormat.OpenXml.Drawing.Charts.Scaling();
            // With inverse set, the value axis runs MaxMin, so larger values appear toward the
            // bottom and the filled areas hang from the top.
            orientation2 = new DocumentFormat.OpenXml.Drawing.Charts.Orientation() { Val = !inverse ? DocumentFormat.OpenXml.Drawing.Charts.OrientationValues.MinMax : DocumentFormat.OpenXml.Drawing.Charts.OrientationValues.MaxMin };
            scaling2.Append(new OpenXmlElement[] { orientation2 });
            axisPosition2 = new DocumentFormat.OpenXml.Drawing.Charts.AxisPosition() { Val = DocumentFormat.OpenXml.Drawing.Charts.AxisPositionValues.Left };
            majorGridlines1 = new DocumentFormat.OpenXml.Drawing.Charts.MajorGridlines();
            // SourceLinked set to true makes the value labels use the number format of the
            // referenced cells; "General" is the fallback format code.
            numberingFormat1 = new DocumentFormat.OpenXml.Drawing.Charts.NumberingFormat() { FormatCode = "General", SourceLinked = true };
            tickLabelPosition2 = new DocumentFormat.OpenXml.Drawing.Charts.TickLabelPosition() { Val = DocumentFormat.OpenXml.Drawing.Charts.TickLabelPositionValues.NextTo };
            crossingAxis2 = new DocumentFormat.OpenXml.Drawing.Charts.CrossingAxis() { Val = 74774400u };
            crosses2 = new DocumentFormat.OpenXml.Drawing.Charts.Crosses() { Val = DocumentFormat.OpenXml.Drawing.Charts.CrossesValues.AutoZero };
            // MidpointCategory places the value axis between categories, so each point sits at the
            // middle of its category slot.
            crossBetween1 = new DocumentFormat.OpenXml.Drawing.Charts.CrossBetween() { Val = DocumentFormat.OpenXml.Drawing.Charts.CrossBetweenValues.MidpointCategory };

            valueAxis.Append(new OpenXmlElement[] { axisId2 });
            valueAxis.Append(new OpenXmlElement[] { scaling2 });
            valueAxis.Append(new OpenXmlElement[] { axisPosition2 });
            valueAxis.Append(new OpenXmlElement[] { majorGridlines1 });
            valueAxis.Append(new OpenXmlElement[] { numberingFormat1 });
            valueAxis.Append(new OpenXmlElement[] { tickLabelPosition2 });
            valueAxis.Append(new OpenXmlElement[] { crossingAxis2 });
            valueAxis.Append(new OpenXmlElement[] { crosses2 });
            valueAxis.Append(new OpenXmlElement[] { crossBetween1 });

            // The plot area needs its Layout before any chart group, and the chart group before
            // the axes. The Append order below follows that sequence.
            plotArea.Append(new OpenXmlElement[] { new DocumentFormat.OpenXml.Drawing.Charts.Layout() });

            // The data labels show the legend key and the value, while category name, series name
            // and percent stay off. The labels apply at chart-group level, so they cover every
            // series.
            DocumentFormat.OpenXml.Drawing.Charts.DataLabels dataLabels = new DocumentFormat.OpenXml.Drawing.Charts.DataLabels();
            DocumentFormat.OpenXml.Drawing.Charts.ShowLegendKey showLegendKey = new DocumentFormat.OpenXml.Drawing.Charts.ShowLegendKey() { Val = true };
            DocumentFormat.OpenXml.Drawing.Charts.ShowValue showValue = new DocumentFormat.OpenXml.Drawing.Charts.ShowValue() { Val = true };
            DocumentFormat.OpenXml.Drawing.Charts.ShowCategoryName showCategoryName = new DocumentFormat.OpenXml.Drawing.Charts.ShowCategoryName() { Val = false };
            DocumentFormat.OpenXml.Drawing.Charts.ShowSeriesName showSeriesName = new DocumentFormat.OpenXml.Drawing.Charts.ShowSeriesName() { Val = false };
            DocumentFormat.OpenXml.Drawing.Charts.ShowPercent showPercent = new DocumentFormat.OpenXml.Drawing.Charts.ShowPercent() { Val = false };

            dataLabels.Append(new OpenXmlElement[] { showLegendKey });
            dataLabels.Append(new OpenXmlElement[] { showValue });
            dataLabels.Append(new OpenXmlElement[] { showCategoryName });
            dataLabels.Append(new OpenXmlElement[] { showSeriesName });
            dataLabels.Append(new OpenXmlElement[] { showPercent });

            // Data labels and axis ids come after all series, which the loop above has already
            // appended.
            if (_2D)
            {
                areaChart.Append(new OpenXmlElement[] { dataLabels });
                areaChart.Append(new OpenXmlElement[]
				{
					new DocumentFormat.OpenXml.Drawing.Charts.AxisId()
					{
						Val = 74774400u
					}
				});
                areaChart.Append(new OpenXmlElement[]
				{
					new DocumentFormat.OpenXml.Drawing.Charts.AxisId()
					{
						Val = 74775936u
					}
				});
                plotArea.Append(new OpenXmlElement[] { areaChart });
            }
            else
            {
                area3DChart.Append(new OpenXmlElement[] { dataLabels });
                area3DChart.Append(new OpenXmlElement[]
				{
					new DocumentFormat.OpenXml.Drawing.Charts.AxisId()
					{
						Val = 74774400u
					}
				});
                area3DChart.Append(new OpenXmlElement[]
				{
					new DocumentFormat.OpenXml.Drawing.Charts.AxisId()
					{
						Val = 74775936u
					}
				});
                // The 3D variant adds a third axis id, 0, after the two shared ids.
                area3DChart.Append(new OpenXmlElement[]
				{
					new DocumentFormat.OpenXml.Drawing.Charts.AxisId()
					{
						Val = 0u
					}
				});
                plotArea.Append(new OpenXmlElement[] { area3DChart });
            }

            // The axes are added after the chart group, so the group's axis ids refer to axes that
            // follow it in the same plot area.
            plotArea.Append(new OpenXmlElement[] { categoryAxis });
            plotArea.Append(new OpenXmlElement[] { valueAxis });

            // The legend sits at the bottom, does not overlay the plot, and has its own fill and
            // outline.
            DocumentFormat.OpenXml.Drawing.Charts.Legend legend = new DocumentFormat.OpenXml.Drawing.Charts.Legend();
            DocumentFormat.OpenXml.Drawing.Charts.LegendPosition legendPosition1 = new DocumentFormat.OpenXml.Drawing.Charts.LegendPosition() { Val = DocumentFormat.OpenXml.Drawing.Charts.LegendPositionValues.Bottom };

            DocumentFormat.OpenXml.Drawing.Charts.ChartShapeProperties chartShapeProperties1 = new DocumentFormat.OpenXml.Drawing.Charts.ChartShapeProperties();

            DocumentFormat.OpenXml.Drawing.SolidFill solidFill1 = new DocumentFormat.OpenXml.Drawing.SolidFill();
            // These are hex RGB values: the first is the legend background fill, and the second,
            // below, is the legend outline colour.
            DocumentFormat.OpenXml.Drawing.RgbColorModelHex rgbColorModelHex1 = new DocumentFormat.OpenXml.Drawing.RgbColorModelHex() { Val = "F2F2F2" };
            solidFill1.RgbColorModelHex = rgbColorModelHex1;
            chartShapeProperties1.Append(new OpenXmlElement[] { solidFill1 });

            DocumentFormat.OpenXml.Drawing.Outline outline1 = new DocumentFormat.OpenXml.Drawing.Outline();

            DocumentFormat.OpenXml.Drawing.SolidFill solidFill2 = new DocumentFormat.OpenXml.Drawing.SolidFill();
            DocumentFormat.OpenXml.Drawing.RgbColorModelHex rgbColorModelHex2 = new DocumentFormat.OpenXml.Drawing.RgbColorModelHex() { Val = "7F7F7F" };

            solidFill2.RgbColorModelHex = rgbColorModelHex2;

            outline1.Append(new OpenXmlElement[] { solidFill2 });

            chartShapeProperties1.Append(new OpenXmlElement[] { outline1 });
            DocumentFormat.OpenXml.Drawing.Charts.Overlay overlay1 = new DocumentFormat.OpenXml.Drawing.Charts.Overlay() { Val = false };

            legend.Append(new OpenXmlElement[] { legendPosition1 });
            legend.Append(new OpenXmlElement[] { new DocumentFormat.OpenXml.Drawing.Charts.Layout() });
            legend.Append(new OpenXmlElement[] { overlay1 });
            legend.Append(new OpenXmlElement[] { chartShapeProperties1 });

            DocumentFormat.OpenXml.Drawing.Charts.PlotVisibleOnly plotVisibleOnly1 = new DocumentFormat.OpenXml.Drawing.Charts.PlotVisibleOnly() { Val = true };

            // The chart's children go in schema order: title, 3D view, plot area, legend, and then
            // the flag that limits plotting to visible cells. The title is empty.
            chart.Append(new OpenXmlElement[] { title });
            chart.Append(new OpenXmlElement[] { view3D });
            chart.Append(new OpenXmlElement[] { plotArea });
            chart.Append(new OpenXmlElement[] { legend });
            chart.Append(new OpenXmlElement[] { plotVisibleOnly1 });

            // New objects are created rather than reusing the legend's, because those elements
            // already have a parent. Appending an element that already has a parent throws an
            // exception in the Open XML SDK.
            chartShapeProperties1 = new DocumentFormat.OpenXml.Drawing.Charts.ChartShapeProperties();
            outline1 = new DocumentFormat.OpenXml.Drawing.Outline();
            // NoFill on the outline removes the border around the whole chart space.
            DocumentFormat.OpenXml.Drawing.NoFill noFill1 = new DocumentFormat.OpenXml.Drawing.NoFill();

            outline1.Append(new OpenXmlElement[] { noFill1 });
            chartShapeProperties1.Append(new OpenXmlElement[] { outline1 });

            // Only here does the built tree reach the part. The language goes in first, then the
            // chart, then the chart-space shape properties, and the schema requires this order.
            chartPart.ChartSpace.Append(new OpenXmlElement[] { editingLanguage });
            chartPart.ChartSpace.Append(new OpenXmlElement[] { chart });
            chartPart.ChartSpace.Append(new OpenXmlElement[] { chartShapeProperties1 });
        }

        #endregion
    }
}
