/*
 * Event data sent when a processing stage ends. It names the wait type, the parent and current
 * processing holders, the markable configuration, whether the scan controller is to be ignored,
 * and the element's convex-hull corners when known.
 */
using System;
using OBNELIN.Marker.Job.Executor.JobElementExecutor;
using OBNELIN.Marker.JobElement;

namespace OBNELIN.Marker.Job.Executor
{
    public class ProcessingStageFinishedEventArgs : EventArgs
    {
        public JobElementExecutor.WaitType WaitType { get; set; }
        public ProcessingHolder ParentJobElement { get; set; } = null;

        public ProcessingHolder JobElement { get; set; } = null;
        public MarkableConfiguration ProcessMarkableConfiguration { get; set; } = null;
        public bool IgnoreScanController { get; set; }
        /// <summary>The corners of the convex hull of the processed element, when known.</summary>
        public System.Collections.Generic.IList<GlmSharp.dvec2> ConvexEdges { get; set; }
    }
}
