/*
 * Plain settings holder for scanner monitoring, with default values filled in. It holds two sets
 * of command, mask and expected value, plus an enable flag, a Legacy flag, a Period and a minimum
 * count of consecutive errors.
 */
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.SPICE3;
using slf4net;

namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3
{
    public class ScannerMonitoring
    {
        public uint Command { get; set; } = 0x5280;
        public uint Mask { get; set; } = 0xEFFF0;
        public uint GoodValue { get; set; } = 0xAFFE0;
        public bool UsePingPoing { get; set; } = true;
        public bool Enabled { get; set; }
        public bool Legacy { get; set; }
        public uint Command1 { get; set; } = 0x5000;
        public uint Mask1 { get; set; } = 0x83830;
        public uint GoodValue1 { get; set; } = 0x81810;
        public int Period { get; set; } = 1000;
        public int MinConsecutiveErrors { get; set; } = 2;
    }
}
