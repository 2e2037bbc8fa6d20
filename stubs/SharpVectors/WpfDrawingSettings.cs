/*
 * Stand-in for the SVG converter library's drawing settings (see StreamSvgConverter.cs): the
 * callers only create it with its defaults and hand it to the converter.
 */
namespace SharpVectors.Renderers.Wpf
{
    public class WpfDrawingSettings
    {
    }
}
