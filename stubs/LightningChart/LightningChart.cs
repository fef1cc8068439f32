// Plain stand-in for LightningChart .NET for WPF (a licensed 3D renderer, not served by a registry):
// the chart, its 3D view, axes, series and mesh models keep the values the project sets; nothing
// is drawn (the element shows an empty area of the chart's background colour).
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LightningChartLib.WPF.Charting.Axes;
using LightningChartLib.WPF.Charting.Series3D;
using LightningChartLib.WPF.Charting.Views.View3D;

namespace LightningChartLib.WPF.Charting
{
    public enum ActiveView { ViewXY, View3D }

    public enum Axis3DBinding { Primary }

    public enum LineOptimization { None, Normal, Performance }

    public enum LinePattern { Solid, Dash, Dot }

    public enum LineAntialias { None, Normal }

    public struct PointFloat3D
    {
        public PointFloat3D(float x, float y, float z) { X = x; Y = y; Z = z; }
        public float X, Y, Z;
    }

    /// <summary>Packs a colour into the ARGB integer the mesh models take per vertex.</summary>
    public static class ColorExtensions
    {
        /// <summary>alpha replaces the colour's own alpha unless it is 0.</summary>
        public static int ToInt(this Color color, int alpha) => ((alpha == 0 ? color.A : alpha) << 24) | (color.R << 16) | (color.G << 8) | color.B;
    }

    public struct PointDoubleXYZ
    {
        public PointDoubleXYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X, Y, Z;
    }

    public struct SizeDoubleXYZ
    {
        public SizeDoubleXYZ(double width, double height, double depth) { Width = width; Height = height; Depth = depth; }
        public double Width, Height, Depth;
    }

    public struct SeriesPoint3D
    {
        public SeriesPoint3D(double x, double y, double z) : this(x, y, z, Colors.Transparent) { }
        public SeriesPoint3D(double x, double y, double z, Color color) { X = x; Y = y; Z = z; Color = color; }
        public double X, Y, Z;
        public Color Color;
    }

    public class TitleSettings
    {
        public bool Visible { get; set; } = true;
        public string Text { get; set; }
    }

    public class Fill
    {
        public Color Color { get; set; }
    }

    public class LineStyle
    {
        public LineOptimization LineOptimization { get; set; }
        public LinePattern Pattern { get; set; }
        public double Width { get; set; } = 1;
        public Color Color { get; set; }
        public LineAntialias AntiAliasing { get; set; }
    }

    public class LightningChart : Border, IDisposable
    {
        public static void SetDeploymentKey(string key)
        {
        }

        public LightningChart()
        {
            View3D = new View3D();
        }

        public TitleSettings Title { get; } = new TitleSettings();

        public ActiveView ActiveView { get; set; }

        public Fill ChartBackground { get; } = new Fill();

        public View3D View3D { get; }

        public void BeginUpdate()
        {
        }

        public void EndUpdate() => Background = new SolidColorBrush(ChartBackground.Color);

        public void Dispose()
        {
        }
    }
}

namespace LightningChartLib.WPF.Charting.Axes
{
    public enum AxisZLocation3D { Left, Right, AxisOffsetMax, AxisOffsetMin }

    public class Axis3DBase
    {
        public double Minimum { get; private set; }
        public double Maximum { get; private set; } = 100;
        public bool AllowScrolling { get; set; } = true;
        public TitleSettings Units { get; } = new TitleSettings();
        public TitleSettings Title { get; } = new TitleSettings();

        public void SetRange(double minimum, double maximum)
        {
            Minimum = minimum;
            Maximum = maximum;
        }
    }

    public class AxisX3D : Axis3DBase { }

    public class AxisY3D : Axis3DBase { }

    public class AxisZ3D : Axis3DBase
    {
        public AxisZLocation3D Location { get; set; }
    }
}

namespace LightningChartLib.WPF.Charting.Series3D
{
    public abstract class Series3DBase
    {
        protected Series3DBase(View3D owner, Axis3DBinding xAxisBinding, Axis3DBinding yAxisBinding, Axis3DBinding zAxisBinding)
        {
            Owner = owner;
        }

        public View3D Owner { get; }
        public bool ShowInLegendBox { get; set; } = true;
    }

    public class PointLineSeries3D : Series3DBase
    {
        public PointLineSeries3D(View3D owner, Axis3DBinding x, Axis3DBinding y, Axis3DBinding z) : base(owner, x, y, z) { }
        public LineStyle LineStyle { get; } = new LineStyle();
        public bool PointsVisible { get; set; } = true;
        public bool MultiColorLine { get; set; }
        public SeriesPoint3D[] Points { get; set; } = new SeriesPoint3D[0];
    }

    public class SurfacePoint
    {
        public double X, Y, Z;
    }

    public class SurfaceGridSeries3D : Series3DBase
    {
        private SurfacePoint[,] _data;

