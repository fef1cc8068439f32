// Stand-in for the CADImport CAD library (not served): its exports. The image's entities are
// written as ASCII DXF (CADtoDXF) and as HP-GL/2 (CADToHPGL, 40 plotter units per mm, the plotter
// origin at the lower left corner of the Extents placed around the image's Center); the other exports (PDF, CGM, DWG, metafiles, raster images) are not
// rebuilt and throw NotSupportedException. The raster size dialog only holds the size it is given.
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace CADImport
{
    public class CADPainterSettings
    {
        public int DefaultColor { get; set; }
        public int BackgroundColor { get; set; }
        public bool IsShowBackground { get; set; }

        public void SaveParams() { }

        public void RestoreParams() { }
    }

    public class CADPainter
    {
        public CADPainterSettings Settings { get; } = new CADPainterSettings();
    }

    public partial class CADImage
    {
        public CADPainter Painter { get; } = new CADPainter();

        public void ExportToMetafile(string fileName, DRect rect) => throw CADExport.NotSupported();

        public void SaveToFile(string fileName, ImageFormat format, DRect rect, PixelFormat pixelFormat) => throw CADExport.NotSupported();

        public void SaveToStream(Stream stream, ImageFormat format, DRect rect, PixelFormat pixelFormat) => throw CADExport.NotSupported();
    }

    internal static class CADExport
    {
        /// <summary>
        /// Each method that throws this fails in this stub, unlike the library, in which the
        /// CADImage exports, CADtoDWG and the exporters write the formats they name.
        /// </summary>
        internal static Exception NotSupported() => new NotSupportedException("No CAD export: CADImport is a stand-in.");
    }
}

namespace CADImport.Export
{
    public abstract class CADExporter : IDisposable
    {
        protected CADExporter(CADImage image) => Image = image;

        public CADImage Image { get; }

        /// <summary>
        /// CADToPDF and CADToCGM do not override this, so they throw here, unlike the library's PDF
        /// and CGM exporters, which write those formats.
        /// </summary>
        public virtual void SaveToStream(Stream stream) => throw CADExport.NotSupported();

        public void Dispose() { }

        internal IEnumerable<CADEntity> Entities => Image.Layouts.SelectMany(layout => layout.Entities);

        internal static string Number(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);

        /// <summary>Writes the text in the system's code page (as the reader reads it), leaving the stream open.</summary>
        internal static void Write(Stream stream, string text)
        {
            var bytes = Encoding.Default.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }

    /// <summary>
    /// HP-GL/2: each colour gets a pen (PC), each entity's runs are plotted with PU/PD; a hatch
    /// fills its boundary as a polygon with hatching (FT 3, crossed FT 4).
    /// </summary>
    public class CADToHPGL : CADExporter
    {
        private const double PlotterUnitsPerMm = 40;

        public CADToHPGL(CADImage image) : base(image) { }

        public override void SaveToStream(Stream stream)
        {
            var colors = Entities.Select(e => e.Color.ToArgb() & 0xFFFFFF).Distinct().ToList();
            var text = new StringBuilder("IN;NP" + Math.Max(2, colors.Count + 1) + ";");
            for (var i = 0; i < colors.Count; i++)
                text.Append($"PC{i + 1},{colors[i] >> 16 & 255},{colors[i] >> 8 & 255},{colors[i] & 255};");
            var originX = Image.Center.X - Image.Extents.Width / 2;
            var originY = Image.Center.Y - Image.Extents.Height / 2;
            string Point(DPoint p) => Number(Math.Round((p.X - originX) * PlotterUnitsPerMm)) + "," + Number(Math.Round((p.Y - originY) * PlotterUnitsPerMm));
            foreach (var entity in Entities)
            {
                text.Append("SP" + (colors.IndexOf(entity.Color.ToArgb() & 0xFFFFFF) + 1) + ";\n");
                foreach (var run in CADGeometry.Runs(entity).Where(r => r.Count > 0))
                {
                    var rest = string.Join(",", run.Skip(1).Select(Point));
                    if (entity is CADHatch hatch && hatch.HatchPatternData.Count > 0)
                    {
                        var line = hatch.HatchPatternData[0];
                        var angle = line.lineAngle * Math.PI / 180;
                        var spacing = Math.Abs(-line.offset.X * Math.Sin(angle) + line.offset.Y * Math.Cos(angle)) * PlotterUnitsPerMm;
                        text.Append($"PU{Point(run[0])};PM0;PD{rest};PM2;FT{(hatch.HatchPatternData.Count > 1 ? 4 : 3)},{Number(spacing)},{Number(line.lineAngle)};FP;\n");
                    }
                    else
                        text.Append($"PU{Point(run[0])};PD{rest};\n");
                }
            }
            text.Append("PU;SP0;\n");
            Write(stream, text.ToString());
        }
    }

