using System;
using GlmSharp;
using OBNELIN.Marker.VectorGraphicElement;

namespace OBNELIN.CalibrationPlugin.JobElements
{
    /// <summary>
    /// Text labels shared by the calibration patterns: the numbers of the grid points and the
    /// names of the axes.
    /// </summary>
    internal static class CalibrationLabels
    {
        private static FontInformation Font(double height)
            => new FontInformation { FamilyName = "1 Stroke Speed", FontHeight = height, Type = FontType.HERSHEY_CCPEN, Alignment = TextAlignment.TEXT_ALIGN_CENTER };

        /// <summary>
        /// Writes "column,row" below each grid point in the field; reduced labelling writes only
        /// every second column and row.
        /// </summary>
        public static void AddGridPointLabels(VectorGraphicEngine engine, ivec2 gridPoints, dvec2 spacing, bool reduced,
            Func<int, int, dvec2> gridPoint, Func<dvec2, bool> isInField)
        {
            var fontHeight = Math.Min(spacing.x, spacing.y) * 0.15;
            for (int yi = 0; yi < gridPoints.y; yi++)
                for (int xi = 0; xi < gridPoints.x; xi++)
                {
                    if (reduced && (xi % 2 != 0 || yi % 2 != 0))
                        continue;
                    var point = gridPoint(xi, yi);
                    if (!isInField(point))
                        continue;
                    engine.CreateText($"{xi},{yi}", Font(fontHeight), new dvec3(point.x, point.y - 2 * fontHeight, 0), 0, dvec2.Ones);
                }
        }

        /// <summary>
        /// Writes "+X" at the right and "+Y" at the top of the field.
        /// </summary>
        public static void AddAxesLabels(VectorGraphicEngine engine, double width, double height, bool small)
        {
            var fontHeight = Math.Min(width, height) * (small ? 0.015 : 0.04);
            engine.CreateText("+X", Font(fontHeight), new dvec3(width / 2 - 2 * fontHeight, 0, 0), 0, dvec2.Ones);
            engine.CreateText("+Y", Font(fontHeight), new dvec3(0, height / 2 - 2 * fontHeight, 0), 0, dvec2.Ones);
        }
    }
}
