/*
 * Holds the estimated execution of one job element, including its contour and filling lists, and
 * totals their execution times.
 */
using System;
using GlmSharp;

namespace OBNELIN.Marker.Common
{
    /// <summary>Estimated execution of one job element: its contour and filling lists.</summary>
    public class JobElementStatistics
    {
        public Guid ID { get; set; }
        public string Tag { get; set; }
        public int Index { get; set; }
        public string JobElementName { get; set; }
        public bool IsAutomation { get; set; }
        public double JumpSpeed { get; set; }
        public bool ContourThenFilling { get; set; } = true;
        public dvec3? FirstPosition { get; set; }
        public dvec3? EndPoint { get; set; }
        public ListTypeStatistics Contour { get; set; }
        public ListTypeStatistics Filling { get; set; }

        /// <summary>
        /// A missing list counts as zero, so an element with only a contour returns the contour
        /// time, and one with neither list returns TimeSpan.Zero.
        /// </summary>
        public TimeSpan GetExecutionTime()
            => (Contour?.ExecutionTime ?? TimeSpan.Zero) + (Filling?.ExecutionTime ?? TimeSpan.Zero);
    }
}
