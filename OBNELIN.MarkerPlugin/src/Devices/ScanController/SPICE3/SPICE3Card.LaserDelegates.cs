/*
 * Connects the laser controller's delegate slots to SPICE3 card calls, so that the generic
 * controller's power, arm, pilot-pointer, calibration-file and laser-configuration requests reach
 * this card. Each delegate that takes a parent list GUID has two paths. With a GUID, it builds a
 * command list inside a content list, attaches that list to the parent and returns its GUID.
 * Without one, it acts on the card at once and returns Guid.Empty. Most delegates first check that
 * the wrapper is connected or initialized and throw ApplicationException if not. SetLaserDelegates
 * and SetLaserConfigDelegate must run before the controller invokes these slots.
 */
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.IOController;
using OBNELIN.Marker.Device.LaserController;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.ClientLib;
using OBNELIN.SPICE3.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3
{
	internal partial class SPICE3Card : BaseSPICE3Device
	{
		/// <summary>
		/// Throws unless the port is mapped in IOController.PortMaps and its direction flags
		/// include the expected direction. For outputs, the value must fit in DataSize bits: with
		/// DataSize 4, 1 &lt;&lt; 4 is 16, so 0 to 15 pass and 16 throws. Input values are not
		/// range-checked.
		/// </summary>
		private void ValidatePort(PortDefinition port, PortDirection expectedPortDirection, uint portValue)
		{
			if (IOController.PortMaps.FirstOrDefault(x => Equals(x.LogicalPort, port)) == null)
				throw new ApplicationException("There is no port " + port.Name + " in the controller card. " + "Please check your card settings.");

			if (!port.Direction.HasFlag(expectedPortDirection))
			{
				string portDirecion = (expectedPortDirection == PortDirection.Input ? "input" : "output");
				throw new ApplicationException("Port " + port.Name + " is not an " + portDirecion + " port.");
			}

			int dataSize = port.DataSize;
			if ((expectedPortDirection == PortDirection.Output) && (portValue >= (1u << dataSize)))
				throw new ArgumentOutOfRangeException(string.Format("Invalid value for port {0}. The data size should be {1} bit{2}.",
					port.Name, dataSize, dataSize > 1 ? "s" : string.Empty));
		}

		/// <summary>
		/// Passes straight through to Wrapper; this class keeps no copy of the flag.
		/// </summary>
		public bool UseLaserDeviceProfile
		{
			get { return Wrapper.UseLaserDeviceProfile; }
			set { Wrapper.UseLaserDeviceProfile = value; }
		}

		internal override void SetLaserDelegates()
		{
			// Stores the multiplier in the profile, then sends the base scale times the multiplier
			// to both channels, e.g. PowerScale 0.8 with multiplier 0.5 sends 0.4.
			LaserController.SetPowerScaleMultiplierDelegate = (powerLevel) =>
			{
				if (!Wrapper.IsConnected) throw new ApplicationException("Device " + PluginMetadata.ShortLabel + " is not connected.");

				LaserController.LaserProfile.PowerScaleMultiplier = powerLevel;
				var powerScale = LaserController.LaserProfile.PowerScale * LaserController.LaserProfile.PowerScaleMultiplier;
				SystemClient.Laser.SetPowerScale(PowerChannels.Both, powerScale);
			};

			LaserController.GetPowerScaleMultiplierDelegate = () =>
			{
				if (!Wrapper.IsConnected) throw new ApplicationException("Device " + PluginMetadata.ShortLabel + " is not connected.");

				// The card holds the combined scale, so dividing by the profile's base PowerScale
				// recovers the multiplier: 0.4 / 0.8 gives 0.5.
				var powerScale = SystemClient.Laser.GetPowerScale();
				powerScale /= LaserController.LaserProfile.PowerScale;
				return powerScale;
			};

			LaserController.SetPowerDelegate = (power, condition, parentlistGuid) =>
			{
				if (!Wrapper.IsInitialized) throw new ApplicationException("Device " + PluginMetadata.ShortLabel + " has not been initialized.");

				// Maps the fractional power onto the 16-bit range, truncating: 0.5 becomes 32767
				// and 1.0 becomes 65535.
				var powerUnsigned = (ushort)(65_535 * power);
				// The secondary channel is driven too only when the profile names a secondary
				// power target other than None.
				var hasSecondaryPower = LaserController != null && LaserController.LaserProfile.SecondaryPowerTarget != OBNELIN.Marker.Profile.Model.PowerTarget.None;
				if (parentlistGuid != null)
				{
					var contentWrapper = CreateContentList(condition, () =>
					{
						var commands = new CommandList();
						commands.AppendPower(powerUnsigned, hasSecondaryPower ? PowerChannels.Both : PowerChannels.Main);
						return commands;
					});
					// MarkInProgress is set to false when MarkInProgressEnabled is on and to null
					// otherwise; the arm and pointer delegates repeat this pattern.
					contentWrapper.MarkInProgress = MarkInProgressEnabled ? false : (bool?)null;
					AddToParentList(contentWrapper, parentlistGuid);
					return contentWrapper.Guid;
				}
				else
				{
					// Read-modify-write, so that process variables other than Power and Power1
					// keep their current values.
					var processVarialbes = SystemClient.Process.GetVariables();
					processVarialbes.Power = powerUnsigned;
					if (hasSecondaryPower)
						processVarialbes.Power1 = powerUnsigned;
					SystemClient.Process.SetVariables(processVarialbes);
					return Guid.Empty;
				}
			};

			LaserController.TurnLaserOffDelegate = () =>
			{
				// Turning the laser off needs only a connection, while turning it on below
				// requires full initialization.
				if (!Wrapper.IsConnected) throw new ApplicationException("Device " + PluginMetadata.ShortLabel + " is not connected.");

				SystemClient.Laser.LaserOff();
			};

			LaserController.TurnLaserOnDelegate = () =>
			{
				if (!Wrapper.IsInitialized) throw new ApplicationException("Device " + PluginMetadata.ShortLabel + " has not been initialized.");

				SystemClient.Laser.LaserOn();
			};

			// Only arming needs initialization, so disarming still works on an uninitialized
			// device. A positive setupTime first applies the opposite arm state and waits, then
			// applies the requested one.
			LaserController.ArmLaserDelegate = (enable, setupTime, condition, parentlistGuid) =>
			{
				if (enable && !Wrapper.IsInitialized) throw new ApplicationException("Device " + PluginMetadata.ShortLabel + " has not been initialized.");
				if (parentlistGuid != null)
				{
					var contentWrapper = CreateContentList(condition, () =>
					{
						var commands = new CommandList();
						if (setupTime > 0)
						{
							// Queued sequence: opposite arm state, connector commands for it,
							// laser off, then a sleep of setupTime before the requested state.
							commands.AppendArmLaser(!enable);
							if (LaserConnector != null)
							{
								// Commands returned by the laser connector are appended after the
								// card's own arm command; a null result adds nothing.
								var laserDriver = LaserConnector.ArmLaser<CommandList>(!enable);
								if (laserDriver != null) commands.AddRange(laserDriver);
							}

							commands.AppendLaserOff();
							commands.AppendSleep(setupTime);
						}
						commands.AppendArmLaser(enable);
						if (LaserConnector != null)
						{
							var laserDriver = LaserConnector.ArmLaser<CommandList>(enable);
							if (laserDriver != null) commands.AddRange(laserDriver);
						}

						return commands;
					});
					contentWrapper.MarkInProgress = MarkInProgressEnabled ? false : (bool?)null;
					AddToParentList(contentWrapper, parentlistGuid);
					return contentWrapper.Guid;
				}
				else
				{
					// The immediate path sends no laser-off command and waits setupTime divided by
					// MasterListOffset on the calling thread.
					if (setupTime > 0)
					{
						SystemClient.Laser.ArmLaser(!enable);
						LaserConnector?.ArmLaser<bool>(!enable);
						Thread.Sleep(setupTime / MasterListOffset);
					}
					SystemClient.Laser.ArmLaser(enable);
					LaserConnector?.ArmLaser<bool>(enable);
					// Only the immediate path raises the armed-changed event; the queued path
					// returns before any arm change happens.
					LaserController.InvokeArmedChanged(enable);
					return Guid.Empty;
				}
			};

			LaserController.IsLaserArmedDelegate = () =>
			{
				if (!Wrapper.IsConnected) throw new ApplicationException("Device " + PluginMetadata.ShortLabel + " has not been connected.");

				return SystemClient.Laser.IsLaserArmed();
			};

			LaserController.IsPointerEnabledDelegate = () =>
			{
				if (!Wrapper.IsConnected) throw new ApplicationException("Device " + PluginMetadata.ShortLabel + " is not connected.");

				return SystemClient.Laser.IsPilotEnabled();
			};

			// Axis disabling and scanner configuration are applied to the card immediately, even
			// when the pilot switch itself is queued in a content list.
			LaserController.EnablePointerDelegate = (enable, correctionFileIndex, condition, parentlistGuid) =>
			{
				if (enable && !Wrapper.IsInitialized) throw new ApplicationException("Device " + PluginMetadata.ShortLabel + " has not been initialized.");

				// Heads with no ScanHeads entry are skipped. This loop is bounded by
				// Wrapper.ScanHeadCount, the next by the card's reported HeadCount.
				for (var i = 0; i < Wrapper.ScanHeadCount; ++i)
				{
					if (ScanHeads[i] == null)
						continue;

					DisableAxes(i, enable);
				}

				// Gets the scanner config, edits it for every present head, then writes the whole
				// config back once.
				var scannerConfig = SystemClient.Scanner.GetConfig();
				for (var i = 0; i < scannerConfig.HeadCount; ++i)
				{
					if (ScanHeads[i] == null)
						continue;

					AssignScanHeadConfig(i, enable, scannerConfig,
						correctionFileIndex: correctionFileIndex);
				}
				SystemClient.Scanner.SetConfig(scannerConfig);

				if (parentlistGuid != null)
				{
					var contentWrapper = CreateContentList(condition, () =>
					{
						var commands = new CommandList();
						commands.AppendEnablePilot(enable);
						if (LaserConnector != null)
						{
							var laserDriver = LaserConnector.EnablePointer<CommandList>(enable);
							if (laserDriver != null) commands.AddRange(laserDriver);
						}
						return commands;
					});
					contentWrapper.MarkInProgress = MarkInProgressEnabled ? false : (bool?)null;
					AddToParentList(contentWrapper, parentlistGuid);
					return contentWrapper.Guid;
				}
				else
				{
					SystemClient.Laser.EnablePilot(enable);
					LaserConnector?.EnablePointer<bool>(enable);
					LaserController.InvokePointerEnabledChanged(enable);
					return Guid.Empty;
				}
			};

			LaserController.SetPowerCalibrationFileDelegate = (path, index) =>
			{
				// An empty or blank path is ignored silently, before the index and initialization
				// checks.
				if (string.IsNullOrWhiteSpace(path)) { return; }

				if (index > 1 || index < 0) { throw new ArgumentException("Only power calibration file index 0 and 1 are supported"); }
				if (!Wrapper.IsInitialized) throw new ApplicationException("Device " + PluginMetadata.ShortLabel + " has not been initialized.");

				if (!File.Exists(path))
				{
					Logger.Debug("Power calibration file '" + path + "' not found");
					throw new FileNotFoundException("Power calibration file '" + path + "' not found!", path);
				}

				// Index 0 loads into the Main channel and index 1 into the Auxiliary channel.
				SystemClient.Laser.SetPowerCalibration(path,
					index == 1 ? PowerChannels.Auxiliary : PowerChannels.Main);
			};

			LaserController.SetPowerCorrectionFileDelegate = (path) =>
			{
				// As with calibration files, a blank path returns before the initialization check.
				if (string.IsNullOrWhiteSpace(path)) { return; }
				if (!Wrapper.IsInitialized) throw new ApplicationException("Device " + PluginMetadata.ShortLabel + " has not been initialized.");

				if (!File.Exists(path))
				{
					Logger.Debug("Power correction file '" + path + "' not found");
					throw new FileNotFoundException("Power correction file '" + path + "' not found!", path);
				}

				SystemClient.PowerCorrection.Set(path);
			};

			// Existing methods of this class serve as the status-read and feature-check delegates.
			LaserController.ReadLaserStatusDelegate = ReadLaserStatusFromCard;
			LaserController.CheckControllerFeatureDelegate = HasAutomationFeature;
		}

		/// <summary>
		/// Builds an axis mask from a head's boolean array, using DisableAxesOnPreview when the
		/// pointer is being enabled. Array positions are 0 X, 1 Y, 2 Z, 3 Zoom, 4 Sensor and 5
		/// Aux1. The length checks let shorter arrays skip their missing entries.
		/// </summary>
		private void DisableAxes(int head, bool pointer)
		{
			// Every selected axis, X, Y, Z, Zoom, Sensor and Aux1, is OR-ed into the mask.
			Axes disableAxes = 0;
			var disableAxesArray = pointer ? ScanHeads[head].DisableAxesOnPreview : ScanHeads[head].DisableAxes;
			if (disableAxesArray.Length != 0 && disableAxesArray[0]) disableAxes = disableAxes | Axes.X;
			if (disableAxesArray.Length > 1 && disableAxesArray[1]) disableAxes = disableAxes | Axes.Y;
			// Z, Zoom, Sensor and Aux1 count only when the head has that axis; Z needs more than
			// two axes.
			if (ScanHeads[head].Axes > 2 && disableAxesArray.Length > 2 && disableAxesArray[2]) disableAxes = disableAxes | Axes.Z;

			if (ScanHeads[head].HasOpticalZoom && disableAxesArray.Length > 3 && disableAxesArray[3]) disableAxes = disableAxes | Axes.Zoom;
			if (ScanHeads[head].HasSensorAxis && disableAxesArray.Length > 4 && disableAxesArray[4]) disableAxes = disableAxes | Axes.Sensor;
			if (ScanHeads[head].HasAuxiliaryAxis && disableAxesArray.Length > 5 && disableAxesArray[5]) disableAxes = disableAxes | Axes.Aux1;

			// A mask equal to Axes.XY is never sent to the card; any other mask, including an
			// empty one, is.
			if (disableAxes != Axes.XY) SystemClient.Scanner.DisableAxes(head, disableAxes);
		}

		internal override void SetLaserConfigDelegate()
		{
			// Does nothing while disconnected. Calibration and correction files are loaded through
			// the controller before the config is written. The card config is then read,
			// overwritten from the laser profile and written back whole.
			LaserController.SetLaserConfigDelegate = () =>
			{
				if (!IsConnected) return;

				var laserConfig = SystemClient.Laser.GetConfig();

				if (LaserController.LaserProfile.EnablePowerCalibration)
					LaserController.SetPowerCalibrationFile(LaserController.LaserProfile.PowerCalibrationFile, 0);
				if (LaserController.LaserProfile.EnableSecondaryPowerCalibration)
					LaserController.SetPowerCalibrationFile(LaserController.LaserProfile.SecondaryPowerCalibrationFile, 1);
				if (LaserController.LaserProfile.EnablePowerCorrection)
					LaserController.SetPowerCorrectionFile(LaserController.LaserProfile.PowerCorrectionFile);

				laserConfig.EnablePowerCorrection = LaserController.LaserProfile.EnablePowerCorrection;
				laserConfig.EnableGateModulatesLm = LaserController.LaserProfile.EnableGateModulatesLm;
				laserConfig.EnableLaserSync = LaserController.LaserProfile.EnableLaserSync;
				laserConfig.TickleWidth = LaserController.LaserProfile.TickleWidth;
				laserConfig.TickleFrequency = LaserController.LaserProfile.TickleFrequency;
				laserConfig.EnableTickle = LaserController.LaserProfile.EnableTickle;
				laserConfig.SimmerPowerTarget = LaserController.LaserProfile.SimmerPowerTarget.ToSpice3();
				laserConfig.HotPowerTarget1 = LaserController.LaserProfile.SecondaryPowerTarget.ToSpice3();
				laserConfig.HotPowerTarget = LaserController.LaserProfile.HotPowerTarget.ToSpice3();
				laserConfig.PowerWriteWidth = LaserController.LaserProfile.PowerWriteWidth;
				laserConfig.PowerWriteDelay = LaserController.LaserProfile.PowerWriteDelay;
				// Both power channels get the same combined scale, e.g. 0.8 × 0.5 gives 0.4 on
				// each.
				laserConfig.PowerScale = laserConfig.PowerScale1 =
					LaserController.LaserProfile.PowerScale * LaserController.LaserProfile.PowerScaleMultiplier;
				laserConfig.LaserTriggerDelay = LaserController.LaserProfile.LaserTriggerDelay;
				laserConfig.GateHold = LaserController.LaserProfile.GateHold;
				laserConfig.GateSetup = LaserController.LaserProfile.GateSetup;
				laserConfig.FpsWidth = LaserController.LaserProfile.FpsWidth;
				laserConfig.FpsStart = LaserController.LaserProfile.FpsStart;
				laserConfig.LMPolarity = LaserController.LaserProfile.LMPolarity.ToSpice3();
				laserConfig.GatePolarity = LaserController.LaserProfile.GatePolarity.ToSpice3();
				laserConfig.FpsPolarity = LaserController.LaserProfile.FpsPolarity.ToSpice3();
				laserConfig.PowerChangeSetup = LaserController.LaserProfile.PowerChangeSetup;
				laserConfig.EnablePowerCalibration = LaserController.LaserProfile.EnablePowerCalibration;
				laserConfig.EnablePowerCalibration1 = LaserController.LaserProfile.EnableSecondaryPowerCalibration;
				laserConfig.EnableEquallySpacedPulses = LaserController.LaserProfile.EnableEquallySpacedPulses;
				SystemClient.Laser.SetConfig(laserConfig);

				// With the ModulationPortOnSecondary feature, SPI module 2 is enabled to output
				// sequencer data as 32-bit words, most significant bit first. The rest of the SPI
				// config is left as read.
				if (LaserController.Features.HasFlag(LaserControllerFeatureType.ModulationPortOnSecondary))
				{
					var config = SystemClient.Sfio.Spi.GetConfig();
					config.Modules[2] = new SpiModule
					{
						Enabled = true,
						BitOrder = Order.MostSignificantBit,
						PreDelay = 0.25,
						PostDelay = 0.25,
						FrameDelay = 0,
						SpiSyncMode = SyncMode.None,
						ClockPeriod = 0.15,
						BitsPerWord = 32,
						OutputSource = DataSource.Sequencer
					};
					SystemClient.Sfio.Spi.SetConfig(config);
				}
			};
		}

		/// <summary>
		/// Fixed label numbers, 10 for the trace start and 11 for the trace end.
		/// </summary>
		public int StartTraceLabel => 10;
		public int EndTraceLabel => 11;
	}
}