        public SurfaceGridSeries3D(View3D owner, Axis3DBinding x, Axis3DBinding y, Axis3DBinding z) : base(owner, x, y, z) { }
        public double RangeMinX { get; set; }
        public double RangeMaxX { get; set; }
        public double RangeMinZ { get; set; }
        public double RangeMaxZ { get; set; }
        public int SizeX { get; set; }
        public int SizeZ { get; set; }
        public Color BaseColor { get; set; }
        public Color ToneColor { get; set; }
        public int ColorSaturation { get; set; }
        public LineStyle WireframeLineStyle { get; } = new LineStyle();
        public bool DrawWireframeThrough { get; set; }

        /// <summary>The SizeX by SizeZ grid nodes.</summary>
        public SurfacePoint[,] Data
        {
            get
            {
                if (_data == null || _data.GetLength(0) != SizeX || _data.GetLength(1) != SizeZ)
                {
                    _data = new SurfacePoint[SizeX, SizeZ];
                    for (var i = 0; i < SizeX; i++)
                        for (var j = 0; j < SizeZ; j++)
                            _data[i, j] = new SurfacePoint();
                }
                return _data;
            }
        }

        public void InvalidateData()
        {
        }
    }

    public enum ShadeMode { Faceted, Smooth }

    public enum Cull { None, CullBack, CullFront }

    public class MeshModel : Series3DBase
    {
        public MeshModel(View3D owner, Axis3DBinding x, Axis3DBinding y, Axis3DBinding z) : base(owner, x, y, z) { }
        public PointFloat3D[] Vertices { get; private set; }
        public int[] VertexColors { get; private set; }
        public SizeDoubleXYZ Size { get; set; }
        public PointDoubleXYZ Position { get; set; }
        public bool Wireframe { get; set; }
        public bool Fill { get; set; } = true;
        public ShadeMode ShadeMode { get; set; }
        public Cull Cull { get; set; }
        public bool AllowUserInteraction { get; set; } = true;

        public void Create(PointFloat3D[] vertices, int[] vertexColors)
        {
            Vertices = vertices;
            VertexColors = vertexColors;
        }
    }
}

namespace LightningChartLib.WPF.Charting.Views.View3D
{
    public enum PredefinedCamera { Perspective, DefaultView, Top, Front }

    public enum LightingScheme { NoLight, Off, StandardLighting, Day }

    public enum FrameBoxStyle { Off, BoxInsideDimensions, LinesAndInfill }

    public class Camera3D
    {
        public double ViewDistance { get; set; } = 100;
        public double MinimumViewDistance { get; set; }
        public PointDoubleXYZ Target { get; set; }
        public PredefinedCamera Predefined { get; private set; }
        public (double X, double Y, double Z) EulerAngles { get; private set; }

        public void SetPredefinedCamera(PredefinedCamera camera) => Predefined = camera;

        public void SetEulerAngles(double x, double y, double z) => EulerAngles = (x, y, z);
    }

    public class Dimensions3D
    {
        public double Width { get; private set; }
        public double Height { get; private set; }
        public double Depth { get; private set; }

        public void SetValues(double width, double height, double depth)
        {
            Width = width;
            Height = height;
            Depth = depth;
        }
    }

    public class WallBase
    {
        public bool Visible { get; set; } = true;
    }

    public class FrameBox
    {
        /// <summary>The frame styles, also reachable as FrameBox.FrameBoxStyle.</summary>
        public static class FrameBoxStyle
        {
            public const Views.View3D.FrameBoxStyle LinesAndInfill = Views.View3D.FrameBoxStyle.LinesAndInfill;
            public const Views.View3D.FrameBoxStyle BoxInsideDimensions = Views.View3D.FrameBoxStyle.BoxInsideDimensions;
        }

        public Views.View3D.FrameBoxStyle Style { get; set; }
        public Color LineColor { get; set; }
    }

    public class LegendBox3D
    {
        public bool ShowCheckboxes { get; set; } = true;
    }

    public class OrientationArrows
    {
        public bool Visible { get; set; }
        public double ArrowLength { get; set; }
        public double ArrowWidth { get; set; }
    }

    public class View3D
    {
        private readonly WallBase[] _walls = { new WallBase(), new WallBase(), new WallBase(), new WallBase(), new WallBase(), new WallBase() };

        public Camera3D Camera { get; } = new Camera3D();
        public Dimensions3D Dimensions { get; } = new Dimensions3D();
        public AxisX3D XAxisPrimary3D { get; } = new AxisX3D();
        public AxisY3D YAxisPrimary3D { get; } = new AxisY3D();
        public AxisZ3D ZAxisPrimary3D { get; } = new AxisZ3D();
        public List<MeshModel> MeshModels { get; } = new List<MeshModel>();
        public List<PointLineSeries3D> PointLineSeries3D { get; } = new List<PointLineSeries3D>();
        public List<SurfaceGridSeries3D> SurfaceGridSeries3D { get; } = new List<SurfaceGridSeries3D>();
        public FrameBox FrameBox { get; } = new FrameBox();
        public List<object> Lights { get; } = new List<object>();
        public LightingScheme LightingScheme { get; private set; }
        public LegendBox3D LegendBox { get; } = new LegendBox3D();
        public OrientationArrows OrientationArrows { get; } = new OrientationArrows();

        public WallBase[] GetWalls() => _walls;

        public void SetPredefinedLightingScheme(LightingScheme scheme) => LightingScheme = scheme;
    }
}
