using System;
using System.Windows.Controls;
using GlmSharp;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;

namespace OBNELIN.CalibrationPlugin.JobElements
{
    /// <summary>
    /// Three-dimensional calibration pattern: at each grid point one short line per Z level,
    /// the levels LineSpacing apart across the line, so the sharpest line shows the focus.
    /// </summary>
    [PluginMetadata("Calibration pattern 3D", "Calibration pattern for three-dimensional calibration")]
    public class MarkableCalibrationPattern3D : BaseMarkableCalibrationPattern3D
    {
        private bool _labelAxes;
        private bool _smallAxesLabel;
        private bool _labelGridPoints;
        private bool _reduceGridPointsLabels;
        private bool _useSubfield;
        private dvec2[] _subfield;
        private bool _truncateToSubfield;
        private bool _useCircularField;
        private double _lineLengthScale = 0.5;
        private bool _horizontal = true;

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

        public bool UseCircularField { get => _useCircularField; set => UpdateField(ref _useCircularField, value); }

        /// <summary>
        /// Length of each line as a part of the grid spacing.
        /// </summary>
        public double LineLengthScale { get => _lineLengthScale; set => UpdateField(ref _lineLengthScale, value); }

        /// <summary>
        /// Horizontal lines, stacked in y; otherwise vertical lines, stacked in x.
        /// </summary>
        public bool Horizontal { get => _horizontal; set => UpdateField(ref _horizontal, value); }

        protected override void DoBuildContent()
        {
            var useSubfield = UseSubfield && Subfield != null && Subfield.Length >= 2;
            var min = useSubfield ? new dvec2(Math.Min(Subfield[0].x, Subfield[1].x), Math.Min(Subfield[0].y, Subfield[1].y)) : new dvec2(-Width / 2, -Height / 2);
            var size = useSubfield ? new dvec2(Math.Abs(Subfield[1].x - Subfield[0].x), Math.Abs(Subfield[1].y - Subfield[0].y)) : new dvec2(Width, Height);
            var spacing = new dvec2(size.x / Math.Max(1, GridPoints.x - 1), size.y / Math.Max(1, GridPoints.y - 1));
            var halfLength = (Horizontal ? spacing.x : spacing.y) * LineLengthScale / 2;
            // The middle level sits on the grid point, the others LineSpacing apart on both sides.
            var shift = (NthZ - (GridPoints.z - 1) / 2) * LineSpacing;
            var radius = Math.Min(Width, Height) / 2;

            dvec2 GridPoint(int xi, int yi) => new dvec2(min.x + (GridPoints.x > 1 ? spacing.x * xi : size.x / 2), min.y + (GridPoints.y > 1 ? spacing.y * yi : size.y / 2));
            bool IsInField(dvec2 p) => Math.Abs(p.x) <= Width / 2 && Math.Abs(p.y) <= Height / 2 && (!UseCircularField || p.Length <= radius);

            for (int yi = 0; yi < GridPoints.y; yi++)
                for (int xi = 0; xi < GridPoints.x; xi++)
                {
                    var p = GridPoint(xi, yi);
                    var along = Horizontal ? new dvec2(halfLength, 0) : new dvec2(0, halfLength);
                    var across = Horizontal ? new dvec2(0, shift) : new dvec2(shift, 0);
                    var start = p + across - along;
                    var end = p + across + along;
                    if (!IsInField(start) || !IsInField(end))
                        continue;
                    if (useSubfield && TruncateToSubfield &&
                        (Math.Min(start.x, end.x) < min.x || Math.Max(start.x, end.x) > min.x + size.x ||
                         Math.Min(start.y, end.y) < min.y || Math.Max(start.y, end.y) > min.y + size.y))
                        continue;
                    AddLine(start, end);
                }

            // Labels are written once, on the middle level, where the bias is the configured one.
            if (NthZ != (GridPoints.z - 1) / 2)
                return;
            if (LabelGridPoints)
                CalibrationLabels.AddGridPointLabels(VectorGraphicEngine, GridPoints.xy, spacing, ReduceGridPointsLabels, GridPoint, IsInField);
            if (LabelAxes)
                CalibrationLabels.AddAxesLabels(VectorGraphicEngine, Width, Height, SmallAxesLabel);
        }

        protected override Control DoShowUI(JobElementHolder jobElementHolder, string id) => null;

        protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
        {
        }
    }
}
