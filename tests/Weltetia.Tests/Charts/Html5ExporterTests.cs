/*
 * Posts an SVG chart to the exporter page of a hosted site and checks the file that comes back.
 * One fact asks for PNG and for PDF and reads their headers. The other configures a chart on the
 * Sales list through the chart web service, then asks for an Excel export and checks that the
 * sheet holds the chart's data and a JPEG picture. Form builds the post body both facts share.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using Xunit;
using Cell = DocumentFormat.OpenXml.Spreadsheet.Cell;

namespace Weltetia.Tests.Charts
{
    public class Html5ExporterTests
    {
        private const string Exporter = "_layouts/Weltetia/DataParts/Charts/FCJSExporter.aspx";
        /// <summary>
        /// A 300 by 200 SVG; the PNG and PDF checks expect exactly these dimensions.
        /// </summary>
        private const string Svg = "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"300\" height=\"200\"><rect x=\"20\" y=\"20\" width=\"100\" height=\"150\" fill=\"#1e90ff\" /></svg>";

        [Fact]
        public void PostedSvgIsRenderedAsPngAndAsPdf()
        {
            HostedSite site = HostedSite.Start();

            byte[] png = site.Post(Exporter, Form("png"));
            byte[] pdf = site.Post(Exporter, Form("pdf"));

            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, new[] { png[0], png[1], png[2], png[3] });
            // In a PNG the 8-byte signature, the IHDR chunk length and its "IHDR" tag fill bytes
            // 0–15, so the width is the big-endian integer at 16–19 and the height the one at
            // 20–23.
            Assert.Equal(300, (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19]);
            Assert.Equal(200, (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23]);
            // ASCII decoding keeps the PDF's text markers readable; binary bytes turn into '?',
            // which the checks ignore.
            string text = Encoding.ASCII.GetString(pdf);
            Assert.StartsWith("%PDF-", text);
            Assert.Contains("/MediaBox [0 0 300 200]", text);
            // DCTDecode means the page image is embedded as JPEG data.
            Assert.Contains("/Filter /DCTDecode", text);
            Assert.EndsWith("%%EOF\n", text);
        }

        [Fact]
        public void ExcelExportFromAnSvgHoldsTheChartDataAndItsPicture()
        {
            HostedSite site = HostedSite.Start();
            site.Get("default.aspx", "");
            string service = "_layouts/Weltetia/DataParts/Charts/WebService.aspx", part = "webPartId=g_chart1&HostURL=/default.aspx";
            // The first save names the provider with no list; GetEntities then returns Name and
            // Value pairs, and the regex takes the Value of Sales for the second save's Entity.
            site.Get(service, "method=SaveProviderConfiguration&" + part + "&configuration=" + Uri.EscapeDataString("{\"Name\":\"g_chart1\",\"WebPartId\":\"g_chart1\",\"Type\":0}"));
            string list = Regex.Match(site.Get(service, "method=GetEntities&name=g_chart1&" + part), "\"Name\":\"Sales\",\"Value\":\"([^\"]+)\"").Groups[1].Value;
            // The second save groups by Region and applies function 3 to Amount; "320.5" below is
            // the cell value the test expects from this setup.
            site.Get(service, "method=SaveProviderConfiguration&" + part + "&configuration=" + Uri.EscapeDataString("{\"Name\":\"g_chart1\",\"WebPartId\":\"g_chart1\",\"Type\":0,\"EntityScope\":\"1\",\"Entity\":\"" + list +
                "\",\"ViewFields\":[\"Region\",\"Amount\"],\"GroupBy\":{\"ColumnName\":\"Region\",\"Functions\":[{\"ColumnName\":\"Amount\",\"DisplayName\":\"Amount\",\"Function\":3}]}}"));
            // A multi-series spline, which the sheet holds as a picture.
            site.Get(service, "method=SaveChartConfiguration&" + part + "&configuration=" + Uri.EscapeDataString(
                "{\"WebPartId\":\"g_chart1\",\"Type\":20,\"DataSets\":[{\"ColumnName\":\"Amount\"}],\"Categories\":{\"ColumnName\":\"Region\"},\"Settings\":\"{\\\"chart\\\":{\\\"data\\\":null}}\"}"));

            // The params name the page and web part whose data fills the sheet.
            byte[] xlsx = site.Post(Exporter, Form("xlsx") + "&HostURL=/default.aspx&params=" + Uri.EscapeDataString(
                "{\"webUrl\":\"http://localhost:8080/default.aspx\",\"webPartId\":\"g_chart1\",\"drilllevel\":\"0\",\"filterString\":\"\",\"isNormalGrouping\":\"true\",\"seriesName\":\"\"}"));

            using (SpreadsheetDocument document = SpreadsheetDocument.Open(new MemoryStream(xlsx), false))
            {
                WorksheetPart sheet = document.WorkbookPart.WorksheetParts.Single();
                string[] values = sheet.Worksheet.Descendants<Cell>().Where(cell => cell.CellValue != null).Select(cell => cell.CellValue.Text).ToArray();
                Assert.Contains("North", values);
                Assert.Contains("320.5", values);
                Assert.Equal("image/jpeg", sheet.DrawingsPart.ImageParts.Single().ContentType);
                Stream picture = sheet.DrawingsPart.ImageParts.Single().GetStream();
                // FF D8 is the start-of-image marker every JPEG begins with.
                Assert.Equal(new[] { 0xFF, 0xD8 }, new[] { picture.ReadByte(), picture.ReadByte() });
            }
        }

        /// <summary>
        /// The SVG is followed by extra markup the exporter is expected to cope with; parameters
        /// are pipe-separated name=value pairs, all url-escaped.
        /// </summary>
        private static string Form(string format)
        {
            return "stream_type=svg&stream=" + Uri.EscapeDataString(Svg + "<div>after the chart</div>") +
                "&parameters=" + Uri.EscapeDataString("exportFormat=" + format + "|exportFileName=Sales");
        }
    }
}
