using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.ScanController;
using System;

namespace OBNELIN.Marker.JobElement
{
    /// <summary>
    /// Base for automation steps that can run on hardware, with a repeat count and the
    /// scan-controller feature that they need.
    /// </summary>
    [JobElementPluginMetadata(null, "Port", 100)]
    public abstract class BaseOnHardwareAutomation<T> : BaseAutomationJobElement<T>
    {
        public int Executions { get; set; }

        public ScanControllerAutomationFeatureType ScanControllerAutomationFeatureType { get; protected set; }

        /// <summary>
        /// The base never runs on the scan controller; subclasses return true only when their
        /// controller supports the feature.
        /// </summary>
        public virtual bool CanRunOnScanController { get; }

        /// <summary>
        /// if the desired condition for an automation is met, the automation should
        /// be executed <see cref="Executions"/> times, otherwise, no execution shall happen.
        /// </summary>
        /// <param name="parentListGuid"></param>
        protected internal Guid Execute(JobElementHolder jobElementHolder, Guid? parentListGuid)
            => Execute(jobElementHolder, null, parentListGuid);

        /// <summary>
        /// if the desired condition for an automation is met, the automation should
        /// be executed <see cref="Executions"/> times, otherwise, no execution shall happen.
        /// </summary>
        /// <param name="condition"></param>
        /// <param name="parentListGuid"></param>
        protected internal abstract Guid Execute(JobElementHolder jobElementHolder, IOPortCondition condition, Guid? parentListGuid);

        /// <summary>
        /// The defaults are one execution and no scan-controller execution.
        /// </summary>
        protected BaseOnHardwareAutomation()
        {
            Executions = 1;
            CanRunOnScanController = false;
        }
    }
}
