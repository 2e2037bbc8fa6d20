//------------------------------------------------------------------------------------------------------------------//
//                                                   ExportFormat.cs
//    This class holds logic for chart definition and export.
//------------------------------------------------------------------------------------------------------------------// 

using System;
using System.Data;
using DataTable = System.Data.DataTable;
using Index = DocumentFormat.OpenXml.Drawing.Charts.Index;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Drawing.Charts;

namespace Weltetia.Charts.Business.Helpers
{
    internal static partial class ExportFormat
    {
        /// <summary>
        /// This function is used to draw a 2d or 3d pie chart or a doughnut chart
        /// </summary>
        private static void PieDaughnutChart(ref ChartPart chartPart, DataTable data, ChartAxis[] chartAxis,
            bool Pie, bool _2D)
        {
            // Replaces any chart space already on the part, so each call rebuilds the chart XML
            // from scratch and no earlier series or settings survive.
            chartPart.ChartSpace = new ChartSpace();
            DocumentFormat.OpenXml.Drawing.Charts.Chart chart = new DocumentFormat.OpenXml.Drawing.Charts.Chart();
            PlotArea plotArea = new PlotArea();
            Title title = new Title();
            EditingLanguage editingLanguage = new EditingLanguage() { Val = "en-US" };
            ChartShapeProperties _chartShapeProperties = null;
            DocumentFormat.OpenXml.Drawing.EffectList _effectList = null;
            DocumentFormat.OpenXml.Drawing.OuterShadow _outerShadow = null;
            DocumentFormat.OpenXml.Drawing.RgbColorModelHex _rgbColorModelHex = null;
            DocumentFormat.OpenXml.Drawing.Alpha _alpha = null;
            DocumentFormat.OpenXml.Drawing.Outline _outline = null;
            // Only one of these three plot objects is created, chosen by the Pie and _2D flags;
            // the other two stay null. Every later branch tests the same flags in the same way, so
            // it only touches the instance that exists.
            PieChart _pieChart = null;
            Pie3DChart _pie3DChart = null;
            DoughnutChart _doughnutChart = null;

            if (Pie)
            {
                if (_2D)
                    _pieChart = new PieChart();
                else
                    _pie3DChart = new Pie3DChart();
            }
            else
                _doughnutChart = new DoughnutChart();

            // VaryColors must be the first child of the pie, 3D pie or doughnut element, ahead of
            // any series and data labels, so it is appended here before the series loop runs.
            if (Pie)
            {
                if (_2D)
                    _pieChart.Append(new VaryColors() { Val = true });
                else
                    _pie3DChart.Append(new VaryColors() { Val = true });
            }
            else
            {
                _doughnutChart.Append(new VaryColors() { Val = true });
            }

            // With no data table, no series are added and the chart is written with only its
            // labels, legend and styling.
            if (data != null)
            {
                UInt32 i = 0;
                int count = data.Columns.Count;
                // The loop bound is the larger of the table's column count and the axis array
                // length. For example, 3 columns and 2 axis entries give count 3.
                if (data.Columns.Count < chartAxis.Length)
                {
                    count = chartAxis.Length;
                }

                // The loop starts at index 1 when count is 2 or more, which skips entry 0, and at
                // index 0 when count is 1. When count is 0, nothing runs.
                for (int j = (count <= 1 ? 0 : 1); j <= count - 1; j++)
                {
                    CategoryAxisData categoryAxisData1 = new CategoryAxisData();

                    StringReference stringReference1 = new StringReference();
                    // Category labels, series name and values are all formula references taken
                    // from the matching chartAxis entry, not literal values from the data table.
                    stringReference1.Formula = new Formula(chartAxis[j]._Category);

                    categoryAxisData1.StringReference = stringReference1;

                    SeriesText seriesText1 = new SeriesText();
                    StringReference stringReference2 = new StringReference();

                    stringReference2.Formula = new Formula(chartAxis[j]._SeriesName);


                    seriesText1.StringReference = stringReference2;

                    Values values1 = new Values();
                    NumberReference numberReference1 = new NumberReference();

                    numberReference1.Formula = new Formula(chartAxis[j]._ColumnName);

                    values1.NumberReference = numberReference1;

                    // The series is built as idx, order, tx, cat, val. The shape properties are
                    // inserted later, right after tx, because the chart schema puts spPr between
                    // the series text and the category data.
                    PieChartSeries pieChartSeries1 = null;
                    if (Pie)
                    {
                        if (_2D)
                            pieChartSeries1 = _pieChart.AppendChild<PieChartSeries>
                                (new PieChartSeries(new Index() { Val = new UInt32Value(i) },
                                                    new Order() { Val = new UInt32Value(i) },
                                                    seriesText1,
                                                    categoryAxisData1,
                                                    values1));
                        else
                            pieChartSeries1 = _pie3DChart.AppendChild<PieChartSeries>
                                (new PieChartSeries(new Index() { Val = new UInt32Value(i) },
                                                    new Order() { Val = new UInt32Value(i) },
                                                    seriesText1,
                                                    categoryAxisData1,
                                                    values1));
                    }
                    else
                        pieChartSeries1 = _doughnutChart.AppendChild<PieChartSeries>
                            (new PieChartSeries(new Index() { Val = new UInt32Value(i) },
                                                new Order() { Val = new UInt32Value(i) },
                                                seriesText1,
                                                categoryAxisData1,
                                                values1));

                    // The flag _2D picks the shadow style here for doughnut charts as well as
                    // pies. BlurRadius and Distance are in EMUs, at 12700 per point, so the blur
                    // is 28 pt and the offset 3 pt. Direction is in 60000ths of a degree, giving
                    // 218 degrees.
                    if (_2D)
                    {
                        _chartShapeProperties = new ChartShapeProperties();
                        _effectList = new DocumentFormat.OpenXml.Drawing.EffectList();
                        _outerShadow = new DocumentFormat.OpenXml.Drawing.OuterShadow() { BlurRadius = 355600L, Distance = 38100L, Direction = 13080000, RotateWithShape = false };
                        _rgbColorModelHex = new DocumentFormat.OpenXml.Drawing.RgbColorModelHex() { Val = "000000" };
                        // Alpha is in thousandths of a percent, so 40000 makes the black shadow
                        // 40% opaque.
                        _alpha = new Alpha() { Val = 40000 };

                        _rgbColorModelHex.Append(_alpha);
                        _outerShadow.Append(_rgbColorModelHex);
                        _effectList.Append(_outerShadow);
                        _chartShapeProperties.Append(_effectList);

                        // InsertAfter places spPr directly after the tx element. This keeps the
                        // series children in schema order, which Office applications check when
                        // they open the file.
                        pieChartSeries1.InsertAfter(_chartShapeProperties, seriesText1);
                    }
                    else
                    {
                        _chartShapeProperties = new ChartShapeProperties();
                        _effectList = new DocumentFormat.OpenXml.Drawing.EffectList();
                        // The 3D style uses a smaller blur of 9 pt with a longer offset of 29 pt
                        // at 115 degrees, and a 22% opaque shadow.
                        _outerShadow = new DocumentFormat.OpenXml.Drawing.OuterShadow() { BlurRadius = 114300L, Distance = 368300L, Direction = 6900000, RotateWithShape = false };
                        _rgbColorModelHex = new DocumentFormat.OpenXml.Drawing.RgbColorModelHex() { Val = "000000" };
                        _alpha = new Alpha() { Val = 22000 };

                        _rgbColorModelHex.Append(_alpha);
                        _outerShadow.Append(_rgbColorModelHex);
                        _effectList.Append(_outerShadow);

                        // The 3D series also gets a front orthographic camera with a three-point
                        // light from the top. It gets a top and bottom bevel too, each 512 pt wide
                        // and high, with a black contour color.
                        Scene3DType scene3DType1 = new Scene3DType();
                        Camera camera1 = new Camera() { Preset = PresetCameraValues.OrthographicFront };
                        LightRig lightRig1 = new LightRig() { Rig = LightRigValues.ThreePoints, Direction = LightRigDirectionValues.Top };

                        scene3DType1.Append(camera1);
                        scene3DType1.Append(lightRig1);

                        Shape3DType shape3DType1 = new Shape3DType();
                        BevelTop bevelTop1 = new BevelTop() { Width = 6502400L, Height = 6502400L };
                        BevelBottom bevelBottom1 = new BevelBottom() { Width = 6502400L, Height = 6502400L };

                        shape3DType1.Append(bevelTop1);
                        shape3DType1.Append(bevelBottom1);

                        ContourColor contourColor1 = new ContourColor();
                        contourColor1.RgbColorModelHex = new RgbColorModelHex() { Val = "000000" };

                        shape3DType1.Append(contourColor1);

                        // The effect list, then the scene and then the shape 3D settings are
                        // appended in the order the shape-properties schema expects.
                        _chartShapeProperties.Append(_effectList);
                        _chartShapeProperties.Append(scene3DType1);
                        _chartShapeProperties.Append(shape3DType1);

                        pieChartSeries1.InsertAfter(_chartShapeProperties, seriesText1);
                    }

                    // Stops after the series at index 1, so at most one series is ever written.
                    // Because break comes before i++, that series keeps idx and order 0. In the
                    // count 1 case, i is incremented but the loop then ends, so the value is not
                    // used.
                    if (j == 1)
                        break;
                    i++;
                }
            }

            // One data-label block is shared by whichever plot type was created. It shows legend
            // key, value, category name, series name and percent on every slice.
            DataLabels dataLabels1 = new DataLabels();
            ShowLegendKey showLegendKey1 = new ShowLegendKey() { Val = true };
            ShowValue showValue1 = new ShowValue() { Val = true };
            ShowCategoryName showCategoryName1 = new ShowCategoryName() { Val = true };
            ShowSeriesName showSeriesName1 = new ShowSeriesName() { Val = true };
            ShowPercent showPercent1 = new ShowPercent() { Val = true };

            dataLabels1.Append(showLegendKey1);
            dataLabels1.Append(showValue1);
            dataLabels1.Append(showCategoryName1);
            dataLabels1.Append(showSeriesName1);
            dataLabels1.Append(showPercent1);

            // The title is appended first because it must come before view3D and plotArea among
            // the chart's children.
            chart.Append(title);
            if (Pie)
            {
                // dLblPos precedes showLegendKey in the schema, so it is prepended, while
                // showLeaderLines belongs at the end and is appended. Only pie charts get
                // outside-end labels with leader lines; doughnut labels keep the default position.
                dataLabels1.PrependChild(new DataLabelPosition() { Val = DataLabelPositionValues.OutsideEnd });
                dataLabels1.Append(new ShowLeaderLines() { Val = true });
                if (_2D)
                {
                    _pieChart.Append(dataLabels1);
                    plotArea.Append(_pieChart);
                }
                else
                {
                    _pie3DChart.Append(dataLabels1);
                    plotArea.Append(_pie3DChart);
                    // View3D must sit between the title and the plot area. It is appended before
                    // the plot area is added to the chart later, and it tilts the 3D pie 30
                    // degrees with no Y rotation.
                    chart.Append(new View3D() { RotateX = new RotateX() { Val = (sbyte)30 }, RotateY = new RotateY() { Val = (ushort)0 } });
                }
            }
            else
            {
                _doughnutChart.Append(dataLabels1);
                // HoleSize comes after the data labels in a doughnut chart. A value of 50 makes
                // the hole half the chart's diameter, as a percentage.
                _doughnutChart.Append(new HoleSize() { Val = (byte)50 });
                plotArea.Append(_doughnutChart);
            }

            Legend legend1 = new Legend();
            LegendPosition legendPosition1 = new LegendPosition() { Val = LegendPositionValues.Bottom };

            // The shape-properties variable is reused for a new object, so the legend gets its own
            // light gray F2F2F2 fill and mid gray 7F7F7F outline, separate from any series
            // styling.
            _chartShapeProperties = new ChartShapeProperties();
            SolidFill solidFill1 = new SolidFill();
            solidFill1.RgbColorModelHex = new RgbColorModelHex() { Val = "F2F2F2" };

            _chartShapeProperties.Append(solidFill1);

            _outline = new Outline();
            solidFill1 = new SolidFill();
            solidFill1.RgbColorModelHex = new RgbColorModelHex() { Val = "7F7F7F" };

            _outline.Append(solidFill1);
            _chartShapeProperties.Append(_outline);

            Overlay overlay1 = new Overlay() { Val = false };

            // The legend children are added in schema order: position, then overlay, then shape
            // properties. With overlay false, the legend sits below the plot instead of over it.
            legend1.Append(legendPosition1);
            legend1.Append(overlay1);
            legend1.Append(_chartShapeProperties);

            // The plot area, legend and plotVisOnly follow the title and any view3D, completing
            // the chart element's required child order.
            chart.Append(plotArea);
            chart.Append(legend1);
            chart.AppendChild<PlotVisibleOnly>(new PlotVisibleOnly() { Val = true });

            // Chart space border.
            _chartShapeProperties = new ChartShapeProperties();
            // A no-fill outline on the chart space removes the border around the whole chart.
            _outline = new Outline();
            NoFill _noFill = new NoFill();
            _outline.Append(_noFill);
            _chartShapeProperties.Append(_outline);

            // The editing language goes before the chart, and the chart-space shape properties go
            // after it, matching the chart space's schema order.
            chartPart.ChartSpace.Append(editingLanguage);
            chartPart.ChartSpace.Append(chart);
            chartPart.ChartSpace.Append(_chartShapeProperties);
        }
    }
}