    public class CADToPDF : CADExporter
    {
        public CADToPDF(CADImage image) : base(image) { }
    }

    public class CADToCGM : CADExporter
    {
        public CADToCGM(CADImage image) : base(image) { }
    }

    public static class CADtoDWG
    {
        public static void SaveAsDWG(CADImage image, string fileName) => throw CADExport.NotSupported();
    }
}

namespace CADImport.Export.DirectCADtoDXF
{
    /// <summary>
    /// ASCII DXF: a header with the extents, a layer table, and the entities (POINT, LINE, ARC,
    /// CIRCLE, ELLIPSE, POLYLINE/VERTEX with bulges, SPLINE, HATCH, 3DFACE), each with its
    /// nearest colour index (62) and its true colour (420).
    /// </summary>
    public class CADtoDXF : CADImport.Export.CADExporter
    {
        public CADtoDXF(CADImage image) : base(image) { }

        public override void SaveToStream(Stream stream)
        {
            var text = new StringBuilder();
            void Group(int code, object value) => text.Append(code).Append('\n').Append(value is double d ? Number(d) : value).Append('\n');
            void Point(int code, DPoint p)
            {
                Group(code, p.X);
                Group(code + 10, p.Y);
                Group(code + 20, p.Z);
            }
            string LayerName(CADEntity e) => string.IsNullOrWhiteSpace(e.Layer?.Name) ? "0"
                : new string(e.Layer.Name.Select(c => "<>/\\\":;?*|=`".IndexOf(c) >= 0 ? '_' : c).ToArray());

            Group(0, "SECTION");
            Group(2, "HEADER");
            Group(9, "$ACADVER");
            Group(1, "AC1015");
            Group(9, "$INSUNITS");
            Group(70, 4);
            Group(9, "$EXTMIN");
            Point(10, new DPoint(Image.Extents.TopLeft.X, Image.Extents.BottomRight.Y, Image.Extents.z1));
            Group(9, "$EXTMAX");
            Point(10, new DPoint(Image.Extents.BottomRight.X, Image.Extents.TopLeft.Y, Image.Extents.z2));
            Group(0, "ENDSEC");
            Group(0, "SECTION");
            Group(2, "TABLES");
            Group(0, "TABLE");
            Group(2, "LAYER");
            foreach (var layer in Entities.GroupBy(LayerName).Select(g => (name: g.Key, color: g.First().Layer?.Color ?? default))
                         .Prepend(("0", default)).GroupBy(l => l.name).Select(g => g.Last()))
            {
                Group(0, "LAYER");
                Group(2, layer.name);
                Group(70, 0);
                Group(62, layer.color.IsEmpty ? 7 : NearestColorIndex(layer.color));
                Group(6, "CONTINUOUS");
            }
            Group(0, "ENDTAB");
            Group(0, "ENDSEC");
            Group(0, "SECTION");
            Group(2, "ENTITIES");
            foreach (var entity in Entities)
            {
                void Head(string type)
                {
                    Group(0, type);
                    Group(8, LayerName(entity));
                    Group(62, NearestColorIndex(entity.Color));
                    Group(420, entity.Color.ToArgb() & 0xFFFFFF);
                }
                switch (entity)
                {
                    case CADLine line:
                        Head("LINE");
                        Point(10, line.Point);
                        Point(11, line.Point1);
                        break;
                    case CADEllipse ellipse:
                        Head("ELLIPSE");
                        Point(10, ellipse.Point);
                        Point(11, ellipse.RadPt);
                        Group(40, ellipse.Ratio);
                        Group(41, ellipse.StartParam * Math.PI / 180);
                        Group(42, ellipse.EndParam * Math.PI / 180);
                        break;
                    case CADArc arc:
                        Head("ARC");
                        Point(10, arc.Point);
                        Group(40, arc.Radius);
                        Group(50, arc.StartParam);
                        Group(51, arc.EndParam);
                        break;
                    case CADCircle circle:
                        Head("CIRCLE");
                        Point(10, circle.Point);
                        Group(40, circle.Radius);
                        break;
                    case CADPolyLine polyline:
                        var vertices = polyline.Entities.OfType<CADVertex>().ToList();
                        var is3D = vertices.Any(v => v.Point.Z != vertices[0].Point.Z);
                        Head("POLYLINE");
                        Group(66, 1);
                        Point(10, new DPoint(0, 0, is3D || vertices.Count == 0 ? 0 : vertices[0].Point.Z));
                        Group(70, (polyline.Closed ? 1 : 0) | (is3D ? 8 : 0));
                        foreach (var vertex in vertices)
                        {
                            Group(0, "VERTEX");
                            Group(8, LayerName(entity));
                            Point(10, vertex.Point);
                            if (vertex.Bulge != 0)
                                Group(42, vertex.Bulge);
                            Group(70, is3D ? 32 : 0);
                        }
                        Group(0, "SEQEND");
                        Group(8, LayerName(entity));
                        break;
                    case CADSpline spline:
                        Head("SPLINE");
                        Group(70, 8);
                        Group(71, spline.Degree);
                        Group(72, spline.Knots.Count);
                        Group(73, spline.Controls.Count);
                        Group(74, 0);
                        foreach (var knot in spline.Knots)
                            Group(40, knot);
                        foreach (var control in spline.Controls)
                            Point(10, control);
                        break;
                    case CADHatch hatch:
                        var boundaries = hatch.BoundaryData.SelectMany(list => list.Select(boundary => (list.BoundaryType, boundary))).ToList();
                        Head("HATCH");
                        Point(10, new DPoint());
                        Point(210, new DPoint(0, 0, 1));
                        Group(2, hatch.HatchName ?? "USER");
                        Group(70, 0);
                        Group(71, 0);
                        Group(91, boundaries.Count);
                        foreach (var (type, boundary) in boundaries)
                        {
                            Group(92, type | 2);
                            Group(72, 0);
                            Group(73, boundary.Closed ? 1 : 0);
                            Group(93, boundary.Count);
                            foreach (var p in boundary)
                            {
                                Group(10, p.X);
                                Group(20, p.Y);
                            }
                            Group(97, 0);
                        }
                        Group(75, 0);
                        Group(76, 0);
                        Group(52, hatch.HatchPatternData.Select(l => l.lineAngle).FirstOrDefault());
                        Group(41, 1.0);
                        Group(77, 0);
                        Group(78, hatch.HatchPatternData.Count);
                        foreach (var line in hatch.HatchPatternData)
                        {
                            Group(53, line.lineAngle);
                            Group(43, line.baseP.X);
                            Group(44, line.baseP.Y);
                            Group(45, line.offset.X);
                            Group(46, line.offset.Y);
                            Group(79, 0);
                        }
                        Group(98, 0);
                        break;
                    case CAD3dFace face:
                        Head("3DFACE");
                        Point(10, face.Point);
                        Point(11, face.Point1);
                        Point(12, face.Point2);
                        Point(13, face.Point3);
                        break;
                    case CADPoint point:
                        Head("POINT");
                        Point(10, point.Point);
                        break;
                }
            }
            Group(0, "ENDSEC");
            Group(0, "EOF");
            Write(stream, text.ToString());
        }

        /// <summary>The colour index whose colour lies nearest.</summary>
        private static int NearestColorIndex(System.Drawing.Color color)
            => Enumerable.Range(1, 255).OrderBy(i =>
            {
                var c = CADReaders.AciColor(i);
                return (c.R - color.R) * (c.R - color.R) + (c.G - color.G) * (c.G - color.G) + (c.B - color.B) * (c.B - color.B);
            }).First();
    }
}

namespace CADImport.CADImportForms
{
    /// <summary>Asks for the raster size of an image export; the size shown is the size taken.</summary>
    public class SetRasterSizeForm : Form
    {
        public CADImage Image { get; set; }
        public DRect CurrentSize { get; set; }
        public string SaveFileName { get; set; }
        public DRect SizeImage => CurrentSize;
        public PixelFormat ImagePixelFormat { get; set; } = PixelFormat.Format24bppRgb;
    }
}
