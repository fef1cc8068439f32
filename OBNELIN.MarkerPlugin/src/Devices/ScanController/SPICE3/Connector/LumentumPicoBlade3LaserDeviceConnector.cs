/*
 * Sends arm, disarm and clear-error commands to the laser over the scan controller's first serial
 * port. ArmLaser either builds a command list for later execution or sends the commands at once
 * and returns true. The list holds clear error and then arm or disarm, each followed by a sleep.
 * Any other type argument returns default.
 */
using System.Collections.Generic;
using System.Linq;

using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.SerialController;
using OBNELIN.Marker.Common;
using OBNELIN.MarkerPlugin.Devices.Laser.Lumentum;
using OBNELIN.SPICE3.ClientLib;

namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.Connector
{
    public class LumentumPicoBlade3LaserDeviceConnector : BaseSPICE3LaserDeviceConnector, ILumentumPicoBlade3LaserConnector
    {
		public override T ArmLaser<T>(bool isEnabled)
        {
			if (typeof(T) == typeof(CommandList))
			{
				CommandList cl = new CommandList();

				List<byte> command = new List<byte>(2) { 0x1C, 0x00 }; // clear error

				CommandList portRequestList = BuildSerialCommandList(command);
				cl.AddRange(portRequestList);

				command = new List<byte>(2) { (byte)(isEnabled ? 17 : 16), 0x00 };

				var list = BuildSerialCommandList(command);
				cl.AddRange(list);

				return (T)(object)cl;
			}
			else if (typeof(T) == typeof(bool))
			{
				ClearError();

				List<byte> command = new List<byte>(2) { (byte)(isEnabled ? 17 : 16), 0x00 };

				SendSerialCommand(command);
				return (T)(object)true;
			}
			return default;
		}

		public void ClearError()
		{
			List<byte> command = new List<byte>(2) { 0x1C, 0x00 }; // clear error

			SendSerialCommand(command);
		}

		private void SendSerialCommand(IList<byte> command)
		{
			BaseSerialController spc = ScanController.SerialController;
			// First() throws if the serial controller has no ports defined.
			SerialPortDefinition portDefinition = spc.Ports.First();

			SerialPortBinaryData data = PrepareSerialCommand(command);

			spc.WritePort(portDefinition.Name, new List<SerialPortBinaryData> { data }, 0);
		}

		private CommandList BuildSerialCommandList(IList<byte> command)
		{
			SerialPortBinaryData data = PrepareSerialCommand(command);
			CommandList cl = new CommandList();
			cl.AppendSerialPortTransmit(data.TransmitMessage);
			// Every transmit in a built list is followed by this sleep, so the clear-error and arm
			// commands are spaced apart.
			cl.AppendSleep(100000);
			return cl;
		}

		private SerialPortBinaryData PrepareSerialCommand(IList<byte> command)
		{
			// For clear error, the frame is 55 AA 1C 00 00 00 plus two checksum bytes, eight bytes
			// in all.
			List<byte> data = new List<byte>(2) { 0x55, 0xAA };
			data.AddRange(command);
			data.AddRange(new List<byte>(2) { 0x00, 0x00 });

			//crc
			Crc16Ccitt crc = new Crc16Ccitt(InitialCrcValue.NonZero1);
			// The checksum covers the header, command and zero bytes, and is appended last.
			byte[] checksum = crc.ComputeChecksumBytes(data.ToArray());
			data.AddRange(checksum);

			return new SerialPortBinaryData() { TransmitMessage = data.ToArray() };
		}
	}
}
