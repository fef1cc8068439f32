/*
 * Calibration pattern that marks a horizontal and a vertical stroke at each grid point and can add
 * a square box around them, all on one new layer at ZPosition. Cross size follows the grid spacing
 * from the base class, and the box size is the cross size times BoxCrossRatio. A point is skipped
 * when the larger figure would leave the field.
 */
using System;
using GlmSharp;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.VectorGraphicElement;

namespace OBNELIN.CalibrationPlugin.JobElements
{
    /// <summary>
    /// Calibration pattern with a cross at each grid point, optionally inside a square box.
    /// </summary>
    [PluginMetadata("Calibration cross pattern", "Calibration pattern with a cross at each grid point")]
    public class MarkableCalibrationCrossPattern : BaseMarkableCalibration2dPattern
    {
        private bool _surroundingBox;
        /// <summary>
        /// With the default 1.5, the box half-width is one and a half times the cross half-length.
        /// </summary>
        private double _boxCrossRatio = 1.5;

        public bool SurroundingBox { get => _surroundingBox; set => UpdateField(ref _surroundingBox, value); }

        /// <summary>
        /// Size of the box as a multiple of the size of the cross.
        /// </summary>
        public double BoxCrossRatio { get => _boxCrossRatio; set => UpdateField(ref _boxCrossRatio, value); }

        protected override void BuildPattern()
        {
            // The cross spans a quarter of the smaller grid spacing.
            var spacingX = GridPoints.x > 1 ? _actualWidth / (GridPoints.x - 1) : _actualWidth;
            // With a single point on an axis, the whole extent counts as the spacing.
            var spacingY = GridPoints.y > 1 ? _actualHeight / (GridPoints.y - 1) : _actualHeight;
            // For example, 10000 wide over 9 points gives a spacing of 1250, so half is 156.25 and
            // the box half-width at ratio 1.5 is 234.375.
            var half = Math.Min(spacingX, spacingY) / 8;
            var box = half * BoxCrossRatio;

            VectorGraphicLayer layer = VectorGraphicEngine.AddLayer();
            for (int yi = 0; yi < GridPoints.y; yi++)
                for (int xi = 0; xi < GridPoints.x; xi++)
                {
                    var c = GridPoint(xi, yi);
                    // The field test uses the larger of cross and box, so a ratio below 1 tests
                    // only the cross extent.
                    var size = SurroundingBox ? Math.Max(half, box) : half;
                    // As with the circle pattern, the two shifted points are opposite corners of
                    // the figure's bounding square.
                    if (!IsInField(c - size) || !IsInField(c + size))
                        continue;

                    // The two strokes are separate paths, each drawn from its lower or left end.
                    layer.AddPath(new dvec3(c.x - half, c.y, ZPosition)).LineTo(new dvec3(c.x + half, c.y, ZPosition));
                    layer.AddPath(new dvec3(c.x, c.y - half, ZPosition)).LineTo(new dvec3(c.x, c.y + half, ZPosition));
                    if (SurroundingBox)
                    {
                        // Five points returning to the start make the box one closed square path,
                        // drawn counter-clockwise from the lower-left corner.
                        var path = layer.AddPath(new dvec3(c.x - box, c.y - box, ZPosition));
                        path.LineTo(new dvec3(c.x + box, c.y - box, ZPosition));
                        path.LineTo(new dvec3(c.x + box, c.y + box, ZPosition));
                        path.LineTo(new dvec3(c.x - box, c.y + box, ZPosition));
                        path.LineTo(new dvec3(c.x - box, c.y - box, ZPosition));
                    }
                }
        }
    }
}
