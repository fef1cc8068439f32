using System;
using System.Threading;
using System.Linq;

using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.Connector;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.MarkerPlugin.Devices.Laser.NLight;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.ClientLib;
using System.Runtime.CompilerServices;
using Polarity = OBNELIN.SPICE3.Polarity;

namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.Connector
{
    /// <summary>
    /// Connector for lasers driven over SPI module 2 and port D pins; derived classes add their
    /// steps in DoSetupConnection rather than overriding SetupConnection.
    /// </summary>
    public abstract class BaseNLightLaserDeviceConnector : BaseSPICE3LaserDeviceConnector, INLightAfxLaserConnector
	{
		public override void SetupConnection()
		{
			ScanController.ScanControllerError += OnScanControllerError;

			SpiConfig spiConfig = ScanController.GetSpiConfig();

			// Module 2 is the one SpiTransceive uses below, so its settings must match what
			// ReadInputs sends: 32-bit words, MSB first.
			spiConfig.Modules[2] = new SpiModule
			{
				Enabled     = true,
				BitOrder    = Order.MSB_FIRST,
				PreDelay    = 0.5,
				PostDelay   = 0.5,
				FrameDelay  = 0.25, 
				SpiSyncMode = SyncMode.SYNC_EARLY,
				ClockPeriod = 0.125,
				BitsPerWord = 32,
				OutputSource= DataSource.SPI
			};

			// The edited config is written back before the port pins are reserved, so the SPI
			// module is active when ConfigPortSpi assigns pins 0-3 to it.
			ScanController.SetSpiConfig(spiConfig);

			// The default pins are reserved.
			this.ConfigPortSpi(); 
			// IO Config is done for SPI, so we can safely call the generic config
			ConfigureIO ();

			// Pin 22 is set and pins 18, 20 and 23 are cleared so the outputs start in a known
			// state before the laser is disarmed.
			ScanController.GetClient().Gpio.Write(IOPort.PORT_D, PinAction.SET, 1 << 22 );
			ScanController.GetClient().Gpio.Write(IOPort.PORT_D, PinAction.RESET, 1 << 23 | 1 << 20 | 1 << 18 );

			// Laser and pointer start disabled, whatever state was left from before.
			ScanController.LaserController.ArmLaserDelegate (false, 0, null, null); 
			ScanController.LaserController.EnablePointerDelegate (false, 0, null, null);

			// Derived class overrides DoSetupConnection() instead of overriding SetupConnection ().
			// The reason is avoiding duplication of base class operation. 
			DoSetupConnection(); 
		}

		protected virtual void DoSetupConnection() {
			// by default nothing to do. 
		}

        /// <summary>
        /// This replaces the base handler: SetupConnection here does not call base, so only this
        /// handler is subscribed.
        /// </summary>
        private void OnScanControllerError(object sender, ScannerErrorEventArgs e)
        {
			if( e.Error == ScanControllerError.SpiTransmitAbort)
			{
				if( this.ScanController.LaserController == this.Device2 )
				{
					(this.Device2 as NLightAfxLaserDevice)?.UpdateLaserState();
				}
			}
        }

        /// <summary>
        /// Resets all 24 low port D bits (0xFFFFFF), not only the pins this class reserved.
        /// </summary>
        public override void TearDownConnection()
        {
			ScanController.ScanControllerError -= OnScanControllerError;
			ScanController.GetClient().Gpio.Write(IOPort.PORT_D, PinAction.RESET, 0xFFFFFF);
        }

		/// <summary>
		/// Read inputs on SPI bus UC5-P1 using SPI Tansceive
		/// </summary>
		/// <returns>value of the input pins</returns>
		public virtual uint ReadInputs()
        {
			// Laser not connected but spi functions are expected to work
			if (!ScanController.IsConnected)
				return 0xFFFF;

			// Command 3 sits in the top byte of the 32-bit word.
			uint[] txData = new uint[1] { 0x03000000 }; // write SPOcmd = 3 to access inputs
			uint[] rxData = SpiTransceive(txData);
			return rxData.First();
		}

		/// <summary>
		/// Drive the UC5-P1 Laser-RFyes connection high (Arm) or low (!Arm) using bit 21. 
		/// The UC5 software client configures that pin as output. Not sure why.
		/// </summary>
		/// <param name="isEnabled">when true drive pin high</param>
		public virtual void EnableExternalControl(bool isEnabled)
        {
			// The pin is always set first; when disabling it is held for 1 ms and then cleared,
			// giving a pulse instead of a plain low level.
			ScanController.GetClient().Gpio.Write(IOPort.PORT_D, PinAction.SET, 1 << 21); 
			if(!isEnabled)
            {
				Thread.Sleep(TimeSpan.FromMilliseconds(1));
				ScanController.GetClient().Gpio.Write(IOPort.PORT_D, PinAction.RESET, 1 << 21);
            }
		}

		/// <summary>
		/// Drive the UC5-P1 Enable-FPGA (OBNELIN Igniter) and 
		/// </summary>
		/// <param name="isEnabled"></param>
		public virtual void EnableSystem(bool isEnabled)
        {
			// Pin 15 is cleared first and held for 1 ms so enabling always produces a clean rising
			// edge.
			if( isEnabled) // use ground from initally driven value to high to not get low going peak after power on          
			{
				ScanController.GetClient().Gpio.Write(IOPort.PORT_D, PinAction.RESET, 1 << 15);
				Thread.Sleep(TimeSpan.FromMilliseconds(1));
			}
			ScanController.GetClient().Gpio.Write(IOPort.PORT_D, isEnabled ? PinAction.SET : PinAction.RESET , 1 << 15);
		}

		// shared firmware with NLight_SFX, NLight_CFL and NLight_PX

		public virtual void ClearError()
        {
			// Pin 19 is pulsed low for 1 ms and then set again; the trailing sleep gives the pulse
			// time to take effect before the next write.
			ScanController.GetClient().Gpio.Write(IOPort.PORT_D, PinAction.RESET, 1 << 19);
			Thread.Sleep(TimeSpan.FromMilliseconds(1));
			ScanController.GetClient().Gpio.Write(IOPort.PORT_D, PinAction.SET, 1 << 19);
			Thread.Sleep(TimeSpan.FromMilliseconds(1));
		}

		#region Generic Internal SPI Communication Methods

		private uint[] SpiTransceive(uint[] txData)
		{
			// Module 2 matches the module configured in SetupConnection; 10 is passed as the last
			// argument.
			return ScanController.SpiTransceive(2, txData, 10);
		}

		#endregion

		private void ConfigPortSpi()
		{
			PortConfig portConfig;
			AdapterBoardConfig adapterBoardConfig = null;
			GpioConfig  gpioConfig = null;

			ClientAPI client = this.ScanController.GetClient();

			// With an adapter board the config object is edited in place and nothing is written
			// back here; without one the GPIO config must be set explicitly below.
			if ( client.AdapterBoard.Enabled(IOPort.PORT_D) )
			{
				adapterBoardConfig = client.AdapterBoard.GetConfig(IOPort.PORT_D);
				portConfig = adapterBoardConfig.Config;
			}
			else
			{
				gpioConfig = client.Gpio.GetConfig();
				portConfig = gpioConfig.Ports[IOPort.PORT_D];
			}

			// reserve the pins that are used by the NLS afx_firmware UC5-P1
			portConfig.Functions[0] = 3;
			// Pins 0-3 get function 3, which gives them to SPI; pin 3 is the only input among
			// them.
			portConfig.Functions[1] = 3;
			portConfig.Functions[2] = 3;
			portConfig.Functions[3] = 3;


			// Pins 17-23 mix functions 0 and 1; of these only 17 is an input.
			portConfig.Functions[ 17] = 1;
			portConfig.Functions[ 18] = 1;
			portConfig.Functions[ 19] = 0;
			portConfig.Functions[ 20] = 1;
			portConfig.Functions[ 21] = 0;
			portConfig.Functions[ 22] = 0;
			portConfig.Functions[ 23] = 1;

			portConfig.Polarities[0] = Polarity.INVERTED;
			portConfig.Polarities[1] = Polarity.INVERTED;
			portConfig.Polarities[2] = Polarity.NORMAL;
			portConfig.Polarities[3] = Polarity.NORMAL;

			portConfig.Polarities[ 17] = Polarity.INVERTED;
			portConfig.Polarities[ 18] = Polarity.INVERTED;
			portConfig.Polarities[ 19] = Polarity.INVERTED;
			portConfig.Polarities[ 20] = Polarity.INVERTED;
			portConfig.Polarities[ 21] = Polarity.INVERTED;
			portConfig.Polarities[ 22] = Polarity.INVERTED;
			portConfig.Polarities[ 23] = Polarity.INVERTED;

			portConfig.Directions[0] = IODirection.OUTPUT;
			portConfig.Directions[1] = IODirection.OUTPUT;
			portConfig.Directions[2] = IODirection.OUTPUT;
			portConfig.Directions[3] = IODirection.INPUT;

			portConfig.Directions[ 17] = IODirection.INPUT;
			portConfig.Directions[ 18] = IODirection.OUTPUT;
			portConfig.Directions[ 19] = IODirection.OUTPUT;
			portConfig.Directions[ 20] = IODirection.OUTPUT;
			portConfig.Directions[ 21] = IODirection.OUTPUT;
			portConfig.Directions[ 22] = IODirection.OUTPUT;
			portConfig.Directions[ 23] = IODirection.OUTPUT;

			// Pins 4-15 become plain inverted outputs; pins 7-14 carry the beam-profile and
			// system-enable signals used by derived classes.
			for ( int bit = 4; bit < 16; bit++)
			{
				portConfig.Functions[bit] = 0;
				portConfig.Polarities[bit] = Polarity.INVERTED;
				portConfig.Directions[bit] = IODirection.OUTPUT;
			}

			if (adapterBoardConfig == null)
			{
				gpioConfig.Ports[IOPort.PORT_D] = portConfig;
				client.Gpio.SetConfig(gpioConfig);
			}
		}
		/// <summary>
		/// The base returns default; only connectors that override it actually change the profile.
		/// </summary>
		public virtual T ChangeBeamProfile<T>(ushort profileID, bool hasLaserOff)
        {
			return default;
        }
	}
}
