/*
 * Holds the per-operation state and small helpers that the SPICE3 card uses while compiling and
 * sending command lists. The structs only carry values between steps. The nested classes each
 * build one CommandList or configuration, or push one to the card's clients. The
 * VectorListCompiler methods read and update shared compiler state: active pen, last transformed
 * position, last beam profile and last pulse width. They emit commands only when a value changes,
 * so calls must run in list order on the same state. GpioConfigState and PortBlockDirectionState
 * work together so that one port block never gets two different directions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.Connector;
using OBNELIN.Marker.Device.IOController;
using OBNELIN.Marker.Device.LaserController;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.ClientLib;
using OBNELIN.SPICE3.Utils;
using Axes = OBNELIN.Marker.Common.Axes;
using Cuboid = OBNELIN.Marker.VectorGraphicElement.Cuboid;

namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3
{
	internal partial class SPICE3Card : BaseSPICE3Device
	{
		/// <summary>
		/// Auto layout lets the runtime order these fields, so these structs cannot be marshalled
		/// to native code that expects a fixed layout.
		/// </summary>
		[StructLayout(LayoutKind.Auto)]
		private struct LoopedVectorListState
		{
			public CommandList vectorList;
			public int? jumpIndex;
			public CommandList finalVectorList;
			public string markCounterName;
		}

		[StructLayout(LayoutKind.Auto)]
		private struct PostProcessState
		{
			public CommandList commandList;
			public CommandValueReader reader;
			public CommandList dummyList;
			public SPICE3Card card;
			public dvec3 scanControllerOffset;
			public double startWaitDistance;
			public bool resetTileOffset;
			public bool callProcessTrafoList;
		}

		[StructLayout(LayoutKind.Auto)]
		private struct BitmapListState
		{
			public SPICE3Card card;
			public dmat4 transformation;
			public (byte, byte)[] pixelMap;
			public BitmapMarkerProfile bitmapMarkerProfile;
			public int width;
			public int height;
			public double laserPower;
			public double exposureTime;
			public bool usePowerMapping;
			public double powerScale;
			public bool horizontal;
			public dvec2 startBitmap;
			public dvec2 deltaPixel;
			public dvec2 max;
			public bool isMasked;
			public bool constantPower;
			public double[] modulatedExposure;
			public ushort[] modulatedPower;
		}

		[StructLayout(LayoutKind.Auto)]
		private struct BeltSimulationState
		{
			public dmat4 transformation;
			public dvec3 lastCommandedPosition;
			public CommandValueReader commandValueReader;
			public int polyPoints;
			public SPICE3Card card;
			public double markDelay;
			public double polyDelay;
			public double delay;
			public double markSpeed;
			public dvec3 scannerPosition;
			public VectorGraphicLayer layer;
			public Cuboid fieldBox;
			public dvec3? stopPosition;
			public double waitDistance;
			public double pendingWaitDistance;
			public double jumpSpeed;
			public double beltPosition;
			public double controlDelay;
			public dvec3 beltDirection;
			public double padding;
			public double beltSpeed;
		}

		[StructLayout(LayoutKind.Auto)]
		private struct PolylineLoopState
		{
			public int i;
		}

		[StructLayout(LayoutKind.Auto)]
		private struct CommandState
		{
			public OBNELIN.SPICE3.Command command;
		}

		[StructLayout(LayoutKind.Auto)]
		private struct GoToAndTriggerState
		{
			public GoToAndTriggerCommand goToAndTriggerCommand;
			public CommandList list;
		}

		[StructLayout(LayoutKind.Auto)]
		private struct GpioConfigState
		{
			/// <summary>
			/// Records every (port, block, direction) already set; SetBlockDirection receives this
			/// by ref, checks it and adds to it.
			/// </summary>
			public HashSet<(IOPort, int, IODirection)> configuredDirections;
			public GpioConfig config;
		}

		private sealed partial class VectorListCompiler
		{
			internal void SetPen(int penNumber, bool doAppend)
			{
				// Selecting the pen that is already active is a no-op, so repeated calls emit
				// nothing.
				if (this.state.activePenNumber == penNumber)
				{
					return;
				}
				// Pens are resolved once per list and cached in PenIdMap; a pen number missing
				// from the profile's PenSet falls back to the profile's DefaultPen. A separate
				// list id is reserved only outside single-list mode, where the pen list is called
				// rather than inlined.
				if (!this.state.spice3List.PenIdMap.ContainsKey(penNumber))
				{
					IReadOnlyDictionary<int, MarkerPen> penMap = this.state.markerProfile.PenSet.PenMap;
					MarkerPen pen = penMap.ContainsKey(penNumber) ? penMap[penNumber] : this.state.markerProfile.DefaultPen;
					CommandList penList = this.state.card.CreatePenList(pen);
					int? penListId = !this.state.singleListMode ? new int?(this.state.card.GetNewId()) : null;
					this.state.spice3List.PenIdMap.Add(penNumber, (pen, penList, penListId));
				}
				var value = this.state.spice3List.PenIdMap[penNumber];
				MarkerPen cachedPen = value.Item1;
				CommandList cachedPenList = value.Item2;
				int? cachedPenListId = value.Item3;
				// Compiler state is updated even when doAppend is false, so later jumps and marks
				// use this pen's speed, dashed-line and frequency settings.
				this.state.activePen = cachedPen;
				this.state.activePenNumber = penNumber;
				this.state.lastPenNumber = penNumber;
				this.state.resetDashedLine = cachedPen.DashedLine ?? false;
				this.state.card.GetLaserFrequencyLm(cachedPen, out var frequency, out var _);
				this.state.laserFrequency = frequency;
				// A power ramp is requested only when that ramp is not already running and IsPowerSetByRamp
				// reports false for its index (0 for the start ramp, 1 for the end ramp).
				bool startPowerRamp = !this.state.isMainRamping && !this.state.IsPowerSetByRamp(0);
				bool endPowerRamp = !this.state.isSecondaryRamping && !this.state.IsPowerSetByRamp(1);
				this.state.velocityDependentPowerCorrection = this.state.activePen?.VelocityPowerCorrection ?? false;
				this.state.jumpSpeed = this.state.activePen?.JumpSpeed;
				if (doAppend)
				{
					// In single-list mode the cached pen commands are copied inline; otherwise a
					// call to the pen's stored list is appended. In both cases pulse width and
					// power are appended after it.
					if (this.state.singleListMode)
					{
						list.AddRange(cachedPenList);
						this.AppendOpticalPulseWidth(penNumber);
						this.state.card.AppendPower(this.state.activePen, startPowerRamp, endPowerRamp, list);
					}
					else if (cachedPenListId.HasValue)
					{
						var listID = cachedPenListId.Value;
						list.AppendCallList(listID);
						this.AppendOpticalPulseWidth(penNumber);
						this.state.card.AppendPower(this.state.activePen, startPowerRamp, endPowerRamp, list);
					}
				}
			}

			internal void JumpTo(dvec3 location, bool ignoreTransformation)
			{
				// With ignoreTransformation the location goes to the card unchanged, as a plain
				// point.
				Point3D point3D = (ignoreTransformation ? location.ToRPoint3D() : this.Transform(location));
				// The jump is skipped when the target matches the last transformed position
				// according to ArePointsClose, but dashed-line reset and position tracking still happen.
				if (!this.state.lastPositionTransformed.HasValue || !SPICE3Card.ArePointsClose(this.state.lastPositionTransformed.Value, point3D))
				{
					list.AppendJumpAbs(ignoreTransformation ? location.ToRPoint3D() : this.Transform(location));
				}
				// Dashed-line output is re-enabled after the jump whenever the active pen uses
				// dashed lines, with an offset of 0 when the pen gives none.
				if (this.state.resetDashedLine)
				{
					double dashedLineOffset = this.state.activePen?.DashedLineOffset ?? 0.0;
					list.AppendEnableDashedLine(enable: true, dashedLineOffset);
				}
				this.state.lastPositionTransformed = point3D;
			}

			internal void AppendBeamProfile(int penNumber, bool hasLaserOff)
			{
				// Beam profiles are sent only when the laser controller reports the BeamProfile
				// feature.
				if (this.state.card.LaserController?.Features.HasFlag(LaserControllerFeatureType.BeamProfile) == true)
				{
					MarkerPen pen = this.state.spice3List.PenIdMap[penNumber].Item1;
					int? beamProfileId = pen.BeamProfileID;
					int lastBeamProfile = this.state.lastBeamProfile;
					// Skipped only when the pen has an ID equal to the last one sent. A pen
					// without an ID is sent as profile 0 every time, even if 0 was the last value.
					if (beamProfileId.GetValueOrDefault() == lastBeamProfile && beamProfileId.HasValue)
					{
						return;
					}
					ushort value = pen.BeamProfileID ?? 0;
					CommandList list = this.state.card.LaserController.ChangeBeamProfile<CommandList>(value, hasLaserOff);
					this.list.AddRange(list);
					this.state.lastBeamProfile = value;
				}
			}

			/// <summary>
			/// Tracks the last sent width in lastOpticalPulseWidthInNs, scaled by 1000, so repeated
			/// pens do not resend it. For example, 0.05 becomes 50; a later pen with 0.05 is
			/// skipped. Widths below zero and pens with no width set send nothing.
			/// </summary>
			internal void AppendOpticalPulseWidth(int penNumber)
			{
				if (this.state.card.LaserController?.Features.HasFlag(LaserControllerFeatureType.OpticalPulseWidth) != true)
				{
					return;
				}
				MarkerPen pen = this.state.spice3List.PenIdMap[penNumber].Item1;
				double? opticalPulseWidth = pen.OpticalPulseWidth;
				if (!opticalPulseWidth.HasValue || (int)(opticalPulseWidth.Value * 1000.0) == this.state.lastOpticalPulseWidthInNs)
				{
					return;
				}
				if (opticalPulseWidth.Value < 0.0)
				{
					return;
				}
				CommandList value = this.state.card.LaserController.SetOpticalPulseWidth<CommandList>(opticalPulseWidth.Value);
				this.list.AddRange(value);
				this.state.lastOpticalPulseWidthInNs = (ushort)(opticalPulseWidth.Value * 1000.0);
			}
		}

		private sealed class EnhancedCommandListBuilder
		{
			/// <summary>
			/// One entry per command: a single axis flag and the value to send on that axis.
			/// </summary>
			public IList<(Axes, uint)> commandsMap;
			public int head;
			public int delay;

			/// <summary>
			/// Each entry becomes an enhanced command on the configured head with the value shifted
			/// left by 4 (5 becomes 80), followed by a 1000 sleep. A positive delay then appends
			/// laser-off and a sleep of that length.
			/// </summary>
			internal CommandList CreateList()
			{
				CommandList commandList = new CommandList();
				foreach ((Axes, uint) command in commandsMap)
				{
					Axes axes = command.Item1;
					uint value = command.Item2;
					IList<Axes> axesFlags = axes.ExtractAxesFlags();
					// Combined flags are rejected because the bit-number mapping below only works
					// for one flag.
					if (axesFlags.Count > 1)
					{
						throw new ApplicationException("Only a single axis can be given.");
					}
					// Maps the single flag to the card's axis enum by its bit number, so flag
					// value 1 becomes axis 0 and Z (4) axis 2.
					OBNELIN.SPICE3.Axis axis = (OBNELIN.SPICE3.Axis)(int)Math.Round(Math.Log((int)axes, 2));
					commandList.AppendEnhancedCommand(this.head, axis, value << 4);
					commandList.AppendSleep(1000.0);
				}
				if (this.delay > 0)
				{
					commandList.AppendLaserOff();
					commandList.AppendSleep(this.delay);
				}
				return commandList;
			}
		}

		private sealed class HeadCorrectionListBuilder
		{
			public int index;
			public SPICE3Card card;

			/// <summary>
			/// Head 0 always gets the correction index. Head 1 gets it only when it exists and has
			/// more correction files than the index, so an index of 2 needs at least 3 files.
			/// </summary>
			internal CommandList CreateSelectCorrectionList()
			{
				CommandList commandList = new CommandList();
				commandList.AppendSelectHeadCorrection(0, this.index);
				if (this.card.ScanHeads[1] != null && this.card.ScanHeads[1].CorrectionFiles.Length > this.index)
				{
					commandList.AppendSelectHeadCorrection(1, this.index);
				}
				return commandList;
			}

			/// <summary>
			/// The array length comes from the card's scan head format, not from the head. Entries
			/// past the head's own axis count, or past the calibration's bias array, stay 0.
			/// </summary>
			internal double[] GetBias(int head, FieldCalibration calibration)
			{
				int axisCount = ScannerConfig.GetAxisCount(this.card.GetScanHeadFormat());
				double[] bias = new double[axisCount];
				for (int axis = 0; axis < bias.Length; axis++)
				{
					int biasIndex = axis;
					// On a head with a sensor axis and no optical zoom, axis 3 reads calibration
					// bias 4. For example, with four axes and five bias values, bias[3] =
					// calibration.Bias[4].
					if (!this.card.ScanHeads[head].HasOpticalZoom && this.card.ScanHeads[head].HasSensorAxis && axis == 3)
					{
						biasIndex = 4;
					}
					bias[axis] = (axis < this.card.ScanHeads[head].Axes && biasIndex < calibration.Bias.Length) ? calibration.Bias[biasIndex] : 0.0;
				}
				return bias;
			}
		}

		private sealed class StandAloneListState
		{
			public ClientAPI client;
			public SPICE3Card card;
			public StandAloneConfiguration configuration;
			public SystemConfig systemConfig;

			internal void StoreErrorList()
			{
				this.client.List.Store(this.card.ErrorListID);
			}

			internal bool IsBinningPort(PortMapItem portMapItem)
			{
				// Ports are matched by logical name; with no configured port nothing is a binning
				// port.
				return this.configuration.Port != null && portMapItem.LogicalPort.Name == this.configuration.Port.Name;
			}

			internal void ApplySystemConfig()
			{
				this.card.SystemClient.System.SetConfig(this.systemConfig);
			}

			/// <summary>
			/// The card's own arm command is appended first. Connector-specific arm commands follow
			/// only when the laser connector is a BaseLaserDeviceConnector that returns a list.
			/// </summary>
			internal void AppendArmLaser(CommandList commandList, bool doArm)
			{
				commandList.AppendArmLaser(doArm);
				BaseLaserDeviceConnector connector = this.card.LaserController?.Connector as BaseLaserDeviceConnector;
				CommandList armList = connector?.ArmLaser<CommandList>(doArm);
				if (armList != null)
				{
					commandList.AddRange(armList);
				}
			}
		}

		private sealed class SetListState
		{
			public Guid listGuid;
			public SPICE3Card card;
			public CommandList masterList;
			public HashSet<Guid> oldLists;

			internal bool IsOtherList(SPICE3Card.ResetEventHolder holder)
			{
				return holder.ListGuid != this.listGuid;
			}

			/// <summary>
			/// Overwrites any earlier hash for this list GUID and returns the new MD5 of the master
			/// list.
			/// </summary>
			internal string StoreListHash()
			{
				return this.card._listHashMap[this.listGuid] = SPICE3Extensions.Md5Hash(this.masterList);
			}

			/// <summary>
			/// Walks the wrapper tree depth-first, collecting the wrapper's GUID, its single-list
			/// wrapper's GUID if present, and every child copy's GUIDs.
			/// </summary>
			internal void CollectOldLists(SPICE3ListWrapper currentSpice3List)
			{
				this.oldLists.Add(currentSpice3List.Guid);
				if (currentSpice3List.SingleListWrapper != null)
				{
					this.oldLists.Add(currentSpice3List.SingleListWrapper.Guid);
				}
				foreach (SPICE3ListWrapper childList in currentSpice3List.ChildListsCopies)
				{
					this.CollectOldLists(childList);
				}
			}

			/// <summary>
			/// Each command is appended and then moved to index, so the second insert lands before
			/// the first. Tracing [A, B] with index 1 gives [A, S, B] and then [A, J, S, B]: the
			/// reset jump speed J precedes the MOTF stop S.
			/// </summary>
			internal void InsertMotfStop(CommandList commandList, int index)
			{
				commandList.AppendStopMotf(0.0, 0.0);
				commandList.Insert(index, commandList.Last());
				commandList.RemoveAt(commandList.Count - 1);
				commandList.AppendJumpSpeed(this.card.Wrapper.MotfProfile.ResetSpeed);
				commandList.Insert(index, commandList.Last());
				commandList.RemoveAt(commandList.Count - 1);
			}
		}

		private sealed class ScannerMonitoringState
		{
			public SPICE3Card card;
			public SystemConfig config;
			public ScannerMonitoring scannerMonitoring;

			internal void ApplySystemConfig()
			{
				this.card.SystemClient.System.SetConfig(this.config);
			}

			internal ScannerMonitoringConfig CreateMonitoringConfig()
			{
				// Errors do not stop the card, because ContinueOnError is always set; enable,
				// period and error threshold come from the scanner monitoring profile.
				ScannerMonitoringConfig monitoringConfig = new ScannerMonitoringConfig
				{
					ContinueOnError = true,
					Enabled = this.scannerMonitoring.Enabled,
					MinConsecutiveErrors = this.scannerMonitoring.MinConsecutiveErrors,
					Period = this.scannerMonitoring.Period
				};
				// Legacy mode uses fixed command, mask and good values, monitors the Y axis of
				// each present head and turns ping-pong off. Otherwise both value sets come from
				// the profile, axes come from GetAxes, and ping-pong is on.
				if (this.scannerMonitoring.Legacy)
				{
					monitoringConfig.Command = 20480u;
					monitoringConfig.Mask = 933424u;
					monitoringConfig.GoodValue = 925200u;
					monitoringConfig.ScanHeadAxes[0] = this.card.ScanHeads[0] != null ? OBNELIN.SPICE3.Axes.Y : default(OBNELIN.SPICE3.Axes);
					monitoringConfig.ScanHeadAxes[1] = this.card.ScanHeads[1] != null ? OBNELIN.SPICE3.Axes.Y : default(OBNELIN.SPICE3.Axes);
					monitoringConfig.UsePingPong = false;
				}
				else
				{
					monitoringConfig.Command = this.scannerMonitoring.Command;
					monitoringConfig.Mask = this.scannerMonitoring.Mask;
					monitoringConfig.GoodValue = this.scannerMonitoring.GoodValue;
					monitoringConfig.Command1 = this.scannerMonitoring.Command1;
					monitoringConfig.Mask1 = this.scannerMonitoring.Mask1;
					monitoringConfig.GoodValue1 = this.scannerMonitoring.GoodValue1;
					monitoringConfig.ScanHeadAxes[0] = this.card.GetAxes(0);
					monitoringConfig.ScanHeadAxes[1] = this.card.GetAxes(1);
					monitoringConfig.UsePingPong = true;
				}
				return monitoringConfig;
			}
		}

		private sealed class PortBlockDirectionState
		{
			public PortConfig portConfig;
			public PortDirection direction;
			public IOPort port;

			/// <summary>
			/// Writes the block's direction into the port config, then fails if the same port and
			/// block was already recorded with the other direction. Repeating the same direction is
			/// accepted, since the set ignores duplicates.
			/// </summary>
			internal void SetBlockDirection(int block, ref SPICE3Card.GpioConfigState c)
			{
				this.portConfig.Directions[block] = this.direction == PortDirection.Output ? IODirection.Output : IODirection.Input;
				if (c.configuredDirections.Any(x => x.Item1 == this.port && x.Item2 == block && x.Item3 != this.portConfig.Directions[block]))
				{
					throw new ApplicationException(string.Format("Cannot set direction for port mapping.\nDirections (in/out) for {0} must be identical for the lower and the upper 8 pins.", this.port));
				}
				c.configuredDirections.Add((this.port, block, this.portConfig.Directions[block]));
			}
		}
	}
}
