// Stand-in for SharpVectors' WPF SVG reader (not served), written from its callers: the served Svg
// package reads the file, and the reader hands back the WPF drawing of its shapes. The drawing holds
// a group for the <svg> element (its viewBox as transform), a group for each <g> and <a> and a
// GeometryDrawing for each shape: rectangles, circles, ellipses and lines as their WPF geometries,
// paths, polylines, polygons, rounded rectangles and text (its glyph outlines) as path geometries
// (arcs as Bézier curves); the stroke gives the pen, the fill the brush. Images and <use>
// references are not drawn.
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Svg;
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
            var document = SvgDocument.Open(svgFileName);
            var svg = new DrawingGroup { Transform = ViewBoxTransform(document) };
            // The package gives a path's exact outline only with a renderer (without one it widens
            // it for the bounds); the renderer draws nothing here.
            using (var renderer = SvgRenderer.FromNull())
                AddElements(svg.Children, document, renderer);
            var drawing = new DrawingGroup();
            drawing.Children.Add(svg);
            return drawing;
        }

        public void Dispose()
        {
        }

        /// <summary>Maps the viewBox onto the width and height (uniformly); none without both.</summary>
        private static Transform ViewBoxTransform(SvgDocument document)
        {
            var box = document.ViewBox;
            if (box.Width <= 0 || box.Height <= 0 || document.Width.Type == SvgUnitType.Percentage || document.Height.Type == SvgUnitType.Percentage)
                return null;
            var scale = Math.Min(document.Width.ToDeviceValue(null, UnitRenderingType.Horizontal, document) / box.Width,
                document.Height.ToDeviceValue(null, UnitRenderingType.Vertical, document) / box.Height);
            return new MatrixTransform(new Matrix(scale, 0, 0, scale, -box.MinX * scale, -box.MinY * scale));
        }

        private static void AddElements(DrawingCollection target, SvgElement parent, ISvgRenderer renderer)
        {
            foreach (var element in parent.Children)
            {
                if (element is SvgVisualElement visual && (!visual.Visible || visual.Display == "none"))
                    continue;
                if (element is SvgGroup || element is SvgAnchor)
                {
                    var group = new DrawingGroup { Transform = ElementTransform(element) };
                    AddElements(group.Children, element, renderer);
                    target.Add(group);
                }
                else if (element is SvgVisualElement shape && ShapeGeometry(shape, renderer) is Geometry geometry)
                {
                    geometry.Transform = ElementTransform(element);
                    target.Add(new GeometryDrawing(ToBrush(shape.Fill, shape.FillOpacity), StrokePen(shape), geometry));
                }
            }
        }

        private static Geometry ShapeGeometry(SvgVisualElement shape, ISvgRenderer renderer)
        {
            double Horizontal(SvgUnit unit) => unit.ToDeviceValue(null, UnitRenderingType.Horizontal, shape);
            double Vertical(SvgUnit unit) => unit.ToDeviceValue(null, UnitRenderingType.Vertical, shape);
            switch (shape)
            {
                case SvgRectangle rectangle when rectangle.CornerRadiusX.Value == 0 && rectangle.CornerRadiusY.Value == 0:
                    return new RectangleGeometry(new Rect(Horizontal(rectangle.X), Vertical(rectangle.Y), Horizontal(rectangle.Width), Vertical(rectangle.Height)));
                case SvgCircle circle:
                    var radius = circle.Radius.ToDeviceValue(null, UnitRenderingType.Other, circle);
                    return new EllipseGeometry(new Point(Horizontal(circle.CenterX), Vertical(circle.CenterY)), radius, radius);
                case SvgEllipse ellipse:
                    return new EllipseGeometry(new Point(Horizontal(ellipse.CenterX), Vertical(ellipse.CenterY)), Horizontal(ellipse.RadiusX), Vertical(ellipse.RadiusY));
                case SvgLine line:
                    return new LineGeometry(new Point(Horizontal(line.StartX), Vertical(line.StartY)), new Point(Horizontal(line.EndX), Vertical(line.EndY)));
                case SvgPath _:
                case SvgPolygon _:
                case SvgRectangle _:
                case SvgTextBase _:
                    return PathGeometryOf(shape.Path(renderer));
                default:
                    return null;
            }
        }

        /// <summary>The figures of the package's path: its lines and cubic Bézier curves.</summary>
        private static PathGeometry PathGeometryOf(System.Drawing.Drawing2D.GraphicsPath path)
        {
            var geometry = new PathGeometry();
            if (path == null || path.PointCount == 0)
                return geometry;
            var points = path.PathPoints.Select(p => new Point(p.X, p.Y)).ToArray();
            var types = path.PathTypes;
            PathFigure figure = null;
            for (var i = 0; i < points.Length; i++)
            {
                switch (types[i] & 7)
                {
                    case 0:
                        geometry.Figures.Add(figure = new PathFigure { StartPoint = points[i] });
                        break;
                    case 3 when i + 2 < points.Length:
                        figure.Segments.Add(new BezierSegment(points[i], points[i + 1], points[i + 2], true));
                        i += 2;
                        break;
                    default:
                        figure.Segments.Add(new LineSegment(points[i], true));
                        break;
                }
                if ((types[i] & 0x80) != 0)
                    figure.IsClosed = true;
            }
            return geometry;
        }

        private static Transform ElementTransform(SvgElement element)
        {
            if (element.Transforms == null || element.Transforms.Count == 0)
                return null;
            var m = element.Transforms.GetMatrix().Elements;
            return new MatrixTransform(new Matrix(m[0], m[1], m[2], m[3], m[4], m[5]));
        }

        /// <summary>A plain colour as a brush; no paint, or a gradient or pattern, gives none.</summary>
        private static Brush ToBrush(SvgPaintServer paint, float opacity)
        {
            if (!(paint is SvgColourServer colour) || paint == SvgPaintServer.None || paint == SvgPaintServer.NotSet)
                return null;
            var c = colour.Colour;
            return new SolidColorBrush(Color.FromArgb((byte)(c.A * Math.Max(0, Math.Min(1, opacity))), c.R, c.G, c.B));
        }

        private static Pen StrokePen(SvgVisualElement shape)
            => ToBrush(shape.Stroke, shape.StrokeOpacity) is Brush brush
                ? new Pen(brush, shape.StrokeWidth.ToDeviceValue(null, UnitRenderingType.Other, shape))
                : null;
    }
}
