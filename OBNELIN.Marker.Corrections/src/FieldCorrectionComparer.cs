using System;

namespace OBNELIN.Marker.Corrections
{
    /// <summary>
    /// Compares two corrections of the same dimensions.
    /// </summary>
    public static class FieldCorrectionComparer
    {
        /// <summary>
        /// Bits of the 20 bit command range in which the corrections agree: 20 when no value
        /// differs by more than one command unit, one bit less for each doubling of the largest
        /// difference.
        /// </summary>
        public static double GetPrecision(FieldCorrection reference, FieldCorrection correction)
        {
            double maxDifference = 0;
            int axes = Math.Min(reference.Axes, correction.Axes);
            for (int a = 0; a < axes; a++)
                for (int m = 0; m < Math.Min(reference.Magnifications, correction.Magnifications); m++)
                    for (int l = 0; l < reference.Layers; l++)
                        for (int r = 0; r < reference.Rows; r++)
                            for (int c = 0; c < reference.Columns; c++)
                                maxDifference = Math.Max(maxDifference, Math.Abs(reference[a, m, l, r, c] - correction[a, m, l, r, c]));
            return Math.Log(2 * FieldCorrection.MaxPower20 / Math.Max(1, maxDifference), 2);
        }
    }
}
