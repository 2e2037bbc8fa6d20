/*
 * Builds the DrawingML content of a filled radar chart and stores it in a chart part of an Open
 * XML package. The single method creates a chart space with one series per chosen chart axis
 * entry. Each series' category labels, name and values are cell-reference formulas taken from that
 * entry, so the plotted numbers come from the referenced cells. The data table is only
 * null-checked and used for its column count. The method then adds a linked category and value
 * axis, data label flags, a styled bottom legend and a borderless chart frame.
 */
using System;
using System.Data;
using DataTable = System.Data.DataTable;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Drawing.Charts;

using C = DocumentFormat.OpenXml.Drawing.Charts;
using A = DocumentFormat.OpenXml.Drawing;

namespace Weltetia.Charts.Business.Helpers
{
    internal static partial class ExportFormat
    {
        /// <summary>
        /// Assigns a newly built chart space to chartPart, replacing any root it held before.
        /// chartAxis entries supply formula strings, not values.
        /// </summary>
        private static void RadarChart(ref ChartPart chartPart, DataTable data, ChartAxis[] chartAxis)
        {
            ChartSpace chartSpace1 = new ChartSpace();

            C.Chart chart2 = new C.Chart();
            C.Title title1 = new C.Title();

            C.PlotArea plotArea1 = new C.PlotArea();

            C.RadarChart radarChart1 = new C.RadarChart();
            // The filled style draws each series as a shaded polygon. VaryColors lets each series
            // take its own colour.
            C.RadarStyle radarStyle1 = new C.RadarStyle() { Val = C.RadarStyleValues.Filled };

            C.EditingLanguage editingLanguage1 = new C.EditingLanguage() { Val = "en-US" };
            C.View3D view3D1 = new C.View3D();
            C.RightAngleAxes rightAngleAxes1 = new C.RightAngleAxes() { Val = true };
            view3D1.Append(rightAngleAxes1);
            radarChart1.Append(radarStyle1);
            radarChart1.Append(new C.VaryColors() { Val = true });

            // With a null table no series are written, but the axes, labels and legend below are
            // still built, giving an empty radar chart.
            if(data!=null)
            {
                uint j = 0;
                int maxLengthLoop = 0;
                // The loop bound is the larger of the table's column count and the number of axis
                // entries.
                if (data.Columns.Count > chartAxis.Length)
                    maxLengthLoop = data.Columns.Count;
                else
                    maxLengthLoop = chartAxis.Length;

                // Example: 3 columns and 3 entries give a bound of 3 and a start of 1, so entries
                // 1 and 2 become series 0 and 1. With a bound of 1 the start is 0, so entry 0 is
                // the only series.
                int init = maxLengthLoop > 1 ? 1 : 0;

                // j counts the written series apart from i, so series indices start at 0 and stay
                // consecutive even when i starts at 1.
                for (int i = init; i < maxLengthLoop; i++, j++)
                {
                    CategoryAxisData categoryAxisData1 = new CategoryAxisData();
                    categoryAxisData1.StringReference = new StringReference() { Formula = new Formula(chartAxis[i]._Category) };

                    SeriesText seriesText1 = new SeriesText();
                    seriesText1.StringReference = new StringReference() { Formula = new Formula(chartAxis[i]._SeriesName) };
                                                 
                    Values values1 = new Values();
                    values1.NumberReference = new NumberReference() { Formula = new Formula(chartAxis[i]._ColumnName) };

                    // Index and Order share j, so series are drawn in the order they are listed.
                    // The child order follows the chart schema's sequence for a series.
                    radarChart1.AppendChild(new RadarChartSeries(
                                                new C.Index() { Val = new UInt32Value(j) },
                                                new C.Order() { Val = new UInt32Value(j) },seriesText1,
                                                categoryAxisData1, values1));
                }
            }


           
            CategoryAxis categoryAxis1 = new CategoryAxis();
            AxisId axisId1=null;
            Scaling scaling1=null;
            Orientation orientation1=null;
            AxisPosition axisPosition1=null;
           
            TickLabelPosition tickLabelPosition1=null;
            CrossingAxis crossingAxis1=null;
            Crosses crosses1=null;
            AutoLabeled autoLabeled1;
            LabelAlignment labelAlignment1;
            LabelOffset labelOffset1;
            // The two axis ids tie the chart together: the category axis takes the first and
            // crosses the second, the value axis does the reverse, and the radar chart lists both.
            // Changing one value means changing every occurrence.
            axisId1 = new C.AxisId() { Val = (UInt32Value)74774400U };
            scaling1 = new C.Scaling();
            // MaxMin reverses the category direction, so categories run opposite to the default
            // order.
            orientation1 = new C.Orientation() { Val = C.OrientationValues.MaxMin };
            scaling1.Append(orientation1);
            axisPosition1 = new C.AxisPosition() { Val = C.AxisPositionValues.Bottom };
            tickLabelPosition1 = new C.TickLabelPosition() { Val = C.TickLabelPositionValues.NextTo };
            crossingAxis1 = new C.CrossingAxis() { Val = (UInt32Value)74775936U };
            crosses1 = new C.Crosses() { Val = C.CrossesValues.AutoZero };
            autoLabeled1 = new C.AutoLabeled() { Val = true };
            labelAlignment1 = new C.LabelAlignment() { Val = C.LabelAlignmentValues.Center };
            labelOffset1 = new C.LabelOffset() { Val = (ushort)100 };

            categoryAxis1.Append(axisId1);
            categoryAxis1.Append(scaling1);
            categoryAxis1.Append(axisPosition1);
            categoryAxis1.Append(tickLabelPosition1);
            categoryAxis1.Append(crossingAxis1);
            categoryAxis1.Append(crosses1);
            categoryAxis1.Append(autoLabeled1);
            categoryAxis1.Append(labelAlignment1);
            categoryAxis1.Append(labelOffset1);

            // The variables declared for the category axis are reassigned to new elements here,
            // because the earlier ones already belong to categoryAxis1.
            ValueAxis valueAxis1 = new ValueAxis();
            axisId1 = new C.AxisId() { Val = (UInt32Value)74775936U };
            scaling1 = new C.Scaling();
            orientation1 = new C.Orientation() { Val = C.OrientationValues.MinMax };
            scaling1.Append(orientation1);
            axisPosition1 = new C.AxisPosition() { Val = C.AxisPositionValues.Left };

            MajorGridlines majorGridlines1=new MajorGridlines();
            // SourceLinked takes the number format from the referenced cells, with General as the
            // stated format.
            NumberingFormat numberingFormat1 = new C.NumberingFormat() { FormatCode = "General", SourceLinked = true };
            tickLabelPosition1 = new C.TickLabelPosition() { Val = C.TickLabelPositionValues.NextTo };
            crossingAxis1 = new C.CrossingAxis() { Val = (UInt32Value)74774400U };
            crosses1 = new C.Crosses() { Val = C.CrossesValues.AutoZero };
            // MidpointCategory makes the value axis cross between categories rather than on them.
            C.CrossBetween  crossBetween1=new C.CrossBetween(){Val=C.CrossBetweenValues.MidpointCategory};

            valueAxis1.Append(axisId1);
            valueAxis1.Append(scaling1);
            valueAxis1.Append(axisPosition1);
            valueAxis1.Append(majorGridlines1);
            valueAxis1.Append(numberingFormat1);
            valueAxis1.Append(tickLabelPosition1);
            valueAxis1.Append(crossingAxis1);
            valueAxis1.Append(crosses1);
            valueAxis1.Append(crossBetween1);

            // Only the legend-key flag is on. Value, category name, series name and percent are
            // all off.
            C.DataLabels dataLabels1=new DataLabels();
            C.ShowLegendKey showLegendKey1=new C.ShowLegendKey(){Val=true};
            C.ShowValue showValue1=new C.ShowValue(){Val=false};
            C.ShowCategoryName showCategoryName1= new C.ShowCategoryName(){Val=false};
            C.ShowSeriesName showSeriesName1=new C.ShowSeriesName(){Val=false};
            C.ShowPercent showPercent1=new C.ShowPercent(){Val=false};

            dataLabels1.Append(showLegendKey1);
            dataLabels1.Append(showValue1);
            dataLabels1.Append(showCategoryName1);
            dataLabels1.Append(showSeriesName1);
            dataLabels1.Append(showPercent1);
         
            // Data labels and the two axis ids are appended after every series, where the radar
            // chart's schema sequence places them.
            radarChart1.Append(dataLabels1);
            radarChart1.Append(new C.AxisId() { Val = (UInt32Value)74774400U });
            radarChart1.Append(new C.AxisId() { Val = (UInt32Value)74775936U });

            plotArea1.Append(new C.Layout());
            plotArea1.Append(radarChart1);
            plotArea1.Append(categoryAxis1);
            plotArea1.Append(valueAxis1);

            // The legend sits below the plot, with its own layout and shape properties.
            Legend legend1 = new Legend();
            LegendPosition legendPosition1 = new C.LegendPosition() { Val = C.LegendPositionValues.Bottom };

            // The legend box gets a solid background from solidFill2 and a solid outline colour
            // from solidFill1, both given as hex RGB.
            ChartShapeProperties chartShapeProperties2 = new ChartShapeProperties();

            A.Outline outline1 = new A.Outline();
            A.SolidFill solidFill2 = new A.SolidFill();
            A.RgbColorModelHex rgbColorModelHex1 = new A.RgbColorModelHex() { Val = "F2F2F2" };

            solidFill2.RgbColorModelHex = rgbColorModelHex1;

            A.SolidFill solidFill1 = new A.SolidFill();
            // A new colour element is created instead of reusing the first, which solidFill2
            // already owns.
            rgbColorModelHex1 = new A.RgbColorModelHex() { Val = "7F7F7F" };
           
            solidFill1.RgbColorModelHex = rgbColorModelHex1;
            outline1.Append(solidFill1);

            chartShapeProperties2.Append(solidFill2);
            chartShapeProperties2.Append(outline1);
            
            // Overlay false keeps the legend out of the plot area instead of drawing it on top.
            Overlay overlay1 = new Overlay() { Val = false };
            legend1.Append(legendPosition1);
            legend1.Append(new Layout());
            legend1.Append(overlay1);
            legend1.Append(chartShapeProperties2);

            // PlotVisibleOnly leaves cells hidden in the source range out of the plot.
            PlotVisibleOnly plotVisibleOnly1 = new PlotVisibleOnly() { Val = true };

            // Children of the chart are appended in the schema's required order: title, 3-D view,
            // plot area, legend, visibility flag.
            chart2.Append(title1);
            chart2.Append(view3D1);
            chart2.Append(plotArea1);
            chart2.Append(legend1);
            chart2.Append(plotVisibleOnly1);

            // An outline with no fill leaves the chart frame without a border line.
            ChartShapeProperties chartShapeProperties1 = new ChartShapeProperties();
            A.Outline outline2 = new A.Outline();
            A.NoFill noFill1 = new A.NoFill();
            outline2.Append(noFill1);

            chartShapeProperties1.Append(outline2);

            // The editing language must precede the chart, and the chart's shape properties follow
            // it, per the chart space sequence.
            chartSpace1.Append(editingLanguage1);
            chartSpace1.Append(chart2);
            chartSpace1.Append(chartShapeProperties1);

            // The root is assigned only after the whole tree is built, so the part receives the
            // complete chart in one step.
            chartPart.ChartSpace = chartSpace1;           
        }
    }

}
