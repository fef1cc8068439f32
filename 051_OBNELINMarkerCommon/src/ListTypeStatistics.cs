using System;

namespace OBNELIN.Marker.Common
{
    /// <summary>Counts and estimated time of one list (contour or filling) of a job element.</summary>
    public class ListTypeStatistics
    {
        public TimeSpan ExecutionTime { get; set; }
        public long PathCount { get; set; }
        public long PointCount { get; set; }
        public long CommandCount { get; set; }
        public long MarkCount { get; set; }
        public double MarkLength { get; set; }
        public long JumpCount { get; set; }
        public double JumpLength { get; set; }

        public void AddMark(double length, long executions)
        {
            MarkCount += executions;
            MarkLength += length * executions;
        }

        public void AddJump(double length, long executions)
        {
            JumpCount += executions;
            JumpLength += length * executions;
        }
    }
}
