using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OBNELIN.Marker.Plugin;

namespace OBNELIN.MarkerPlugin.Exporters
{
    /// <summary>
    /// Writes the job as an enhanced metafile (MS-EMF): the header, a solid pen of each colour
    /// (created once, selected when it changes), an EMR_POLYLINE for each polyline and EMR_EOF.
    /// The reference device has 100000 pixels on 1000 mm, so a logical unit is 0.01 mm, like the
    /// frame's unit.
    /// </summary>
    [PluginMetadata("Enhanced metafile", "Export the job as an enhanced metafile (EMF)")]
    public class EmfExportJobDefinitionConverter : BaseExportJobDefinitionConverter
    {
        private const double UnitsPerMillimeter = 100;

        public EmfExportJobDefinitionConverter()
        {
            SerializationType = "emf";
            SerializationLabel = "EMF";
        }

        protected override void Write(ExportDrawing drawing, Stream targetStream)
        {
            var width = (int)Math.Round(drawing.Width * UnitsPerMillimeter);
            var height = (int)Math.Round(drawing.Height * UnitsPerMillimeter);
            var memoryStream = new MemoryStream();
            var writer = new BinaryWriter(memoryStream);
            var records = 0;
            void Record(int type, params int[] values)
            {
                writer.Write(type);
                writer.Write(8 + 4 * values.Length);
                foreach (var value in values) writer.Write(value);
                records++;
            }

            // EMR_HEADER: bounds (device units) and frame (0.01 mm), " EMF", version 1.0, size,
            // records and handles (written below), no description or palette, device size in
            // pixels and in mm.
            Record(1, 0, 0, width, height, 0, 0, width, height, 0x464D4520, 0x10000, 0, 0, 0, 0, 0, 0, 100000, 100000, 1000, 1000);
            var pens = new Dictionary<(byte, byte, byte), int>();
            var selectedPen = 0;
            foreach (var polyline in drawing.Polylines)
            {
                var color = (polyline.Red, polyline.Green, polyline.Blue);
                if (!pens.TryGetValue(color, out var pen))
                {
                    // EMR_CREATEPEN: handle, PS_SOLID, width 0 (one pixel), COLORREF 0x00BBGGRR.
                    pens[color] = pen = pens.Count + 1;
                    Record(38, pen, 0, 0, 0, polyline.Red | polyline.Green << 8 | polyline.Blue << 16);
                }

                // EMR_SELECTOBJECT
                if (pen != selectedPen) Record(37, selectedPen = pen);

                // EMR_POLYLINE: bounds, count and the points (Y downward).
                var points = polyline.Points.Select(p => ((int)Math.Round((p.X - drawing.MinX) * UnitsPerMillimeter),
                    (int)Math.Round((drawing.MinY + drawing.Height - p.Y) * UnitsPerMillimeter))).ToList();
                Record(4, new[] { points.Min(p => p.Item1), points.Min(p => p.Item2), points.Max(p => p.Item1), points.Max(p => p.Item2), points.Count }
                    .Concat(points.SelectMany(p => new[] { p.Item1, p.Item2 })).ToArray());
            }

            // EMR_EOF: no palette entries, their offset, and the record's own size.
            Record(14, 0, 16, 20);

            var bytes = memoryStream.ToArray();
            BitConverter.GetBytes(bytes.Length).CopyTo(bytes, 48);
            BitConverter.GetBytes(records).CopyTo(bytes, 52);
            BitConverter.GetBytes((short)(pens.Count + 1)).CopyTo(bytes, 56);
            targetStream.Write(bytes, 0, bytes.Length);
        }
    }
}
