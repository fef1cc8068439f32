/*
 * Collects vector-graphic layers into one CADImage and writes that image out as DXF, HPGL, PDF,
 * CGM, DWG, metafile or raster data, with the output file's extension choosing the writer. A
 * caller builds the exporter with a scale, adds geometry through AddToCadImage and optionally
 * AddFillings, and then calls SaveToFile or SaveToStream. Each metafile command in a path becomes
 * a CAD arc, ellipse, spline, point or polyline, and its positions go through the scale matrix
 * multiplied by the caller's transform. Arcs, ellipses and polylines record their outline, whether
 * it is closed, and the layer label in instance fields. AddHatch builds its boundary from that
 * recorded outline, so a filling has to be added straight after the outline it fills.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using CADImport;
using CADImport.CADImportForms;
using CADImport.Export;
using CADImport.Export.DirectCADtoDXF;
using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.VectorGraphicElement.Filling;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;

namespace OBNELIN.Marker.VectorGraphicElement.Exporter
{
    public class CadExporter
    {
        /// <summary>
        /// Static initializers run in textual order, and CreateTypes reads _exportFilter. This
        /// field therefore has to stay declared above _exportTypes; otherwise Split would run on
        /// null and the type initializer would throw.
        /// </summary>
        private static string _exportFilter = CreateFilter();
        private static readonly List<string> _exportTypes = CreateTypes();

        /// <summary>
        /// Multiplied into every transform through dmat4.Scale, and also applied to the hatch pitch
        /// and the workspace size.
        /// </summary>
        private readonly double _scale;
        private readonly List<string> _warnings;
        /// <summary>
        /// Holds the last outline in untransformed model coordinates; AddHatch transforms these
        /// points later with its own trafo argument.
        /// </summary>
        private List<dvec3> _lastAddedPolylinePoints = new List<dvec3>();
        private bool _isLastPolylineClosed;
        private string _lastLayerLabel;
        /// <summary>
        /// AddToCadImage holds this lock while it adds a whole batch of layers to CadImage.
        /// </summary>
        private readonly object _cadImageLock = new object();

        public static string ExportFilter
        {
            get { return _exportFilter; }
        }

        public static List<string> ExportTypes
        {
            get { return _exportTypes; }
        }

        /// <summary>
        /// Created empty in the constructor, filled by the Add methods and written out by
        /// SaveToStream.
        /// </summary>
        public CADImage CadImage { get; }

        public CadExporter(double scale)
        {
            // The library registration is done before the first CADImage is created.
            Protection.Register("Sample Company Ltd", "licensing@company.example",
                "YOUR_CADIMPORT_LICENSE_KEY",
                false);

            _warnings = new List<string>();

            CadImage = new CADImage();
            CadImage.InitialNewImage();

            _scale = scale;
        }

        public void AddWarning(string warning)
        {
            _warnings.Add(warning);
        }

        /// <summary>
        /// Every warning is followed by "\n", so a non-empty result ends with a newline and an
        /// empty warning list gives "".
        /// </summary>
        public string GetWarnings()
        {
            string warnOutput = "";

            foreach (string warning in _warnings)
            {
                warnOutput += warning + "\n";
            }

            return warnOutput;
        }

        private static string CreateFilter()
        {
            // First the supported vector metafile formats for export.
            _exportFilter = "AutoCAD 2000 DXF|*.dxf|";

            // The filter is built as description|pattern pairs, with no pipe after the last pair,
            // so that CreateTypes can split it into alternating entries.
            _exportFilter += "Plotter File (HPGL 2)|*.plt|";
            _exportFilter += "Portable Document Format|*.pdf|";
            _exportFilter += "Computer Graphics Metafile|*.cgm|";
            _exportFilter += "Enhanced Metafile Format|*.emf|";
            _exportFilter += "Windows Metafile|*.wmf";

            return _exportFilter;
        }

        /// <summary>
        /// Usage : define a list with type of export for current SaveFileDialog filter.
        /// </summary>
        private static List<string> CreateTypes()
        {
            // Turns the filter string into the list of extensions the exporter offers.
            var types = new List<string>();
            string[] result = _exportFilter.Split(separator: '|');

            // Splitting gives description, pattern, description, pattern..., so odd indexes hold
            // the patterns. For example "*.dxf" at index 1 becomes ".dxf" once Substring(1) drops
            // the asterisk; the six filter pairs give six extensions.
            for (int i = 1; i < result.Length; i += 2)
            {
                types.Add(result[i].Substring(1));
            }

            // ".png" is added after the filter-derived entries even though the filter string
            // itself does not list it, giving seven entries in all.
            List<string> rasterTypes = new List<string>(collection: new[] {".png"});

            types.AddRange(rasterTypes);

            return types;
        }

        public void AddToCadImage(dmat4 trafo, IList<VectorGraphicLayer> layers, PenSet penSet, int? penNumber)
        {
            // Iterates the layers in order and picks a pen for each path before handing it to
            // ProcessPath.
            lock (_cadImageLock)
            {
                foreach (VectorGraphicLayer layer in layers)
                {
                    // A null label becomes "" so that LayerByName always receives a string.
                    string layerLabel = layer.Label ?? "";
                    List<VectorGraphicPath> graphicalPaths = layer.Paths.ToList();

                    // The pen resolves as path over layer over argument. Because penNumber itself
                    // is reassigned, a pen set by an earlier layer or path carries over to later
                    // ones that have no PenNumber of their own.
                    penNumber = layer.PenNumber ?? penNumber;

                    foreach (VectorGraphicPath path in graphicalPaths)
                    {
                        penNumber = path.PenNumber ?? penNumber;

                        ProcessPath(path, layerLabel, penNumber, penSet, trafo);
                    }
                }
            }
        }

        private void ProcessPath(VectorGraphicPath path, string layerLabel, int? penNumber, PenSet penSet, dmat4 trafo)
        {
            // Walks the path's commands in order. A SetPen command switches the colour for every
            // command after it within this path, and command types not listed in the switch add
            // nothing.
            System.Drawing.Color color;

            List<BaseMetafileCommand> primitives = path.Commands.ToList();

            // A null pen falls back to pen 0 of the pen set.
            int n = penNumber ?? 0;

            color = ConvertColor(penSet[n].Color);

            foreach (BaseMetafileCommand primitive in primitives)
            {
                switch (primitive)
                {
                    case SetPenMetafileCommand style:
                        n = style.PenNumber;
                        color = ConvertColor(penSet[n].Color);
                        break;
                    case ArcToMetafileCommand arc:
                        AddArc(layerLabel, arc, trafo, color);
                        break;
                    case CubicCurveToMetafileCommand curve:
                        AddSpline(layerLabel, curve, trafo, color);
                        break;
                    case EllipseToMetafileCommand ellipse:
                        AddEllipse(layerLabel, ellipse, trafo, color);
                        break;
                    case LaserOnMetafileCommand point:
                        AddPoint(layerLabel, point, trafo, color);
                        break;
                    case PolyLineMetafileCommand line:
                        AddPolyline(layerLabel, line, trafo, color);
                        break;
                    case QuadraticCurveToMetafileCommand curve:
                        AddSpline(layerLabel, curve, trafo, color);
                        break;
                }

                // Updated after every command, SetPen included, so AddHatch later sees the label
                // of the last path processed.
                _lastLayerLabel = layerLabel;
            }
        }
        
        private System.Drawing.Color ConvertColor(System.Windows.Media.Color? mColor)
        {
            // A null colour becomes opaque black, since FromRgb sets alpha to 255; otherwise the
            // alpha channel is copied unchanged.
            System.Windows.Media.Color c =
                mColor ?? System.Windows.Media.Color.FromRgb(r: 0, g: 0, b: 0);

            System.Drawing.Color color = System.Drawing.Color.FromArgb(c.A, c.R, c.G, c.B);

            return color;
        }

        private void AddArc(string layerLabel, ArcToMetafileCommand arc, dmat4 trafo, System.Drawing.Color color)
        {
            // Check scaling parameters of matrix. If they are equals we use an arc 
            // else we have to use an ellipse.
            double scaleX = trafo.Column0.xyz.Length;
            // The lengths of the first two columns of the upper 3x3 part are the x and y scale
            // factors. If they differ, a circle turns into an ellipse, so the arc is handed to the
            // ellipse path; the comparison is exact.
            double scaleY = trafo.Column1.xyz.Length;

            if (scaleX != scaleY)
            {
                AddEllipse(layerLabel, arc, trafo, color);
            }
            else
            {
                var p1 = ConvertDVec3ToTransformedDPoint(arc.SegmentEndPointPair.Item1, trafo);
                var centerPoint = ConvertDVec3ToTransformedDPoint(arc.CenterPoint, trafo);

                double dx = p1.X - centerPoint.X;
                double dy = p1.Y - centerPoint.Y;

                // When dx is 0 the slope is replaced by ±1e20 to avoid dividing by zero, which
                // makes Atan return almost ±π/2. For example dx=0, dy=5 gives about 90°.
                double m = dy >= 0 ? 1e20 : -1e20;
                double d = dx == 0 ? m : dy / dx;

                double startAng = Math.Atan(d);

                // Atan only returns values in (-π/2, π/2), so this step corrects the quadrant. For
                // (-1,1), atan(-1) = -π/4 and adding π gives 3π/4 (135°); for (1,-1), -π/4 plus 2π
                // gives 7π/4.
                if ((dx < 0 && dy >= 0) || (dx < 0 && dy < 0))
                {
                    startAng += Math.PI;
                }
                else if (dx > 0 && dy < 0)
                {
                    startAng += 2 * Math.PI;
                }

                // The radius is measured after the scale and transform are applied, so it is in
                // output units.
                double radius = (centerPoint - p1).Length;

                var arcCad = new CADArc();

                // A positive Angle (radians) sweeps counterclockwise from the start. For a
                // negative sweep the ends are swapped so that StartParam-to-EndParam still runs
                // counterclockwise; for example a start of 90° with Angle -π/2 gives 0° to 90°.
                if (arc.Angle >= 0)
                {
                    arcCad.StartParam = startAng * (180 / Math.PI);
                    arcCad.EndParam = arcCad.StartParam + (arc.Angle * (180 / Math.PI));
                }
                else
                {
                    arcCad.StartParam = (startAng + arc.Angle) * (180 / Math.PI);
                    arcCad.EndParam = startAng * (180 / Math.PI);

                }

                arcCad.Radius = radius;
                arcCad.Point = centerPoint;
                arcCad.Color = color;
                arcCad.Layer = CadImage.Converter.LayerByName(layerLabel);
                arcCad.SetLType(CadImage.Converter.LTypeByName("LType"));

                PlaceEntity(arcCad);
                
                // Samples the untransformed arc with the fixed arguments used here and keeps the
                // points so that a following hatch can use them as its boundary.
                var polyline = arc.CreatePolyline(500, 100d);
                
                _lastAddedPolylinePoints = polyline.Points.ToList();
                // The outline counts as closed when its first and last points, once transformed,
                // lie less than a squared distance of 0.001 apart.
                _isLastPolylineClosed = IsOutlineClosed(_lastAddedPolylinePoints, trafo);
            }
        }

        private void AddEllipse(string layerLabel, ArcToMetafileCommand arc, dmat4 trafo, System.Drawing.Color color)
        {
            // Turns the arc into an ellipse command with axis ratio 1 and orientation 0. The
            // general ellipse path then applies the transform, which produces the unequal axes.
            var ellipse = new EllipseToMetafileCommand
                          {
                              CenterPoint = arc.CenterPoint,
                              SegmentEndPointPair = new ValueTuple<dvec3, dvec3>(arc.SegmentEndPointPair.Item1, arc.SegmentEndPointPair.Item2),
                              AxesRatio = 1.0, SweepAngle = arc.Angle, OrientationAngle = 0.0
                          };

            AddEllipse(layerLabel, ellipse, trafo, color);
        }

        private DPoint ConvertDVec3ToTransformedDPoint(dvec3 p, dmat4 trafo)
        {
            // scaleMat * trafo means the scale is applied after trafo to the point, so _scale
            // scales the already transformed position.
            var scaleMat = dmat4.Scale(_scale);
            var finalTrafo = scaleMat * trafo;

            var resultVec = TransformVector(p, finalTrafo);

            return new DPoint(resultVec.x, resultVec.y, resultVec.z);
        }

        private dvec3 TransformVector(dvec3 point, dmat4 trafo)
        {
            // w is 1 so that the translation part of the matrix is applied.
            return (trafo * new dvec4(point, 1)).xyz;
        }

        /// <summary>
        /// placea CAD entity in the image
        /// </summary>
        private bool PlaceEntity(CADEntity aEntity, string aLayoutName = "")
        {
            // An empty layout name selects the first layout of the image. If no layout is found by
            // that name, the method returns false without adding anything.
            CADLayout layout = aLayoutName == "" ? CadImage.Layouts[0] : CadImage.Converter.LayoutByName(aLayoutName);

            if (layout == null)
            {
                return false;
            }

            // Converter.Loads is called on the entity before it is added to the layout.
            CadImage.Converter.Loads(aEntity);
            layout.AddEntity(aEntity);

            return true;
        }

        private void AddSpline(string layerLabel, CubicCurveToMetafileCommand curve, dmat4 trafo, System.Drawing.Color color)
        {
            // The start comes from SegmentEndPointPair.Item1 and the end from EndPoint. Splines do
            // not change the recorded outline used by hatches.
            var start = ConvertDVec3ToTransformedDPoint(curve.SegmentEndPointPair.Item1, trafo);
            var control1 = ConvertDVec3ToTransformedDPoint(curve.FirstControlPoint, trafo);
            var control2 = ConvertDVec3ToTransformedDPoint(curve.SecondControlPoint, trafo);
            var end = ConvertDVec3ToTransformedDPoint(curve.EndPoint, trafo);

            var controlPoints = new DPoint[] {start, control1, control2, end};
            // With four control points and the clamped knots 0,0,0,0,1,1,1,1, the degree-3
            // B-spline is exactly the cubic Bézier segment.
            var knots = new double[] {0, 0, 0, 0, 1, 1, 1, 1};

            // create CAD Spline
            var spline = new CADSpline();
            spline.Controls.AddRange(controlPoints);
            spline.Knots.AddRange(knots);
            spline.Layer = CadImage.Converter.LayerByName(layerLabel);
            spline.Color = color;

            PlaceEntity(spline);
        }

        private void AddSpline(string layerLabel, QuadraticCurveToMetafileCommand curve, dmat4 trafo, System.Drawing.Color color)
        {
            var cubicCurve = new CubicCurveToMetafileCommand();

            dvec3 p1 = curve.SegmentEndPointPair.Item1;
            dvec3 p2 = curve.ControlPoint;
            dvec3 p3 = curve.SegmentEndPointPair.Item2;

            // Degree elevation from quadratic to cubic puts the inner controls two thirds of the
            // way toward the quadratic control point. For example p1=(0,0), p2=(3,3), p3=(6,0)
            // gives r=(2,2) and s=(4,2).
            dvec3 r = p1 + ((2.0 / 3) * (p2 - p1));
            dvec3 s = p3 + ((2.0 / 3) * (p2 - p3));

            cubicCurve.FirstControlPoint = r;
            cubicCurve.SecondControlPoint = s;
            cubicCurve.SegmentEndPointPair = new ValueTuple<dvec3, dvec3>(p1, p3);
            cubicCurve.EndPoint = p3;

            AddSpline(layerLabel, cubicCurve, trafo, color);
        }

        private void AddEllipse(string layerLabel, EllipseToMetafileCommand ellipse, dmat4 trafo, System.Drawing.Color color)
        {
            var scaleMat = dmat4.Scale(_scale);
            var finalTrafo = scaleMat * trafo;
            // Transforms the whole ellipse first, so the centre, start point, orientation, axis
            // ratio and sweep below are already in output coordinates.
            var ellipseMetafileCommand = EllipseArithmetic.TransformEllipseToMetafileCommand(ellipse, finalTrafo, true);

            dvec3 startPoint = ellipseMetafileCommand.SegmentEndPointPair.Item1;
            var startPointCad = new DPoint(startPoint.x, startPoint.y, startPoint.z);

            dvec3 centerPoint = ellipseMetafileCommand.CenterPoint;
            var centerPointCad = new DPoint(centerPoint.x, centerPoint.y, centerPoint.z);

            // Gives the semi-axes a and b of the transformed ellipse; the third output is
            // discarded.
            Ellipse3D.ConvertParameters2D(startPoint, centerPoint,
                ellipseMetafileCommand.OrientationAngle, ellipseMetafileCommand.AxesRatio,
                out double a, out double b, out double _);

            var orientationAngle = ellipseMetafileCommand.OrientationAngle;

            // Calculate the ellipse rotation angle.
            double deltaX = startPointCad.X - centerPointCad.X;
            double deltaY = startPointCad.Y - centerPointCad.Y;
            // Rotates the start offset by -orientation, so that acx and acy are measured along the
            // ellipse's own axes.
            double acx = (deltaX * Math.Cos(-orientationAngle)) - (deltaY * Math.Sin(-orientationAngle));
            double acy = (deltaX * Math.Sin(-orientationAngle)) + (deltaY * Math.Cos(-orientationAngle));
            double m = acy >= 0 ? 1e20 : -1e20;
            // For a point (a·cos t, b·sin t), the expression (a·y)/(b·x) equals tan t, so Atan
            // recovers the parametric angle rather than the polar angle. For example a=2, b=1 and
            // local point (1,0.5) gives tan t = 1, that is 45°.
            double t = acx == 0 ? m : (a * acy) / (b * acx);
            double startAng = Math.Atan(t);

            // Corrects the quadrant in the same way as AddArc, so that startAng falls in [0, 2π).
            if ((acx < 0 && acy >= 0) || (acx < 0 && acy < 0))
            {
                startAng += Math.PI;
            }
            else if (acx > 0 && acy < 0)
            {
                startAng += 2 * Math.PI;
            }

            // RadPt is the major-axis vector of length a pointing along the orientation;
            // orientation 0 gives (a,0,0).
            double xaxis = a * Math.Cos(orientationAngle);
            double yaxis = a * Math.Sin(orientationAngle);

            var radiusPoint = new DPoint(xaxis, yaxis, 0);

            var ellipseCad = new CADEllipse();

            // A negative sweep swaps the two ends, so that the parameters always run
            // counterclockwise from StartParam to EndParam.
            bool isClockwise = ellipseMetafileCommand.SweepAngle < 0;

            double startAngle = startAng * (180 / Math.PI);
            double endAngle = startAngle + ellipseMetafileCommand.SweepAngle * (180 / Math.PI);

            ellipseCad.Angle = orientationAngle;
            ellipseCad.StartParam = isClockwise ? endAngle : startAngle;
            ellipseCad.EndParam = isClockwise ? startAngle : endAngle;
            ellipseCad.Radius = a;
            ellipseCad.RadPt = radiusPoint;
            ellipseCad.Ratio = ellipseMetafileCommand.AxesRatio;
            ellipseCad.Point = centerPointCad;
            ellipseCad.Color = color;
            ellipseCad.Layer = CadImage.Converter.LayerByName(layerLabel);
            ellipseCad.SetLType(CadImage.Converter.LTypeByName("LType"));

            PlaceEntity(ellipseCad);
            
            // The boundary is sampled from the ellipse command as it was passed in, not from the
            // transformed one, because AddHatch and IsOutlineClosed apply the transform
            // themselves.
            var polyline = ellipse.CreatePolyline(
                500, 100d);

            _lastAddedPolylinePoints = polyline.Points.ToList();
            _isLastPolylineClosed = IsOutlineClosed(_lastAddedPolylinePoints, trafo);
            
        }

        private void AddPoint(string layerLabel, LaserOnMetafileCommand point, dmat4 trafo, System.Drawing.Color color)
        {
            // A laser-on command becomes a single CAD point at the start of its segment.
            var aPoint = ConvertDVec3ToTransformedDPoint(point.SegmentEndPointPair.Item1, trafo);

            var cadPoint = new CADPoint {Point = aPoint, Color = color, Layer = CadImage.Converter.LayerByName(layerLabel)};

            cadPoint.SetLType(CadImage.Converter.LTypeByName("LType"));

            PlaceEntity(cadPoint);
        }

        private void AddPolyline(string layerLabel, PolyLineMetafileCommand line, dmat4 trafo, System.Drawing.Color color)
        {
            // Vertices are the segment start followed by each entry of line.Points, all
            // transformed. The recorded outline keeps the same points untransformed and is cleared
            // in place first.
            var cadLine = new CADPolyLine();
            
            dvec3 p = dvec3.Zero;

            var scaleMat = dmat4.Scale(_scale);
            var finalTrafo = scaleMat * trafo;

            dvec3 currentPoint = TransformVector(line.SegmentEndPointPair.Item1, finalTrafo);
            
            _lastAddedPolylinePoints.Clear();
            _lastAddedPolylinePoints.Add(line.SegmentEndPointPair.Item1);
            
            Add3DVertex(cadLine, currentPoint.x, currentPoint.y, currentPoint.z);

            foreach (dvec3 lineSegment in line.Points)
            {
                p = TransformVector(lineSegment, finalTrafo);

                Add3DVertex(cadLine, p.x, p.y, p.z);
                
                _lastAddedPolylinePoints.Add(lineSegment);
            }

            // Closed when the last vertex lies within about 0.0316 (the square root of 0.001) of
            // the first, in scaled output units. If line.Points is empty, p stays at zero, so the
            // start is compared with the origin.
            cadLine.Closed = (currentPoint - p).LengthSqr < 0.001;
            cadLine.Color = color;
            cadLine.Layer = CadImage.Converter.LayerByName(layerLabel);

            PlaceEntity(cadLine);

            _isLastPolylineClosed = cadLine.Closed;
        }

        private bool IsOutlineClosed(List<dvec3> points, dmat4 trafo)
        {
            // An outline of fewer than two points never counts as closed.
            if (points.Count < 2)
            {
                return false;
            }

            var finalTrafo = dmat4.Scale(_scale) * trafo;

            return (TransformVector(points[0], finalTrafo) -
                    TransformVector(points[points.Count - 1], finalTrafo)).LengthSqr < 0.001;
        }

        private void Add3DVertex(CADPolyLine aPoly, double x, double y, double z)
        {
            CADVertex aVertex;
            aVertex = new CADVertex {Point = new DPoint(x, y, z)};
            aPoly.AddEntity(aVertex);
        }

        public void AddFillings(dmat4 trafo, string label, IEnumerable<BaseFillingProfile> fillingProfiles, System.Drawing.Color color)
        {
            // Every hatch profile reuses the most recently recorded outline and the given colour.
            // Any other profile type only adds a warning, and the label is used only in that
            // warning text.
            foreach (BaseFillingProfile fillingProfile in fillingProfiles)
            {
                if (fillingProfile is HatchFillingProfile)
                {
                    AddHatch(trafo, fillingProfile, color);
                }
                else
                {
                    AddWarning(label + ": Only hatch fillings are supported yet.");
                }
            }
        }

        private void AddHatch(dmat4 trafo, BaseFillingProfile fillingProfile, System.Drawing.Color color)
        {
            var scaleMat = dmat4.Scale(_scale);
            var finalTrafo = scaleMat * trafo;

            // The hatch angle is corrected by the rotation taken from the unscaled trafo; the
            // scale output is discarded.
            Utils.GetScaleAbsRotation(trafo, out var _, out var hatchAngleCorrection);
            
            if (fillingProfile is HatchFillingProfile hatchFillingProfile)
            {
                var cadHatch = new CADHatch() {HatchName = "ANSI31"};
                cadHatch.Color = color;

                var boundaryData = new CAD2DBoundaryList {BoundaryType = 7};
                cadHatch.BoundaryData.Add(boundaryData);

                var pl = new CAD2DPolyline();
                boundaryData.Add(pl);

                // The boundary is the recorded outline transformed with this call's trafo, and it
                // takes the recorded closed flag.
                foreach (var item in _lastAddedPolylinePoints)
                {
                    var vec = TransformVector(item, finalTrafo);
                    pl.AddVertex(new CAD2DPoint(vec.x, vec.y));
                }

                pl.Closed = _isLastPolylineClosed;

                // C# % keeps the sign of the dividend, so a negative angle such as -π/4 stays
                // negative and reaches CreateHatchPatternData as a negative value.
                var angle = hatchFillingProfile.Angle % (2 * Math.PI);
                // The pitch is scaled like the geometry, so the line spacing stays proportional to
                // the outline.
                var pitch = hatchFillingProfile.Pitch * _scale;

                var hatchData = CreateHatchPatternData(pitch, angle + hatchAngleCorrection);
                cadHatch.HatchPatternData.Add(hatchData);

                if (hatchFillingProfile.CrossHatch)
                {
                    // Cross-hatching adds a second line family at 90° to the first, with the same
                    // pitch.
                    hatchData = CreateHatchPatternData(pitch,
                        (angle + hatchAngleCorrection) + (Math.PI / 2));
                    cadHatch.HatchPatternData.Add(hatchData);
                }

                // Hatches go to their own layer, named after the last path's layer label with
                // "_hatch" added.
                cadHatch.Layer = CadImage.Converter.LayerByName(_lastLayerLabel + "_hatch");

                PlaceEntity(cadHatch);
            }
        }

        private HatchPatternData CreateHatchPatternData(double pitch, double angle)
        {
            // Builds one solid line family through the origin at the given angle (radians), with
            // lines pitch apart measured perpendicular to them.
            var hatchData = new HatchPatternData
                            {
                                baseP = new DPoint(0, 0, 0)
                            };

            // For angles within 45° of 0, π or 2π, the step between lines is taken along y as
            // pitch/cos; otherwise it is taken along x as pitch/sin. Either way the divisor stays
            // at least about 0.707 in magnitude. Angle 0 gives (0, pitch); π/4 falls into the else
            // branch and gives (1.414·pitch, 0).
            if (angle >= 0 && angle < Math.PI / 4 || angle >= 3 * Math.PI / 4 && angle < 5 * Math.PI / 4 ||
                angle >= 7 * Math.PI / 4 && angle <= 2 * Math.PI)
            {
                hatchData.offset = new DPoint(0, pitch / Math.Cos(angle), 0);
            }
            else
            {
                hatchData.offset = new DPoint(pitch / Math.Sin(angle), 0, 0);
            }

            // The line angle is stored in degrees as a float.
            hatchData.lineAngle = (float) (angle * (180 / Math.PI));
            hatchData.isDash = false;
            hatchData.dashNum = 0;

            return hatchData;
        }

        

        /// <summary>
        /// Save the CAD image to a file
        /// </summary>
        /// <param name="filePath"> the path of the file that should be used to save the CAD image </param>
        /// <param name="workspaceSize">
        /// the size of the workspace to be exported in SI-unit [m]
        /// note: we are not interested in the PrecalculatedTransformation.ScaleFactorToSiUnit of
        /// the vector graphic, but in the physical size. Therefore we have to pass the size in
        /// metric unit and hence multiply the size with the Scale value to get positions in the
        /// right scale. Failing to do so may lead to crashes when scale is set to values
        /// different from 1 for CAD output.
        /// </param>
        /// <param name="wrkspcCfg">The configuration of the workspace to be exported.</param>
        public void SaveToFile(string filePath, dvec3 workspaceSize, WorkspaceConfiguration wrkspcCfg)
        {
            // The file is created or truncated before anything is written. Any exception raised
            // while opening or writing is rethrown as an ApplicationException with the original as
            // its inner exception.
            try
            {
                using (var fs = new FileStream(filePath, FileMode.Create))
                {
                    SaveToStream(fs, workspaceSize, wrkspcCfg);
                    fs.Close();
                }
            }
            catch (Exception e)
            {
                throw new ApplicationException("There is an error creating the job file", e);
            }
        }

        public void SaveToStream(Stream stream, dvec3 workspaceSize, WorkspaceConfiguration wrkspcCfg)
        {
            // The stream is cast to FileStream to read its name, so any other stream type throws
            // InvalidCastException here. That name's extension selects the writer, and an
            // extension not listed below writes nothing.
            string filename = ((FileStream) stream).Name;

            // The image extents and centre are set from the scaled, offset workspace cuboid before
            // any writer runs.
            Cuboid wsRoi = GetWorkspaceCuboid(workspaceSize, wrkspcCfg);
            CadImage.Extents = new DRect
                               {
                                   TopLeft = new DPoint(wsRoi.MinMaxMin.x, wsRoi.MinMaxMin.y, wsRoi.MinMaxMin.z),
                                   BottomRight = new DPoint(wsRoi.MaxMinMax.x, wsRoi.MaxMinMax.y, wsRoi.MaxMinMax.z)
                               };

            CadImage.Center = new DPoint(wsRoi.CenterX, wsRoi.CenterY, wsRoi.CenterZ);

            string extension = Path.GetExtension(filename);
            extension = extension.ToLower();

            switch (extension)
            {
                case ".dxf":
                    var ex = new CADtoDXF(CadImage);
                    ex.SaveToStream(stream);
                    break;
                case ".plt":
                    // For HPGL output the centre is moved to the MaxMaxMax corner of the cuboid
                    // instead of its middle.
                    CadImage.Center = new DPoint(wsRoi.MaxMaxMax.x, wsRoi.MaxMaxMax.y, wsRoi.MaxMaxMax.z);

                    using (var c2G = new CADToHPGL(CadImage))
                    {
                        c2G.SaveToStream(stream);
                    }

                    break;
                case ".pdf":
                    using (var pdfExport = new CADToPDF(CadImage))
                    {
                        pdfExport.SaveToStream(stream);
                    }

                    break;
                case ".cgm":
                    using (var apainter = new CADToCGM(CadImage))
                    {
                        apainter.SaveToStream(stream);
                    }

                    break;
                // This writer is given the file name and not the stream, so it writes by path.
                case ".dwg":
                    //Do not use this extension for now, as it is very slow.
                    //In turn you may open the dxf with any CAD tool. It has no
                    //difference. (dxf is the same as dwg, but straightforward
                    //written as open text file)
                    
                    CADtoDWG.SaveAsDWG(CadImage, filename);
                    break;
                case ".png":
                    // Raster formats go through SaveImageAsFormat, which asks for the raster size
                    // in a dialog before saving.
                    SaveImageAsFormat(filename, stream, ImageFormat.Png);
                    break;
                case ".bmp":
                    SaveImageAsFormat(filename, stream, ImageFormat.Bmp);
                    break;
                case ".jpg":
                    SaveImageAsFormat(filename, stream, ImageFormat.Jpeg);
                    break;
                case ".tif":
                    SaveImageAsFormat(filename, stream, ImageFormat.Tiff);
                    break;
                case ".gif":
                    SaveImageAsFormat(filename, stream, ImageFormat.Gif);
                    break;
                case ".emf":
                    SaveImageAsFormat(filename, stream, ImageFormat.Emf);
                    break;
                case ".wmf":
                    SaveImageAsFormat(filename, stream, ImageFormat.Wmf);
                    break;
            }
        }

        /// <summary>
        /// Gets a cuboid that tightly contains the workspace's selection rectangle.
        /// </summary>
        /// <param name="unscaledSize">The workspace's field size in SI unit [m]</param>
        /// <param name="wrkSpcCnfg">The configuration of the workspace to be exported.</param>
        /// <returns></returns>
        private Cuboid GetWorkspaceCuboid(dvec3 unscaledSize, WorkspaceConfiguration wrkSpcCnfg)
        {
            // we need to apply the scale to get the correct size in physical dimensions
            dvec3 size = unscaledSize * _scale;

            // The cuboid is centred on the origin in x and y. For example a size of (0.1, 0.2, 0)
            // with scale 1000 becomes (100, 200, 0), with its corner at (-50, -100, 0).
            double topX = -size.x / 2;
            double topY = -size.y / 2;
            double topZ = size.z / 2;
            Cuboid roi;

            // Without a configuration the cuboid gets no offset; otherwise the effective offset,
            // scaled, shifts the corner.
            if (wrkSpcCnfg == null)
            {
                // this should never happen, since WorkspaceConfiguration is a required parameter
                roi = new Cuboid(topX, topY, topZ, size.x, size.y, size.z);
            }
            else
            {
                dvec3 r = wrkSpcCnfg.GetEffectiveOffset() * _scale;
                roi = new Cuboid(topX + r.x, topY + r.y, topZ + r.z, size.x, size.y, size.z);
            }

            return roi;
        }

        /// <summary>
        /// The default raster is 1000 units wide, with the height set by the extents' aspect ratio;
        /// for example extents of 200 by 100 give 1000 by 500.
        /// </summary>
        private void SaveImageAsFormat(string filename, Stream stream, ImageFormat format)
        {
            //user select the raster size (resolution and DPI) 
            var f = new SetRasterSizeForm();

            //aspect ratio
            double aspect = CadImage.Extents.Width / CadImage.Extents.Height; //aspect ratio

            //raster width and height 
            var tmpRect = new DRect(x: 0, y: 0, width: 1000, height: 1000 / aspect);

            // When a stream is given, its file name replaces the filename argument.
            if (stream != null)
            {
                filename = ((FileStream) stream).Name;
            }
            
            
            //Here we have the background dependency. We change background color now here.
            //If set then it can lead to unexpected results
            CadImage.Painter.Settings.SaveParams();
            // Painter settings are saved before they are changed and restored in the finally
            // block, so they are restored even when the size dialog is cancelled.
            CadImage.Painter.Settings.DefaultColor = System.Drawing.Color.Black.ToArgb();
            
            // Metafiles get a transparent background that is not drawn; every other format gets a
            // white background that is drawn.
            if (format == ImageFormat.Emf || format == ImageFormat.Wmf)
            {
                CadImage.Painter.Settings.BackgroundColor = System.Drawing.Color.Transparent.ToArgb();
                CadImage.Painter.Settings.IsShowBackground = false;
            }
            else
            {
                CadImage.Painter.Settings.BackgroundColor = System.Drawing.Color.White.ToArgb();
                CadImage.Painter.Settings.IsShowBackground = true;
            }


            try
            {
                // Sets the curve resolution from the raster size before anything is drawn.
                CadImage.NumberOfPartsInCircle = CADConst.SetNumberOfPartsInCurve(tmpRect);

                if (format == ImageFormat.Emf || format == ImageFormat.Wmf)
                {
                    if (stream == null)
                        CadImage.ExportToMetafile(filename, tmpRect);
                    else
                        SaveEmfOrWmfAsStream(stream, tmpRect);
                }
                else
                {
                    if (stream == null)
                    {
                        f.Image = CadImage;
                        f.CurrentSize = tmpRect;
                        f.SaveFileName = filename;

                        // Cancelling the dialog returns without writing; when called through
                        // SaveToFile, this leaves the newly created file empty.
                        if (f.ShowDialog() == DialogResult.OK)
                        {
                            tmpRect = f.SizeImage;
                        }
                        else
                        {
                            return;
                        }

                        CadImage.SaveToFile(filename, format, tmpRect, f.ImagePixelFormat);
                    }
                    else
                    {
                        f.Image = CadImage;
                        f.CurrentSize = tmpRect;
                        f.SaveFileName = filename;

                        if (f.ShowDialog() == DialogResult.OK)
                        {
                            tmpRect = f.SizeImage;
                        }
                        else
                        {
                            return;
                        }

                        CadImage.SaveToStream(stream, format, tmpRect, f.ImagePixelFormat);
                    }
                }
            }
            finally
            {
                CadImage.Painter.Settings.RestoreParams();
            }
        }

        private void SaveEmfOrWmfAsStream(Stream stream, DRect tmpRect)
        {
            // ExportToMetafile writes to a path, so the metafile is first written to a temporary
            // path that keeps the target's extension, then copied into the stream, and finally
            // that file is deleted.
            string filename = ((FileStream) stream).Name;

            string ext = Path.GetExtension(filename);
            string tempFilename = Path.GetTempFileName();
            string p = Path.GetDirectoryName(tempFilename);
            string tempName = Path.GetFileNameWithoutExtension(tempFilename);
            string tmpFile = Path.Combine(p, tempName) + ext;
            
            CadImage.ExportToMetafile(tmpFile, tmpRect);
            
            var fileStream = File.OpenRead(tmpFile);
            fileStream.CopyTo(stream);
            fileStream.Close();
            
            File.Delete(tmpFile);
        }
    }
}
