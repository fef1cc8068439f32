// Plain stand-in for SharpVectors' WPF SVG reader (not served by the registry): a renderer is not
// rebuilt here, so a read gives an empty drawing.
using System;
using System.IO;
using System.Windows.Media;
using SharpVectors.Renderers.Wpf;

namespace SharpVectors.Renderers.Wpf
{
    public class WpfDrawingSettings
    {
    }
}

namespace SharpVectors.Converters
{
    public class FileSvgReader : IDisposable
    {
        public FileSvgReader(WpfDrawingSettings settings, bool isEmbedded)
        {
        }

        public DrawingGroup Read(string svgFileName)
        {
            if (!File.Exists(svgFileName))
                throw new FileNotFoundException("SVG file not found", svgFileName);
            return new DrawingGroup();
        }

        public void Dispose()
        {
        }
    }
}
