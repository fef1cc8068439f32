/*
 * Adds up the counts, lengths and time of one list, and merges the totals of several lists through
 * Add.
 */
using System;

namespace OBNELIN.Marker.Common
{
    /// <summary>Counts and estimated time of one list (contour or filling) of a job element.</summary>
    public class ListTypeStatistics
    {
        public TimeSpan ExecutionTime { get; set; }
        public int PathCount { get; set; }
        public int PointCount { get; set; }
        public int CommandCount { get; set; }
        public int ScanLines { get; set; }
        public int TrajectoryCount { get; set; }
        public int MarkCount { get; set; }
        public double MarkLength { get; set; }
        public int JumpCount { get; set; }
        public double JumpLength { get; set; }

        /// <summary>
        /// Counts every execution as one mark: length 2.5 with 3 executions adds 3 marks and 7.5
        /// length.
        /// </summary>
        public void AddMark(double length, int executions)
        {
            MarkCount += executions;
            MarkLength += length * executions;
        }

        /// <summary>
        /// Weights the jump by its executions in the same way as AddMark.
        /// </summary>
        public void AddJump(double length, int executions)
        {
            JumpCount += executions;
            JumpLength += length * executions;
        }

        /// <summary>Ends one continuous run of marks (a path).</summary>
        public void FinishTrajectory() => TrajectoryCount++;

        /// <summary>
        /// Adds each field of other onto this one; a null other leaves the totals unchanged.
        /// </summary>
        public void Add(ListTypeStatistics other)
        {
            if (other == null)
                return;
            ExecutionTime += other.ExecutionTime;
            PathCount += other.PathCount;
            PointCount += other.PointCount;
            CommandCount += other.CommandCount;
            ScanLines += other.ScanLines;
            TrajectoryCount += other.TrajectoryCount;
            MarkCount += other.MarkCount;
            MarkLength += other.MarkLength;
            JumpCount += other.JumpCount;
            JumpLength += other.JumpLength;
        }
    }
}
