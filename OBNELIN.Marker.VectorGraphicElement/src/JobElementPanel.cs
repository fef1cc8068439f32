/*
 * Holds the WPF shapes drawn for one job element, together with the transforms, SkiaSharp paths,
 * arrows, jumps, drills and bitmaps that other code fills in. A rectangle registered through
 * AddBoundingBox is kept at a minimum size by UpdateZoom, and is filled with a highlight brush
 * when it is small and the element is selected. Selection and HitDetectionOnPath together decide
 * whether clicks land on the first child or on the rest. Children are laid out at the origin and
 * placed by their own render transforms.
 */
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Profile.Model;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using GlmSharp;

namespace OBNELIN.Marker.VectorGraphicElement
{
    public class JobElementPanel : BaseJobElementPanel, IDisposable
    {
        public dvec2? StartPoint
        {
            get;
            set;
        }
        public dvec2 EndPoint
        {
            get;
            set;
        }

        public dvec2 Size
        {
            get;
            set;
        }

        public bool IsEditMode
        {
            get;
            set;
        }

        private bool _hitDetectionOnPath;
        public bool HitDetectionOnPath
        {
            get => _hitDetectionOnPath;
            set
            {
                _hitDetectionOnPath = value;
                UpdateHitDetection();
            }
        }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                if (HitDetectionOnPath)
                    UpdateHitDetection();
                // _fillBoundingBox comes from the last UpdateZoom. While it is false, the fill is
                // left as UpdateZoom set it, which is transparent.
                if (_fillBoundingBox)
                    _boundingBox.Fill = _isSelected ? _selectedBrush : Brushes.Transparent;
            }
        }

        public dmat4 ModelMatrix
        {
            get;
            set;
        }

        public dvec3 Rotation
        {
            get;
            set;
        }

        public bvec3 FlippedAxes
        {
            get;
            set;
        }

        public object PenSet
        {
            get;
            set;
        }

        public int ExecutionIndex
        {
            get;
            set;
        }

        public bool IsGrouped
        {
            get;
            set;
        }

        public List<(dvec2 From, dvec2 Tangent, Color PointColor, bool Corner)> ArrowPoints { get; } = new List<(dvec2 From, dvec2 Tangent, Color PointColor, bool Corner)>();

        public List<(dvec2 From, dvec2 To, Color Color, bool Corner)> JumpVectors { get; } = new List<(dvec2 From, dvec2 To, Color Color, bool Corner)>();

        public List<(dvec2 Pos, Color color)> Drills { get; } = new List<(dvec2 Pos, Color color)>();

        public List<dvec2> SharpEdges { get; set; } = new List<dvec2>();

        public bool DimensionX { get; set; } = true;

        public bool DimensionY { get; set; } = true;

        /// <summary>
        /// The panel owns these SKPath objects: Dispose disposes each one and then empties the
        /// list.
        /// </summary>
        public List<(SKPath Path, SKColor Color, float[] Intervals, float offset, float width, bool ColorIsClock)> Paths { get; set; } = new List<(SKPath Path, SKColor Color, float[] Intervals, float offset, float width, bool ColorIsClock)>();

        public List<(SKBitmap Image, dvec2 Pos)> Bitmaps { get; } = new List<(SKBitmap Image, dvec2 Pos)>();

        /// <summary>
        /// The rectangle's size when it was registered; UpdateZoom never shrinks the box below it.
        /// </summary>
        private double _initialWidth;
        private double _centerX;
        private double _centerY;
        private double _initialHeight;
        private Rectangle _boundingBox;
        /// <summary>
        /// True when the box's width and height, each multiplied by the panel's scale factor and by
        /// the zoom, were both at most 12 at the last UpdateZoom.
        /// </summary>
        private bool _fillBoundingBox;
        private readonly SolidColorBrush _selectedBrush;

        public bool IsHidden { get; set; } = false;

        /// <summary>The centre of the bounding box, in panel units.</summary>
        public double CenterX => _centerX;

        public double CenterY => _centerY;

        /// <summary>The colour the element is drawn in, and the one it had before it was highlighted.</summary>
        public Color Color { get; set; } = Colors.Black;

        public Color NormalColor { get; set; } = Colors.Black;

        /// <summary>The label shown for the element: its number in the job and its short label.</summary>
        public string PrimarySecondaryText { get; set; }

        /// <summary>The WPF shapes and lines drawn for the element.</summary>
        public List<Shape> Shapes { get; } = new List<Shape>();

        public List<Line> Lines { get; } = new List<Line>();

        /// <summary>How the last drawn transformation compares with the one drawn before.</summary>
        public ScaledTransformationHit TrafoHit { get; set; }

        /// <summary>The corners of the convex hull of the element, when the processing gave them.</summary>
        public IList<dvec2> ConvexEdges { get; set; }

        public JobElementPanel()
        {
            // Uses the application's highlight brush resource when an Application exists and the
            // resource is found; otherwise it falls back to the fixed hex colour.
            SolidColorBrush color = (SolidColorBrush)Application.Current?.TryFindResource("MahApps.Brushes.Highlight") ?? (SolidColorBrush)new BrushConverter().ConvertFrom("#FF0514");
            _selectedBrush = new SolidColorBrush
            {
                Color = color.Color,
                Opacity = .7
            };
            // Only the colour is taken from the resource. The copy gets 0.7 opacity and is frozen,
            // which makes it read-only.
            _selectedBrush.Freeze();

            SetValue(AutomationProperties.AutomationIdProperty, "JobElementPanel");
        }

        private void UpdateHitDetection()
        {
            // With path detection on and the element not selected, child 0 takes no hits and every
            // other child does. Once the element is selected, or with path detection off, only
            // child 0 takes hits.
            bool hitTestVisible = _hitDetectionOnPath && !_isSelected;
            for (int i = 0; i < Children.Count; i++)
            {
                // Index 0 is the bounding box only when AddBoundingBox added the first child.
                Children[i].IsHitTestVisible = i == 0 ? !hitTestVisible : hitTestVisible;
            }
        }

        /// <summary>
        /// Must run before UpdateZoom, which dereferences the stored rectangle. The centre is the
        /// rectangle's render offset plus half its size: offset (10, 20) and size 4 by 6 give
        /// centre (12, 23).
        /// </summary>
        public void AddBoundingBox(Rectangle path)
        {
            _boundingBox = path;
            Children.Add(path);
            _initialHeight = path.Height;
            _initialWidth = path.Width;
            _centerX = path.RenderTransform.Value.OffsetX + _initialWidth / 2;
            _centerY = path.RenderTransform.Value.OffsetY + _initialHeight / 2;
        }

        public void UpdateZoom(double zoom)
        {
            // The factors below are the lengths the panel's render transform gives the x and y
            // unit vectors. Dividing by them keeps the box at least 7/zoom units across after that
            // transform.
            double targetSize = 7 / zoom;
            Matrix matrix = RenderTransform.Value;

            double currentHeightFactor = Math.Sqrt(Math.Pow(matrix.M21, 2) + Math.Pow(matrix.M22, 2));
            // Example: zoom 2 and a height factor of 0.5 give a minimum of 7 local units. A box 4
            // high grows to 7, and one 10 high keeps 10.
            if (_initialHeight < targetSize / currentHeightFactor)
                _boundingBox.Height = targetSize / currentHeightFactor;
            else
                _boundingBox.Height = _initialHeight;
            ((TranslateTransform)_boundingBox.RenderTransform).Y = -_boundingBox.Height / 2 + _centerY;

            // The box's render transform must be a TranslateTransform. After resizing, each axis
            // is re-centred on the stored centre, so the box grows evenly on both sides.
            double currentWidthFactor = Math.Sqrt(Math.Pow(matrix.M11, 2) + Math.Pow(matrix.M12, 2));
            if (_initialWidth < targetSize / currentWidthFactor)
                _boundingBox.Width = targetSize / currentWidthFactor;
            else
                _boundingBox.Width = _initialWidth;
            ((TranslateTransform)_boundingBox.RenderTransform).X = -_boundingBox.Width / 2 + _centerX;

            double fillThreshold = 12;
            // Example: zoom 1 and factors of 1 make a 7 by 7 box fillable, while a box 20 wide is
            // not.
            _fillBoundingBox = _boundingBox.Width <= fillThreshold / currentWidthFactor / zoom && _boundingBox.Height <= fillThreshold / currentHeightFactor / zoom;
            _boundingBox.Fill = _fillBoundingBox && _isSelected ? _selectedBrush : Brushes.Transparent;
        }

        /// <summary>
        /// Desired size is the largest child width and the largest child height, taken separately,
        /// with each child measured against the full available size. With no children it is 0 by 0.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            double totalHeight = 0;
            double totalWidth = 0;
            Size resultSize = new Size(0, 0);
            foreach (UIElement childElement in InternalChildren)
            {
                childElement.Measure(new Size(availableSize.Width, availableSize.Height));
                totalHeight = Math.Max(totalHeight, childElement.DesiredSize.Height);
                totalWidth = Math.Max(totalWidth, childElement.DesiredSize.Width);
            }
            resultSize.Width = totalWidth;
            resultSize.Height = totalHeight;
            return resultSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // Every child is placed at the origin with its desired size, so children overlap and
            // any offset must come from their own render transforms.
            foreach (UIElement element in InternalChildren)
                element.Arrange(new Rect(new Point(0, 0), element.DesiredSize));

            return finalSize;
        }

        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new GenericAutomationPeer(this);
        }

        public void Dispose()
        {
            foreach ((SKPath Path, SKColor Color, float[] Intervals, float offset, float width, bool ColorIsClock) entry in Paths)
            {
                entry.Path.Dispose();
            }
            Paths.Clear();
            ContextMenu = null;
        }
    }
}
