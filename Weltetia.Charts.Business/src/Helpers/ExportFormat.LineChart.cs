/*
 * Builds the chart XML of a chart part as a 2D or 3D line chart and replaces any chart space it
 * held. Series come from the chart axis entries as formula references and sit in a
 * standard-grouped line chart. That chart is tied by fixed ids to a category axis and a value
 * axis, and the value axis runs in descending order when inverse is set. The chart and the
 * category axis get empty Title elements for InsertExcelChart to fill, while the value axis gets
 * none.
 */
using DocumentFormat.OpenXml.Drawing.Charts;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;

using System;
using System.Data;
using DataTable = System.Data.DataTable;
using Index = DocumentFormat.OpenXml.Drawing.Charts.Index;
using SolidFill = DocumentFormat.OpenXml.Drawing.SolidFill;
using RgbColorModelHex = DocumentFormat.OpenXml.Drawing.RgbColorModelHex;
using NoFill = DocumentFormat.OpenXml.Drawing.NoFill;

namespace Weltetia.Charts.Business.Helpers
{
    internal static partial class ExportFormat
    {
        #region another chart

        /// <summary>
        /// inverse flips the value axis to run from maximum to minimum. _2D selects LineChart over
        /// Line3DChart; only the selected one is created, so every later step branches on _2D.
        /// </summary>
        private static void LineInverseChart(ref ChartPart chartPart, DataTable data, ChartAxis[] chartAxis, bool inverse, bool _2D)
        {
            chartPart.ChartSpace = new ChartSpace();

            DocumentFormat.OpenXml.Drawing.Charts.Chart chart= new DocumentFormat.OpenXml.Drawing.Charts.Chart();
            Title ttile= new Title();
            
            // Unlike the bar builder, the 3D view here holds only RightAngleAxes, with no rotation
            // or depth, even for 3D charts.
            View3D v3d= new View3D();
            PlotArea pa = new PlotArea();
            
            EditingLanguage el = new EditingLanguage() { Val = "en-US" };
            RightAngleAxes rightAngleAxes=new RightAngleAxes(){Val=true};
            v3d.Append(rightAngleAxes);

            DocumentFormat.OpenXml.Drawing.Charts.Line3DChart line3DChart = null;
            DocumentFormat.OpenXml.Drawing.Charts.LineChart linechart = null;
            if (_2D)
            { linechart = new DocumentFormat.OpenXml.Drawing.Charts.LineChart(); }
            else
            { line3DChart = new DocumentFormat.OpenXml.Drawing.Charts.Line3DChart(); }
            
            if (_2D)
            {
                // Standard grouping plots each series at its own values, neither stacked nor
                // percent-stacked.
                linechart.Append(new Grouping() { Val = GroupingValues.Standard });
                linechart.Append(new VaryColors() { Val = true });
            }
            else
            {
                line3DChart.Append(new Grouping() { Val = GroupingValues.Standard });
                line3DChart.Append(new VaryColors() { Val = true });
            }
            if (data != null)
            {
                UInt32 count = 0;
                int n = data.Columns.Count;
                // n becomes the larger of the column count and the number of axis entries.
                if (data.Columns.Count < chartAxis.Length)
                {
                    n = chartAxis.Length;
                }

                // Example: four columns and four entries give i = 1, 2 and 3, and series with
                // Index and Order 0, 1 and 2. With n of 1, index 0 is the only series; with n of
                // 0, no series is added.
                for (int i = n > 1 ? 1 : 0; i <= n - 1; i++)
                {
                    // Each series points at sheet ranges by formula and no cached values are
                    // written, so the chart shows what the formulas resolve to.
                    CategoryAxisData categoryAxisData = new CategoryAxisData(new StringReference() { Formula = new Formula(chartAxis[i]._Category) });
                    SeriesText seriesText = new SeriesText(new StringReference() { Formula = new Formula(chartAxis[i]._SeriesName) });
                    Values values1 = new Values(new NumberReference() { Formula = new Formula(chartAxis[i]._ColumnName) });
                    LineChartSeries lineChartSeries1;
                    if (_2D)
                    lineChartSeries1 = linechart.AppendChild<LineChartSeries>(new LineChartSeries(new Index() { Val = new UInt32Value(count) }, new Order() { Val = new UInt32Value(count) }, seriesText, categoryAxisData, values1));
                    else
                    lineChartSeries1 = line3DChart.AppendChild<LineChartSeries>(new LineChartSeries(new Index() { Val = new UInt32Value(count) }, new Order() { Val = new UInt32Value(count) }, seriesText, categoryAxisData, values1));
                    // count numbers the series from zero in loop order, independent of i.
                    count += 1;
                }
            }



            // These locals are filled first for the category axis and then reassigned for the
            // value axis; each axis keeps the objects already appended to it.
            DocumentFormat.OpenXml.Drawing.Charts.AxisId axisId1 = null;
            DocumentFormat.OpenXml.Drawing.Charts.Scaling scaling1 = null;
            DocumentFormat.OpenXml.Drawing.Charts.Orientation orientation1 = null;
            DocumentFormat.OpenXml.Drawing.Charts.AxisPosition axisPosition1 = null;
            DocumentFormat.OpenXml.Drawing.Charts.TickLabelPosition tickLabelPosition1 = null;
            DocumentFormat.OpenXml.Drawing.Charts.CrossingAxis crossingAxis1 = null;
            DocumentFormat.OpenXml.Drawing.Charts.Crosses crosses1 = null;
            CategoryAxis categoryAxis1 = new CategoryAxis();
            // The category axis id 74774400 and the value axis id 74775936 must match the
            // CrossingAxis values and the ids the chart group lists.
            axisId1 = new AxisId() { Val = (UInt32Value)74774400U };
            scaling1 = new Scaling();
            orientation1 = new Orientation() { Val = OrientationValues.MinMax };
            scaling1.Append(orientation1);
            axisPosition1 = new AxisPosition() { Val = AxisPositionValues.Bottom };
            tickLabelPosition1 = new TickLabelPosition() { Val = TickLabelPositionValues.NextTo };
            crossingAxis1 = new CrossingAxis() { Val = (UInt32Value)74775936U };
            crosses1 = new Crosses() { Val = CrossesValues.AutoZero };
            AutoLabeled autoLabeled1 = new AutoLabeled() { Val = true };
            LabelAlignment labelAlignment1 = new LabelAlignment() { Val = LabelAlignmentValues.Center };
            LabelOffset labelOffset1 = new LabelOffset() { Val = (UInt16Value)100U };
            categoryAxis1.Append(axisId1);
            categoryAxis1.Append(scaling1);
            categoryAxis1.Append(axisPosition1);
            // Placeholder that InsertExcelChart fills with the X axis title.
            categoryAxis1.Append(new Title());
            categoryAxis1.Append(tickLabelPosition1);
            categoryAxis1.Append(crossingAxis1);
            categoryAxis1.Append(crosses1);
            categoryAxis1.Append(autoLabeled1);
            categoryAxis1.Append(labelAlignment1);
            categoryAxis1.Append(labelOffset1);


            DocumentFormat.OpenXml.Drawing.Charts.ValueAxis valueAxis1 = new DocumentFormat.OpenXml.Drawing.Charts.ValueAxis();
            axisId1 = new AxisId() { Val = (UInt32Value)74775936U };
            scaling1 = new Scaling();
            // Example: inverse true gives MaxMin, which puts the largest values at the bottom;
            // false keeps ascending MinMax.
            orientation1 = new Orientation() { Val = inverse ? OrientationValues.MaxMin : OrientationValues.MinMax };
            scaling1.Append(orientation1);
            axisPosition1 = new AxisPosition() { Val = AxisPositionValues.Left };
            MajorGridlines majorGridlines1 = new MajorGridlines();
            DocumentFormat.OpenXml.Drawing.Charts.NumberingFormat numberingFormat1 = new DocumentFormat.OpenXml.Drawing.Charts.NumberingFormat() { FormatCode = "General", SourceLinked = true };
            tickLabelPosition1 = new TickLabelPosition() { Val = TickLabelPositionValues.NextTo };
            crossingAxis1 = new CrossingAxis() { Val = (UInt32Value)74774400U };
            crosses1 = new Crosses() { Val = CrossesValues.AutoZero };
            // MidpointCategory, unlike the bar chart's Between, puts the points on the tick marks.
            CrossBetween crossBetween1 = new CrossBetween() { Val = CrossBetweenValues.MidpointCategory };

            valueAxis1.Append(axisId1);
            valueAxis1.Append(scaling1);
            // No Title is appended to this axis, so InsertExcelChart's lookup of the Y axis title
            // finds nothing and skips it.
            valueAxis1.Append(axisPosition1);
            valueAxis1.Append(majorGridlines1);
            valueAxis1.Append(numberingFormat1);
            valueAxis1.Append(tickLabelPosition1);
            valueAxis1.Append(crossingAxis1);
            valueAxis1.Append(crosses1);
            valueAxis1.Append(crossBetween1);

            pa.Append(new DocumentFormat.OpenXml.Drawing.Charts.Layout());
            DataLabels dataLabels = new DataLabels();
            ShowLegendKey showLegendKey1 = new ShowLegendKey() { Val = true };
            // Values are shown on every point together with the legend key; the other label parts
            // stay off.
            ShowValue showValue1 = new ShowValue() { Val = true };
            ShowCategoryName showCategoryName1 = new ShowCategoryName() { Val = false };
            ShowSeriesName showSeriesName1 = new ShowSeriesName() { Val = false };
            ShowPercent showPercent1 = new ShowPercent() { Val = false };
            dataLabels.Append(showLegendKey1);
            dataLabels.Append(showValue1);
            dataLabels.Append(showCategoryName1);
            dataLabels.Append(showSeriesName1);
            dataLabels.Append(showPercent1);
            if (_2D)
            {
                linechart.Append(dataLabels);
                linechart.Append(new AxisId() { Val = (uint)74774400 });
                linechart.Append(new AxisId() { Val = (uint)74775936 });
                pa.Append(linechart);
            }
            else
            {
                line3DChart.Append(dataLabels);
                line3DChart.Append(new AxisId() { Val = (uint)74774400 });
                line3DChart.Append(new AxisId() { Val = (uint)74775936 });
                // The 3D group carries a third axis id, 0, where the 2D group carries two.
                line3DChart.Append(new AxisId() { Val = (uint)0 });
                pa.Append(line3DChart);
            }
            // The axes follow the chart group, as the plot area schema requires.
            pa.Append(categoryAxis1);
            pa.Append(valueAxis1);

            DocumentFormat.OpenXml.Drawing.Charts.Legend legend = new DocumentFormat.OpenXml.Drawing.Charts.Legend();
            LegendPosition legendPosition1 = new LegendPosition() { Val = LegendPositionValues.Bottom };
            // The legend gets a solid fill and a solid outline in the given colours, and keeps
            // these objects after the locals are reassigned below.
            ChartShapeProperties chartShapeProperties1 = new ChartShapeProperties();

            SolidFill solidFill1 = new SolidFill();
            RgbColorModelHex rgbColorModelHex1 = new RgbColorModelHex() { Val = "F2F2F2" };
            solidFill1.RgbColorModelHex = rgbColorModelHex1;

            chartShapeProperties1.Append(solidFill1);

            DocumentFormat.OpenXml.Drawing.Outline outline1 = new DocumentFormat.OpenXml.Drawing.Outline();

            SolidFill solidFill2 = new SolidFill();
            RgbColorModelHex rgbColorModelHex2 = new RgbColorModelHex() { Val = "7F7F7F" };
            solidFill2.RgbColorModelHex = rgbColorModelHex2;

            outline1.Append(solidFill2);

            chartShapeProperties1.Append(outline1);

            Overlay overlay1 = new Overlay() { Val = false };
            legend.Append(legendPosition1);
            legend.Append(new DocumentFormat.OpenXml.Drawing.Charts.Layout());
            legend.Append(overlay1);
            legend.Append(chartShapeProperties1);

            // PlotVisibleOnly true plots only visible cells, so hidden rows or columns drop out of
            // the chart.
            PlotVisibleOnly plotVisibleOnly1 = new PlotVisibleOnly() { Val = true };

            // The title comes first, so InsertExcelChart finds it as the chart's first Title
            // descendant.
            chart.Append(ttile);
            chart.Append(v3d);
            chart.Append(pa);
            chart.Append(legend);
            chart.Append(plotVisibleOnly1);
            // New objects give the chart space an outline with no fill, so the chart has no outer
            // border.
            chartShapeProperties1 = new ChartShapeProperties();
            outline1 = new DocumentFormat.OpenXml.Drawing.Outline();
            NoFill noFill1 = new NoFill();

            outline1.Append(noFill1);
            chartShapeProperties1.Append(outline1);
            // EditingLanguage, chart, then shape properties is the order the chart space schema
            // expects.
            chartPart.ChartSpace.Append(el);
            chartPart.ChartSpace.Append(chart);
            chartPart.ChartSpace.Append(chartShapeProperties1);
        }
    }
}
#endregion
