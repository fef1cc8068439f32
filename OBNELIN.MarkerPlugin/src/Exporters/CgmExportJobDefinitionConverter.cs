using System;
using System.IO;
using System.Linq;
using System.Text;
using OBNELIN.Marker.Plugin;

namespace OBNELIN.MarkerPlugin.Exporters
{
    /// <summary>
    /// Writes the job as a binary CGM (ISO 8632-3, version 1, default precisions): one picture
    /// with metric scaling, direct colours and the workspace as VDC extent (16-bit integers, up to
    /// 100 per mm), a LINE COLOUR and a POLYLINE for each polyline.
    /// </summary>
    [PluginMetadata("Computer graphics metafile", "Export the job as a computer graphics metafile (CGM)")]
    public class CgmExportJobDefinitionConverter : BaseExportJobDefinitionConverter
    {
        // A POLYLINE of more points is split, so its parameters fit one partition.
        private const int MaxPointsPerPolyline = 8000;

        public CgmExportJobDefinitionConverter()
        {
            SerializationType = "cgm";
            SerializationLabel = "CGM";
        }

        protected override void Write(ExportDrawing drawing, Stream targetStream)
        {
            var unitsPerMillimeter = Math.Min(100, 32000 / Math.Max(drawing.Width, drawing.Height));

            // The command header: class, element id and parameter length (long form from 31
            // bytes on); the parameters are padded to an even length.
            void Element(int elementClass, int id, params byte[] parameters)
            {
                var header = parameters.Length < 31
                    ? new[] { elementClass << 12 | id << 5 | parameters.Length }
                    : new[] { elementClass << 12 | id << 5 | 31, parameters.Length };
                foreach (var word in header) targetStream.Write(new[] { (byte)(word >> 8), (byte)word }, 0, 2);
                targetStream.Write(parameters, 0, parameters.Length);
                if (parameters.Length % 2 == 1) targetStream.WriteByte(0);
            }

            byte[] Integers(params int[] values) => values.SelectMany(v => new[] { (byte)(v >> 8), (byte)v }).ToArray();
            byte[] Text(string text) => new[] { (byte)text.Length }.Concat(Encoding.ASCII.GetBytes(text)).ToArray();
            int[] ToVdc((double X, double Y) p) => new[] { (int)Math.Round((p.X - drawing.MinX) * unitsPerMillimeter), (int)Math.Round((p.Y - drawing.MinY) * unitsPerMillimeter) };

            Element(0, 1, Text("OBNELIN job"));                      // BEGIN METAFILE
            Element(1, 1, Integers(1));                              // METAFILE VERSION
            Element(1, 11, Integers(1, -1, 1));                      // METAFILE ELEMENT LIST: drawing set
            Element(0, 3, Text("Job"));                              // BEGIN PICTURE
            var scale = BitConverter.GetBytes((float)(1 / unitsPerMillimeter));
            if (BitConverter.IsLittleEndian) Array.Reverse(scale);
            Element(2, 1, Integers(1).Concat(scale).ToArray());      // SCALING MODE: metric, mm per VDC unit (always a 32-bit float)
            Element(2, 2, Integers(1));                              // COLOUR SELECTION MODE: direct
            Element(2, 6, Integers(new[] { 0, 0 }.Concat(ToVdc((drawing.MinX + drawing.Width, drawing.MinY + drawing.Height))).ToArray())); // VDC EXTENT
            Element(0, 4);                                           // BEGIN PICTURE BODY
            foreach (var polyline in drawing.Polylines)
            {
                Element(5, 4, polyline.Red, polyline.Green, polyline.Blue); // LINE COLOUR
                for (var start = 0; start < polyline.Points.Count - 1 || start == 0; start += MaxPointsPerPolyline - 1)
                    Element(4, 1, Integers(polyline.Points.Skip(start).Take(MaxPointsPerPolyline).SelectMany(ToVdc).ToArray())); // POLYLINE
            }

            Element(0, 5);                                           // END PICTURE
            Element(0, 2);                                           // END METAFILE
        }
    }
}
