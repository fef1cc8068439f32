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
	public class JptMopaLaserDeviceConnector : BaseSPICE3LaserDeviceConnector, IJptMopaLaserConnector
	{
		#region constants relevant for the HORNET UV

		/// <summary>
		/// The pulse width is sent bit by bit through the power register. 514 sets the data line,
		/// and 1028 raises the clock on top of it.
		/// </summary>
		const ushort _clkValue = 1028; // clk pin 2 and sdo pin high
		const ushort _sdoValue = 514; // clk low and sdo pin high

		#endregion constants relevant for the HORNET UV


        #region Public Methods

        /// <summary>
        /// Only CommandList is supported; any other T returns default and sends nothing.
        /// </summary>
        public virtual T SetOpticalPulseWidthInNs<T>(ushort pulseWidth)
		{
			if (typeof(T) == typeof(CommandList))
            {
				return (T)(object)SetOpticalPulseWidthAsList(pulseWidth);
            }
			return default;
		}

        private CommandList SetOpticalPulseWidthAsList(ushort pulseWidth)
        {
			CommandList commandList = new CommandList();

			// need to save powerscale(0x171), powercorrection(0x274), powercalibration (0x265) and restore it after enabling the pilot laser and when pulsewidth is changed. 
			bool endPowerCalibrationState = LaserController.LaserProfile.EnablePowerCalibration;
			bool endPowerCorrectionState = LaserController.LaserProfile.EnablePowerCorrection;
			double endPowerScale = LaserController.LaserProfile.PowerScale;

			// Calibration, correction and scale are turned off so the raw power words reach the
			// pins unchanged; their profile values are restored at the end.
			commandList.AppendEnablePowerCalibration(false);
			commandList.AppendEnablePowerCorrection(false);
			commandList.AppendPowerScale(1);

			commandList.AppendEnablePilot(false);
			commandList.AppendSleep(10);
			commandList.AppendEnablePilot(true);
			commandList.AppendSleep(10); // need to turn on pilot laser to bridge EOM pulse shape characteristic for 100% power

			// pulse width mode begin

			// write com byte 1
			AppendValue(commandList, 0xA5);
			// write com byte 2
			AppendValue(commandList, 0x01);
			// write write byte 1
			AppendValue(commandList, (byte)((pulseWidth >> 8) & 0xFF));
			// write write byte 2
			AppendValue(commandList, (byte)(pulseWidth & 0xFF));

			// Power 0 returns the data and clock lines low after the last bit.
			commandList.AppendPower(0);
			commandList.AppendSleep(10);
			commandList.AppendEnablePilot(false); // need to turn off pilot laser to restore EOM pulse shape characteristic for 100% power
			commandList.AppendSleep(10);

			commandList.AppendPowerScale(endPowerScale);
			commandList.AppendEnablePowerCorrection(endPowerCorrectionState);
			commandList.AppendEnablePowerCalibration(endPowerCalibrationState);

			return commandList;
		}


		private void AppendValue(CommandList list, byte payload)
        {
			// Most significant bit first. Each bit takes two 10-unit steps: data is set, then the
			// clock is raised with data still set. For example, 0xA5 sends the bits
			// 1,0,1,0,0,1,0,1.
			for (int bit = 7 ; bit >= 0 ; bit--)
            {
				// jedes bit kommt in 2 Takten
				// b7 ist erstes Bit, b0 das letzte Bit.
				ushort commandRegister = (ushort)((payload & (1 << bit)) != 0 ? _sdoValue : 0);
				list.AppendPower(commandRegister);
				list.AppendSleep(10);
				commandRegister = (ushort)(commandRegister | _clkValue);
				list.AppendPower(commandRegister);
				list.AppendSleep(10);
			}
		}

		/// <summary>
		/// Accepts commands and sends nothing.
		/// </summary>
		public void SendSerialCommand(byte[] commands)
        {

        }

		#endregion Public Methods
	}
}
