/*
 * Exercises the chart export to Excel and to PowerPoint, then checks the Open XML packages it
 * produces. The Excel theory registers a chart web part whose title holds an apostrophe and a
 * backslash. It builds a two-row data table and a series configuration and calls the internal
 * export method by reflection. It then validates the workbook against two schema versions and
 * checks the sheet name, the row and column order, the cell values and the page hyperlink, plus
 * either the chart formulas or the embedded picture. The PowerPoint fact expects one slide with
 * one picture whose bytes equal the input PNG, which CreateChartImage draws and ReadAll reads
 * back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using Microsoft.SharePoint;
using Weltetia.Charts.Business.Helpers;
using Xunit;
using Cell = DocumentFormat.OpenXml.Spreadsheet.Cell;
using Column = DocumentFormat.OpenXml.Spreadsheet.Column;
using Columns = DocumentFormat.OpenXml.Spreadsheet.Columns;
using Row = DocumentFormat.OpenXml.Spreadsheet.Row;
using Picture = DocumentFormat.OpenXml.Presentation.Picture;

namespace Weltetia.Tests.Charts
{
    public class ExportTests
    {
        [Theory]
        [InlineData("column2d")]  // drawn by Excel as a native chart, as are the next five
        [InlineData("pie3d")]
        [InlineData("line")]
        [InlineData("stackedarea2d")]
        [InlineData("radar")]
        [InlineData("bubble")]
        [InlineData("spline")]    // a chart Excel does not draw: the picture
        public void ExcelExportIsAValidWorkbookHoldingTheDataTheChartAndThePageLink(string chartType)
        {
            // Sets the current context to the root web of the local site, whose address the
            // expected hyperlink further down starts with.
            SPContext.Current = new SPContext(new SPSite("http://localhost:8080/").RootWeb);
            // Gives "g_" plus 32 hex digits, a new id each case; the same id is passed to the
            // export so it can find this part.
            string webPartId = "g_" + Guid.NewGuid().ToString("N");
            // The assertions below expect the sheet name to be this title with the backslash
            // dropped, leaving two spaces between the words.
            using (var manager = SPContext.Current.Web.GetLimitedWebPartManager("/default.aspx", System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared))
                manager.AddWebPart(new ChartTests.ChartPart { ID = webPartId, Title = "O'Brien \\ sales" }, "Main", 0);
            MemoryStream chartImage = CreateChartImage();
            DataTable data = new DataTable();
            data.Columns.Add("Region");
            data.Columns.Add("Amount");
            data.Rows.Add("North", "120");
            data.Rows.Add("South", "230.5");
            DataTable seriesConfiguration = new DataTable();
            seriesConfiguration.Columns.Add("category_column");
            seriesConfiguration.Columns.Add("series_column0");
            seriesConfiguration.Rows.Add("Region", "Amount\nRegion\nAmount");  // y, then x and z for the bubble

            // ExportFormat is internal to the business assembly.
            MemoryStream xlsx = (MemoryStream)typeof(DataExporter).Assembly.GetType("Weltetia.Charts.Business.Helpers.ExportFormat", true).GetMethod("Export")
                .Invoke(null, new object[] { "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", data, seriesConfiguration, chartImage, webPartId,
                    "Sales Page", "/default.aspx", string.Empty, chartType, "Sales", "by region", "Region", "Amount", true, false });

            // ToArray copies the whole buffer whatever the stream's position, and the copy is
            // opened read-only, so reading does not depend on where the export left the returned
            // stream.
            using (SpreadsheetDocument document = SpreadsheetDocument.Open(new MemoryStream(xlsx.ToArray()), false))
            {
                // Each validation error is reduced to its description, so a failure lists every
                // schema error found for that file format version.
                foreach (FileFormatVersions version in new[] { FileFormatVersions.Office2007, FileFormatVersions.Office2019 })
                    Assert.Empty(new OpenXmlValidator(version).Validate(document).Select(error => error.Description));
                Assert.Equal("O'Brien  sales", document.WorkbookPart.Workbook.Descendants<DocumentFormat.OpenXml.Spreadsheet.Sheet>().Single().Name.Value);
                WorksheetPart worksheetPart = document.WorkbookPart.WorksheetParts.Single();
                // Row indices must be strictly ascending; comparing them with their sorted,
                // de-duplicated form fails for 1,3,2 as well as for 1,1.
                uint[] rows = worksheetPart.Worksheet.Descendants<Row>().Select(row => row.RowIndex.Value).ToArray();
                Assert.Equal(rows.OrderBy(row => row).Distinct(), rows);
                // Pairs each column range with the next; ranges 1–2 then 3–3 pass, while 1–2 then
                // 2–4 overlap and fail.
                Column[] columns = worksheetPart.Worksheet.Elements<Columns>().Single().Elements<Column>().ToArray();
                Assert.All(columns.Zip(columns.Skip(1), (left, right) => left.Max.Value < right.Min.Value), Assert.True);
                // Only cells with a CellValue count, and their raw text is compared, so a cell
                // holding a shared-string index instead of the text itself would not match.
                string[] values = worksheetPart.Worksheet.Descendants<Cell>().Where(cell => cell.CellValue != null).Select(cell => cell.CellValue.Text).ToArray();
                // The argument order makes the three expected texts the subset and the cell values
                // the superset, so other values may appear as well.
                Assert.Subset(new HashSet<string>(values), new HashSet<string> { "North", "South", "230.5" });
                Assert.Equal(new Uri("http://localhost:8080/default.aspx"), worksheetPart.HyperlinkRelationships.Single().Uri);
                // For spline the picture must be the input PNG byte for byte; for the native
                // charts every formula must point at the sheet, its name quoted and its apostrophe
                // doubled as Excel requires.
                if (chartType == "spline")
                    Assert.Equal(chartImage.ToArray(), ReadAll(worksheetPart.DrawingsPart.ImageParts.Single()));
                else
                    Assert.All(worksheetPart.DrawingsPart.ChartParts.Single().ChartSpace.Descendants<DocumentFormat.OpenXml.Drawing.Charts.Formula>(), formula => Assert.StartsWith("'O''Brien  sales'!", formula.Text));
            }
        }

        [Fact]
        public void PowerPointExportIsAValidPackageHoldingTheSlideImage()
        {
            MemoryStream chartImage = CreateChartImage();
            // The export format is passed under the "type" key of the settings table.
            DataExporter exporter = new DataExporter(new Hashtable { { "type", "application/vnd.openxmlformats-officedocument.presentationml.presentation" } });

            using (PresentationDocument document = PresentationDocument.Open(exporter.GetDataStreamForPPTX(chartImage), false))
            {
                // This package is validated against the 2010 schema only.
                Assert.Empty(new OpenXmlValidator(FileFormatVersions.Office2010).Validate(document).Select(error => error.Description));
                SlidePart slidePart = document.PresentationPart.SlideParts.Single();
                Assert.Single(slidePart.Slide.Descendants<Picture>());
                Assert.Equal(chartImage.ToArray(), ReadAll(slidePart.ImageParts.Single()));
            }
        }

        /// <summary>
        /// Draws a 200 by 150 PNG, white with one steel-blue bar, into a memory stream the caller
        /// owns; the bitmap and graphics are disposed once saved, and the position is rewound so
        /// the next reader starts at the first byte.
        /// </summary>
        private static MemoryStream CreateChartImage()
        {
            MemoryStream stream = new MemoryStream();
            using (Bitmap bitmap = new Bitmap(200, 150))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.White);
                graphics.FillRectangle(Brushes.SteelBlue, 40, 50, 40, 100);
                bitmap.Save(stream, ImageFormat.Png);
            }
            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// Copies a part's content into a byte array so image parts can be compared with the input
        /// PNG; both streams are disposed on return.
        /// </summary>
        private static byte[] ReadAll(OpenXmlPart part)
        {
            using (Stream source = part.GetStream())
            using (MemoryStream copy = new MemoryStream())
            {
                source.CopyTo(copy);
                return copy.ToArray();
            }
        }
    }
}
