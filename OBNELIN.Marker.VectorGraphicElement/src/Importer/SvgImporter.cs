/*
 * Reads SVG files through SharpVectors into WPF drawings, either as an outline-only preview image
 * or as a list of VectorGraphicLayers. ImportFile walks the drawing tree recursively, merging
 * transforms on the way down. Groups at one nesting level open new layers, and geometry and text
 * drawings become paths on the most recent layer. Each path gets its pen from ProcessPen, which
 * matches or adds pens in the PenSet by color. Every point passes through a conversion closure
 * that applies the merged transform, subtracts the import center, scales and flips Y. Afterwards,
 * group ids from the raw XML label the layers, and empty layers are dropped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using GlmSharp;
using SharpVectors.Converters;
using SharpVectors.Renderers.Wpf;
using slf4net;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Shared;
using Double = System.Double;
using DrawingGroup = System.Windows.Media.DrawingGroup;
using Matrix = System.Windows.Media.Matrix;
using Point = System.Windows.Point;
using Transform = System.Windows.Media.Transform;

namespace OBNELIN.Marker.VectorGraphicElement.Importer
{
    class SvgImporter
    {
        /// <summary>
        /// State shared across the whole recursion: the PenSet being filled, the next pen number to
        /// allocate (advanced by ProcessPen), and the point conversion closure.
        /// </summary>
        private class ImportProfile
        {
            public PenSet PenSet { get; set; }
            public int PenNumber { get; set; }
            public Func<Point, Transform, dvec3> ConvertPoint { get; set; }
        }

        /// <summary>
        /// Each call yields a new layer; resolved once in the constructor.
        /// </summary>
        private Func<VectorGraphicLayer> _layerFactory;
        private ILogger _logger;


        public SvgImporter()
        {
            InjectDependencies();
        }


        private void InjectDependencies()
        {
            _layerFactory = InstanceResolver.Create<Func<VectorGraphicLayer>>();
            _logger = InstanceResolver.Create<ILogger>();
        }

        /// <summary>
        /// Converts every filled shape into an outline. A geometry without a pen gets one built
        /// from its fill brush (black if none) at the given thickness, and the fill brush is then
        /// cleared.
        /// </summary>
        public System.Windows.Media.DrawingImage Preview(string path, ivec2 size, double thickness)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("File to import not found:\n" + path);

            WpfDrawingSettings settings = new WpfDrawingSettings();

            FileSvgReader reader = new FileSvgReader(settings, false);
            var drawing = reader.Read(path);

            // Recurses into nested groups and changes the drawings in place before they are
            // wrapped in the image.
            void ApplyModification(DrawingCollection collection)
            {
                foreach (var child in collection)
                {
                    if (child is DrawingGroup group)
                    {
                        ApplyModification(group.Children);
                    }

                    else if (child is GeometryDrawing geometryDrawing)
                    {
                        if (geometryDrawing.Pen == null)
                            geometryDrawing.Pen = new Pen(geometryDrawing.Brush ?? System.Windows.Media.Brushes.Black, thickness);
                        geometryDrawing.Brush = null;
                    }
                }
            }

            ApplyModification(drawing.Children);

            return new System.Windows.Media.DrawingImage(drawing);
        }

        /// <summary>
        /// Tolerance for treating two radii as equal, which selects a circular arc over an
        /// elliptical one.
        /// </summary>
        private const double _delta = 0.00000005;

        public IList<VectorGraphicLayer> ImportFile(ImportSettings settings, PenSet penSet)
        {
            if (!File.Exists(settings.FilePath))
                throw new FileNotFoundException("File to import not found:\n" + settings.FilePath);


            double scale = settings.UnitScale;

            List<VectorGraphicLayer> layers = new List<VectorGraphicLayer>();

            var importSettings = new WpfDrawingSettings();

            var reader = new FileSvgReader(importSettings, false);

            var drawingGroup = reader.Read(settings.FilePath);

            // Fit-to-size uses the WPF drawing bounds: bounds of 400 x 200 with ScaleSize 100 give
            // scale 0.25.
            var maxDimension = Math.Max(drawingGroup.Bounds.Size.Height, drawingGroup.Bounds.Size.Width);

            if (settings.ScaleSize != null)
                scale = settings.ScaleSize.Value / maxDimension;

            // The imported drawing is flat, so every mode other than None gives the same shift.
            // ConvertPoint subtracts -zAlignOffset and then multiplies by scale, so a point with z
            // 0 lands at ZReference.
            double zAlignOffset = settings.ZAlignment == ZRefereceMode.None ? 0 : settings.ZReference / scale;

            // Midpoint of the bounds, used as the origin when centering.
            var center = drawingGroup.Bounds.BottomLeft.ToDvec2() +
                         0.5 * (drawingGroup.Bounds.TopRight.ToDvec2() - drawingGroup.Bounds.BottomLeft.ToDvec2());
            var importCenter = settings.Center ? new dvec3(center, -zAlignOffset) : new dvec3(0, 0, -zAlignOffset);

            int penNumber = 1;
            // Without a PenSet, ProcessPen returns PenNumber - 1, which is 0 for every drawing.
            if (settings.SinglePen)
                penSet = null;

            // The closure captures importCenter and scale, so the parse methods need only a point
            // and a transform.
            ImportProfile importProfile = new ImportProfile()
                                          {
                                              PenSet = penSet,
                                              PenNumber = penNumber,
                                              ConvertPoint = (point, transform) =>
                                                             {
                                                                 return ConvertPoint(point, transform, importCenter,
                                                                     scale);
                                                             }
                                          };
            
            // Starts at level 0, so the root group runs at level 1 and its child groups run at
            // level 2. Each group nested inside those opens a new layer.
            ParseDrawingGroup(layers, drawingGroup, importProfile,0);

            //Read in names
            try
            {
                // The i-th top-level g element under the first svg element that has children gives
                // its id to layers[i]. This relies on the XML order matching layer creation order.
                // Any exception leaves the remaining layers unlabeled. Empty layers are removed
                // only afterwards, so the indices still line up.
                int count = 0;
                var doc = new XmlDocument();
                // A null resolver keeps XmlDocument from fetching external resources while
                // loading.
                doc.XmlResolver = null;
                doc.Load(settings.FilePath);
                foreach (var element in doc.ChildNodes.OfType<XmlNode>())
                {
                    if (element.Name != "svg")
                        continue;
                    foreach (var node in element.ChildNodes.OfType<XmlNode>())
                    {
                        if (node.Name != "g" || node.ChildNodes.Count < 1)
                            continue;
                        foreach (var attribute in node.Attributes.OfType<XmlAttribute>())
                        {
                            if (attribute.Name == "id")
                            {
                                layers[count].Label = attribute.Value;
                                break;
                            }
                        }

                        count++;
                        if (count >= layers.Count)
                        {
                            break;
                        }
                    }
                    // Only the first svg element is examined.
                    break;
                }
            }
            catch
            {

            }

            //Remove empty layers
            for (int i = layers.Count - 1; i >= 0; i--)
                if (layers[i].IsEmpty())
                    layers.RemoveAt(i);
            
            // The backward loop above keeps RemoveAt indices valid while removing.
            return layers;
        }

        /// <summary>
        /// lvl counts nesting depth and decides where layers start. transform is the combined
        /// transform of all enclosing groups.
        /// </summary>
        private void ParseDrawingGroup(List<VectorGraphicLayer> layers, DrawingGroup drawingGroup,
            ImportProfile importProfile, int lvl,
            Transform transform = null)
        {
            lvl++;
            VectorGraphicLayer layer = null;
            // The group's own transform is applied before the inherited one.
            Transform resTransform = MergeTransformation(drawingGroup.Transform, transform);
            foreach (var child in drawingGroup.Children)
            {
                if (child is DrawingGroup group)
                {
                    // Creates a layer for every group found inside a level-2 group, before that
                    // group's contents are parsed into it.
                    if (lvl == 2)
                    {
                        layers.Add(_layerFactory());
                    }

                    ParseDrawingGroup(layers, group, importProfile, lvl, resTransform);
                }

                else if (child is GeometryDrawing geometryDrawing)
                {
                    // Geometry that comes before any layer exists gets a fresh layer from
                    // LastLayer.
                    layer = LastLayer();
                    ParseGeometryDrawing(layer, geometryDrawing, importProfile, resTransform);
                }

                else if (child is GlyphRunDrawing glyphRunDrawing)
                {
                    layer = LastLayer();
                    // Text is flattened into outlined path geometry, so glyphs are imported as
                    // outline paths.
                    Geometry geometry = glyphRunDrawing.GlyphRun.BuildGeometry();
                    int penNumber = ProcessPen(glyphRunDrawing, importProfile);
                    ParsePathGeometry(layer, geometry.GetOutlinedPathGeometry(), penNumber, importProfile, resTransform);
                }
                else
                {
                    // Unsupported drawing types are logged and skipped, while unknown geometry
                    // types throw in ParseGeometryDrawing.
                    _logger.Warn($"{child.GetType()} is currently not supported.");
                }
            }

            VectorGraphicLayer LastLayer()
            {
                if (layers.Any())
                    return layers.Last();
                else
                {
                    layer = _layerFactory();
                    layers.Add(layer);
                    return layer;
                }
            }
        }

        /// <summary>
        /// The pen is resolved once per drawing and shared by all paths it produces.
        /// </summary>
        private void ParseGeometryDrawing(VectorGraphicLayer layer, GeometryDrawing geometryDrawing,
            ImportProfile importProfile, Transform transform)
        {
            int penNumber = ProcessPen(geometryDrawing, importProfile);

            switch (geometryDrawing.Geometry)
            {
                case LineGeometry line:
                    ParseLineGeometry(layer, line, penNumber, importProfile, transform);
                    break;
                case RectangleGeometry rect:
                    ParseRectangleGeometry(layer, rect, penNumber, importProfile, transform);
                    break;
                case EllipseGeometry ellipse:
                    ParseEllipseGeometry(layer, ellipse, penNumber, importProfile, transform);
                    break;
                case PathGeometry pathGeometry:
                    ParsePathGeometry(layer, pathGeometry, penNumber, importProfile, transform);
                    break;
                default:
                    throw new NotImplementedException($"{geometryDrawing.GetType()} is currently not supported.");
            }
        }


        /// <summary>
        /// With a PenSet, takes the color of a solid pen brush (GeometryDrawing) or a solid
        /// foreground brush (GlyphRunDrawing), falling back to black. It returns the first pen key
        /// with that color, or adds a new pen. Example: PenNumber 1 and no red pen means red is
        /// added as pen 1, 1 is returned and PenNumber becomes 2; the next red drawing finds key 1.
        /// </summary>
        private int ProcessPen(Drawing drawing, ImportProfile importProfile)
        {
            var penVal = importProfile.PenNumber - 1;
            var color = Colors.Black;
            SolidColorBrush brush;
            SolidColorBrush glyphRunDrawingBrush;
            if (importProfile.PenSet != null)
            {
                Color? colorValue = null;
                if (drawing is GeometryDrawing geometryDrawing && geometryDrawing.Pen is { } pen &&
                    pen.Brush is SolidColorBrush brush1)
                {
                    brush = brush1;
                    colorValue = brush.Color;
                }
                else if (drawing is GlyphRunDrawing glyphRunDrawing &&
                         glyphRunDrawing.ForegroundBrush is SolidColorBrush brush2)
                {
                    glyphRunDrawingBrush = brush2;
                    colorValue = glyphRunDrawingBrush.Color;
                }

                color = colorValue ?? Colors.Black;
                var pennum = importProfile.PenSet.PenMap.Where(x => x.Value.Color == color).Select(x => x.Key)
                    .FirstOrDefault();
                // FirstOrDefault yields key 0 when no pen matches, so 0 means "not found".
                if (pennum == 0)
                {
                    //no existing pen with matching color found
                    var markerPen = new MarkerPen
                                    {
                                        Color = color
                                    };
                    importProfile.PenSet.AddPen(importProfile.PenNumber, markerPen);
                    penVal = importProfile.PenNumber;
                    importProfile.PenNumber += 1;
                }
                else
                {
                    penVal = pennum;
                }
            }

            return penVal;
        }

        /// <summary>
        /// A line becomes a path of one segment from start to end.
        /// </summary>
        private void ParseLineGeometry(VectorGraphicLayer layer, LineGeometry line, int penNumber,
            ImportProfile importProfile,
            Transform transform)
        {
            var localTransformation = MergeTransformation(line.Transform, transform);
            VectorGraphicPath path =
                layer.AddPath(importProfile.ConvertPoint(line.StartPoint, localTransformation));
            path.ExecutionSequences.Add(new ExecutionSequence() { OutlinePenNumber = penNumber });

            path.LineTo(importProfile.ConvertPoint(line.EndPoint, localTransformation));
        }

        /// <summary>
        /// Starts at BottomLeft and runs through the other three corners back to BottomLeft, so the
        /// path closes.
        /// </summary>
        private void ParseRectangleGeometry(VectorGraphicLayer layer, RectangleGeometry rect, int penNumber,
            ImportProfile importProfile,
            Transform transform)
        {
            var localTransformation = MergeTransformation(rect.Transform, transform);

            VectorGraphicPath path =
                layer.AddPath(importProfile.ConvertPoint(rect.Rect.BottomLeft, localTransformation));

            path.ExecutionSequences.Add(new ExecutionSequence() { OutlinePenNumber = penNumber });

            path.PolyLineTo(new List<dvec3>()
                            {
                                importProfile.ConvertPoint(rect.Rect.TopLeft, localTransformation),
                                importProfile.ConvertPoint(rect.Rect.TopRight, localTransformation),
                                importProfile.ConvertPoint(rect.Rect.BottomRight, localTransformation),
                                importProfile.ConvertPoint(rect.Rect.BottomLeft, localTransformation)
                            });
        }

        /// <summary>
        /// Starts at the ellipse's leftmost point and sweeps a full turn around the converted
        /// center. Radii within _delta give a circular arc; otherwise an ellipse with ratio
        /// RadiusY/RadiusX.
        /// </summary>
        private void ParseEllipseGeometry(VectorGraphicLayer layer, EllipseGeometry ellipse, int penNumber,
            ImportProfile importProfile,
            Transform transform)
        {
            var localTransformation = MergeTransformation(ellipse.Transform, transform);

            VectorGraphicPath path = layer.AddPath(importProfile.ConvertPoint(
                new Point(ellipse.Center.X - ellipse.RadiusX, ellipse.Center.Y),
                localTransformation));
            path.ExecutionSequences.Add(new ExecutionSequence() { OutlinePenNumber = penNumber });

            if (Math.Abs(ellipse.RadiusX - ellipse.RadiusY) < _delta)
            {
                path.ArcTo(Math.PI * 2, importProfile.ConvertPoint(ellipse.Center, localTransformation), false);
            }
            else
            {
                // For a pure rotation by θ the WPF matrix has M21 = -sinθ and M22 = cosθ, so this
                // yields -θ. Atan keeps the result in (-π/2, π/2), and M22 = 0 gives ±π/2.
                var angle = Math.Atan(localTransformation.Value.M21 / localTransformation.Value.M22);
                path.EllipseTo(angle, Math.PI * 2, ellipse.RadiusY / ellipse.RadiusX,
                    importProfile.ConvertPoint(ellipse.Center, localTransformation), false);
            }
        }

        /// <summary>
        /// Each figure becomes its own path. pointBuffer holds the current point before transform
        /// and is used to skip repeated points and to decide whether closing needs a segment.
        /// </summary>
        private void ParsePathGeometry(VectorGraphicLayer layer, PathGeometry pathGeometry, int penNumber,
            ImportProfile importProfile,
            Transform transform)
        {
            var localTransformation = MergeTransformation(pathGeometry.Transform, transform);

            foreach (var figure in pathGeometry.Figures)
            {
                VectorGraphicPath path = layer.AddPath(importProfile.ConvertPoint(figure.StartPoint, localTransformation));
                path.ExecutionSequences.Add(new ExecutionSequence() { OutlinePenNumber = penNumber });

                Point pointBuffer = figure.StartPoint;
                foreach (var segment in figure.Segments)
                {
                    switch (segment)
                    {
                        case ArcSegment arc:
                            ParseArcSegment(path, arc, importProfile, localTransformation, ref pointBuffer);
                            break;
                        case LineSegment line:
                            // Zero-length line segments are dropped.
                            if (line.Point != pointBuffer)
                            {
                                pointBuffer = line.Point;
                                path.LineTo(importProfile.ConvertPoint(line.Point, localTransformation));
                            }

                            break;
                        case PolyLineSegment polyLine:
                            List<dvec3> points = new List<dvec3>();
                            foreach (var point in polyLine.Points)
                                if (point != pointBuffer)
                                {
                                    pointBuffer = point;
                                    points.Add(importProfile.ConvertPoint(point, localTransformation));
                                }

                            if (points.Any())
                                path.PolyLineTo(points);
                            break;
                        case BezierSegment bezier:
                            pointBuffer = bezier.Point3;
                            path.CubicCurveTo(importProfile.ConvertPoint(bezier.Point1, localTransformation),
                                importProfile.ConvertPoint(bezier.Point2, localTransformation),
                                importProfile.ConvertPoint(bezier.Point3, localTransformation));
                            break;
                        case PolyBezierSegment polYBezier:
                            // Points come in triples (control, control, end). A trailing group
                            // with fewer than three points throws.
                            for (int i = 0; i < polYBezier.Points.Count; i += 3)
                            {
                                if (i + 2 >= polYBezier.Points.Count)
                                    throw new ArgumentException(
                                        $"The bezier curve doesn't contain enough control points.");
                                pointBuffer = polYBezier.Points[i + 2];
                                path.CubicCurveTo(
                                    importProfile.ConvertPoint(polYBezier.Points[i], localTransformation),
                                    importProfile.ConvertPoint(polYBezier.Points[i + 1], localTransformation),
                                    importProfile.ConvertPoint(polYBezier.Points[i + 2], localTransformation));
                            }

                            break;
                        case QuadraticBezierSegment quadraticBezier:
                            pointBuffer = quadraticBezier.Point2;
                            path.QuadraticCurveTo(
                                importProfile.ConvertPoint(quadraticBezier.Point1, localTransformation),
                                importProfile.ConvertPoint(quadraticBezier.Point2, localTransformation));
                            break;
                        case PolyQuadraticBezierSegment polyQuadraticBezier:
                            // Points come in pairs (control, end).
                            for (int i = 0; i < polyQuadraticBezier.Points.Count; i += 2)
                            {
                                pointBuffer = polyQuadraticBezier.Points[i + 1];
                                path.QuadraticCurveTo(
                                    importProfile.ConvertPoint(polyQuadraticBezier.Points[i], localTransformation),
                                    importProfile.ConvertPoint(polyQuadraticBezier.Points[i + 1], localTransformation));
                            }
                            break;
                        default:
                            throw new NotImplementedException($"{segment.GetType()} is currently not supported.");
                    }
                }

                // A closed figure gets a closing line only when the last point is not already the
                // start.
                if (figure.IsClosed && figure.StartPoint != pointBuffer)
                    path.LineTo(importProfile.ConvertPoint(figure.StartPoint, localTransformation));
            }
        }


        //https://www.w3.org/TR/SVG/implnote.html#ArcConversionCenterToEndpoint
        private void ParseArcSegment(VectorGraphicPath path, ArcSegment arc, ImportProfile importProfile, Transform trafo, ref Point startPoint)
        {
            // Converts SVG's endpoint arc form (two endpoints, radii, rotation, flags) into a
            // center and sweep angle. startPoint is the current point of the path and is advanced
            // to the arc's end.
            var x1 = startPoint.X;
            var y1 = startPoint.Y;
            var x2 = arc.Point.X;
            var y2 = arc.Point.Y;
            var rx = arc.Size.Width;
            var ry = arc.Size.Height;

            var rx2 = rx * rx;
            var ry2 = ry * ry;

            var theta_deg = arc.RotationAngle;
            var theta = theta_deg.ToRadians();

            var cos_theta = Math.Cos(theta);
            var sin_theta = Math.Sin(theta);

            // Half the chord vector, rotated by -θ into the ellipse's own axes.
            var dx_ = (x1 - x2) / 2d;
            var dy_ = (y1 - y2) / 2d;

            var x1_ = cos_theta * dx_ + sin_theta * dy_;
            var y1_ = -sin_theta * dx_ + cos_theta * dy_;

            var x1_2 = x1_ * x1_;
            var y1_2 = y1_ * y1_;

            // Picks which of the two possible centers is used: negative when the large-arc flag
            // equals the clockwise sweep.
            var s = (arc.IsLargeArc == (arc.SweepDirection == SweepDirection.Clockwise)) ? -1 : 1;

            //Check if radii are large enough
            if (rx != 0 && ry != 0)
            {
                // A zero radius skips all of this and falls through to a straight line.
                rx = Math.Abs(rx);
                ry = Math.Abs(ry);

                // A value above 1 means the radii cannot span the chord, so both are scaled by its
                // square root until it equals 1. Example: (0,0) to (4,0) with rx = ry = 1 gives
                // x1_ = -2 and radiiCheck 4, so the radii become 2.
                double radiiCheck = x1_2 / rx2 + y1_2 / ry2;
                if (radiiCheck > 1)
                {
                    var f = Math.Sqrt(radiiCheck);
                    rx *= f;
                    ry *= f;
                    rx2 *= radiiCheck;
                    ry2 *= radiiCheck;
                }

                // After enlargement the radicand is about 0 and may round slightly negative, so
                // tiny values are forced to 0. That puts the center at the chord's midpoint.
                var radicant = (rx2 * ry2 - rx2 * y1_2 - ry2 * x1_2) / (rx2 * y1_2 + ry2 * x1_2);
                var coefficent = 0d;
                if (Math.Abs(radicant) < 1e-12)
                    coefficent = 0.0f;
                else
                {
                    coefficent = Math.Sqrt(radicant);
                }

                var cx_ = s * coefficent * rx * y1_ / ry;
                var cy_ = s * coefficent * -ry * x1_ / rx;

                // Rotates the center back by θ and moves it from the chord midpoint into drawing
                // coordinates.
                var cx = cos_theta * cx_ - sin_theta * cy_;
                var cy = sin_theta * cx_ + cos_theta * cy_;

                var cxInRelWorldCoord = cx + (x1 + x2) / 2d;
                var cyInRelWorldCoord = cy + (y1 + y2) / 2d;

                Point center = new Point(cxInRelWorldCoord, cyInRelWorldCoord);

                dvec2 startVec = new dvec2(x1 - cxInRelWorldCoord, y1 - cyInRelWorldCoord).Normalized;
                dvec2 endVec = new dvec2(x2 - cxInRelWorldCoord, y2 - cyInRelWorldCoord).Normalized;

                // Angle from the start vector to the end vector, normalized to [0, 2π). If its
                // large/small class disagrees with IsLargeArc, the complement is used. Example:
                // π/2 with IsLargeArc true becomes 3π/2. A counterclockwise sweep then negates it.
                double totalAngle = Math.Atan2(endVec.y, endVec.x) - Math.Atan2(startVec.y, startVec.x);
                if (totalAngle < 0)
                    totalAngle += 2 * Math.PI;

                bool largeArcCheck = totalAngle > Math.PI;

                var angle = (largeArcCheck == arc.IsLargeArc) ? totalAngle : 2*Math.PI - totalAngle;
                if (arc.SweepDirection == SweepDirection.Counterclockwise)
                    angle *= -1;

                // The current point advances only on this branch.
                startPoint = arc.Point;

                // Compares the radii as given in the file, not the enlarged ones. The rotation is
                // negated and the axis ratio is Height/Width.
                if (Math.Abs(arc.Size.Height - arc.Size.Width) < _delta)
                    path.ArcTo(angle, importProfile.ConvertPoint(center, trafo), false);
                else
                    path.EllipseTo(-arc.RotationAngle.ToRadians(), angle, arc.Size.Height / arc.Size.Width, 
                        importProfile.ConvertPoint(center, trafo), false);
            }
            else
            {
                // With a zero radius the arc is drawn as a straight line to its endpoint.
                path.LineTo(importProfile.ConvertPoint(arc.Point, trafo));
            }
        }
        
        /// <summary>
        /// A null transform means identity, so the other one is returned as is. Otherwise
        /// TransformGroup applies its children in order: transform1 first, then transform2.
        /// </summary>
        private Transform MergeTransformation(Transform transform1, Transform transform2)
        {
            if (transform1 == null)
                return transform2;
            if (transform2 == null)
                return transform1;
            TransformGroup transformGroup = new TransformGroup();
            transformGroup.Children.Add(transform1);
            transformGroup.Children.Add(transform2);
            return transformGroup;
        }

        /// <summary>
        /// Applies the transform, subtracts the center, scales, and negates Y because SVG y grows
        /// downward. Example: (10,20) with center xy (5,5) and scale 2 gives x 10 and y -30; z
        /// becomes (z + zAlignOffset) * scale.
        /// </summary>
        private dvec3 ConvertPoint(Point point, Transform transform, dvec3 center, double scale)
        {
            if (transform != null)
                point = transform.Transform(point);
            return (point.ToDvec3() - center) * scale * new dvec3(1, -1, 1);
        }
    }
}
