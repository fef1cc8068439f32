using System;
using System.Linq;
using System.Windows.Controls;
using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin.GUI;
using OBNELIN.Marker.VectorGraphicElement;

namespace OBNELIN.CalibrationPlugin.JobElements
{
    /// <summary>
    /// A two-dimensional calibration marking: GridPoints.x by GridPoints.y points spread over the
    /// field (Width by Height, centred on 0) or over the subfield, optionally cut to a circular
    /// field and labelled. Subclasses draw the figure of each point in BuildPattern.
    /// </summary>
    public abstract class BaseMarkableCalibration2dPattern : BaseMarkableVectorGraphic
    {
        private double _width = 10000;
        private double _height = 10000;
        private double _zPosition;
        private ivec2 _gridPoints = new ivec2(9, 9);
        private bool _labelAxes;
        private bool _smallAxesLabel;
        private bool _labelGridPoints;
        private bool _reduceGridPointsLabels;
        private dvec2[] _subfield;
        private double _magnification = 1;
        private bool _useCircularField;

        protected bool _useSubfield;
        protected bool _truncateToSubfield;

        // Extent of the grid, set by BuildContent before BuildPattern runs.
        protected double _xMin;
        protected double _yMin;
        protected double _actualWidth;
        protected double _actualHeight;

        protected abstract void BuildPattern();

        public double Width { get => _width; set => UpdateField(ref _width, value); }

        public double Height { get => _height; set => UpdateField(ref _height, value); }

        public double ZPosition { get => _zPosition; set => UpdateField(ref _zPosition, value); }

        public ivec2 GridPoints { get => _gridPoints; set => UpdateField(ref _gridPoints, value); }

        public bool LabelAxes { get => _labelAxes; set => UpdateField(ref _labelAxes, value); }

        public bool SmallAxesLabel { get => _smallAxesLabel; set => UpdateField(ref _smallAxesLabel, value); }

        public bool LabelGridPoints { get => _labelGridPoints; set => UpdateField(ref _labelGridPoints, value); }

        public bool ReduceGridPointsLabels { get => _reduceGridPointsLabels; set => UpdateField(ref _reduceGridPointsLabels, value); }

        public bool UseSubfield { get => _useSubfield; set => UpdateField(ref _useSubfield, value); }

        /// <summary>
        /// Two corners of the subfield: top left and bottom right.
        /// </summary>
        public dvec2[] Subfield { get => _subfield; set => UpdateField(ref _subfield, value); }

        public bool TruncateToSubfield { get => _truncateToSubfield; set => UpdateField(ref _truncateToSubfield, value); }

        /// <summary>
        /// Magnification the pattern is marked with; the marking pen carries the zoom itself.
        /// </summary>
        public double Magnification { get => _magnification; set => UpdateField(ref _magnification, value); }

        public bool UseCircularField { get => _useCircularField; set => UpdateField(ref _useCircularField, value); }

        public override void Initialize()
        {
            if (!VectorGraphicEngine.PenSet.PenMap.ContainsKey(PenNumber))
                VectorGraphicEngine.PenSet.AddPen(PenNumber, new MarkerPen());

            BuildContent();
        }

        protected override void BuildContent()
        {
            lock (DirtyFlagLocker)
            {
                Logger.Debug($"Rebuilding calibration pattern '{PluginMetadata.ShortLabel}' of {GridPoints.x} x {GridPoints.y} points with center at {MarkableConfiguration.Offset}");

                if (_useSubfield && Subfield != null && Subfield.Length >= 2)
                {
                    _xMin = Math.Min(Subfield[0].x, Subfield[1].x);
                    _yMin = Math.Min(Subfield[0].y, Subfield[1].y);
                    _actualWidth = Math.Abs(Subfield[1].x - Subfield[0].x);
                    _actualHeight = Math.Abs(Subfield[1].y - Subfield[0].y);
                }
                else
                {
                    _xMin = -Width / 2;
                    _yMin = -Height / 2;
                    _actualWidth = Width;
                    _actualHeight = Height;
                }

                BuildPattern();

                var spacing = new dvec2(_actualWidth / Math.Max(1, GridPoints.x - 1), _actualHeight / Math.Max(1, GridPoints.y - 1));
                if (LabelGridPoints)
                    CalibrationLabels.AddGridPointLabels(VectorGraphicEngine, GridPoints, spacing, ReduceGridPointsLabels,
                        (xi, yi) => GridPoint(xi, yi), p => IsInField(p));
                if (LabelAxes)
                    CalibrationLabels.AddAxesLabels(VectorGraphicEngine, Width, Height, SmallAxesLabel);
            }
        }

        /// <summary>
        /// Position of the grid point with the given column and row.
        /// </summary>
        protected dvec2 GridPoint(int xi, int yi)
            => new dvec2(_xMin + (GridPoints.x > 1 ? _actualWidth / (GridPoints.x - 1) * xi : _actualWidth / 2),
                         _yMin + (GridPoints.y > 1 ? _actualHeight / (GridPoints.y - 1) * yi : _actualHeight / 2));

        /// <summary>
        /// True when the point lies in the field: the Width by Height rectangle, or the circle
        /// inside it when UseCircularField is set.
        /// </summary>
        protected bool IsInField(dvec2 point)
        {
            if (Math.Abs(point.x) > Width / 2 || Math.Abs(point.y) > Height / 2)
                return false;
            var radius = Math.Min(Width, Height) / 2;
            return !UseCircularField || point.Length <= radius;
        }

        /// <summary>
        /// The x range of the horizontal line at y: the grid's width, cut to the circular field
        /// when set. skipLine is set when no part of the line lies in the field.
        /// </summary>
        protected (double, double) GetXBounds(double y, out bool skipLine)
            => GetBounds(y, _xMin, _xMin + _actualWidth, Width, Height, out skipLine);

        /// <summary>
        /// The y range of the vertical line at x, as GetXBounds.
        /// </summary>
        protected (double, double) GetYBounds(double x, out bool skipLine)
            => GetBounds(x, _yMin, _yMin + _actualHeight, Height, Width, out skipLine);

        private (double, double) GetBounds(double across, double min, double max, double along, double acrossSize, out bool skipLine)
        {
            min = Math.Max(min, -along / 2);
            max = Math.Min(max, along / 2);
            if (UseCircularField)
            {
                var radius = Math.Min(along, acrossSize) / 2;
                if (Math.Abs(across) >= radius)
                {
                    skipLine = true;
                    return (0, 0);
                }
                var half = Math.Sqrt(radius * radius - across * across);
                min = Math.Max(min, -half);
                max = Math.Min(max, half);
            }
            skipLine = max <= min;
            return (min, max);
        }

        protected override Control DoShowUI(JobElementHolder jobElementHolder, string id) => null;

        protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
        {
        }
    }
}
