// Plain stand-in for the CADImport CAD library (not served): the geometry types and entities the
// callers create and read. They hold values only; nothing is drawn or computed for a file.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace CADImport
{
    public class DPoint
    {
        public DPoint() { }

        public DPoint(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public static DPoint operator +(DPoint a, DPoint b) => new DPoint(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static DPoint operator -(DPoint a, DPoint b) => new DPoint(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static DPoint operator *(DPoint a, double f) => new DPoint(a.X * f, a.Y * f, a.Z * f);
        public static DPoint operator *(double f, DPoint a) => a * f;
        public static bool operator ==(DPoint a, DPoint b) => ReferenceEquals(a, b) || (a is object && b is object && a.X == b.X && a.Y == b.Y && a.Z == b.Z);
        public static bool operator !=(DPoint a, DPoint b) => !(a == b);

        public override bool Equals(object obj) => obj is DPoint p && this == p;
        public override int GetHashCode() => (X, Y, Z).GetHashCode();
    }

    public class CAD2DPoint
    {
        public CAD2DPoint() { }

        public CAD2DPoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }

    /// <summary>A box; z1 and z2 bound it in z.</summary>
    public class DRect
    {
        public DRect() { }

        public DRect(double x, double y, double width, double height)
        {
            TopLeft = new DPoint(x, y + height, 0);
            BottomRight = new DPoint(x + width, y, 0);
        }

        public DPoint TopLeft { get; set; } = new DPoint();
        public DPoint BottomRight { get; set; } = new DPoint();
        public double z1 { get => TopLeft.Z; set => TopLeft.Z = value; }
        public double z2 { get => BottomRight.Z; set => BottomRight.Z = value; }
        public double Width => BottomRight.X - TopLeft.X;
        public double Height => TopLeft.Y - BottomRight.Y;
        public DPoint Size => new DPoint(Width, Height, z2 - z1);
    }

    public class CADCollection<T> : List<T>, ICloneable
    {
        public object Clone()
        {
            var clone = new CADCollection<T>();
            clone.AddRange(this);
            return clone;
        }
    }

    public class CADEntityCollection : CADCollection<CADEntity>
    {
    }

    public enum EntityType
    {
        None, Line, Point, Ellips, Arc, Circle, LWPolyLine, PolyLine, FlatPoly, Spline, Text, MText, Insert,
        CurvePolygon, CAD3D_Face, Hatch, Vertex, Block
    }

    public abstract class CADEntity
    {
        public virtual EntityType EntType => EntityType.None;
        public bool Visibility { get; set; } = true;
        public bool Visible { get; set; } = true;
        public CADLayer Layer { get; set; }
        public Color Color { get; set; }
        public CADLineType LineType { get; private set; }
        public DPoint Extrusion { get; set; } = new DPoint(0, 0, 1);
        public DPoint Point { get; set; } = new DPoint();

        public void SetLType(CADLineType lineType) => LineType = lineType;
    }

    public class CADLine : CADEntity
    {
        public override EntityType EntType => EntityType.Line;
        public DPoint Point1 { get; set; } = new DPoint();
    }

    public class CADPoint : CADEntity
    {
        public override EntityType EntType => EntityType.Point;
    }

    public class CADVertex : CADEntity
    {
        public override EntityType EntType => EntityType.Vertex;
        public double Bulge { get; set; }
    }

    public class CADCircle : CADEntity
    {
        public override EntityType EntType => EntityType.Circle;
        public double Radius { get; set; }
        public CADCollection<DPoint> PolyPoints { get; } = new CADCollection<DPoint>();
    }

    /// <summary>StartAngle/EndAngle and StartParam/EndParam are in degrees.</summary>
    public class CADArc : CADCircle
    {
        public override EntityType EntType => EntityType.Arc;
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
        public double StartParam { get => StartAngle; set => StartAngle = value; }
        public double EndParam { get => EndAngle; set => EndAngle = value; }
        public DPoint StartPoint { get; set; } = new DPoint();
    }

    /// <summary>Radius is the major axis, Ratio the minor to major ratio, Angle in radians.</summary>
    public class CADEllipse : CADArc
    {
        public override EntityType EntType => EntityType.Ellips;
        public double Ratio { get; set; } = 1;
        public double Angle { get; set; }
        public DPoint RadPt { get; set; } = new DPoint();
    }

    public class CADPolyLine : CADEntity
    {
        public override EntityType EntType => EntityType.PolyLine;
        public CADEntityCollection Entities { get; } = new CADEntityCollection();
        public CADCollection<DPoint> PolyPoints { get; } = new CADCollection<DPoint>();
        public bool Closed { get; set; }
        public int Count => Entities.Count;

        public void AddEntity(CADEntity entity) => Entities.Add(entity);
    }

    public class CADLWPolyLine : CADPolyLine
    {
        public override EntityType EntType => EntityType.LWPolyLine;
    }

    public class CADSpline : CADEntity
    {
        public override EntityType EntType => EntityType.Spline;
        public CADCollection<DPoint> Controls { get; } = new CADCollection<DPoint>();
        public CADCollection<DPoint> Fit { get; } = new CADCollection<DPoint>();
        public CADCollection<double> Knots { get; } = new CADCollection<double>();
        public int Degree { get; set; } = 3;
        public int ControlCount => Controls.Count;
        public CADCollection<DPoint> PolyPoints { get; } = new CADCollection<DPoint>();

        /// <summary>Takes over the source's curve and its display settings.</summary>
        public void Clone(CADSpline source)
        {
            Controls.Clear();
            Controls.AddRange(source.Controls);
            Fit.Clear();
            Fit.AddRange(source.Fit);
            Knots.Clear();
            Knots.AddRange(source.Knots);
            Degree = source.Degree;
            Layer = source.Layer;
            Color = source.Color;
            Visible = source.Visible;
            Visibility = source.Visibility;
            Extrusion = source.Extrusion;
        }
    }

    public class CADText : CADEntity
    {
        public override EntityType EntType => EntityType.Text;
        public string Text { get; set; }
        public string FontName { get; set; }
        public double Height { get; set; }
        public double Rotation { get; set; }
        public double ObliqueAngle { get; set; }
        public double XScale { get; set; } = 1;
        public CADStyle Style { get; set; } = new CADStyle();
    }

    public class CADMText : CADEntity
    {
        public override EntityType EntType => EntityType.MText;
        public string Text { get; set; }
        public double Height { get; set; }
        public double Angle { get; set; }
        public int Align { get; set; }
        public CADStyle Style { get; set; } = new CADStyle();
    }

    public class CADStyle
    {
        public string Name { get; set; } = "";
        public string FontName { get; set; } = "";
        public double WidthFactor { get; set; } = 1;
    }

    public class CADBlock : CADEntity
    {
        public override EntityType EntType => EntityType.Block;
        public CADEntityCollection Entities { get; } = new CADEntityCollection();
    }

    public class CADInsert : CADEntity
    {
        public override EntityType EntType => EntityType.Insert;
        public CADBlock Block { get; set; } = new CADBlock();
    }

    public class CADCurvePolygon : CADEntity
    {
        public override EntityType EntType => EntityType.CurvePolygon;
        public List<CAD2DBoundaryList> BoundaryData { get; } = new List<CAD2DBoundaryList>();
        public List<CAD2DPolyline> Boundaries { get; } = new List<CAD2DPolyline>();
    }

    /// <summary>Polygons given as one point list; Counts holds the number of points of each.</summary>
    public class FlatPoly : CADEntity
    {
        public override EntityType EntType => EntityType.FlatPoly;
        public List<int> Counts { get; } = new List<int>();
        public CADCollection<DPoint> Points { get; } = new CADCollection<DPoint>();

        public DPoint GetXY(int index) => Points[index];
    }

    public class CAD3dFace : CADEntity
    {
        public override EntityType EntType => EntityType.CAD3D_Face;
        public DPoint Point1 { get; set; } = new DPoint();
        public DPoint Point2 { get; set; } = new DPoint();
        public DPoint Point3 { get; set; } = new DPoint();
    }

    public class CAD2DPolyline : List<CAD2DPoint>
    {
        public bool Closed { get; set; }

        public void AddVertex(CAD2DPoint point) => Add(point);
    }

    public class CAD2DBoundaryList : List<CAD2DPolyline>
    {
        public int BoundaryType { get; set; }
    }

    public class HatchPatternData
    {
        public DPoint baseP { get; set; } = new DPoint();
        public DPoint offset { get; set; } = new DPoint();
        public double lineAngle { get; set; }
        public bool isDash { get; set; }
        public int dashNum { get; set; }
    }

    public class CADHatch : CADCurvePolygon
    {
        public override EntityType EntType => EntityType.Hatch;
        public string HatchName { get; set; }
        public List<HatchPatternData> HatchPatternData { get; } = new List<HatchPatternData>();
        /// <summary>The hatch lines as start and end point pairs.</summary>
        public CADCollection<DPoint> ParsedLines { get; } = new CADCollection<DPoint>();
    }
}
