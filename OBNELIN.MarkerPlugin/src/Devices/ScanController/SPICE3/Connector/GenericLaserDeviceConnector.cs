/*
 * Applies the SPICE3 laser connector behaviour unchanged: setup, teardown, abort handling and IO
 * configuration. Because DoConfigureIO is not overridden, the laser sync pin is the only laser pin
 * it can assign.
 */
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.Connector;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.SerialController;
using OBNELIN.Marker.Device.LaserController;
using OBNELIN.Marker.Common;
using OBNELIN.MarkerPlugin.Devices.Laser.Lumentum;
using OBNELIN.MarkerPlugin.Devices.Laser.JPT;
using OBNELIN.MarkerPlugin.Devices.Laser.NLight;
using OBNELIN.SPICE3.ClientLib;
using OBNELIN.SPICE3;
using OBNELIN.Marker.Device.IOController;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Shared;

namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.Connector
{
    public class GenericLaserDeviceConnector : BaseSPICE3LaserDeviceConnector
    {
    }

}
