/*
 * Configures the SPICE3 scan controller's IO when a laser connector sets up its connection, unless
 * a subclass turns auto-configuration off through GetAutoConfigureIO. SetupConnection first checks
 * every port map for clashes with the laser output bits and throws on the first one it finds. It
 * then fixes the pilot, arm, alarm and distance-sensor trigger functions to set pins with normal
 * polarity. Tear-down, ArmLaser and EnablePointer do nothing here and return default values.
 */
using System;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.Connector;
using OBNELIN.Marker.Device.IOController;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Profile;
using OBNELIN.SPICE3;
using Polarity = OBNELIN.Marker.Device.IOController.Polarity;

namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.Connector
{
    public abstract class BaseLaserPortIOConnector : BaseLaserDeviceConnector
    {
        protected SPICE3Device ScanController => Device1 as SPICE3Device;

        public override void SetupConnection()
        {
            // When auto-configuration is off, the port maps are neither checked nor changed.
            if (!GetAutoConfigureIO())
            {
                return;
            }
            SPICE3IOController iOController = ScanController.IOController as SPICE3IOController;
            foreach (PortMapItem portMap in iOController.PortMaps)
            {
                // On the plain out port, logical ports starting at bit 0 or 1 conflict, because
                // bits 0 and 1 are the laser out pins taken below for arm and pilot.
                if (portMap.PhysicalPort == IOPort.OutPort && portMap.LogicalPort.StartingBitOffset <= 1)
                {
                    throw new Exception($"{Strings.OutPortWithName} {portMap.LogicalPort.Name} {Strings.ConflictsWithLaserOn}");
                }
                // On the MOTF out port only a start at bit 0 conflicts; a start at bit 1 passes
                // here but would fail on the plain out port.
                if (portMap.PhysicalPort == IOPort.MotfOutPort && portMap.LogicalPort.StartingBitOffset < 1)
                {
                    throw new Exception($"{Strings.MotfOutPortWithName} {portMap.LogicalPort.Name} {Strings.ConflictsWithLaserOn}");
                }
            }
            // Assignments happen only after every port map has passed, so a failed check leaves
            // the special functions as they were.
            iOController.SpecialFunctions.Pilot.Polarity = Polarity.Normal;
            iOController.SpecialFunctions.Pilot.Pin = PilotPin.LaserOut1;
            iOController.SpecialFunctions.ArmLaser.Polarity = Polarity.Normal;
            iOController.SpecialFunctions.ArmLaser.Pin = ArmLaserPin.LaserOut0;
            iOController.SpecialFunctions.LaserAlarm.Polarity = Polarity.Normal;
            iOController.SpecialFunctions.LaserAlarm.Pin = LaserAlarmPin.LaserIn0;

            iOController.SpecialFunctions.DistanceSensorTriggerIn.Polarity = Polarity.Normal;
            iOController.SpecialFunctions.DistanceSensorTriggerIn.Pin = DistanceSensorTriggerInPin.A7;
        }

        public override void TearDownConnection()
        {
        }

        public override T ArmLaser<T>(bool isEnabled)
        {
            return default(T);
        }

        public override T EnablePointer<T>(bool isEnabled)
        {
            return default(T);
        }

        /// <summary>
        /// Subclasses override this to skip IO setup; the base always returns true.
        /// </summary>
        protected virtual bool GetAutoConfigureIO()
        {
            return true;
        }
    }
}
