
/*
 * Adds nothing of its own beyond the generic laser connector.
 */
namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.Connector
{
    public class CO2LaserDeviceConnector : GenericLaserDeviceConnector
    {

    }
}
