/*
 * Builds the SP-ICE-3 command lists that the card runs: content lists that each register under
 * their own Guid in _masterListMap, one-pin GPIO toggles for mark-in-progress and
 * execution-in-progress, bitmap scan lines with optional MOTF head and tail lists, and a full pen
 * parameter list. CreateContentList runs its generator at once and enqueues the result, so MIP and
 * EIP child lists carry their GPIO command before AddToParentList links them. Bitmap lines share a
 * BitmapListState that GetScanLine, GetPixel and ApplyScanLineModulation read and update. IPG
 * parallel-port commands are sent as power words and use the card-wide _ippToggle, which
 * alternates on every byte across lists.
 */
#nullable enable
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.MarkerPlugin.IOPorts;
using OBNELIN.MarkerPlugin.IPG_Parallel_Port_Interface;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.ClientLib;
using OBNELIN.SPICE3.Utils;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using LaserOutputMode = OBNELIN.Marker.Profile.Model.LaserOutputMode;
using System.IO.Compression;
using SkyWritingMode = OBNELIN.Marker.Common.SkyWritingMode;

namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3
{
    internal partial class SPICE3Card : BaseSPICE3Device
    {
        /// <summary>
        /// Does nothing unless a transformation sync task exists. It resets the sync variable on
        /// the card first and only then wakes a thread waiting in list-idle sync, so the woken
        /// thread sees the reset state.
        /// </summary>
        public void OnProcessTransformationCleared()
        {
            if(_trafoSyncTask == null)
                return;

            SystemClient!.Variables.Signal.Reset(_trafoSyncVariable);

            if(_isWaitingForListIdleSync)
                _trafoSyncIdle.Set();
        }

        /// <summary>
        /// Returns Guid.Empty when MIP is disabled or when the pin is switched directly, and
        /// returns the child list's Guid only when a parent list was given. Callers can tell the
        /// two cases apart by that value.
        /// </summary>
        public override Guid PrepareMarkInProgress(bool isActive, Guid? parentListGuid)
        {
            if(!MarkInProgressEnabled)
                return Guid.Empty;

            if(parentListGuid is Guid parentList)
            {
                // add child list
                var mipList = CreateContentList(null, () =>
                {
                    var cmd = new CommandList();
                    AppendMarkInProgress(cmd, isActive);
                    return cmd;
                });
                
                AddToParentList(mipList, parentListGuid);
                return mipList.Guid;
            }
            else
            {
                // toggle MIP outside master list
                SetMarkInProgress(isActive);
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Same pattern as PrepareMarkInProgress, but for the EIP pin and its enable flag.
        /// </summary>
        public override Guid PrepareExecutionInProgress(bool isActive, Guid? parentListGuid)
        {
            if(!ExecutionInProgressEnabled)
                return Guid.Empty;

            if(parentListGuid is Guid parentList)
            {
                // add child list
                var eipList = CreateContentList(null, () =>
                {
                    var cmd = new CommandList();
                    AppendExecutionInProgress(cmd, isActive);
                    return cmd;
                });

                AddToParentList(eipList, parentListGuid);
                return eipList.Guid;
            }
            else
            {
                // set EIP outside master list
                SetExecutionInProgress(isActive);
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Deletes every list ID stored on the card. The client is released in finally, so it is
        /// handed back even if a delete throws part way through.
        /// </summary>
        public override void ClearLists()
        {
            var client = GetClient();
            try
            {
                var ids = client.List.GetStoredListIDs();
                foreach(var id in ids)
                {
                    client.List.Delete(id, true);
                }
            }
            finally
            {
                ReleaseClient(client);
            }
        }

        /// <summary>
        /// Each new wrapper becomes its own master entry, with an empty bag and a queue whose first
        /// item is the wrapper itself. The content is marked for upload through SetContent, and
        /// single-list mode plus the card's evaluation lead time are copied in.
        /// </summary>
        internal override SPICE3ListWrapper CreateContentList(IOPortCondition? condition, Func<CommandList>? contentListGeneratorDelegate)
        {
            var contentList = new SPICE3ListWrapper
            {
                SingleListMode = true,
                EvaluationLeadTime = EvaluationLeadTime
            };
            // With no generator, an empty command list is still wrapped, so the condition handling
            // is applied either way.
            var content = contentListGeneratorDelegate?.Invoke() ?? new CommandList();
            content.WrapContentWithCondition(condition, true, IOController!, EvaluationLeadTime);
            contentList.Content = (content, null);
            contentList.SetContent = true;

            // TryAdd leaves an existing entry untouched, and the indexer then enqueues into
            // whichever entry is stored under this Guid.
            _masterListMap.TryAdd(contentList.Guid, (contentList, new ConcurrentQueue<SPICE3ListWrapper>(), new ConcurrentBag<SPICE3ListWrapper>()));
            _masterListMap[contentList.Guid].Queue.Enqueue(contentList);

            return contentList;
        }

        /// <summary>
        /// Emits one absolute bitmap or point-and-shoot line per scan line, starting at
        /// beginScanLine and stopping after scanlineCount lines or at the bitmap's end.
        /// scanLineMotfDistanceMap is keyed by the count of emitted lines (0 is the first line
        /// emitted), not by the absolute scan-line index.
        /// </summary>
        private void AppendBitmapCommands(BitmapHolder bitmapHolder, BitmapMarkerProfile bitmapMarkerProfile, CommandList list,
            IDictionary<int, (double? DecelerationDistance, GlmSharp.dvec3? StopMotfPosition)> scanLineMotfDistanceMap, int beginScanLine, int scanlineCount, GlmSharp.dmat4 modelmatirx,
            double laserPower, double? jumpSpeed, Guid? parentListGuid)
        {
            var transformation = modelmatirx;
            var bitmap = bitmapHolder.Bitmap;

            // Scale the bitmap so that it fits into the resolution.
            var profileResolution = bitmapMarkerProfile.Resolution;
            // max is half the bitmap extent. For example, a 100 px wide bitmap at resolution 100
            // and scale 1 gives 100 / (2 * 100 * 1) = 0.5, times _inchToUm.
            var bitmapscale = Marker.VectorGraphicElement.Utils.GetScaleAbs(modelmatirx);

            // maximum extent of scaling to fit bitmap into given resolution in um
            var max = (new GlmSharp.dvec2(bitmap.Width, bitmap.Height) / (2.0 * profileResolution * bitmapscale)) * _inchToUm;

            var modulatedPower = new ushort[1];
            double[]? modulatedExposure = null;

            var height = bitmap.Height;
            var width = bitmap.Width;

            // Calculate the delta distance for one pixel.
            // May be negative (i.e. changes sign of max).
            var deltaPixel = new GlmSharp.dvec2(width > 1 ? (2.0 * max.x / (width - 1)) : 0.0,
                                                 height > 1 ? (2.0 * max.y / (height - 1)) : 0.0);

            // Calculate the start position and direction. Note that landmarks for "First Pixel" and "Last Pixel"
            // were already considered when creating the BitmapMarkerProfile. So we do not need to consider additional
            // offsets and can limit ourselves to determine the direction.
            var startBitmap = -max + (beginScanLine * deltaPixel);

            // Only the Up and Left directions mirror the geometry. Right and Down keep it, and any
            // other value is rejected by the next switch.
            switch (bitmapMarkerProfile.ScanDirection)
            {
                case ScanDirection.TopLeftDown:
                    break; // ok

                case ScanDirection.TopLeftUp:
                    // change direction of scan y-axis: mirror at x-axis.
                    deltaPixel = deltaPixel * new GlmSharp.dvec2(1.0, -1.0);
                    startBitmap = startBitmap * new GlmSharp.dvec2(1.0, -1.0);
                    break;

                case ScanDirection.TopLeftLeft:
                    // change direction of scan x-axis: mirror at y-axis.
                    deltaPixel = deltaPixel * new GlmSharp.dvec2(-1.0, 1.0);
                    startBitmap = startBitmap * new GlmSharp.dvec2(-1.0, 1.0);
                    break;
            }

            var exposureTime = bitmapMarkerProfile.ExposureTime;
            var constantPower = bitmapMarkerProfile.BitmapMode == BitmapMode.PointAndShoot
                && bitmapMarkerProfile.PointAndShootModulation == ModulationType.ConstantPower;

            // Only red and alpha are kept per pixel. One fully red (255) pixel is enough to set
            // isMasked.
            var pixelMap = bitmap.Pixels.Select(x => (Red: x.Red, Alpha: x.Alpha)).ToArray();
            var isMasked = pixelMap.Any(x => x.Red == byte.MaxValue);
            var powerScale = bitmapMarkerProfile.MaxScale - bitmapMarkerProfile.MinScale;
            var usePowerMapping = IsPowerMappingEnabled(bitmapMarkerProfile, pixelMap);

            // Create a line array for either horizontal or vertical modulation.
            (byte Power, byte alpha)[] line;

            // Converts the fraction to a 16-bit power with truncation; for example, 0.5 becomes
            // 32767.
            ushort defaultLaserPower = (ushort)(laserPower * ushort.MaxValue);
            int loopCount;
            bool horizontal;
            bool reverse = false;

            // Down and Up walk rows (loopCount = height, line length = width), while Right and
            // Left walk columns. Up and Left also set reverse, which changes how the scan-line
            // index runs.
            switch (bitmapMarkerProfile.ScanDirection)
            {
                case ScanDirection.TopLeftUp:
                    reverse = true;
                    goto case ScanDirection.TopLeftDown;
                case ScanDirection.TopLeftDown:
                    {
                        loopCount = height;

                        horizontal = true;
                        if (constantPower)
                        {
                            modulatedExposure = new double[bitmap.Width];
                        }
                        else
                        {
                            modulatedPower = new ushort[bitmap.Width];
                        }
                        line = new (byte Power, byte alpha)[bitmap.Width];
                        break;
                    }
                case ScanDirection.TopLeftLeft:
                    reverse = true;
                    goto case ScanDirection.TopLeftRight;
                case ScanDirection.TopLeftRight:
                    {
                        loopCount = width;

                        horizontal = false;
                        if (constantPower)
                        {
                            modulatedExposure = new double[bitmap.Height];
                        }
                        else
                        {
                            modulatedPower = new ushort[bitmap.Height];
                        }
                        line = new (byte Power, byte alpha)[bitmap.Height];
                        break;
                    }
                default:
                    throw new ArgumentException("Unknown scan direction");
            }

            var ctx = new BitmapListState
            {
                card = this, transformation = transformation, pixelMap = pixelMap, bitmapMarkerProfile = bitmapMarkerProfile,
                width = width, height = height, laserPower = laserPower, exposureTime = exposureTime,
                usePowerMapping = usePowerMapping, powerScale = powerScale, horizontal = horizontal,
                startBitmap = startBitmap, deltaPixel = deltaPixel, max = max, isMasked = isMasked, constantPower = constantPower
            };

            // The pre-decrement loop runs loopCount - beginScanLine times at most. For example,
            // with loopCount 10 and beginScanLine 3, remainingLines takes the values 6 down to 0.
            int i = 0;
            int remainingLines = loopCount - beginScanLine;
            while (--remainingLines >= 0)
            {
                CommandList? motfList = null;
                if(scanLineMotfDistanceMap.TryGetValue(i, out (double? DecelerationDistance, GlmSharp.dvec3? StopMotfPosition) scanLineMotfDistance))
                {
                    // Copies trigger condition and axes target from the profile. A missing
                    // deceleration distance becomes 0, and the stop position falls back from the
                    // map entry to the profile, throwing if both are null.
                    var motfParameters = new MarkOnTheFlyTriggerProfile
                    {
                        TriggerCondition = bitmapMarkerProfile.MotfTriggerProfile.TriggerCondition,
                        StopMotfAxesTarget = bitmapMarkerProfile.MotfTriggerProfile.StopMotfAxesTarget,
                        Distance = scanLineMotfDistance.DecelerationDistance.GetValueOrDefault(),
                        StopMotfPosition = scanLineMotfDistance.StopMotfPosition
                        ?? bitmapMarkerProfile.MotfTriggerProfile.StopMotfPosition
                        ?? throw new ArgumentException("Undefined StopMotfPosition")
                    };
                    
                    // The head list and the transformation shift are applied only when a
                    // deceleration distance exists. For every emitted line after the first, the
                    // jump speed is appended again after the head list.
                    if(scanLineMotfDistanceMap[i].DecelerationDistance is not null)
                    {
                        // only add MOTF encoder if there is something to trigger
                        var motfHeadList = CreateMotfHeadList(motfParameters, false, parentListGuid, false, out var motfHeadShiftDistance);
                        list.AddRange(motfHeadList);
                        
                        if(i != 0 && jumpSpeed is not null)
                            list.AppendJumpSpeed(jumpSpeed!.Value);
                        
                        // adjust transformation matrix
                        if(Math.Abs(motfHeadShiftDistance) > _delta)
                        {
                            // need to rotate shift distance vector to correspond to the marking direction
                            var scanAngleRad = MotfProfile.PrimaryMotfDecoder!.Direction.Azimuth + Math.PI;
                            // Maps the angle into [0, 2pi) even when % returns a negative
                            // remainder; for example, -pi/2 becomes 3pi/2.
                            scanAngleRad = ((scanAngleRad % (2 * Math.PI)) + (2 * Math.PI)) % (2 * Math.PI);
                            var headAngleRad = 0.0;
                            // The shift is always computed from modelmatirx, not from the already
                            // shifted matrix, so it does not build up across lines. The shifted
                            // matrix does carry over to later lines until it is set again.
                            var scanRelocation = modelmatirx.Column3.xy.Rotated(-scanAngleRad) - new GlmSharp.dvec2(motfHeadShiftDistance, 0);
                            var xy = scanRelocation.Rotated(scanAngleRad + headAngleRad);
                            transformation.Column3 = new(xy, modelmatirx.Column3.z, modelmatirx.Column3.w);
                        }
                    }
                    // A tail list is built only when the map entry itself has a stop position, not
                    // when only the profile fallback supplies one. It is appended after this
                    // line's marking.
                    motfList = scanLineMotfDistance.StopMotfPosition is null ? null : CreateMotfTailList(motfParameters);
                }

                // Without reverse, the index counts down; with reverse, it counts up. With
                // loopCount 10 and beginScanLine 3, that gives 6..0 and 3..9 respectively.
                var scanLine = reverse
                    ? loopCount - 1 - remainingLines
                    : remainingLines;

                // In bidirectional mode, odd scan lines are marked backwards: GetScanLine gets the
                // flag and the pixels are read in reverse order.
                var bidirectional = bitmapMarkerProfile.Bidirectional
                    && (scanLine % 2) != 0;

                // The possibly MOTF-shifted matrix must be in ctx before GetScanLine computes
                // start and end.
                ctx.transformation = transformation;
                GetScanLine(i, out var start, out var end, bidirectional, ref ctx);

                // Next line...
                for (int j = 0; j < line.Length; ++j)
                {
                    var index = bidirectional ? (line.Length - 1 - j) : j;
                    line[j] = GetPixel(index, scanLine, ref ctx);
                }

                // ApplyScanLineModulation fills the modulation arrays in ctx and may move start
                // and end. A false result skips this line but still lets the MOTF tail follow.
                if (ApplyScanLineModulation(line, ref start, ref end, ref ctx))
                {
                    // Either StepAndRepeat creates abs. list for jumps or MOTF...
                    if (bitmapMarkerProfile.BitmapMode == BitmapMode.Bitmap)
                    {
                        // Bitmap mode varies power per pixel. Point-and-shoot either varies
                        // exposure at the fixed default power (constant power) or varies power at
                        // the fixed exposure time.
                        list.AppendBitmapLineAbs(start, end, ctx.modulatedPower, PowerChannels.Channel1);
                    }
                    else
                    {
                        if (constantPower)
                        {
                            list.AppendPointAndShootLineAbs(start, end, ctx.modulatedExposure!, defaultLaserPower, PowerChannels.Channel1);
                        }
                        else
                        {
                            list.AppendPointAndShootLineAbs(start, end, exposureTime, ctx.modulatedPower, PowerChannels.Channel1);
                        }
                    }
                }
                // else just don't mark this line, e.g. because the line contains values < MinScale only

                if(motfList is not null)
                {
                    list.AddRange(motfList);
                }

                // Stops once scanlineCount lines are handled, after any MOTF tail for the last
                // line has been added.
                if (++i >= scanlineCount)
                    return;
            }
        }

     

        #region Command List Content Generation Helpers

        private void AppendMarkInProgress(CommandList commands, bool isActive)
        {
            // Builds a one-bit mask for the configured MIP pin; for example, pin 3 gives 0x8. Set
            // or Clear is applied on that pin's port.
            uint mask = 1u << IOController!.SpecialFunctions.Mip.Pin;
            var pinAction = isActive ? PinAction.Set : PinAction.Clear;
            commands.AppendGpioValue(IOController!.SpecialFunctions.Mip.Port, pinAction, mask);
        }

        private void AppendExecutionInProgress(CommandList commands, bool isActive)
        {
            uint mask = 1u << IOController!.SpecialFunctions.Eip.Pin;
            var pinAction = isActive ? PinAction.Set : PinAction.Clear;
            commands.AppendGpioValue(IOController!.SpecialFunctions.Eip.Port, pinAction, mask);
        }

        private void AppendTraceLabel(CommandList commands, int value)
        {
            commands.AppendTraceLabel(value);
        }

        /// <summary>
        /// Builds the pen's parameter list in a fixed order. Nullable settings are emitted only
        /// when present, while the enable switches (variable jump delay, variable poly delay, sky
        /// writing, velocity correction, dashed line, wobble) are always emitted. Settings read
        /// with .Value or a direct cast are required and throw when null.
        /// </summary>
        private CommandList CreatePenList(MarkerPen pen)
        {
            var commands = new CommandList();

            // The optical pulse width goes through the IPG parallel-port sequence, only when the
            // pen has an index and the laser controller reports the OPM interface.
            if (pen.OpticalPulseWidthIndex is not null && LaserController is not null
              && LaserController.Features.HasFlag(LaserControllerFeatureType.Ipg_opm_interface))
            {
                // Set IPG optical pulse width
                byte cmd = 0x6;
                byte[] param = new byte[4] { (byte)pen.OpticalPulseWidthIndex, 0, 0, 0 };
                AppendIPGParallelPortInterfaceCommand(commands, cmd, param);
            }

            // Set velocity.
            if (pen.JumpSpeed is not null)
                commands.AppendJumpSpeed(pen.JumpSpeed.Value);

            // Set jump delay.
            if(pen.JumpDelay is not null)
                commands.AppendJumpDelay(pen.JumpDelay.Value);

            // Variable jump delay
            var variableJumpDelay = pen.VariableJumpDelay is not null && pen.VariableJumpDelay.Value;
            // The enable flag is sent even when false. The minimum delay and length limit only
            // follow when it is true.
            commands.AppendEnableVariableJumpDelay(variableJumpDelay);
            if(variableJumpDelay)
            {
                if(pen.MinJumpDelay is not null)
                {
                    var minJumpDelay = (double)pen.MinJumpDelay;
                    commands.AppendMinimumJumpDelay(minJumpDelay);
                }
                if(pen.JumpLengthLimit is not null)
                {
                    var jumpLengthLimit = (double)pen.JumpLengthLimit;
                    commands.AppendJumpLengthLimit(jumpLengthLimit);
                }
            }

            // Mark velocity
            if(pen.MarkSpeed != null)
                commands.AppendMarkSpeed(pen.MarkSpeed.Value);

            // Mark delay
            if(pen.MarkDelay != null)
                commands.AppendMarkDelay(pen.MarkDelay.Value);

            commands.AppendEnableVariablePolyDelay(pen.VariablePolyDelay ?? false);

            // Poly Delay
            if (pen.PolyDelay != null)
                commands.AppendPolyDelay(pen.PolyDelay.Value);

            // Sky Writing Mode
            var skyWritingMode = pen.SkyWritingMode != null && pen.SkyWritingMode.Value != SkyWritingMode.Off;
            // Always sends a mode, Off when the pen has none; the detailed sky-writing values
            // follow only for an active mode.
            commands.AppendSkyWritingMode((OBNELIN.SPICE3.SkyWritingMode)(pen.SkyWritingMode ?? SkyWritingMode.Off));
            if(skyWritingMode)
            {
                // Sky Writing Minimum Crop on Hatch
                if(pen.SkyWritingMinCoH is not null)
                    commands.AppendSkyWritingMinCoH(pen.SkyWritingMinCoH.Value);

                // Sky Writing Deceleration Delay
                if(pen.SkyWritingDecelerationDelay is not null)
                    commands.AppendSkyWritingDecelerationDelay(pen.SkyWritingDecelerationDelay.Value);

                // Sky Writing Acceleration Delay
                if(pen.SkyWritingAccelerationDelay is not null)
                    commands.AppendSkyWritingAccelerationDelay(pen.SkyWritingAccelerationDelay.Value);

                // Sky Writing Extension Time
                if(pen.SkyWritingExtensionTime is not null)
                    commands.AppendSkyWritingExtensionTime(pen.SkyWritingExtensionTime.Value);

                // Sky Writing Merged Extensions Max CoH (depends on firmware version)
                if(pen.SkyWritingMergedExtensionsMaxCoH is not null)
                {
                    // On older firmware, a zero value is silently skipped and a non-zero value
                    // throws. Newer firmware receives the value as is.
                    if(_firmwareVersion! < _minVersionSkyWritingMerge)
                    {
                        if(pen.SkyWritingMergedExtensionsMaxCoH.Value != 0)
                            throw new System.NotSupportedException($"SkyWritingMergedExtensionsMaxCoH is only support by SP-ICE-3 v{_minVersionSkyWritingMerge} or higher.");
                    }
                    else
                    {
                        commands.AppendSkyWritingMergedExtensionsMaxCoH(pen.SkyWritingMergedExtensionsMaxCoH.Value);
                    }
                }

                // Sky Writing Laser On Delay
                if(pen.SkyWritingLaserOnDelay is not null)
                {
                    // Sky-writing laser delays are the pen value plus the laser profile's delay.
                    // For example, 5 plus an on-delay of 2 gives 7.
                    var skyWritingLaserOnDelay = (double)pen.SkyWritingLaserOnDelay;
                    if(LaserController is not null)
                        skyWritingLaserOnDelay += LaserController.LaserProfile.OnDelay;

                    commands.AppendSkyWritingLaserOnDelay(skyWritingLaserOnDelay);
                }

                // Sky Writing Laser Off Delay
                if(pen.SkyWritingLaserOffDelay is not null)
                {
                    var skyWritingLaserOffDelay = (double)pen.SkyWritingLaserOffDelay;
                    if(LaserController is not null)
                        skyWritingLaserOffDelay += LaserController.LaserProfile.OffDelay;

                    commands.AppendSkyWritingLaserOffDelay(skyWritingLaserOffDelay);
                }
            }

            // Optical delays and other timings
            GetLaserFrequencyLm(pen, out var frequency, out var lmWidth);
            commands.AppendLmFrequency(frequency);
            commands.AppendLmWidth(lmWidth);

            // The laser on/off delays combine the pen and the laser profile the same way as the
            // sky-writing delays.
            double laserOnDelay = (double)pen.LaserOnDelay;
            if(LaserController is not null)
                laserOnDelay += LaserController.LaserProfile.OnDelay;
            commands.AppendLaserOnDelay(laserOnDelay);

            double laserOffDelay = (double)pen.LaserOffDelay;
            if(LaserController is not null)
                laserOffDelay += LaserController.LaserProfile.OffDelay;
            commands.AppendLaserOffDelay(laserOffDelay);

            commands.AppendEnableVelocityCorrection(pen.VelocityPowerCorrection!.Value, PowerChannels.All);

            // Dashed line
            var dashedLine = pen.DashedLine!.Value;
            // The pattern is sent only when dashing is on. The enable command always follows, with
            // a missing offset sent as 0.
            if(dashedLine)
            {
                var pattern = pen.DashedLinePattern!.ToList();
                commands.AppendDashedLinePattern(pattern);
            }
            double dashedLineOffset = pen.DashedLineOffset.GetValueOrDefault();
            commands.AppendEnableDashedLine(dashedLine, dashedLineOffset);

            // Zoom speed and factor are required pen values only on 4D heads.
            if(Is4D)
            {
                // Magnification
                commands.AppendMagnificationSpeed((double)pen.ZoomSpeed!);
                commands.AppendMagnificationAbs(pen.ZoomFactor!.Value, pen.ZoomAsync!.Value);
            }

            var wobbleAmplitude = pen.WobbleAmplitude!.Value.ToRPoint2D();
            var wobbleFrequency = pen.WobbleFrequency!.Value.ToRPoint2D();

            // Each mode maps the pen's amplitude, frequency and phase onto the card's wobble
            // commands. Several modes use only the X components, and Off sends nothing before
            // wobble is disabled below.
            switch(pen.WobbleMode)
            {
                case WobbleMode.Circle:
                    // A negative X amplitude is turned into an amplitude pair (X, -X) with phase
                    // (0, pi/2); for example, -0.2 gives (-0.2, 0.2).
                    if (wobbleAmplitude.X >= 0)
                    {
                        commands.AppendWobbleCircle(wobbleAmplitude.X, wobbleFrequency.X);
                    }
                    else
                    {
                        commands.AppendWobbleAmplitude(new Point2D(wobbleAmplitude.X, -wobbleAmplitude.X));
                        commands.AppendWobbleFrequency(new Point2D(wobbleFrequency.X, wobbleFrequency.X));
                        // Circle spirals in opposite direction for X/Y-phase = Pi/2
                        commands.AppendWobblePhase(new Point2D(0.0, Math.PI / 2));
                    }
                    break;
                case WobbleMode.Eight:
                    commands.AppendWobbleEight(wobbleAmplitude, wobbleFrequency.X);
                    break;
                case WobbleMode.OneDimensionalSpeed:
                    commands.AppendWobbleAmplitude(wobbleAmplitude);
                    // The X frequency is doubled against Y; for example, 100 gives (200, 100).
                    commands.AppendWobbleFrequency(new Point2D(2.0 * wobbleFrequency.X, wobbleFrequency.X));
                    commands.AppendWobblePhase(new Point2D(0, 0));
                    break;
                case WobbleMode.XY:
                    commands.AppendWobbleAmplitude(wobbleAmplitude);
                    commands.AppendWobbleFrequency(wobbleFrequency);
                    commands.AppendWobblePhase(pen.WobblePhase!.Value.ToRPoint2D());
                    break;
                case WobbleMode.Y:
                    // Only the X components of amplitude, frequency and phase are used, and they
                    // are moved onto the Y axis.
                    commands.AppendWobbleAmplitude(new Point2D(0, wobbleAmplitude.X));
                    commands.AppendWobbleFrequency(new Point2D(0, wobbleFrequency.X));
                    commands.AppendWobblePhase(new Point2D(0, pen.WobblePhase!.Value.x));
                    break;
                case WobbleMode.Speed:
                    commands.AppendWobbleAmplitude(wobbleAmplitude);
                    commands.AppendWobbleFrequency(new Point2D(wobbleFrequency.X, wobbleFrequency.X));
                    // Circle spirals in y-direction for X/Y-phase = Pi/2
                    commands.AppendWobblePhase(new Point2D(0, Math.PI / 2));
                    break;
                case WobbleMode.Off:
                    break;
                default:
                    throw new ArgumentException($"Unknown wobble mode: {pen.WobbleMode}");
            }

            var wobbleOn = pen.WobbleMode != WobbleMode.Off;
            commands.AppendEnableWobble(wobbleOn);

            // Waveform Mode
            if(LaserController is not null && LaserController.Features.HasFlag(LaserControllerFeatureType.Urban4))
            {
                // The waveform index is written into the output port starting at bit 8; for
                // example, 3 gives 0x300. Write is used here rather than Set or Clear.
                uint value = ((uint)pen.Waveform!.Value) << 8;
                commands.AppendGpioValue((IOPort)IOPortMap.Output, PinAction.Write, value);
            }

            // Laser Output Mode
            if(LaserController is not null && LaserController.Features.HasFlag(LaserControllerFeatureType.L2LaserSpi))
            {
                // The output mode value is placed starting at bit 26 of the SPI word.
                uint value = ((uint)pen.LaserOutputMode!.Value) << 26;
                commands.AppendSpiWrite((int)L2SpiBitDepth.High, value);
            }

            // Simmer power (only if target is defined)
            if(LaserController is not null && LaserController.LaserProfile.SimmerPowerTarget != OBNELIN.Marker.Profile.Model.PowerTarget.None)
            {
                // Simmer power is the secondary power fraction scaled to 16 bits with truncation.
                // When simmer runs only while marking, the list switches the laser off and sleeps
                // for the activation delay.
                var scale = (pen.SecondaryPower!.Value * 65535);
                var secondaryPower = (ushort)scale;
                commands.AppendSimmerPower(secondaryPower);
                if(LaserController.LaserProfile.SimmerOnlyWhileMarking && LaserController.LaserProfile.SimmerActivationDelay > 0)
                {
                    var simmerDelay = LaserController.LaserProfile.SimmerActivationDelay;
                    commands.AppendLaserOff();
                    commands.AppendSleep(simmerDelay);
                }
            }

            return commands;
        }

        // Ensure that the LM width, Frequency is calculated as specified in the laser card manual
        // If we use 3rd party laser card, this calculaton has to be based on it's manual.
        private void GetLaserFrequencyLm(MarkerPen pen, out double frequency, out double lmWidth)
        {
            frequency = pen.LaserFrequency!.Value;
            lmWidth = pen.LmWidth!.Value;

            // Special settings when using an IPG controller...
            if (LaserController is not null)
            {
                switch (LaserController.LaserProfile.OutputMode)
                {
                    // Sky-writing output defers to the pen: CW pens take the CW settings and all
                    // others take the modulated settings.
                    case LaserOutputMode.SkyWriting:
                        {
                            if (pen.LaserOutputMode == OBNELIN.Marker.Common.LaserOutputMode.CW)
                                goto case LaserOutputMode.CW;
                            goto case LaserOutputMode.Modulated;
                        }

                    case LaserOutputMode.Modulated:
                        {
                            // LmWidth: pulse width calc according pulse energy control mode (fixed, percental, desired energy)
                            lmWidth = LaserController.LaserProfile.LmWidthMode switch
                            {
                                LmWidthDefinition.Manual => LaserController.LaserProfile.LmWidth,
                                LmWidthDefinition.PercentageModulation => (1.0 / frequency) * LaserController.LaserProfile.MaxDutyCycle,
                                _ => (double)pen.LmWidth!.Value
                            };
                            break;
                        }

                    case LaserOutputMode.CW:
                        {
                            // Frequency: IPG desired value
                            // LmWidth: maximum duty cycle
                            frequency = _cwFrequency;
                            lmWidth = 10.0;
                            break;
                        }
                    default:
                        {
                            throw new ArgumentException($"Unknown output mode");
                        }
                }
                // else: Just use whatever is set in the mark-profile...
            }
        }

        /// <summary>
        /// Sends one command frame through the power output. Calibration, correction and scale are
        /// saved and switched off (scale 1.0) so the power words that carry the bytes are not
        /// altered. Output bit 21 is set around the frame, and the saved settings are restored in
        /// reverse order afterwards.
        /// </summary>
        private void AppendIPGParallelPortInterfaceCommand(CommandList list, byte cmd, byte[] param)
        {
            var powerCalibrationUsed = LaserController!.LaserProfile.EnablePowerCalibration;
            var powerCorrectionUsed = LaserController!.LaserProfile.EnablePowerCorrection;
            var sp3PowerScale = LaserController!.LaserProfile.PowerScale;

            list.AppendEnablePowerCalibration(false, PowerChannels.Channel1);
            list.AppendEnablePowerCorrection(false, PowerChannels.Channel1);
            list.AppendPowerScale(1.0, PowerChannels.Channel1);
            list.AppendGpioValue((IOPort)IOPortMap.Output, PinAction.Set, 1u << 21);
            // Waits the profile's power-change setup time plus 10 before the first byte and again
            // after bit 21 is cleared.
            list.AppendSleep(LaserController!.LaserProfile.PowerChangeSetup + 10);

            // Generic IPG command:    [0xA5, cmd, param_LSB, param_byte2, param_byte3, param_MSB]
            // We sometimes don't need to specify all params. We always need to append 4 params...
            AppendValue(list, 0xA5);
            AppendValue(list, cmd);
            AppendValue(list, param[0]);
            AppendValue(list, param[1]);
            AppendValue(list, param[2]);
            AppendValue(list, param[3]);
            list.AppendSleep(10);

            list.AppendGpioValue((IOPort)IOPortMap.Output, PinAction.Clear, 1u << 21);
            list.AppendSleep(LaserController!.LaserProfile.PowerChangeSetup + 10);
            list.AppendPowerScale(sp3PowerScale, PowerChannels.Channel1);
            list.AppendEnablePowerCorrection(powerCorrectionUsed, PowerChannels.Channel1);
            list.AppendEnablePowerCalibration(powerCalibrationUsed, PowerChannels.Channel1);
        }

        /// <summary>
        /// Puts the byte in the high half and the toggle in the low bit; for example, payload 0x06
        /// with toggle 1 gives 0x0601. _ippToggle is card state, so the alternation continues
        /// across commands and lists, and a full six-byte frame leaves it at its starting value.
        /// </summary>
        private void AppendValue(CommandList list, byte payload)
        {
            // According to specification the LSB of the frame must toggle for each byte...
            ushort value = payload;
            value <<= 8;
            value |= _ippToggle;
            list.AppendPower(value, PowerChannels.Channel1);
            list.AppendSleep(10); // wait 10 us at least (laser clock = 10 us minimum)

            // update toggle for next payload...
            _ippToggle ^= 1;
        }

        /// <summary>
        /// Main power is converted with Convert.ToUInt16, which rounds, so 0.5 gives 32768 (ties go
        /// to even) and a missing value gives 0. Secondary power is truncated by the cast, giving
        /// 32767 for 0.5, and is sent only when the profile has a secondary target.
        /// </summary>
        private void AppendPower(MarkerPen pen, bool shouldAppendMain, bool shouldAppendSecondary, CommandList list)
        {
            // Main Laser Power
            if (shouldAppendMain)
            {
                var power = pen.LaserPower!.GetValueOrDefault();
                var powerScale = power * ushort.MaxValue;
                var laserPower = System.Convert.ToUInt16(powerScale);
                list.AppendPower(laserPower, PowerChannels.Channel1);
            }
            // Secondary Laser Power
            if (shouldAppendSecondary && LaserController is not null && LaserController.LaserProfile.SecondaryPowerTarget != OBNELIN.Marker.Profile.Model.PowerTarget.None)
            {
                var scale = (pen.SecondaryPower!.GetValueOrDefault() * 65535);
                var secondaryPower = (ushort)scale;
                list.AppendPower(power: secondaryPower, PowerChannels.Channel2);
            }
        }
        #endregion
    }
}
