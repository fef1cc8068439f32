/*
 * Gives a Coherent laser its IO pins on a SPICE3 controller. It throws if any port map on
 * laser-out starts at bit 0 or 1, or any on laser-in starts at bit 0. Otherwise it maps pilot to
 * laser-out 1, arm to laser-out 0 and alarm to laser-in 0, all with normal polarity.
 */
using OBNELIN.Marker.Device.IOController;
using OBNELIN.SPICE3;
using System;
using Polarity = OBNELIN.Marker.Device.IOController.Polarity;

namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.Connector
{
    internal class CoherentHighLightARMLaserDeviceConnector : BaseSPICE3LaserDeviceConnector
    {
        protected override void DoConfigureIO()
        {
            // check for port conflicts...
            SPICE3IOController spiIoController = ScanController.IOController as SPICE3IOController;

            // All conflict checks finish before any assignment, so a throw leaves the special
            // functions untouched by this method.
            foreach (PortMapItem portMapItem in spiIoController.PortMaps)
            {
                // Only the starting bit is compared: a map beginning at bit 2 or higher is
                // accepted.
                if (portMapItem.PhysicalPort == IOPort.PORT_M && // laserOUT 
                        portMapItem.LogicalPort.StartingBitOffset <= 1)

                {
                    throw new Exception("Laser IO can not be configured. Laser out pins are already used by " + portMapItem.LogicalPort.Name + ".");
                }
                if (portMapItem.PhysicalPort == IOPort.PORT_L && // laserIN 
                        portMapItem.LogicalPort.StartingBitOffset <= 0)

                {
                    throw new Exception("Laser IO can not be configured. Laser in pin is already used by " + portMapItem.LogicalPort.Name + ".");
                }
            }

            // configure logical ports
            spiIoController.SpecialFunctions.Pilot.Polarity 		= Polarity.Normal;
            // Pilot and arm share the laser-out port, so both pins must stay free of port maps, as
            // checked above.
            spiIoController.SpecialFunctions.Pilot.Pin		    	= PilotPin.LaserOut1;
            spiIoController.SpecialFunctions.ArmLaser.Polarity		= Polarity.Normal;
            spiIoController.SpecialFunctions.ArmLaser.Pin 			= ArmLaserPin.LaserOut0;
            spiIoController.SpecialFunctions.LaserAlarm.Polarity     = Polarity.Normal;
            spiIoController.SpecialFunctions.LaserAlarm.Pin 	    	= LaserAlarmPin.LaserIn0;
        }
    }
}
