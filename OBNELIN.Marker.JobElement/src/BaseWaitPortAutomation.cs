/*
 * Abstract automation for waiting on a digital input. It holds the port value to wait for and a
 * timeout, and tags itself with the WaitDigitalInput feature type.
 */
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.Device.ScanController;
using System;

namespace OBNELIN.Marker.JobElement
{
    [JobElementPluginMetadata(null, "Port", 100)]
    public abstract class BaseWaitPortAutomation : BasePortAutomation<(Guid ListGuid, bool DeviceAvailable)>
    {
        protected BaseWaitPortAutomation() : base()
        {
            this.ScanControllerAutomationFeatureType = ScanControllerAutomationFeatureType.WaitDigitalInput;
        }

        private uint _portValue;
        public uint PortValue { get => _portValue; set => UpdateField(ref _portValue, value); }
        public double Timeout { get; set; }
        /// <summary>
        /// False whenever no controller is set, because the null check runs before the feature-set
        /// lookup.
        /// </summary>
        public override bool CanRunOnScanController => this.Controller != null && this.Controller.AutomationFeatureSet.Contains(this.ScanControllerAutomationFeatureType);

    }
}
