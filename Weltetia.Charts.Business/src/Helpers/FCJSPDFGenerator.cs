/*
 * The chart export's PDF generator, written from its caller (Html5Exporter), as no other part
 * holds it: a one-page PDF, the page the drawing's size in points, showing the exported image
 * embedded as JPEG (a DCTDecode image XObject).
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text;

namespace Weltetia.Charts.Business.Helpers
{
    public class FCJSPDFGenerator
    {
        private readonly byte[] jpeg;
        private readonly int pixelWidth;
        private readonly int pixelHeight;
        private readonly string pageWidth;
        private readonly string pageHeight;

        /// <summary>
        /// Takes the image and the drawing's width and height (numbers in the current culture);
        /// isJpeg tells that the image is JPEG and is kept as it is, otherwise it is re-encoded.
        /// </summary>
        public FCJSPDFGenerator(bool isJpeg, MemoryStream image, string width, string height)
        {
            image.Position = 0;
            using (Image picture = Image.FromStream(image))
            {
                this.pixelWidth = picture.Width;
                this.pixelHeight = picture.Height;
                if (!isJpeg)
                {
                    MemoryStream encoded = new MemoryStream();
                    picture.Save(encoded, ImageFormat.Jpeg);
                    image = encoded;
                }
            }
            this.jpeg = image.ToArray();
            this.pageWidth = double.Parse(width, CultureInfo.CurrentCulture).ToString(CultureInfo.InvariantCulture);
            this.pageHeight = double.Parse(height, CultureInfo.CurrentCulture).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the PDF document; format names the image's format in it ("jpg").
        /// </summary>
        public MemoryStream getBinaryStream(string format)
        {
            MemoryStream pdf = new MemoryStream();
            List<long> offsets = new List<long>();
            string content = string.Format("q {0} 0 0 {1} 0 0 cm /Im0 Do Q", this.pageWidth, this.pageHeight);

            Write(pdf, "%PDF-1.4\n");
            Object(pdf, offsets, "<< /Type /Catalog /Pages 2 0 R >>");
            Object(pdf, offsets, "<< /Type /Pages /Kids [3 0 R] /Count 1 >>");
            Object(pdf, offsets, string.Format("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0} {1}] /Resources << /XObject << /Im0 5 0 R >> >> /Contents 4 0 R >>", this.pageWidth, this.pageHeight));
            Object(pdf, offsets, string.Format("<< /Length {0} >>\nstream\n{1}\nendstream", content.Length, content));
            offsets.Add(pdf.Position);
            Write(pdf, string.Format("5 0 obj\n<< /Type /XObject /Subtype /Image /Width {0} /Height {1} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length {2} >>\nstream\n", this.pixelWidth, this.pixelHeight, this.jpeg.Length));
            pdf.Write(this.jpeg, 0, this.jpeg.Length);
            Write(pdf, "\nendstream\nendobj\n");

            long xref = pdf.Position;
            StringBuilder table = new StringBuilder();
            table.AppendFormat("xref\n0 {0}\n0000000000 65535 f \n", offsets.Count + 1);
            foreach (long offset in offsets)
            {
                table.AppendFormat("{0:D10} 00000 n \n", offset);
            }
            table.AppendFormat("trailer\n<< /Size {0} /Root 1 0 R >>\nstartxref\n{1}\n%%EOF\n", offsets.Count + 1, xref);
            Write(pdf, table.ToString());
            pdf.Position = 0;
            return pdf;
        }

        private static void Object(MemoryStream pdf, List<long> offsets, string body)
        {
            offsets.Add(pdf.Position);
            Write(pdf, string.Format("{0} 0 obj\n{1}\nendobj\n", offsets.Count, body));
        }

        private static void Write(MemoryStream pdf, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            pdf.Write(bytes, 0, bytes.Length);
        }
    }
}
