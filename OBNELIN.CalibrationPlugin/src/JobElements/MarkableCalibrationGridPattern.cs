/*
 * Builds a two-dimensional grid calibration pattern as straight lines on one new vector graphic
 * layer: first a line of constant y for each grid row, then a line of constant x for each column.
 * Positions are spaced evenly from _yMin and _xMin across _actualHeight and _actualWidth, and
 * GetXBounds and GetYBounds give each line's extent or say to skip it.
 */
using System;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.VectorGraphicElement;
using GlmSharp;

namespace OBNELIN.CalibrationPlugin.JobElements
{
    /// <summary>
    /// Calibrationpattern for two-dimensional calibration
    /// </summary>
    [PluginMetadata("Calibration grid pattern", "Calibration pattern for two-dimensional calibration", "D:\\Git\\Obrotor\\OBNELIN.Marker\\OBNELIN.CalibrationPlugin\\JobElements\\MarkableCalibrationGridPattern.cs")]
    public class MarkableCalibrationGridPattern : BaseMarkableCalibration2dPattern
    {
        protected override void BuildPattern()
        {
            // Size of the lines to extend by
            const double lineSubfieldScale = 0.02;
            // Calculate overextension
            var maxWidth = Width / 2;
            var maxHeight = Height / 2;

            // Parallel lines (in moving direction)
            VectorGraphicLayer layer = VectorGraphicEngine.AddLayer();
            for (int yi = 0; yi < GridPoints.y; yi++)
            {
                // Both ends are included: with _yMin -10, _actualHeight 20 and 5 grid points, the
                // step is 5 and the rows fall at -10, -5, 0, 5 and 10.
                var y = _yMin + (_actualHeight / (GridPoints.y - 1) * yi);

                // Skip illegal point
                if (y < -maxHeight || y > maxHeight)
                    continue;

                var (xMin, xMax) = GetXBounds(y, out var skipLine);
                
                if (skipLine)
                    continue;
                
                // With subfields but no truncation, both ends grow by 2% of the field size and are
                // clamped to its edge; for Width 100, xMin -30 becomes -32 and -49 becomes -50.
                if (_useSubfield && !_truncateToSubfield)
                {
                    xMin = Math.Max(xMin - lineSubfieldScale * Width, -maxWidth);
                    xMax = Math.Min(xMax + lineSubfieldScale * Width, maxWidth);
                }

                var path = layer.AddPath(new dvec3(xMin, y, 0), false, false);
                path.LineTo(new dvec3(xMax, y, 0));
            }

            // Orthogonal lines
            for (int xi = 0; xi < GridPoints.x; xi++)
            {
                var x = _xMin + (_actualWidth / (GridPoints.x - 1) * xi);

                // Skip illegal point
                if (x < -maxWidth || x > maxWidth)
                    continue;

                var (yMin, yMax) = GetYBounds(x, out var skipLine);

                if (skipLine)
                    continue;

                // This is the same extension as for rows, scaled by Height instead of Width.
                if (_useSubfield && !_truncateToSubfield)
                {
                    yMin = Math.Max(yMin - lineSubfieldScale * Height, -maxHeight);
                    yMax = Math.Min(yMax + lineSubfieldScale * Height, maxHeight);
                }

                var path = layer.AddPath(new dvec3(x, yMin, 0), false, false);
                path.LineTo(new dvec3(x, yMax, 0));
            }
        }
    }
}
