/*
 * Extends the shared nLight setup, which calls DoSetupConnection last, by resetting port D bits 7
 * through 14 (mask 0x7F80) in a single GPIO write.
 */
using OBNELIN.Marker.Device.LaserController;
using OBNELIN.SPICE3;

namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.Connector
{
	internal class NLightSfxLaserDeviceConnector : BaseNLightLaserDeviceConnector
	{
		protected override void DoSetupConnection()
		{
			base.DoSetupConnection();
			uint value = 0;
			for (int bit = 7; bit <= 14; bit++)
				value |= 1u << bit;
			ScanController.GetClient().Gpio.Write(IOPort.PORT_D, PinAction.RESET, value);
		}
	}
}
