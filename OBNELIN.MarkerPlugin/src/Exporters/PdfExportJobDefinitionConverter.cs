using System.IO;
using OBNELIN.Marker.Plugin;
using SkiaSharp;

namespace OBNELIN.MarkerPlugin.Exporters
{
    /// <summary>
    /// Writes the job as a PDF document of one page the size of the workspace, lines 0.1 mm wide.
    /// </summary>
    [PluginMetadata("PDF document", "Export the job as a PDF document")]
    public class PdfExportJobDefinitionConverter : BaseExportJobDefinitionConverter
    {
        private const float PointsPerMillimeter = 72 / 25.4f;

        public PdfExportJobDefinitionConverter()
        {
            SerializationType = "pdf";
            SerializationLabel = "PDF";
        }

        protected override void Write(ExportDrawing drawing, Stream targetStream)
        {
            using var document = SKDocument.CreatePdf(targetStream);
            var canvas = document.BeginPage((float)drawing.Width * PointsPerMillimeter, (float)drawing.Height * PointsPerMillimeter);
            drawing.Draw(canvas, PointsPerMillimeter, 0.1f * PointsPerMillimeter);
            document.EndPage();
            document.Close();
        }
    }
}
