/*
 * Delay automation run on hardware and bound to a scan controller, tagged with the Delay feature
 * type. Duration holds the wait in microseconds, starts at one second, and every change passes
 * through UpdateField.
 */
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.JobElement;
using System;
using System.Threading;

namespace OBNELIN.Marker.JobElement
{
    public abstract class BaseDelayAutomation : BaseOnHardwareAutomation<Guid>, IScanControllerAutomation
    {
        private double _duration;

        public BaseScanController Controller { get; set; }

        public double Duration
        {
            get => _duration;
            set => this.UpdateField(ref _duration, value);
        }

        /// <summary>
        /// Stays false until a controller is assigned, and then is true only if that controller
        /// lists the Delay feature.
        /// </summary>
        public override bool CanRunOnScanController => Controller is not null && Controller.AutomationFeatureSet.Contains(ScanControllerAutomationFeatureType);

        protected BaseDelayAutomation()
        {
            ScanControllerAutomationFeatureType = ScanControllerAutomationFeatureType.Delay;
            Duration = 1000000; // µs = 1.0 s
            CancellationToken = CancellationToken.None; // Prevent Job Element Declaration Serializer from deserializing as DefaultNoneCancellationTokenSource
        }
    }
}
