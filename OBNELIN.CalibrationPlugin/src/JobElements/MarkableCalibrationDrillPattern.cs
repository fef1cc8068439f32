using System;
using GlmSharp;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.VectorGraphicElement;

namespace OBNELIN.CalibrationPlugin.JobElements
{
    /// <summary>
    /// Calibration pattern with a drill (laser pulses on the spot) at each grid point.
    /// </summary>
    [PluginMetadata("Calibration drill pattern", "Calibration pattern with a drill at each grid point")]
    public class MarkableCalibrationDrillPattern : BaseMarkableCalibration2dPattern
    {
        private int _pulses = 1;
        private bool _highlightCenter;

        public int Pulses { get => _pulses; set => UpdateField(ref _pulses, value); }

        /// <summary>
        /// Marks a circle around the grid point nearest the field centre, so the pattern's
        /// orientation can be found on the part.
        /// </summary>
        public bool HighlightCenter { get => _highlightCenter; set => UpdateField(ref _highlightCenter, value); }

        protected override void BuildPattern()
        {
            VectorGraphicLayer layer = VectorGraphicEngine.AddLayer();
            dvec2? center = null;
            for (int yi = 0; yi < GridPoints.y; yi++)
                for (int xi = 0; xi < GridPoints.x; xi++)
                {
                    var point = GridPoint(xi, yi);
                    if (!IsInField(point))
                        continue;
                    layer.AddPath(new dvec3(point, ZPosition)).LaserOn(Pulses);
                    if (center == null || point.Length < center.Value.Length)
                        center = point;
                }

            if (HighlightCenter && center != null)
            {
                var spacing = Math.Min(GridPoints.x > 1 ? _actualWidth / (GridPoints.x - 1) : _actualWidth,
                                       GridPoints.y > 1 ? _actualHeight / (GridPoints.y - 1) : _actualHeight);
                var radius = spacing / 4;
                VectorGraphicEngine.AddLayer().AddPath(new dvec3(center.Value.x - radius, center.Value.y, ZPosition))
                    .ArcTo(2 * Math.PI, new dvec3(center.Value, ZPosition));
            }
        }
    }
}
