/*
 * Estimates how many Z command units of a field correction match one unit of beam path length
 * change at a given height. It samples a 5 by 5 grid of table points and compares each point's Z
 * command with the centre's against the extra straight-line path length. It then averages the
 * ratios of points whose command stays under a limit, writing sample lines to the console.
 */
using GlmSharp;
using OBNELIN.Marker.Corrections;
using OBNELIN.SPICE3.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OBNELIN.ScanfieldManager
{
    public static class FieldCorrectionExtensions
    {
        public static double GetApproximateConversionFactorZ(this FieldCorrection correction, double positionZ)
        {
            double O2X = double.IsNaN(correction.OpticalParam.O2X) ? 0 : correction.OpticalParam.O2X;
            double X2Y = double.IsNaN(correction.OpticalParam.X2Y) ? 0 : correction.OpticalParam.X2Y;
            double Y2Z = double.IsNaN(correction.OpticalParam.Y2Z0) ? correction.OpticalParam.FocalLength : correction.OpticalParam.Y2Z0; 

            // Unfolded beam path length to the field centre of the plane at positionZ (a higher
            // plane is nearer). NaN distances count as zero, and a NaN Y2Z0 falls back to the
            // focal length.
            double length0 = O2X + X2Y + Y2Z - positionZ;
            int centerColumn = correction.Columns / 2;
            int centerRow = correction.Rows / 2;
            double command0 = correction[2, centerRow, centerColumn];
            double bitsPerMicron = 0;

            // For 65 columns this picks 0, 16, 32, 48 and 64; rows follow the same pattern.
            int[] columns = new int[] { 0, centerColumn / 2, centerColumn, centerColumn * 3 / 2, correction.Columns - 1 };
            int[] rows = new int[] { 0, centerRow / 2, centerRow, centerRow * 3 / 2, correction.Rows - 1 };

            // Sets the shared bitsPerMicron as a side effect; the lazy query calls this in Where
            // and reads the value in the next Select for the same point, so those two steps must
            // stay in that order.
            bool IsValid(int column, int row)
            {
                double[] position = correction.ToPosition(row, column);
                double x = position[0];
                double y = position[1];
                double length = Math.Sqrt(length0 * length0 + x * x + y * y);
                double command = correction[2, row, column];
                bitsPerMicron = (command - command0) / (length - length0);
                bool valid = Math.Abs(command) < 524287d;

                Console.WriteLine($"MW_DEBUG:;{x};{y};{length};{command};{bitsPerMicron};{valid}");

                return valid;
            }

            // The centre point is left out, since its command difference to itself is zero.
            IEnumerable<double> values = columns
                .SelectMany(column => rows, (column, row) => new { column, row })
                .Where(n => (n.column != centerColumn) || (n.row != centerRow))
                .Where(n => IsValid(n.column, n.row))
                .Select(n => bitsPerMicron);

            // Average throws if no point passes the limit. The query is enumerated again for the
            // statistics, so IsValid and its console output run twice per point.
            double averageBitsPerMicron = values.Average();

            Statistics statistics = new Statistics();
            statistics.AddRange(values);
            Console.WriteLine($"{statistics.Count};{statistics.Average};{statistics.Deviation};{statistics.Minimum};{statistics.Maximum}");

            return averageBitsPerMicron;
        }

    }
}
