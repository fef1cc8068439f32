/*
 * Holds a tracking error and acceleration time pair as bindable values; Prism's SetProperty raises
 * PropertyChanged only when a new value differs from the stored one, and ToString joins both
 * values.
 */
namespace OBNELIN.MarkerPlugin.Devices.ScanHead
{
    using Prism.Mvvm;

    public class AxisParameterViewModel : BindableBase
    {
        private double _trackingError;
        private double _accelerationTime;

        public double TrackingError
        {
            get => _trackingError;
            set => SetProperty(ref _trackingError, value);
        }

        public double AccelerationTime
        {
            get => _accelerationTime;
            set => SetProperty(ref _accelerationTime, value);
        }

        public override string ToString()
        {
            return string.Format("{0}, {1}", TrackingError, AccelerationTime);
        }
    }
}
