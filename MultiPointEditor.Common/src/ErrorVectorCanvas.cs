/*
 * ErrorVectorCanvas draws a grid of measurement points and, for each point with both an X and a Y
 * value in the active magnification and layer, a green dot at the measured position and a red
 * arrow from it toward the nominal grid position, its length stretched by Scale. Setting
 * Measurements or Reduced recomputes the grid step used to thin out large tables. Every property
 * setter calls InvalidateVisual, so OnRender redraws the whole grid each time. OnRender pushes a
 * transform stack that maps field coordinates into a square viewport, so all later drawing uses
 * field units with Y pointing up.
 */
using GlmSharp;
using OBNELIN.Marker.Corrections;
using System.Windows;
using System.Windows.Media;

namespace MultiPointEditor.Common
{
    /// <summary>
    /// Draws the Error-Vectors for the Scanning-Field-Correction measurement.
    /// </summary>
    public class ErrorVectorCanvas : System.Windows.Controls.Canvas
    {
        private MeasurementTable _measurements;
        private const double _originalRadius = 200;
        private const double _minimumRadius = 10;
        private const double _maximumArrowSize = 400;
        /// <summary>
        /// Multiplier for the arrow length; at 1 the arrow tip sits exactly on the nominal grid
        /// point.
        /// </summary>
        private double _scale = 1;
        private double _zoom = 1;
        private bool _darkMode = false;
        /// <summary>
        /// The measurement table
        /// </summary>
        public MeasurementTable Measurements { get => _measurements; set { _measurements = value; UpdateReduction(); InvalidateVisual(); } }
        /// <summary>
        /// The zoom level of the measurement table.
        /// </summary>
        public double Zoom { get => _zoom; set { _zoom = value; InvalidateVisual(); } }
        /// <summary>
        /// The scale for the error vectors.
        /// </summary>
        public double Scale { get => _scale; set { _scale = value; InvalidateVisual(); } }
        /// <summary>
        /// If dark mode should be used.
        /// </summary>
        public bool DarkMode { get => _darkMode; set { _darkMode = value; Background = _darkMode ? (SolidColorBrush)FindResource("MahApps.Brushes.Accent") : Brushes.White; InvalidateVisual(); } }
        private bool _reduced;
        /// <summary>
        /// If the measurement points should be reduced to a more manageable amount
        /// </summary>
        public bool Reduced { get => _reduced; set { _reduced = value; UpdateReduction(); InvalidateVisual(); } }
        /// <summary>
        /// The preferred width of the measurement table.
        /// </summary>
        public static readonly double PreferredWidth = 730;
        /// <summary>
        /// The preferred height of the measurement table.
        /// </summary>
        public static readonly double PreferredHeight = 730;
        /// <summary>
        /// The distance from the center of the field to the border
        /// </summary>
        public static readonly double DistanceToBorder = 50;
        /// <summary>
        /// Viewport and window values are overwritten at the start of each OnRender and are read
        /// only there.
        /// </summary>
        private double viewportOrgX = 0;
        private double viewportOrgY = 0;
        private double viewportWidth = 0;
        private double viewportHeight = 0;
        private double windowOrgX = 0;
        private double windowOrgY = 0;
        private double windowWidth = 0;
        private double windowHeight = 0;
        private readonly Pen _arrowPen;
        /// <summary>
        /// Stride through rows and columns, kept by UpdateReduction; 1 means every point is drawn.
        /// </summary>
        private int _stepSize = 1;

        /// <summary>
        /// Constructor.
        /// </summary>
        public ErrorVectorCanvas()
        {
            Width = PreferredWidth;
            Height = PreferredHeight;
            _arrowPen = new Pen((SolidColorBrush)FindResource("MahApps.Brushes.Highlight"), 0.5);
            // Freezing makes the shared pen unmodifiable, so the same instance can be reused on
            // every render.
            _arrowPen.Freeze();
            Background = (SolidColorBrush)FindResource("MahApps.Brushes.Accent");
        }

