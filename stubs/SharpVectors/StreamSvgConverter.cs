/*
 * Stand-in for the SVG converter library that the product calls (no package serves it, and the
 * real one draws through WPF). Only the members the callers use: the markup read from a
 * TextReader is rendered by the Svg package (System.Drawing) and written to the output stream as
 * a PNG or JPEG bitmap; Drawing.Bounds gives the size of the rendered drawing.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using SharpVectors.Renderers.Wpf;
using Svg;

namespace SharpVectors.Converters
{
    public enum ImageEncoderType
    {
        JpegBitmap,
        PngBitmap
    }

    /// <summary>
    /// The rendered drawing; Bounds is its area in pixels.
    /// </summary>
    public class SvgDrawing
    {
        public RectangleF Bounds { get; internal set; }
    }

    public class StreamSvgConverter
    {
        public StreamSvgConverter(WpfDrawingSettings settings)
        {
        }

        public bool SaveXaml { get; set; }

        public bool SaveZaml { get; set; }

        public ImageEncoderType EncoderType { get; set; }

        public SvgDrawing Drawing { get; private set; }

        /// <summary>
        /// Renders the SVG read from svgReader into imageStream with the chosen encoder; JPEG has
        /// no transparency, so it is drawn on white, and is written at 96 dpi.
        /// </summary>
        public bool Convert(TextReader svgReader, Stream imageStream)
        {
            SvgDocument document = SvgDocument.FromSvg<SvgDocument>(svgReader.ReadToEnd());
            using (Bitmap drawing = document.Draw())
            {
                this.Drawing = new SvgDrawing { Bounds = new RectangleF(0, 0, drawing.Width, drawing.Height) };
                if (this.EncoderType == ImageEncoderType.PngBitmap)
                {
                    drawing.Save(imageStream, ImageFormat.Png);
                    return true;
                }
                using (Bitmap opaque = new Bitmap(drawing.Width, drawing.Height, PixelFormat.Format24bppRgb))
                {
                    using (Graphics graphics = Graphics.FromImage(opaque))
                    {
                        graphics.Clear(Color.White);
                        graphics.DrawImage(drawing, 0, 0, drawing.Width, drawing.Height);
                    }
                    using (MemoryStream jpeg = new MemoryStream())
                    {
                        opaque.Save(jpeg, ImageFormat.Jpeg);
                        // libgdiplus writes the JFIF density as 1:1 with no unit: make it 96 dots per inch
                        // (byte 13 the unit, 14-15 and 16-17 the densities).
                        byte[] bytes = jpeg.ToArray();
                        bytes[13] = 1;
                        bytes[15] = 96;
                        bytes[17] = 96;
                        imageStream.Write(bytes, 0, bytes.Length);
                    }
                }
            }
            return true;
        }
    }
}
