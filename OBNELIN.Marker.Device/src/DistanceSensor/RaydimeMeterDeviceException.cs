using System;

namespace OBNELIN.Marker.Device.DistanceSensor
{
    /// <summary>
    /// A distance sensor failed to deliver a measurement.
    /// </summary>
    public class RaydimeMeterDeviceException : Exception
    {
        public RaydimeMeterDeviceException(string message) : base(message)
        {
        }

        public RaydimeMeterDeviceException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
