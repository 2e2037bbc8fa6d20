/*
 * Builds the whole chart XML of a chart part as a bar or column chart, in 2D or 3D, clustered,
 * stacked or percent-stacked, and replaces any chart space the part already held. Each series is
 * added from a chart axis entry and points at category, name and value ranges by formula instead
 * of carrying data. A category axis and a value axis that name each other by fixed ids are built
 * next, then data labels, legend, floor and an outer border. Chart and axis titles are left as
 * empty Title elements, which InsertExcelChart fills after this returns.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using System;
using System.Data;
using DataTable = System.Data.DataTable;
using Index = DocumentFormat.OpenXml.Drawing.Charts.Index;
using System.Linq;
using System.Web;
using DocumentFormat.OpenXml.Drawing.Charts;

namespace Weltetia.Charts.Business.Helpers
{
    internal static partial class ExportFormat
    {
        /// <summary>
        /// columnChart picks vertical columns over horizontal bars, stacked turns on stacking, and
        /// _100PStacked, read only when stacked is true, makes it percent stacking. _2D selects
        /// BarChart over Bar3DChart; only one of the two is created, so every later step branches
        /// on _2D. chartPart is passed by ref, but only its ChartSpace is set.
        /// </summary>
        static void ColumnBarStacketChart(ref ChartPart chartPart, DataTable data , ChartAxis[] chartAxis , bool columnChart , bool stacked ,  bool _100PStacked,bool _2D)
        {
            // Assigning a new ChartSpace discards whatever the part held, including the
            // placeholder chart that InsertExcelChart writes.
            chartPart.ChartSpace = new ChartSpace();
            Chart chart = new Chart();
            Title title1 = new Title();
            PlotArea plotArea1 = new PlotArea();
            // These three locals start null and are assigned twice below: first for the legend,
            // then for the outer chart-space border.
            DocumentFormat.OpenXml.Drawing.Charts.ChartShapeProperties chartShapeProperties1
               = null;
            DocumentFormat.OpenXml.Drawing.Outline outline7 = null;
            DocumentFormat.OpenXml.Drawing.NoFill noFill15 = null;
            EditingLanguage editingLanguage = new EditingLanguage() { Val = "en-US" };
            View3D view3D1 = new View3D();
            // Rotation and depth are added only for 3D. A 2D chart still gets a View3D, holding
            // just RightAngleAxes.
            if (!_2D)
            {
                view3D1.Append(new RotateX() { Val = 15 });
                view3D1.Append(new RotateY() { Val = (UInt16Value)20U });
                view3D1.Append(new DepthPercent() { Val = (UInt16Value)100U });
            }
      
            view3D1.Append(new RightAngleAxes() { Val = true });

            Bar3DChart bar3DChart1 = null;
            BarChart barChart = null;


            if (_2D)
            {
                barChart = new BarChart();
            }
            else
            {
                bar3DChart1 = new Bar3DChart();
            }

            BarDirection barDirection = new BarDirection() { Val = columnChart == false ? BarDirectionValues.Bar : BarDirectionValues.Column };

            // Example: stacked false gives Clustered whatever _100PStacked is; stacked true with
            // _100PStacked false gives Stacked; both true give PercentStacked.
            BarGrouping barGrouping1 = new BarGrouping()
            {
                Val = (stacked == false ? BarGroupingValues.Clustered : _100PStacked == false ? BarGroupingValues.Stacked : BarGroupingValues.PercentStacked)
            };
            // Direction, grouping and VaryColors go in before the series because the schema fixes
            // the child order inside a bar chart group.
            if (_2D)
            {
                barChart.Append(barDirection);
                barChart.Append(barGrouping1);
                barChart.Append(new VaryColors() { Val = true });
            }
            else
            {
                bar3DChart1.Append(barDirection);
                bar3DChart1.Append(barGrouping1);
                bar3DChart1.Append(new VaryColors() { Val = true });
            }
            if (data != null)
            {
                uint seriesCount = 0;
                int count = data.Columns.Count;
                // count becomes the larger of the column count and the number of axis entries.
                if (data.Columns.Count < chartAxis.Length) count = chartAxis.Length;
                // Index 0 is skipped whenever count exceeds 1. Example: three columns and three
                // entries give i = 1 and 2, which produce series with Index and Order 0 and 1.
                // With count 1 only index 0 is used, and with count 0 no series is added.
                for (int i = ((count <= 1) ? 0 : 1); i <= (count - 1); i++)
                {
                    // Category, name and values are formula references into the sheet, not literal
                    // data, so the chart shows whatever cells those formulas point at.
                    CategoryAxisData categoryAxisData1 = new CategoryAxisData(new StringReference(new Formula(chartAxis[i]._Category)));



                    SeriesText seriesText1 = new SeriesText(new StringReference(new Formula(chartAxis[i]._SeriesName)));
                    Values values1 = new Values(new NumberReference(new Formula(chartAxis[i]._ColumnName)));

                    if (_2D)
                    {
                        barChart.AppendChild(new BarChartSeries(new Index() { Val = new UInt32Value(seriesCount) }, new Order() { Val = new UInt32Value(seriesCount) }, seriesText1, categoryAxisData1, values1));
                    }
                    else
                    {
                        bar3DChart1.AppendChild(new BarChartSeries(new Index() { Val = new UInt32Value(seriesCount) }, new Order() { Val = new UInt32Value(seriesCount) }, seriesText1, categoryAxisData1, values1));
                    }

                    // seriesCount gives each series its Index and Order from zero in loop order,
                    // independent of i.
                    ++seriesCount;
                }
            }


            #region plotArea1

            CategoryAxis categoryAxis1 = new CategoryAxis();
            // 74774400 identifies the category axis and 74775936 the value axis. Each axis names
            // the other in CrossingAxis, and the chart group lists both, so the ids must stay
            // paired.
            AxisId axisId7 = new AxisId() { Val = (UInt32Value)74774400U };

            Scaling scaling2 = new Scaling();
            // For bars, MaxMin reverses the categories, so the first one is drawn at the top of
            // the vertical category axis.
            Orientation orientation2 = new Orientation() { Val = columnChart == false ? OrientationValues.MaxMin : OrientationValues.MinMax };
            scaling2.Append(orientation2);
            AxisPosition axisPosition1 = new AxisPosition() { Val = AxisPositionValues.Bottom };
            TickLabelPosition tickLabelPosition1 = new TickLabelPosition() { Val = TickLabelPositionValues.NextTo };
            CrossingAxis crossingAxis1 = new CrossingAxis() { Val = (UInt32Value)74775936U };
            Crosses crosses1 = new Crosses() { Val = CrossesValues.AutoZero };
            AutoLabeled autoLabeled1 = new AutoLabeled() { Val = true };
            LabelAlignment labelAlignment1 = new LabelAlignment() { Val = LabelAlignmentValues.Center };
            LabelOffset labelOffset1 = new LabelOffset() { Val = (UInt16Value)100U };

            DocumentFormat.OpenXml.Drawing.Charts.ChartShapeProperties chartShapeProperties2 = new DocumentFormat.OpenXml.Drawing.Charts.ChartShapeProperties();
            DocumentFormat.OpenXml.Drawing.Outline outline1 = new DocumentFormat.OpenXml.Drawing.Outline();
            DocumentFormat.OpenXml.Drawing.SolidFill solidFill1 = new DocumentFormat.OpenXml.Drawing.SolidFill();
            DocumentFormat.OpenXml.Drawing.SchemeColor schemeColor1 = new DocumentFormat.OpenXml.Drawing.SchemeColor() { Val = DocumentFormat.OpenXml.Drawing.SchemeColorValues.Text1 };
            // Text1 with luminance modulation 15000 and offset 85000, in thousandths of a percent
            // as DrawingML defines them, lightens the text colour for the axis line. The same mix
            // is repeated for the gridlines and the value axis line.
            DocumentFormat.OpenXml.Drawing.LuminanceModulation luminanceModulation1 = new DocumentFormat.OpenXml.Drawing.LuminanceModulation() { Val = 15000 };
            DocumentFormat.OpenXml.Drawing.LuminanceOffset luminanceOffset1 = new DocumentFormat.OpenXml.Drawing.LuminanceOffset() { Val = 85000 };

            schemeColor1.Append(luminanceModulation1);
            schemeColor1.Append(luminanceOffset1);

            solidFill1.Append(schemeColor1);

            outline1.Append(solidFill1);

            chartShapeProperties2.Append(outline1);

            // Children are appended in the order the schema requires for a category axis;
            // reordering them gives XML that does not match the schema.
            categoryAxis1.Append(axisId7);
            categoryAxis1.Append(scaling2);
            categoryAxis1.Append(new Delete() { Val = false });
            categoryAxis1.Append(axisPosition1);
            // Empty placeholder that InsertExcelChart later fills with the X axis title.
            categoryAxis1.Append(new Title());
            categoryAxis1.Append(new MajorTickMark() { Val = TickMarkValues.Outside });
            categoryAxis1.Append(new MinorTickMark() { Val = TickMarkValues.Cross });
            categoryAxis1.Append(tickLabelPosition1);
            categoryAxis1.Append(chartShapeProperties2);
            categoryAxis1.Append(crossingAxis1);
            categoryAxis1.Append(crosses1);
            categoryAxis1.Append(autoLabeled1);
            categoryAxis1.Append(labelAlignment1);
            categoryAxis1.Append(labelOffset1);
            categoryAxis1.Append(new NoMultiLevelLabels() { Val = true });

            ValueAxis valueAxis1 = new ValueAxis();
            AxisId axisId11 = new AxisId() { Val = (UInt32Value)74775936U };

            Scaling scaling3 = new Scaling();
            Orientation orientation3 = new Orientation() { Val = OrientationValues.MinMax };
            scaling3.Append(orientation3);
            AxisPosition axisPosition2 = new AxisPosition() { Val = AxisPositionValues.Left };


            MajorGridlines majorGridlines1 = new MajorGridlines();
            DocumentFormat.OpenXml.Drawing.Charts.ChartShapeProperties chartShapeProperties3 = new DocumentFormat.OpenXml.Drawing.Charts.ChartShapeProperties();

            // Width 9525 is in EMUs, which is 0.75 point.
            DocumentFormat.OpenXml.Drawing.Outline outline2 = new DocumentFormat.OpenXml.Drawing.Outline() { Width = 9525, CapType = DocumentFormat.OpenXml.Drawing.LineCapValues.Flat, CompoundLineType = DocumentFormat.OpenXml.Drawing.CompoundLineValues.Single, Alignment = DocumentFormat.OpenXml.Drawing.PenAlignmentValues.Center };
            DocumentFormat.OpenXml.Drawing.SolidFill solidFill2 = new DocumentFormat.OpenXml.Drawing.SolidFill();
            DocumentFormat.OpenXml.Drawing.SchemeColor schemeColor2 = new DocumentFormat.OpenXml.Drawing.SchemeColor() { Val = DocumentFormat.OpenXml.Drawing.SchemeColorValues.Text1 };
            DocumentFormat.OpenXml.Drawing.LuminanceModulation luminanceModulation2 = new DocumentFormat.OpenXml.Drawing.LuminanceModulation() { Val = 15000 };
            DocumentFormat.OpenXml.Drawing.LuminanceOffset luminanceOffset2 = new DocumentFormat.OpenXml.Drawing.LuminanceOffset() { Val = 85000 };

            schemeColor2.Append(luminanceModulation2);
            schemeColor2.Append(luminanceOffset2);

            solidFill2.Append(schemeColor2);

            outline2.Append(solidFill2);
            outline2.Append(new DocumentFormat.OpenXml.Drawing.Round());

            chartShapeProperties3.Append(outline2);
            chartShapeProperties3.Append(new DocumentFormat.OpenXml.Drawing.EffectList());

            majorGridlines1.Append(chartShapeProperties3);
            // SourceLinked makes the value labels follow the number format of the source cells.
            NumberingFormat numberingFormat1 = new NumberingFormat() { FormatCode = "General", SourceLinked = true };
            TickLabelPosition tickLabelPosition2 = new TickLabelPosition() { Val = TickLabelPositionValues.NextTo };
            CrossingAxis crossingAxis2 = new CrossingAxis() { Val = (UInt32Value)74774400U };
            // For bars, the value axis crosses at the category maximum. With the reversed order
            // above, that is the bottom of the chart, so the value labels sit under the bars.
            Crosses crosses2 = new Crosses() { Val = columnChart == false ? CrossesValues.Maximum : CrossesValues.AutoZero };
            // Between places bars between the tick marks rather than on them.
            CrossBetween crossBetween1 = new CrossBetween() { Val = CrossBetweenValues.Between };


            DocumentFormat.OpenXml.Drawing.Charts.ChartShapeProperties chartShapeProperties4 = new DocumentFormat.OpenXml.Drawing.Charts.ChartShapeProperties();
            DocumentFormat.OpenXml.Drawing.Outline outline3 = new DocumentFormat.OpenXml.Drawing.Outline();
            DocumentFormat.OpenXml.Drawing.SolidFill solidFill3 = new DocumentFormat.OpenXml.Drawing.SolidFill();
            DocumentFormat.OpenXml.Drawing.SchemeColor schemeColor3 = new DocumentFormat.OpenXml.Drawing.SchemeColor() { Val = DocumentFormat.OpenXml.Drawing.SchemeColorValues.Text1 };
            DocumentFormat.OpenXml.Drawing.LuminanceModulation luminanceModulation3 = new DocumentFormat.OpenXml.Drawing.LuminanceModulation() { Val = 15000 };
            DocumentFormat.OpenXml.Drawing.LuminanceOffset luminanceOffset3 = new DocumentFormat.OpenXml.Drawing.LuminanceOffset() { Val = 85000 };

            schemeColor3.Append(luminanceModulation3);
            schemeColor3.Append(luminanceOffset3);

            solidFill3.Append(schemeColor3);

            outline3.Append(solidFill3);

            chartShapeProperties4.Append(outline3);

            valueAxis1.Append(axisId11);
            valueAxis1.Append(scaling3);
            valueAxis1.Append(new Delete() { Val = false });
            valueAxis1.Append(axisPosition2);
            valueAxis1.Append(majorGridlines1);
            valueAxis1.Append(new Title());
            valueAxis1.Append(numberingFormat1);
            valueAxis1.Append(new MajorTickMark() { Val = TickMarkValues.Outside });
            valueAxis1.Append(new MinorTickMark() { Val = TickMarkValues.Cross });
            valueAxis1.Append(tickLabelPosition2);
            valueAxis1.Append(chartShapeProperties4);
            valueAxis1.Append(crossingAxis2);
            valueAxis1.Append(crosses2);
            valueAxis1.Append(crossBetween1);


            plotArea1.Append(new DocumentFormat.OpenXml.Drawing.Charts.Layout());



            // Only the legend key is switched on; values, category names, series names and
            // percentages stay off.
            DataLabels dataLabels4 = new DataLabels();

            ShowLegendKey showLegendKey4 = new ShowLegendKey() { Val = true };
            ShowValue showValue4 = new ShowValue() { Val = false };
            ShowCategoryName showCategoryName4 = new ShowCategoryName() { Val = false };
            ShowSeriesName showSeriesName4 = new ShowSeriesName() { Val = false };
            ShowPercent showPercent4 = new ShowPercent() { Val = false };

            dataLabels4.Append(showLegendKey4);
            dataLabels4.Append(showValue4);
            dataLabels4.Append(showCategoryName4);
            dataLabels4.Append(showSeriesName4);
            dataLabels4.Append(showPercent4);

            // Only clustered 2D bars get labels placed outside the bar end, with leader lines.
            // DataLabelPosition is prepended because the schema puts it before the Show flags.
            if (stacked == false && _2D == true)
            {
                dataLabels4.PrependChild(new DataLabelPosition() { Val = DataLabelPositionValues.OutsideEnd });
                dataLabels4.Append(new ShowLeaderLines() { Val = true });
            }

            if (_2D)
            {
                barChart.Append(dataLabels4);
                // GapWidth is a percentage of bar width. 500 is the top of its allowed range and
                // gives the widest gap between categories.
                barChart.Append(new GapWidth() { Val = (UInt16Value)500U });
                if (stacked == true)
                {
                    // Overlap 100 lays the series of one category on top of each other, which
                    // stacked bars need.
                    barChart.Append(new DocumentFormat.OpenXml.Drawing.Charts.Overlap() { Val = (SByteValue)100 });
                }
                // These ids tie the chart group to the two axes defined above.
                barChart.Append(new AxisId() { Val = (UInt32Value)74774400U });
                barChart.Append(new AxisId() { Val = (UInt32Value)74775936U });
                plotArea1.Append(barChart);
            }
            else
            {
                bar3DChart1.Append(dataLabels4);
                bar3DChart1.Append(new GapWidth() { Val = (UInt16Value)500U });
                bar3DChart1.Append(new Shape() { Val = ShapeValues.Box });
                bar3DChart1.Append(new AxisId() { Val = (UInt32Value)74774400U });
                bar3DChart1.Append(new AxisId() { Val = (UInt32Value)74775936U });
                // The 3D group carries three axis ids where the 2D group carries two.
                bar3DChart1.Append(new AxisId() { Val = (UInt32Value)0U });
                plotArea1.Append(bar3DChart1);
            }


            // The plot area lists its chart group before its axes, so the axes are appended only
            // after the group.
            plotArea1.Append(categoryAxis1);
            #endregion


            plotArea1.Append(valueAxis1);


            Legend legend1 = new Legend();
            LegendPosition legendPosition1 = new LegendPosition() { Val = LegendPositionValues.Bottom };


            // This builds the legend's fill and border. The legend keeps these objects even after
            // the locals are reused further down.
            chartShapeProperties1 = new DocumentFormat.OpenXml.Drawing.Charts.ChartShapeProperties();
            DocumentFormat.OpenXml.Drawing.SolidFill solidFill23 = new DocumentFormat.OpenXml.Drawing.SolidFill();
            solidFill23.RgbColorModelHex = new DocumentFormat.OpenXml.Drawing.RgbColorModelHex() { Val = "F2F2F2" };
            chartShapeProperties1.Append(solidFill23);


            outline7 = new DocumentFormat.OpenXml.Drawing.Outline();
            DocumentFormat.OpenXml.Drawing.SolidFill solidFill24 = new DocumentFormat.OpenXml.Drawing.SolidFill();
            solidFill24.RgbColorModelHex = new DocumentFormat.OpenXml.Drawing.RgbColorModelHex() { Val = "7F7F7F" };


            outline7.Append(solidFill24);

            chartShapeProperties1.Append(outline7);
            // Overlay false keeps the legend outside the plot area rather than drawn over it.
            Overlay overlay1 = new Overlay() { Val = false };

            legend1.Append(legendPosition1);
            legend1.Append(new DocumentFormat.OpenXml.Drawing.Charts.Layout());
            legend1.Append(overlay1);
            legend1.Append(chartShapeProperties1);

            Floor floor2 = new Floor();
            // The floor has zero thickness and no fill or outline, so a 3D chart shows no visible
            // floor.
            Thickness thickness2 = new Thickness() { Val = (byte)0 };
            ShapeProperties shapeProperties2 = new ShapeProperties();
            DocumentFormat.OpenXml.Drawing.NoFill noFill14 = new DocumentFormat.OpenXml.Drawing.NoFill();
            DocumentFormat.OpenXml.Drawing.Outline outline8 = new DocumentFormat.OpenXml.Drawing.Outline();
             noFill15 = new DocumentFormat.OpenXml.Drawing.NoFill();

            outline8.Append(noFill15);
            DocumentFormat.OpenXml.Drawing.EffectList effectList2 = new DocumentFormat.OpenXml.Drawing.EffectList();
            DocumentFormat.OpenXml.Drawing.Shape3DType shape3DType2 = new DocumentFormat.OpenXml.Drawing.Shape3DType();

            shapeProperties2.Append(noFill14);
            shapeProperties2.Append(outline8);
            shapeProperties2.Append(effectList2);
            shapeProperties2.Append(shape3DType2);

            floor2.Append(thickness2);
            floor2.Append(shapeProperties2);

            // Children go in schema order: title, 3D view, floor, plot area, legend, then
            // PlotVisibleOnly. The title comes first, so InsertExcelChart finds it as the chart's
            // first Title descendant.
            chart.Append(title1);
            chart.Append(view3D1);
           chart.Append(floor2);
           chart.Append(plotArea1);
           chart.Append(legend1);
           // PlotVisibleOnly true plots only visible cells, so hidden rows or columns drop out of
           // the chart.
           chart.Append(new PlotVisibleOnly() { Val = true });

           // New objects are assigned here, while the legend keeps its own. These give the chart
           // space an outline with no fill, so the chart has no outer border.
           chartShapeProperties1 = new ChartShapeProperties();
           outline7 = new DocumentFormat.OpenXml.Drawing.Outline();
           noFill15 = new DocumentFormat.OpenXml.Drawing.NoFill();

          outline7.Append(noFill15);

          chartShapeProperties1.Append(outline7);

            // EditingLanguage, chart, then shape properties is the order the chart space schema
            // expects.
            chartPart.ChartSpace.Append(editingLanguage);
            chartPart.ChartSpace.Append(chart);
           chartPart.ChartSpace.Append(chartShapeProperties1);


        }
    }
}
