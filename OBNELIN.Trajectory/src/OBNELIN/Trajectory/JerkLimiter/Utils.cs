/*
 * Shared helpers for jerk-limited sections: they build an equally spaced grid, sample
 * constant-jerk phases on it, map a 1D profile onto a 2D direction and append a section to the
 * trajectory lists in mm. Sections are produced from their own origin at time 0, and
 * AppendNewSectionAndConvertUnits shifts them onto the end of the existing lists.
 */
using GlmSharp;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OBNELIN.Trajectory.JerkLimiter
{
    internal static class Utils
    {
        /// <summary>
        /// Appends every sample except the first, which sits at the section's origin and matches
        /// the point already last in the lists. For example, 3 samples, dt 0.01 and last time 1
        /// append times 1.01 and 1.02. Both lists must be non-empty.
        /// </summary>
        internal static void AppendNewSectionAndConvertUnits(List<double> t, List<dvec2> cmdPos, dvec2[] s_acc2D_radmech, double dt, double scaleFactor2radmech)
        {
            double t_l = t.Last();
            dvec2 lastCmdPos = cmdPos.Last();
            int firstPointRampOnSkippingFactor = +1; // do not forget: first port was added by previous section processing
            // t_acc holds the values 0 to L−1, where L is the sample count; starting the loop at 1
            // gives L−1 time stamps to match the L−1 positions.
            double[] t_acc = EquallySpacedVector(0, 1, s_acc2D_radmech.Length - firstPointRampOnSkippingFactor);
            for (int k = 1; k < t_acc.Length; ++k)
            {
                t.Add(t_acc[k] * dt + t_l);
            }
            // convert to mm
            for (int k = firstPointRampOnSkippingFactor; k < s_acc2D_radmech.Length; k++)
            {
                dvec2 posUpdate = s_acc2D_radmech[k];
                var newPos = new dvec2(posUpdate.x / scaleFactor2radmech + lastCmdPos.x, posUpdate.y / scaleFactor2radmech + lastCmdPos.y);
                cmdPos.Add(newPos);
            }
        }

        /// <summary>
        /// Produces ceil((end−start)/delta)+1 values, so the last value can pass end. For example,
        /// start 0, delta 0.5 and end 1.25 give 0, 0.5, 1.0 and 1.5. If end lies at least delta
        /// below start, the array is empty.
        /// </summary>
        internal static double[] EquallySpacedVector(double start, double delta, double end, Func<double, double>? transform = null)
        {
            int n = (int)Math.Ceiling(((end - start) / delta)) + 1;
            double[] result = new double[Math.Max(0, n)];
            for (int i = 0; i < n; i++)
            {
                double v = start + (i * delta);
                result[i] = transform != null ? transform(v) : v;
            }
            return result;
        }


        /// <summary>
        /// With tt ascending, writes the samples whose time lies in [t1, t2] using constant-jerk
        /// kinematics from (s1, v1, a1). It returns the state at exactly t2, which callers feed
        /// into the next phase.
        /// </summary>
        internal static (double s, double v, double a)
            ComputeTrajectoryPhase(
            double[] tt,
            double[] s, double[] v, double[] a,
            double t1, double t2, double s1, double v1, double a1, double jm)
        {

            // find indices [start...stop]
            int start = tt.Length;
            // With no sample after t2 the phase runs to the array end; with no sample at or after
            // t1 it writes nothing.
            int stop = tt.Length - 1;
            for (int i = 0; i < tt.Length; i++)
            {
                if (tt[i] >= t1)
                {
                    start = i;
                    break;
                }
            }
            for (int i = start; i < tt.Length; i++)
            {
                if (tt[i] > t2)
                {
                    stop = i - 1;
                    break;
                }
            }
            int count = stop - start + 1;

            // set
            for (int i = start; i < start + count; i++)
            {
                (s[i], v[i], a[i]) = ComputeSegment(tt[i] - t1, s1, v1, a1, jm);
            }

            return ComputeSegment(t2 - t1, s1, v1, a1, jm);

            //local function
            (double s, double v, double a) ComputeSegment(double t, double s1, double v1, double a1, double jm)
            {
                double s_ = s1 + v1 * t + a1 * Math.Pow(t, 2) / 2 + jm * Math.Pow(t, 3) / 6;
                double v_ = v1 + a1 * t + jm * Math.Pow(t, 2) / 2;
                double a_ = a1 + jm * t;
                return (s_, v_, a_);
            }
        }



        /// <summary>
        /// converting "1D" profiles to "2D" profiles
        /// based on direction_normalized and MaxVelocityInd, where MaxVelocityInd is
        /// the index of maximum absolute normed direction value
        /// </summary>
        public static dvec2[] Transform1DTrajectoryTo2D(double[] s, dvec2 direction_normalized, int MaxVelocityInd)
        {
            dvec2[] result = new dvec2[s.Length];
            for (int i = 0; i < s.Length; i++)
            {
                // Scaling by the dominant component gives the point along the direction whose
                // dominant coordinate is s[i]. For example, direction (0.6, 0.8), index 1 and s 4
                // give (3, 4).
                double newMax_s = s[i] / direction_normalized[MaxVelocityInd];
                dvec2 posN = new dvec2(direction_normalized[0] * newMax_s, direction_normalized[1] * newMax_s);
                result[i] = posN;
            }
            return result;
        }

        /// <summary>
        /// Returns the index of the component with the largest absolute value; the strict
        /// comparison keeps the lower index on a tie, so (1, −1) gives 0.
        /// </summary>
        public static int FindMaxVelocityInd(dvec2 v)
        {
            int maxVelInd = 0;
            double maxVel = double.MinValue;
            for (int dimInd = 0; dimInd < v.Count; ++dimInd)
            {
                double ph = Math.Abs(v[dimInd]);
                if (ph > maxVel)
                {
                    maxVel = ph; maxVelInd = dimInd;
                }
            }
            return maxVelInd;
        }

    }
}
