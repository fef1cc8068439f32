using System;

namespace OBNELIN.Marker.Device
{
    /// <summary>
    /// Raised when a monitored device reports an error; Source is the device.
    /// </summary>
    public class DeviceMonitoringErrorEventArgs : EventArgs
    {
        public BaseDeviceController Source { get; set; }
        public string Message { get; set; }
    }
}
