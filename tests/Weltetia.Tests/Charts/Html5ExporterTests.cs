using System;
using System.Text;
using Xunit;

namespace Weltetia.Tests.Charts
{
    public class Html5ExporterTests
    {
        private const string Exporter = "_layouts/Weltetia/DataParts/Charts/FCJSExporter.aspx";
        private const string Svg = "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"300\" height=\"200\"><rect x=\"20\" y=\"20\" width=\"100\" height=\"150\" fill=\"#1e90ff\" /></svg>";

        [Fact]
        public void PostedSvgIsRenderedAsPngAndAsPdf()
        {
            HostedSite site = HostedSite.Start();

            byte[] png = site.Post(Exporter, Form("png"));
            byte[] pdf = site.Post(Exporter, Form("pdf"));

            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, new[] { png[0], png[1], png[2], png[3] });
            Assert.Equal(300, (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19]);
            Assert.Equal(200, (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23]);
            string text = Encoding.ASCII.GetString(pdf);
            Assert.StartsWith("%PDF-", text);
            Assert.Contains("/MediaBox [0 0 300 200]", text);
            Assert.Contains("/Filter /DCTDecode", text);
            Assert.EndsWith("%%EOF\n", text);
        }

        private static string Form(string format)
        {
            return "stream_type=svg&stream=" + Uri.EscapeDataString(Svg + "<div>after the chart</div>") +
                "&parameters=" + Uri.EscapeDataString("exportFormat=" + format + "|exportFileName=Sales");
        }
    }
}
