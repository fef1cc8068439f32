using System.Net;

namespace OBNELIN.Marker.Device
{
    /// <summary>
    /// A controller card found by discovery: its address, serial number and port.
    /// </summary>
    public class DeviceInfo
    {
        public IPAddress IP { get; }
        public string SerialNumber { get; }
        public int Port { get; }

        public DeviceInfo(IPAddress ip, string serialNumber, int port)
        {
            IP = ip;
            SerialNumber = serialNumber;
            Port = port;
        }

        public override string ToString() => $"{SerialNumber} ({IP})";
    }
}
