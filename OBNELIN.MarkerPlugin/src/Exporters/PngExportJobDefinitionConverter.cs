using System;
using System.IO;
using OBNELIN.Marker.Plugin;
using SkiaSharp;

namespace OBNELIN.MarkerPlugin.Exporters
{
    /// <summary>
    /// Writes the job as a PNG image: 1000 pixels across the workspace (the raster size the CAD
    /// export starts from), the pens' colours on white.
    /// </summary>
    [PluginMetadata("PNG image", "Export the job as a PNG image")]
    public class PngExportJobDefinitionConverter : BaseExportJobDefinitionConverter
    {
        private const int WidthInPixels = 1000;

        public PngExportJobDefinitionConverter()
        {
            SerializationType = "png";
            SerializationLabel = "PNG";
        }

        protected override void Write(ExportDrawing drawing, Stream targetStream)
        {
            var scale = (float)(WidthInPixels / drawing.Width);
            using var bitmap = new SKBitmap(WidthInPixels, Math.Max(1, (int)Math.Round(drawing.Height * scale)));
            using (var canvas = new SKCanvas(bitmap))
            {
                canvas.Clear(SKColors.White);
                drawing.Draw(canvas, scale, 1);
            }

            bitmap.Encode(targetStream, SKEncodedImageFormat.Png, 100);
        }
    }
}
