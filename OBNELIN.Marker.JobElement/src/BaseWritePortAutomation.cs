/*
 * Abstract automation for writing a digital output. It holds the value to write, optional
 * pulse-width and setup-time settings each with an enable flag, and a toggle flag. The constructor
 * tags it WriteDigitalOutput, which CanRunOnScanController checks against the controller's feature
 * set.
 */
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.Device.ScanController;
using System;

namespace OBNELIN.Marker.JobElement
{
    [JobElementPluginMetadata(null, "Port", 100)]
    public abstract class BaseWritePortAutomation : BasePortAutomation<Guid>
    {
        protected BaseWritePortAutomation() : base()
        {
            this.ScanControllerAutomationFeatureType = ScanControllerAutomationFeatureType.WriteDigitalOutput;
        }

        private uint _portValue;
        public uint PortValue { get => _portValue; set => UpdateField(ref _portValue, value); }

        /// <summary>
        /// Each Enable flag pairs with the int setting of the same name below; nothing in this
        /// class reads either of them.
        /// </summary>
        private bool _enablePulseWidth;
        public bool EnablePulseWidth { get => _enablePulseWidth; set => UpdateField(ref _enablePulseWidth, value); }
        private bool _enableSetupTime;
        public bool EnableSetupTime { get => _enableSetupTime; set => UpdateField(ref _enableSetupTime, value); }

        /// <summary>
        /// Stored as given with no range check, so zero or negative values are accepted here.
        /// </summary>
        private int _pulseWidth;
        public int PulseWidth { get => _pulseWidth; set => UpdateField(ref _pulseWidth, value); }
        private int _setupTime;
        public int SetupTime { get => _setupTime; set => UpdateField(ref _setupTime, value); }

        private bool _shouldToggle;
        public bool ShouldToggle { get => _shouldToggle; set => UpdateField(ref _shouldToggle, value); }

        /// <summary>
        /// True only with a controller whose feature set includes WriteDigitalOutput.
        /// </summary>
        public override bool CanRunOnScanController => this.Controller != null && this.Controller.AutomationFeatureSet.Contains(this.ScanControllerAutomationFeatureType);

    }
}
