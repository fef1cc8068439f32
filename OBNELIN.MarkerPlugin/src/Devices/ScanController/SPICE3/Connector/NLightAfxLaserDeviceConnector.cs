using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.Connector;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.SerialController;
using OBNELIN.Marker.Device.LaserController;
using OBNELIN.Marker.Common;
using OBNELIN.MarkerPlugin.Devices.Laser.NLight;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.ClientLib;
using OBNELIN.Marker.Device.IOController;
using OBNELIN.Marker.Profile.Model;

namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.Connector
{
	public class NLightAfxLaserDeviceConnector : BaseNLightLaserDeviceConnector
	{
		/// <summary>
		/// Changes the beam profile according to the given profile ID.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="profileID"></param>
		/// <param name="hasLaserOff"></param>
		/// <returns></returns>
		public override T ChangeBeamProfile<T>(ushort profileID, bool hasLaserOff)
		{
			if (typeof(T) == typeof(CommandList))
			{
				return (T)(object)ChangeBeamProfileAsList(profileID, hasLaserOff);
			}
			else if (typeof(T) == typeof(bool))
			{
				ChangeBeamProfileAsCommands(profileID);
				// Writes the pins right away and returns true once the pins were
				// written.
				return (T)(object)true;
			}

			return default;
		}

		private CommandList ChangeBeamProfileAsList(ushort profileID, bool hasLaserOff)
		{
			// Calculate PINs and Value to be Masked
			(uint mask12, uint mask13) = CalculateBeamProfileIDMasks(profileID);

			// NOTE: This is the first constructive use case for CommandList! =)

			CommandList cl = new CommandList();
			// The branch compares port D bits 8-13 (mask 0x3f00) with the profile ID shifted left
			// by 8. If they already match, the change is jumped over.
			int condition = hasLaserOff ? 8 : 7;
			cl.AppendBranchRel(condition, (uint)profileID << 8, IOPort.PORT_D, false, false, 0x3f00);
			if (hasLaserOff)
			{
				cl.AppendLaserOff();
			}
			cl.AppendGpioValue(IOPort.PORT_D, PinAction.SET, mask12);
			cl.AppendGpioValue(IOPort.PORT_D, PinAction.RESET, mask13);

			//Logic for toggle "LaserONOFF" PIN 9
			cl.AppendGpioValue(IOPort.PORT_D, PinAction.RESET, 1 << 7);
			cl.AppendSleep(1000);

			cl.AppendGpioValue(IOPort.PORT_D, PinAction.SET, 1 << 7);
			cl.AppendSleep(40000);
			return cl;
		}

		private void ChangeBeamProfileAsCommands(ushort profileID)
		{
			// Calculate PINs and Value to be Masked
			(uint mask12, uint mask13) = CalculateBeamProfileIDMasks(profileID);

			ScanController.GetClient().Gpio.Write(IOPort.PORT_D, PinAction.SET, mask12);
			ScanController.GetClient().Gpio.Write(IOPort.PORT_D, PinAction.RESET, mask13);
			//Logic for toggle "LaserONOFF" PIN 9
			ScanController.GetClient().Gpio.Write(IOPort.PORT_D, PinAction.RESET, 1 << 7);

			// Unlike the list version, this pulse has no delay between reset and set.
			ScanController.GetClient().Gpio.Write(IOPort.PORT_D, PinAction.SET, 1 << 7);
		}

        private (uint, uint) CalculateBeamProfileIDMasks(ushort profileID)
        {
            // Only the low 4 bits of the ID are used. ID 5 gives set = 0x0500 | 0x4000 = 0x4500
            // and reset = 0x0A00 | 0x10000 = 0x10A00.
            uint pinMask = (uint)(profileID & 0xf) << 8;
            uint valueMask = (uint)((~profileID) & 0xf) << 8;
			valueMask |= 0x10000;
			pinMask |= 1 << 14;
			return (pinMask, valueMask);
        }
    }
}
