/*
 * Bundles what a job-element executor is built with. This covers the processing holder and its
 * parent, the markable configuration and top pen set, the target scan controller, both its own and
 * its parent's allocation info, the workspace configuration, an execution count and a log switch.
 */
using OBNELIN.Marker.Job.Executor.JobElementExecutor;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.JobElement.Plugin;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.VectorGraphicElement;

namespace OBNELIN.Marker.Job.Executor
{
    internal class JobElementExecutorParametersHolder
    {
        public ProcessingHolder ParentProcessingHolder { get; set; } = null;

        public ProcessingHolder ProcessingHolder { get; set; } = null;

        public MarkableConfiguration ProcessMarkableConfiguration { get; set; } = null;

        public PenSet TopPenSet { get; set; } = null;

        public BaseScanController ScanController { get; set; } = null;
        /// <summary>
        /// Lets an executor write into its parent's allocation, as the job-settings automation does
        /// with `MasterId`.
        /// </summary>
        public JobElementAllocationInfo ParentAllocationInfo { get; set; } = null;
        public JobElementAllocationInfo AllocationInfo
        {
            get; set;
        } = null; 

        /// <summary>
        /// Starts at zero.
        /// </summary>
        public int Executions { get; set; } = 0;
        public WorkspaceConfiguration WorkspaceConfiguration { get; set; } = null;
        public bool DisableLog { get; set; } = false;
    }
}
