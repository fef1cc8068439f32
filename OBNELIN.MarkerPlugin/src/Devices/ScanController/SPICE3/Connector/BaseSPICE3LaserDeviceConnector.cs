/*
 * Links a SPICE3 scan controller (Device1) with a laser controller (Device2). Setup subscribes to
 * the controller's error event and configures IO, and teardown unsubscribes. On an SPI transmit
 * abort, the laser status is read again, but only when the controller's active laser controller is
 * this connector's laser. ConfigureIO does nothing unless the laser auto-configures IO. With laser
 * sync enabled, it rejects port maps that occupy laser-in pin 1 and assigns laser sync to that
 * pin. It then lets subclasses add pins through DoConfigureIO and sends the IO configuration to
 * the card only when asked.
 */
using System;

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
    public abstract class BaseSPICE3LaserDeviceConnector : BaseLaserDeviceConnector
    {
		/// <summary>
		/// Both properties use as-casts, so they yield null rather than throwing when a device is
		/// of another type.
		/// </summary>
		protected SPICE3Device ScanController => this.Device1 as SPICE3Device;
		protected BaseLaserController LaserController => this.Device2 as BaseLaserController;

		public override void SetupConnection()
		{
			ScanController.ScanControllerError += OnScanControllerError;

			ConfigureIO (); 
		}

		public override void TearDownConnection()
        {
			ScanController.ScanControllerError -= OnScanControllerError;
		}

        private void OnScanControllerError(object sender, ScannerErrorEventArgs e)
        {
			if( e.Error == ScanControllerError.SpiTransmitAbort)
			{
				// The reference check stops a connector from reading its laser's status when the
				// abort belongs to a different active laser controller.
				if( this.ScanController.LaserController == this.Device2 )
				{
					(this.Device2 as BaseLaserController)?.ReadLaserStatus();
				}
			}
        }

		public override void ConfigureIO(bool sendConfig = false)
		{
			if (LaserController.AutoConfigureIO == false)
				return;

			// Check if Laser Synchronization is enabled
			if (LaserController.Features.HasFlag(LaserControllerFeatureType.LaserSync) && LaserController.LaserProfile.EnableLaserSync)
            {
				SPICE3IOController spiIoController = (SPICE3IOController)ScanController.IOController;

				foreach ( PortMapItem portMapItem in spiIoController.PortMaps )
				{
					// A logical port at bit 0 with size 1 uses only laser-in 0 and passes. One at
					// bit 0 with size 2 covers bits 0 and 1 and throws, as does any map starting
					// at bit 1.
					if( portMapItem.PhysicalPort == IOPort.PORT_L && // LaserIN
						(portMapItem.LogicalPort.StartingBitOffset == 0 &&
						portMapItem.LogicalPort.DataSize > 1 ||   // ignore "write anything to in0" case
						portMapItem.LogicalPort.StartingBitOffset == 1) )
					{
						throw new Exception("Laser IO cannot be configured. Laser in pin 1 is already used by " + portMapItem.LogicalPort.Name + ".");
					}
				}

				// configure logical port
				spiIoController.SpecialFunctions.LaserSync.Polarity				= Marker.Device.IOController.Polarity.Normal;
				spiIoController.SpecialFunctions.LaserSync.Pin					= LaserSyncPin.LaserIn1;
			}

			// Runs whether or not laser sync is on, and after the sync check, so a subclass
			// conflict check sees any sync assignment already made.
			DoConfigureIO();

			// With the default false, no IO update is pushed to the card here.
			if (sendConfig == true)
			{
				ScanController.UpdateConfiguration(BaseScanController.ConfigurationType.Io);
			}
		}

		protected virtual void DoConfigureIO() { }
	}
}
