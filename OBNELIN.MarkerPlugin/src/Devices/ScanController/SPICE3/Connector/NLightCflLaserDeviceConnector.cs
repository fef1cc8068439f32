/*
 * Reuses the SFX connector unchanged, including its reset of port D bits 7 to 14.
 */
using OBNELIN.Marker.Device.LaserController;
using OBNELIN.SPICE3;

namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.Connector
{
    internal class NLightCflLaserDeviceConnector : NLightSfxLaserDeviceConnector
    {
        
    }
}
