using System;
using System.Linq;
using System.Collections.Generic;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.MarkerPlugin.Devices.Laser.Lumentum;
using OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.Connector;
using OBNELIN.MarkerPlugin.Devices.ScanHead;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.ClientLib;
using OBNELIN.Shared;
using Axes = OBNELIN.Marker.Common.Axes;

namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.Connector
{
    /// <summary>
    /// Links one scan head to the scan controller; the head's position in ScanHeads is the index
    /// used for config, bias and monitoring.
    /// </summary>
    public class GenericScanHeadConnector : Marker.Device.Connector.BaseScanHeadConnector
    {
		protected  SPICE3Device ScanController => Device1 as SPICE3Device; 
		protected  GenericScanHead ScanHead => Device2 as GenericScanHead; 

        public override void SetupConnection()
        {
        }		

        public override void TearDownConnection()
        {
        }

		/// <summary>
		/// Writes tracking error and acceleration time from the map into the controller's axis
		/// config for this head.
		/// </summary>
		public override void UpdateTrackingError(IDictionary<Axes, AxisParameter> axisParameterMap)
        {
			ScannerConfig scannerConfig = ScanController.GetClient().Scanner.GetConfig();
			int headIndex = -1;
			for ( int i = 0 ; i < ScanController.ScanHeadCount ; i++) 
            {
				if (ScanHead != ScanController.ScanHeads.ToList()[(int)i] )
					continue;
				headIndex = (int) i; 
				break; 

			}
			// Returns without writing if the head is not attached to this controller.
			if (headIndex == -1)
				return; // no head found


			AxisParameterSet[] spiAxisParameters = scannerConfig.Heads[headIndex].Axes;
			for (int i = 0; i < spiAxisParameters.Length; i++)
			{
				Axes axisIndex; 
				// Slots 0 and 1 both take XY values; slots 3 and 4 shift with the optional axes.
				// With zoom and auxiliary axis, slot 3 is ZoomPlane and slot 4 is Axis6; with only
				// an auxiliary axis, slot 3 is Axis6 and slot 4 is Sensor.
				switch (i)
                {
					case 0:
					case 1:
						axisIndex = Axes.XY;
						break;
					case 2:
						axisIndex = Axes.Z;
						break;
					case 3:
						axisIndex = ScanHead.HasOpticalZoom ? Axes.ZoomPlane :
									ScanHead.HasAuxiliaryAxis ? Axes.Axis6 : Axes.Sensor;
						break;
					case 4:
						axisIndex = ScanHead.HasOpticalZoom && ScanHead.HasAuxiliaryAxis ? Axes.Axis6 : Axes.Sensor;
						break;
					case 5:
						axisIndex = Axes.Sensor;
						break;
					default:
						// More than six axis slots is rejected before anything is written.
						throw new System.ApplicationException(string.Format("Invalid axis count: {0}", spiAxisParameters.Length));
				}

				if (axisParameterMap.ContainsKey((Axes)axisIndex))
				{
					spiAxisParameters[i].TrackingError = axisParameterMap[(Axes)axisIndex].TrackingError;
					spiAxisParameters[i].AccelerationTime = axisParameterMap[(Axes)axisIndex].AccelerationTime;
				}
			}
			ScanController.GetClient().Scanner.SetConfig(scannerConfig);
		}

        public override void SendBias()
        {
			// IndexOf returns -1 if the head is not in the list; that value is passed on
			// unchecked.
			int headIndex = ScanController.ScanHeads.ToList().IndexOf(ScanHead); // identify position
			ScanController.SetHeadBias(headIndex, ScanHead.Calibration.Bias);
		}

		/// <summary>
		/// for generic ScanHead the status register bits are selected by the CustomerCorrection File
		/// </summary>
		public override bool VerifyMonitoringStatus()
        {
			if (ScanController.ScannerMonitoring.Enabled == false)
			{
				return true;
			}

			int headIndex = ScanController.ScanHeads.ToList().IndexOf(ScanHead); // identify position


			if (ScanController.ScannerMonitoring.Legacy)
            {
				try
				{
					// Legacy check: command 0x500 is sent on the Y axis, and masked bits must
					// equal 0xE1E1; any exception counts as failure.
					uint[] statusData = ScanController.TransceiveEnhanced(headIndex, Axes.Y, new uint[] { 0x500 }, 100);

					uint mask = 0xE3E3;
					uint goodValue = 0xE1E1;

					// Could have written ((value & mask) ^ goodValue) but this is more readable
					if ((statusData[0] & mask) == goodValue)
						return true;
				}
				catch (Exception ex)
				{
					ScanController.Logger.Warn(ex.GetAllMessages());
				}
				return false;
			}
			else
			{
				// identify the axes to ping
				var axes = Axes.XY;
				if (ScanHead.HasZAxis)
					axes |= Axes.Z;
				if (ScanHead.HasSensorAxis)
					axes |= Axes.Sensor;
				if (ScanHead.HasAuxiliaryAxis)
					axes |= Axes.Axis6;
				if (ScanHead.HasOpticalZoom)
					axes |= Axes.ZoomPlane;

				bool isPlugPlayScanHead = ScanController.ScannerMonitoring.UsePingPoing;

				// we need to disable MSL1 and MSL2 registers, because of polling in parallel to do the Ping & Pong
				SystemConfig systemConfig = null;
				// Plug-and-play monitoring is turned off during the ping and turned back on in
				// finally, even if the ping throws.
				if (isPlugPlayScanHead)
				{
					ClientAPI client = ScanController.GetClient();
					systemConfig = client.System.GetConfig();
					systemConfig.ScannerMonitoring.Enabled = false;
					client.System.SetConfig(systemConfig);
				}
				try
				{
					// The second ping runs only when the first passes and the head needs both.
					return Ping(ScanController.ScannerMonitoring.Command, ScanController.ScannerMonitoring.Mask, ScanController.ScannerMonitoring.GoodValue, headIndex, axes)
							 && (!ScanController.ScannerMonitoring.UsePingPoing || Ping(ScanController.ScannerMonitoring.Command1, ScanController.ScannerMonitoring.Mask1, ScanController.ScannerMonitoring.GoodValue1, headIndex, axes));

				}
				finally
				{
					if (isPlugPlayScanHead)
					{
						systemConfig.ScannerMonitoring.Enabled = true;
						ScanController.GetClient().System.SetConfig(systemConfig);
					}
				}
			}
		}

		internal bool ScannerMonitoringEnabled()
		{
			return ScanController.ScannerMonitoring.Enabled;
		}

		/// <summary>
		/// Switches the card's monitoring of the heads in its system config, as VerifyMonitoringStatus does
		/// around its ping; on only where the scan controller's monitoring is enabled. Without the card
		/// (emulator, not connected) there is nothing to switch.
		/// </summary>
		internal void SwitchMonitoring(bool enable)
		{
			ClientAPI client = ScanController.GetClient();
			if (client == null || !ScanController.IsConnected)
				return;
			SystemConfig systemConfig = client.System.GetConfig();
			systemConfig.ScannerMonitoring.Enabled = enable && ScannerMonitoringEnabled();
			client.System.SetConfig(systemConfig);
		}

		/// <summary>
		/// Command, mask and expected value are shifted right by 4 before use, so the low nibble of
		/// each is ignored. Every axis reply must match; a timeout or other exception gives false.
		/// </summary>
		bool Ping(uint command, uint mask, uint goodValue, int headIndex, Axes axes)
		{
			// One word per axis of the head, all with the same command.
			var transmitData = Enumerable.Repeat(command >> 4, ScanHead.Axes).ToArray();
			try
			{
				uint[] rxData = ScanController.TransceiveEnhanced(headIndex, axes, transmitData, 100);
				foreach (var value in rxData)
				{
					// Originally the ping & pong went over axis by axis, but only with demuxing splitter. Now we 
					// do ping pong in parallel. Wait what the firmware will respond and then compare totally.
					// This way we avoid reading the data e.g. ESR3 multiple times and also the axes of the 
					// high-end scanner head deliver every time, hence before it took one ping with 5ms*2*6axes = 60 ms
					// now we ping in parallel with 5..15 ms depending if there is z, sensor, etc.
					if ((value & (mask >> 4)) != goodValue >> 4)
						return false;
				}
			}
			catch (Exception ex)
			{
				ScanController.Logger.Warn(ex.GetAllMessages());
				return false;
			}

			return true; 
		}


		public override void SetMonitoringError(bool isError)
        {
		    if (isError)
			    ScanHead.UpdateDeviceStateError(GenericScanHead.DeviceStateType.ErrorMonitoringStatus, true);
		    else
			    ScanHead.UpdateDeviceStateError((GenericScanHead.DeviceStateType)(ScanHead.IsConnected ? 2 : 0), false);
		}
	}
}