        private void UpdateReduction()
        {
            // Reduction applies only to tables of at least 65 by 65 points. Example: 257 rows and
            // columns give min(256/64, 256/64) = 4, so indices 0, 4, …, 256 draw 65 points per
            // axis. With 65 rows and 200 columns the step is min(1, 3) = 1.
            if (!_reduced || _measurements is null || _measurements.Rows < 65 || _measurements.Columns < 65)
                _stepSize = 1;
            else
                _stepSize = Math.Min((_measurements.Rows - 1) / 64, (_measurements.Columns - 1) / 64);
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            if (Measurements is null)
                return;
            // Skips drawing inside a visual designer.
            if (System.ComponentModel.LicenseManager.UsageMode == System.ComponentModel.LicenseUsageMode.Designtime)
                return;


            var width = this.ActualWidth;
            var height = this.ActualHeight;
            var minDim = Math.Min(width, height);

            viewportOrgX = 0;
            viewportOrgY = 0;
            viewportWidth = minDim;
            viewportHeight = minDim;
            // Window origin is the top-left corner in field units. Together with the negative
            // windowHeight, this makes Y grow upward on screen.
            windowOrgX = -Measurements.FieldParameter.FieldSizeX / 2.0 - DistanceToBorder;
            windowOrgY = Measurements.FieldParameter.FieldSizeY / 2.0 + DistanceToBorder;
            windowWidth = Measurements.FieldParameter.FieldSizeX + DistanceToBorder;
            windowHeight = -Measurements.FieldParameter.FieldSizeY - DistanceToBorder;

            dc.PushTransform(new TranslateTransform(viewportOrgX, viewportOrgY));
            // The three transforms give screen = (field − windowOrg) · viewport/window. x =
            // windowOrgX maps to 0, and x = FieldSizeX/2 maps to minDim.
            dc.PushTransform(new ScaleTransform(viewportWidth / windowWidth, viewportHeight / windowHeight));
            dc.PushTransform(new TranslateTransform(-windowOrgX, -windowOrgY));

            // Dot size grows with the field size and the step and shrinks with the column count.
            // Example: FieldSizeX 160000, 65 columns, step 1 gives 80000/80000 · 200 · 1 = 200
            // field units.
            double radius = (Measurements.FieldParameter.FieldSizeX / 2.0) / 80000.0 * _originalRadius * 65.0 / Measurements.Columns * _stepSize;
            double minRadius = (Measurements.FieldParameter.FieldSizeX / 2.0) / 80000.0 * _minimumRadius;
            // Zooming shrinks the dots but never below minRadius. Example: radius 200 at Zoom 4
            // gives 50, and at a 160000 field the floor is 10.
            double circleRadius = Math.Max((radius * 1.0 / Zoom), minRadius);
            // Grid spacing spreads Columns points evenly across the sub-field, so the grid runs
            // from −SubFieldSizeX/2 to +SubFieldSizeX/2.
            double stepSizeX = Measurements.FieldParameter.SubFieldSizeX / (Measurements.Columns - 1.0);
            double stepSizeY = Measurements.FieldParameter.SubFieldSizeY / (Measurements.Rows - 1.0);
            var factor = Scale - 1;
            Point p1 = new(), p2 = new(), p3 = new(), p4 = new(), p5 = new();
            // The first index selects the component: 0 gives the X value and 1 gives the Y value.
            // It is followed by magnification, layer, row and column.
            var measurements = Measurements.GetValues3D();
            var backgroundBrush = _darkMode ? Brushes.DodgerBlue : Brushes.Blue;
            for (int i = 0; i < Measurements.Rows; i += _stepSize)
            {
                for (int j = 0; j < Measurements.Columns; j += _stepSize)
                {
                    dvec2 baseVector = new(stepSizeX * j - 0.5 * Measurements.FieldParameter.SubFieldSizeX, stepSizeY * i - 0.5 * Measurements.FieldParameter.SubFieldSizeY);
                    // A blue dot marks each nominal point, even when no measured value exists for
                    // it.
                    dc.DrawEllipse(backgroundBrush, null, new Point(baseVector.x, baseVector.y), circleRadius, circleRadius);
                    if ((measurements[0, Measurements.ActiveMagnification, Measurements.ActiveLayer, i, j] != null) &&
                        (measurements[1, Measurements.ActiveMagnification, Measurements.ActiveLayer, i, j] != null))
                    {
                        dvec2 baseErrorVector = new((double)measurements[0, Measurements.ActiveMagnification, Measurements.ActiveLayer, i, j], (double)measurements[1, Measurements.ActiveMagnification, Measurements.ActiveLayer, i, j]);

                        p1.X = baseErrorVector.x;
                        p1.Y = baseErrorVector.y;

                        // Moves the tip to measured + Scale · (nominal − measured). Example:
                        // nominal (0,0), measured (10,0) and Scale 3 give a tip at (−20,0).
                        baseVector += factor * (baseVector - baseErrorVector);

                        dc.DrawEllipse(Brushes.Green, null, new Point(baseErrorVector.x, baseErrorVector.y), circleRadius, circleRadius);

                        // determine of the arrow-head

                        dvec2 diffVector = baseVector - baseErrorVector;
                        double norm = diffVector.Length;
                        diffVector = diffVector.Normalized;
                        dvec2 perpDiffVector = new(-diffVector.y, diffVector.x);
                        // The head is a third of the arrow length, capped at _maximumArrowSize
                        // field units.
                        double headSize = Math.Min(norm / 3.0, _maximumArrowSize);
                        // The two base corners sit headSize behind the tip, one on each side along
                        // the perpendicular, forming a right-angled head.
                        var headCorner = baseVector - headSize * diffVector - headSize * perpDiffVector;
                        var otherHeadCorner = baseVector - headSize * diffVector + headSize * perpDiffVector;

                        p3.X = baseVector.x;
                        p3.Y = baseVector.y;
                        p4.X = headCorner.x;
                        p4.Y = headCorner.y;
                        p5.X = otherHeadCorner.x;
                        p5.Y = otherHeadCorner.y;

                        PathFigure figure = new()
                        {
                            IsClosed = true,
                            StartPoint = p3,
                        };
                        figure.Segments.Add(new LineSegment(p4, false));
                        figure.Segments.Add(new LineSegment(p5, false));

                        PathGeometry pg = new(
                        new List<PathFigure>(){
                        figure
                        });

                        var shaftEnd = baseVector - headSize * diffVector;
                        p2.X = shaftEnd.x;
                        p2.Y = shaftEnd.y;



                        // The shaft ends at the head base rather than the tip, and its thickness
                        // scales with the head size.
                        dc.DrawLine(new Pen(Brushes.Red, headSize / 2), p1, p2);

                        dc.DrawGeometry(Brushes.Red, _arrowPen, pg);
                    }
                }
            }
        }
    }
}
