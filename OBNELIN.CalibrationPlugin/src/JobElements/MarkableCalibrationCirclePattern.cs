/*
 * Calibration pattern that adds one layer and marks a full circle of Radius around every grid
 * point the base class computes, at ZPosition. Circles whose extent leaves the field are skipped,
 * so edge points of a full-size grid drop out.
 */
using System;
using GlmSharp;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.VectorGraphicElement;

namespace OBNELIN.CalibrationPlugin.JobElements
{
    /// <summary>
    /// Calibration pattern with a circle around each grid point.
    /// </summary>
    [PluginMetadata("Calibration circle pattern", "Calibration pattern with a circle at each grid point")]
    public class MarkableCalibrationCirclePattern : BaseMarkableCalibration2dPattern
    {
        private double _radius = 1000;

        public double Radius { get => _radius; set => UpdateField(ref _radius, value); }

        protected override void BuildPattern()
        {
            VectorGraphicLayer layer = VectorGraphicEngine.AddLayer();
            for (int yi = 0; yi < GridPoints.y; yi++)
                for (int xi = 0; xi < GridPoints.x; xi++)
                {
                    // center - Radius and center + Radius shift both coordinates, so the test
                    // checks opposite corners of the circle's bounding square. On a 10000-wide
                    // grid of 9 points with Radius 1000, the point at (5000, 5000) gives the
                    // corner (6000, 6000), which lies outside and is skipped.
                    var center = GridPoint(xi, yi);
                    // A circle that leaves the field is not marked.
                    if (!IsInField(center - Radius) || !IsInField(center + Radius))
                        continue;
                    // Starts on the circle's leftmost point and arcs a full 2π turn about the
                    // centre, so each circle is one closed path.
                    layer.AddPath(new dvec3(center.x - Radius, center.y, ZPosition))
                        .ArcTo(2 * Math.PI, new dvec3(center, ZPosition));
                }
        }
    }
}
