using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using OBNELIN.Marker.Plugin;

namespace OBNELIN.MarkerPlugin.Exporters
{
    /// <summary>
    /// Writes the job as an HPGL plot: 40 plotter units per mm from the workspace's lower left
    /// corner, plotter pen n + 1 for the job's pen n (pen 0 puts the pen away).
    /// </summary>
    [PluginMetadata("HPGL plot", "Export the job as an HPGL plotter file")]
    public class PltExportJobDefinitionConverter : BaseExportJobDefinitionConverter
    {
        private const double UnitsPerMillimeter = 40;

        public PltExportJobDefinitionConverter()
        {
            SerializationType = "plt";
            SerializationLabel = "HPGL";
        }

        protected override void Write(ExportDrawing drawing, Stream targetStream)
        {
            string ToPlotter((double X, double Y) p) => string.Format(CultureInfo.InvariantCulture, "{0},{1}",
                (long)Math.Round((p.X - drawing.MinX) * UnitsPerMillimeter), (long)Math.Round((p.Y - drawing.MinY) * UnitsPerMillimeter));

            using var writer = new StreamWriter(targetStream, Encoding.ASCII, 1024, true);
            writer.Write("IN;");
            var plotterPen = 0;
            foreach (var polyline in drawing.Polylines)
            {
                if (polyline.PenNumber + 1 != plotterPen) writer.Write($"SP{plotterPen = polyline.PenNumber + 1};");
                writer.Write($"PU{ToPlotter(polyline.Points[0])};PD{string.Join(",", polyline.Points.Skip(1).Select(ToPlotter))};");
            }

            writer.Write("PU;SP0;");
        }
    }
}
