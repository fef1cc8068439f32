/*
 * Abstract automation for waiting on an external start. It carries a timeout, and its generic
 * argument pairs a list Guid with a device-availability flag.
 */
using OBNELIN.Marker.Device.ScanController;
using System;

namespace OBNELIN.Marker.JobElement
{
    [JobElementPluginMetadata(null, "Port", 100)]
    public abstract class BaseWaitForExternalStartAutomation : BasePortAutomation<(Guid ListGuid, bool DeviceAvailable)>
    {
        protected BaseWaitForExternalStartAutomation() : base()
        {
            this.ScanControllerAutomationFeatureType = ScanControllerAutomationFeatureType.WaitForExternalStart;
        }
        public double Timeout { get; set; }
        /// <summary>
        /// True only when a controller is set and its feature set contains WaitForExternalStart,
        /// the type assigned in the constructor.
        /// </summary>
        public override bool CanRunOnScanController => this.Controller != null && this.Controller.AutomationFeatureSet.Contains(this.ScanControllerAutomationFeatureType);
    }
}
