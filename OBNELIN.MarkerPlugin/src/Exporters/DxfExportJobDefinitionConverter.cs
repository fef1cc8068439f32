/*
 * Turns the base class's polylines into ASCII DXF text. A HEADER section gives the version and the
 * workspace extents. An ENTITIES section follows, with each polyline written as a POLYLINE, one
 * VERTEX per point and a SEQEND, all on the layer named after its pen. Each group is a code
 * right-aligned in three characters and a value on the next line, separated by CRLF.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using OBNELIN.Marker.Plugin;

namespace OBNELIN.MarkerPlugin.Exporters
{
    /// <summary>
    /// Writes the job as an ASCII DXF drawing (R12) in mm: each polyline a POLYLINE on the layer
    /// of its pen ("PEN1", ...), coloured with the nearest of the seven basic AutoCAD colours.
    /// </summary>
    [PluginMetadata("DXF drawing", "Export the job as a DXF drawing")]
    public class DxfExportJobDefinitionConverter : BaseExportJobDefinitionConverter
    {
        /// <summary>
        /// Black and white both map to index 7, so either pen colour ends up as colour 7.
        /// </summary>
        private static readonly (int Index, int Red, int Green, int Blue)[] BasicColors =
            { (1, 255, 0, 0), (2, 255, 255, 0), (3, 0, 255, 0), (4, 0, 255, 255), (5, 0, 0, 255), (6, 255, 0, 255), (7, 0, 0, 0), (7, 255, 255, 255) };

        public DxfExportJobDefinitionConverter()
        {
            SerializationType = "dxf";
            SerializationLabel = "DXF";
        }

        protected override void Write(ExportDrawing drawing, Stream targetStream)
        {
            // The writer leaves the caller's stream open and flushes into it when it is disposed.
            using var writer = new StreamWriter(targetStream, Encoding.ASCII, 1024, true);
            // Doubles use invariant culture and at most six decimals, so 12.5 is written as "12.5"
            // and 1/3 as "0.333333"; code 10 is padded to " 10".
            void Group(int code, object value) => writer.Write("{0,3}\r\n{1}\r\n", code, value is double d ? d.ToString("0.######", CultureInfo.InvariantCulture) : value);

            Group(0, "SECTION");
            Group(2, "HEADER");
            Group(9, "$ACADVER");
            Group(1, "AC1009");
            Group(9, "$EXTMIN");
            Group(10, drawing.MinX);
            Group(20, drawing.MinY);
            Group(9, "$EXTMAX");
            Group(10, drawing.MinX + drawing.Width);
            Group(20, drawing.MinY + drawing.Height);
            Group(0, "ENDSEC");
            Group(0, "SECTION");
            Group(2, "ENTITIES");
            foreach (var polyline in drawing.Polylines)
            {
                var layer = "PEN" + polyline.PenNumber;
                // Picks the nearest entry by squared RGB distance; for example, (200, 30, 30) is
                // 4825 from red, less than from any other entry, so it gets index 1.
                var color = BasicColors.OrderBy(c => (c.Red - polyline.Red) * (c.Red - polyline.Red) + (c.Green - polyline.Green) * (c.Green - polyline.Green)
                                                     + (c.Blue - polyline.Blue) * (c.Blue - polyline.Blue)).First().Index;
                Group(0, "POLYLINE");
                Group(8, layer);
                Group(62, color);
                // Group 66 with value 1 says VERTEX entities follow; the zero point after it is
                // the polyline's own base point.
                Group(66, 1);
                Group(10, 0d);
                Group(20, 0d);
                Group(30, 0d);
                foreach (var point in polyline.Points)
                {
                    Group(0, "VERTEX");
                    Group(8, layer);
                    Group(10, point.X);
                    Group(20, point.Y);
                    Group(30, 0d);
                }

                Group(0, "SEQEND");
                Group(8, layer);
            }

            Group(0, "ENDSEC");
            Group(0, "EOF");
        }
    }
}
