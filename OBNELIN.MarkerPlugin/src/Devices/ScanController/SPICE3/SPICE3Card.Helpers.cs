/*
 * Helper members for the SPICE3 card: serial-port output, sync variables, connection probing, IO
 * port defaults, the rewriting of MOTF command lists, bitmap scan-line modulation and belt
 * simulation. Serial data is sent at once through SystemClient, or, when a parent list GUID is
 * given, packed into a content list that is attached to that parent. The post-processing steps
 * rewrite ctx.commandList in place, read command values through ctx.reader, and take each new
 * command from ctx.dummyList before inserting it. Bitmap and simulation helpers take their shared
 * settings from ref context structs rather than fields.
 */
using GlmSharp;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.SerialController;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using OBNELIN.MsgPack.Rpc;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.ClientLib;
using OBNELIN.SPICE3.Utils;
using OBNELIN.Shared;
using slf4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using static OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.SPICE3DeviceExtensions;

namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3
{
    internal partial class SPICE3Card : BaseSPICE3Device
    {
        private static readonly int _customCommandID = 19999;

        #region write data to serial port

        private Guid WriteLineBinarySerialPort(string portName, IList<SerialPortBinaryData> values, int delay,
            IOPortCondition condition, Guid? parentListGuid)
        {
            Logger.Debug($"Sending {values.Count} data to serial port (with embedded EOL)");

            // A parent list means the data must run later as part of that list, so nothing is sent
            // now and the new list's GUID is returned in place of Guid.Empty.
            if (parentListGuid.HasValue) return PrepareWriteLineBinarySerialPort(values, delay, condition, parentListGuid);

            foreach (SerialPortBinaryData data in values)
            {
                // Empty messages are skipped on this immediate path only; the list path appends
                // them.
                if (data.TransmitMessage.Length == 0) continue;
                try
                {
                    if (data.HasResponse) SystemClient.SerialPort.VerifyResponse(data.TransmitMessage, data.ExpectedResponseMessage);
                    else SystemClient.SerialPort.Transmit(data.TransmitMessage);
                }
                catch (RpcRemoteException e)
                {
                    // Only timeouts and IO failures inside the remote exception become an
                    // ApplicationException naming the device; any other remote error is rethrown
                    // unchanged.
                    if (e.InnerException is TimeoutException || e.InnerException is IOException)
                    {
                        throw new ApplicationException(
                            $"Timeout sending data to or receiving data from serial port of \"{PluginMetadata.ShortLabel}\".");
                    }

                    throw;
                }

                // With two or more entries, the pause also follows the last entry; a single entry
                // is sent without any pause.
                if (values.Count > 1) Thread.Sleep(delay);
            }

            return Guid.Empty;
        }

        private Guid PrepareWriteLineBinarySerialPort(IList<SerialPortBinaryData> values, int delay, IOPortCondition condition, Guid? parentListGuid)
        {
            // The builder passed to CreateContentList produces the commands for the content list,
            // which is created under the given IO condition.
            SPICE3ListWrapper li = CreateContentList(condition, () =>
            {
                CommandList li = new CommandList();

                foreach (SerialPortBinaryData data in values)
                {
                    if (data.HasResponse) li.AppendSerialPortVerifyResponse(data.TransmitMessage, data.ExpectedResponseMessage);
                    else li.AppendSerialPortTransmit(data.TransmitMessage);

                    // Between entries the laser is switched off and the list sleeps for delay
                    // scaled by MasterListOffset, matching the pause used on the immediate path.
                    if (values.Count > 1)
                    {
                        li.AppendLaserOff();
                        li.AppendSleep(delay * MasterListOffset);
                    }
                }

                return li;
            });

            // The new list only runs once it is attached to its parent, so the returned GUID
            // identifies the child list.
            AddToParentList(li, parentListGuid);
            return li.Guid;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Helper function for handling sync signals
        /// </summary>
        private void EnsureSyncVariable(string name, bool isSignal)
        {
            // Signals are skipped entirely on firmware older than _minVersionTransformationQueue,
            // so callers must not rely on the signal existing there.
            if (isSignal) {
                if (_firmwareVersion < _minVersionTransformationQueue) return;
                // A new signal is created and stored; an existing one is reset so that a stale
                // state from an earlier run does not release a waiter.
                if (!SystemClient.Variables.Signal.Exists(name)) {
                    SystemClient.Variables.Signal.Create(name, false, true);
                    SystemClient.Variables.Signal.Store(name);
                } else SystemClient.Variables.Signal.Reset(name);
            } else if (!SystemClient.Variables.BooleanVariable.Exists(name)) {
                SystemClient.Variables.BooleanVariable.Create(name, false);
                SystemClient.Variables.BooleanVariable.Store(name);
            }
        }

        private bool CheckConnection()
        {
            Exception ex = null;
            int cnt = 0;
            // Reading the universal time serves as a cheap probe; up to three attempts run back to
            // back without a delay, and the first success returns true.
            while (cnt < 3) {
                try {
                    _ = _systemClient.System.GetUniversalTime();
                    return true;
                } catch (Exception e) {
                    ex = e;
                }

                cnt++;
            }

            // After three failures ex holds the last exception, whose messages and stack traces
            // are logged before reporting no connection.
            Logger.Error("Error getting connection status:");
            Logger.Error(ex.GetAllMessages());
            Logger.Error(ex.GetAllStackTraces());
            return false;
        }

        /// <summary>
        /// Looks up the port's configuration in the GPIO state; the port must already be a key of
        /// ctx.config.Ports.
        /// </summary>
        private static PortConfig GetPortConfig(IOPort port, ref GpioConfigState ctx) => ctx.config.Ports[port];

        /// <summary>
        /// Builds a port configuration at 3.3 V LVTTL with 1.0 write delay and width, every group
        /// set to output, every pin on function 0 with positive polarity.
        /// </summary>
        internal static PortConfig CreateDefaultPortConfig(IOPort port)
        {
            PortConfig li = new PortConfig
            {
                IOLevel = IOVoltage.LVTTL_3300mV,
                WriteDelay = 1.0,
                WriteWidth = 1.0
            };

            // Directions are sized per group and functions and polarities per pin, so the two
            // counts come from different PortConfig queries.
            int cnt = PortConfig.GetGroupCount(port);
            li.Directions = Enumerable.Repeat(IODirection.Output, cnt).ToArray();

            cnt = PortConfig.GetPinCount(port);
            li.Functions = Enumerable.Repeat(0, cnt).ToArray();
            li.Polarities = Enumerable.Repeat(Polarity.Positive, cnt).ToArray();

            return li;
        }
        #endregion

        private OBNELIN.Marker.Device.LaserController.LaserStatus ReadLaserStatusFromCard()
        {
            // Fails fast with a device-named message instead of making a remote call on a closed
            // connection.
            if (!Wrapper.IsConnected)
                throw new ApplicationException($"Device {PluginMetadata.ShortLabel} is not connected.");

            OBNELIN.SPICE3.LaserStatus li = SystemClient.Laser.ReadLaserStatus();

            // The SPICE3 status is cast to the marker's LaserStatus type before it is returned.
            return (OBNELIN.Marker.Device.LaserController.LaserStatus)li;
        }

        /// <summary>
        /// Compares squared distances, so points count as close when they lie less than 0.05 apart
        /// in 3D; for example, offsets 0.03 and 0.03 give 0.0018 &lt; 0.0025, which is close.
        /// </summary>
        internal static bool ArePointsClose(Point3D lhs, Point3D rhs) => Math.Pow(lhs.X - rhs.X, 2) + Math.Pow(lhs.Y - rhs.Y, 2) + Math.Pow(lhs.Z - rhs.Z, 2) < 0.05 * 0.05;

        private static void BuildLoopedVectorList(int loopCount, ref LoopedVectorListState ctx)
        {
            // A negative loopCount is passed on as -1; a count of 0 or 1 builds no loop commands.
            bool hasLoop = loopCount > 1 || loopCount < 0;
            // A leading wait distance and a trailing MOTF stop are kept outside the loop body, so
            // their offsets trim the copied range.
            bool startsWithWaitDistance = ctx.vectorList.Any() && ctx.vectorList.First().CmdCode == CommandCode.MOTF_WP_WAIT_DISTANCE;
            int waitDistanceOffset = startsWithWaitDistance ? 1 : 0;
            bool endsWithStop = ctx.vectorList.Any() && ctx.vectorList.Last().CmdCode == CommandCode.MOTF_STOP_COMMAND;
            int stopEndOffset = endsWithStop ? 1 : 0;
            // With a jump index the command at that index and any leading wait distance are
            // dropped; for example, [WD, A, J, B, STOP] with jumpIndex 2 and loopCount 3 gives
            // LoopStart(3), A, B, LoopEnd, STOP.
            if (ctx.jumpIndex.HasValue) {
                if (hasLoop) ctx.finalVectorList.AppendLoopStart(loopCount < 0 ? -1 : loopCount);

                ctx.finalVectorList.InsertRange(ctx.finalVectorList.Count,
                    ctx.vectorList.Skip(waitDistanceOffset).Take(ctx.jumpIndex.Value - waitDistanceOffset));

                ctx.finalVectorList.InsertRange(ctx.finalVectorList.Count,
                    ctx.vectorList.Skip(ctx.jumpIndex.Value + 1)
                        .Take(ctx.vectorList.Count - (ctx.jumpIndex.Value + 1 + stopEndOffset)));

                if (hasLoop) {
                    // For endless loops a named mark counter is incremented once per pass, just
                    // before the loop end.
                    if (loopCount < 0 && !string.IsNullOrWhiteSpace(ctx.markCounterName)) ctx.finalVectorList.AppendIncrementCounter(ctx.markCounterName);
                    ctx.finalVectorList.AppendLoopEnd();
                }

                if (endsWithStop) ctx.finalVectorList.Append(ctx.vectorList.Last());
            } else {
                if (hasLoop)
                {
                    // Without a jump index the leading wait distance is kept, placed before the
                    // loop start so that it runs only once.
                    if (startsWithWaitDistance) ctx.finalVectorList.Add(ctx.vectorList.First());

                    ctx.finalVectorList.AppendLoopStart(loopCount < 0 ? -1 : loopCount);

                    ctx.finalVectorList.InsertRange(ctx.finalVectorList.Count,
                        ctx.vectorList.Skip(waitDistanceOffset).Take(ctx.vectorList.Count - waitDistanceOffset - stopEndOffset));

                    if (loopCount < 0 && !string.IsNullOrWhiteSpace(ctx.markCounterName)) ctx.finalVectorList.AppendIncrementCounter(ctx.markCounterName);
                    ctx.finalVectorList.AppendLoopEnd();

                    if (endsWithStop) ctx.finalVectorList.Add(ctx.vectorList.Last());
                } else ctx.finalVectorList.InsertRange(ctx.finalVectorList.Count, ctx.vectorList);
            }
        }

        private void OptimizeMotfStops(ref PostProcessState ctx)
        {
            // hasMarkables tracks whether any mark command other than a line has been seen since
            // the last MOTF stop or line.
            bool hasMarkables = false;
            // Queued stops are MOTF stops that no markable command has followed yet; each keeps
            // its list index so it can be replaced in place.
            List<(Command command, int listIndex)> queuedMotfStops = new();
            // markableCountdown holds the indices of open LOOP_START commands, and motfStopStash
            // holds the LOOP_END indices to return to after scanning back into a loop body.
            Stack<int> markableCountdown = new();
            Stack<int> motfStopStash = new();
            bool stashedMotfStopActive = false;
            try {
                for (int ci = 0; ci < ctx.commandList.Count; ci++) {
                    Command command = ctx.commandList[ci];
                    switch (command.CmdCode) {
                        case CommandCode.MOTF_STOP_COMMAND:
                            // While scanning a loop body a second time, stops are ignored so that
                            // the queue still describes the stops found before the loop end.
                            if (stashedMotfStopActive) break;

                            // A markable command since the last stop makes the earlier queued
                            // stops irrelevant, so the queue restarts with this stop.
                            if (hasMarkables) queuedMotfStops.Clear();
                            queuedMotfStops.Add((command, ci));
                            hasMarkables = false;

                            break;
                        case CommandCode.MARK_LINE:
                        case CommandCode.MARK_LINE_3D:
                        case CommandCode.MARK_LINE_HIGH_RES:
                            bool mark = hasMarkables;
                            hasMarkables = false;

                            if (!queuedMotfStops.Any()) break;
                            // Only stops followed directly by this line, with no markable command
                            // in between, are moved to the line's point.
                            if (!mark) {
                                foreach ((Command queuedCommand, int queueCi) in queuedMotfStops) {
                                    ctx.reader.SetCommand(queuedCommand);
                                    Point2D motfStopPoint = ctx.reader.AsPoint2D;

                                    ctx.reader.SetCommand((RawCommand)command);
                                    Point3D markEnd = ctx.reader.AsPoint3D;
                                    Point2D p2MarkEnd = new(markEnd.X, markEnd.Y);

                                    // When the stop's XY point differs from the XY of the line's
                                    // 3D point, the stop is swapped for a dummy stop at that
                                    // point; removing and inserting at the same index keeps all
                                    // later indices valid.
                                    if (p2MarkEnd != motfStopPoint) {
                                        /// remove queued motf stop command
                                        ctx.commandList.RemoveAt(queueCi);

                                        /// insert dummy motf stop command
                                        ctx.dummyList.AppendStopMotf(markEnd);
                                        ctx.commandList.Insert(queueCi, ctx.dummyList.Last());
                                    }

                                    if (stashedMotfStopActive) /// return to the stashed loop end
                                    {
                                        // Having found the first line of the loop body, the scan
                                        // jumps back to the stashed LOOP_END and continues after
                                        // it.
                                        ci = motfStopStash.Pop();
                                        stashedMotfStopActive = false;
                                    }
                                }
                            }
                            
                            queuedMotfStops.Clear();
                            break;
                        case CommandCode.LOOP_START:
                            markableCountdown.Push(ci);
                            break;
                        case CommandCode.LOOP_END:
                            // Stops queued before a loop end belong to a loop that wraps, so the
                            // scan jumps back to the loop start to find the first line of the
                            // body.
                            if (!queuedMotfStops.Any()) markableCountdown.Pop();
                            else {
                                if (markableCountdown.Any()) {
                                    motfStopStash.Push(ci);
                                    stashedMotfStopActive = true;
                                    ci = markableCountdown.Pop();
                                } else motfStopStash.Pop();
                            }

                            break;
                        default:
                            hasMarkables |= command.IsMarkCommand;
                            break;
                    }
                }
            } catch (InvalidOperationException e) {
                // An empty stack makes Pop throw InvalidOperationException; that is reported as a
                // list that breaks the expected loop structure.
                throw new Exception("Error optimizing motf list. List does not comply expected structure.", e);
            }
        }
        private void MoveMipCommandsBeforeMotfStops(ref PostProcessState ctx)
        {
            if (MarkInProgressEnabled)
            {
                for (int ci = 0; ci < ctx.commandList.Count; ci++) {
                    Command command = ctx.commandList[ci];
                    bool isMotfWaitCommand = command.CmdCode == CommandCode.MOTF_WP_WAIT_DISTANCE ||
                                             command.CmdCode == CommandCode.MOTF_WP_WAIT_TRIGGER;
                    // Only a MIP reset pin command directly before a MOTF wait is moved, and only
                    // when mark-in-progress is enabled.
                    if (!isMotfWaitCommand || !IsMipResetCommand(ctx.commandList[ci - 1], ref ctx)) continue;

                    // iterate through commands backwards to the preceding motf stop and move the mark-in-progress pin command in front of it
                    int offsetCi = ci;
                    while (--offsetCi >= 0) {
                        Command offsetCommand = ctx.commandList[offsetCi];
                        if (offsetCommand.CmdCode != CommandCode.MOTF_STOP_COMMAND && 
                            offsetCommand.CmdCode != CommandCode.MOTF_FORCED_STOP_COMMAND) continue;

                        // Inserting the pin command before the stop shifts it from ci - 1 to ci,
                        // so RemoveAt(ci) deletes the old copy and the wait command stays at index
                        // ci.
                        ctx.commandList.Insert(offsetCi, ctx.commandList[ci - 1]);
                        ctx.commandList.RemoveAt(ci);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Splits wait distances exceeding the maximum motf wait distance and inserts a tile offset before the motf stop preceding each wait distance
        /// </summary>
        private void SplitMotfWaitDistances(ref PostProcessState ctx)
        {
            // The scan controller's XY offset is rotated by the primary decoder's direction
            // azimuth and its x part taken, giving the offset along the conveyor.
            double multiFieldOffset = ctx.scanControllerOffset.xy.Rotated(MotfProfile.PrimaryMotfDecoder.Direction.Azimuth).x;
            // Absolute distances start at the negated start wait distance, so each wait distance
            // adds to a running position along the belt.
            double absoluteWaitDistance = -ctx.startWaitDistance;
            // A single wait may cover at most three field widths; for example, a field width of
            // 100 allows 300.
            double maxMotfWaitDistance = Wrapper.FieldSize.x * 3;

            // The tile count is taken before any split, which works because the waits inserted by
            // a split are not visited again.
            int totalTileCount = ctx.commandList.Count(x => x.CmdCode == CommandCode.MOTF_WP_WAIT_DISTANCE);
            int currentTileCnt = 0;
            double? lastAbsoluteWaitDistance = null;
            for (int ci = 0; ci < ctx.commandList.Count; ci++) {
                Command command = ctx.commandList[ci];
                if (command.CmdCode != CommandCode.MOTF_WP_WAIT_DISTANCE) continue;

                ctx.reader.SetCommand(command);
                double waitDistance = ctx.reader.AsDouble;
                absoluteWaitDistance += waitDistance;
                // lastAbsoluteWaitDistance keeps the absolute distance of the first wait only,
                // since ??= assigns just once.
                lastAbsoluteWaitDistance ??= absoluteWaitDistance;

                int motfWaitDistanceIndex = ci;
                // For example, with a maximum of 300 a wait of 700 becomes wait 300, stop, wait
                // 300, stop, wait 100; the first piece keeps the original mode and later pieces
                // use trigger-only distance.
                if (waitDistance > maxMotfWaitDistance) {
                    MotfDistanceMode distanceMode = (MotfDistanceMode)ctx.reader.AsInt32;

                    // Each inserted stop is a copy of the nearest stop before the original wait,
                    // so the split sections stop the same way.
                    Command motfStopCommand = ctx.commandList.Take(ci).LastOrDefault(x => x.CmdCode == CommandCode.MOTF_STOP_COMMAND || x.CmdCode == CommandCode.MOTF_FORCED_STOP_COMMAND) ?? throw new Exception("MOTF stop not found while spitting wait distances.");
                    ctx.commandList.RemoveAt(ci);
                    while (waitDistance > 0) {
                        if (waitDistance < maxMotfWaitDistance) {
                            ctx.dummyList.AppendMotfWaitDistance(waitDistance, distanceMode, -1);
                            ctx.commandList.Insert(ci++, ctx.dummyList.Last());
                            break;
                        } else {
                            ctx.dummyList.AppendMotfWaitDistance(maxMotfWaitDistance, distanceMode, -1);
                            ctx.commandList.Insert(ci++, ctx.dummyList.Last());
                            ctx.dummyList.Append(new Command(motfStopCommand));
                            ctx.commandList.Insert(ci++, ctx.dummyList.Last());
                            waitDistance -= maxMotfWaitDistance;
                            distanceMode = MotfDistanceMode.TRIGGER_ONLY_DISTANCE; // reset distance mode after first iteration
                        }
                    }

                    // ci now rests on the last inserted command, so the split pieces are skipped
                    // when the loop advances.
                    ci--;
                }
                
                // The tile offset goes before the stop that precedes the wait, found from the
                // wait's index before splitting.
                for (int offsetCi = motfWaitDistanceIndex; --offsetCi >= 0;) {
                    Command offsetCommand = ctx.commandList[offsetCi];
                    if (offsetCommand.CmdCode != CommandCode.MOTF_STOP_COMMAND && 
                        offsetCommand.CmdCode != CommandCode.MOTF_FORCED_STOP_COMMAND) continue;

                    bool isLast = currentTileCnt == totalTileCount - 1;
                    // When resetTileOffset is set, the last tile reuses the first wait's position;
                    // for example, with a start wait distance of 10 and waits of 50 and 40, both
                    // tiles use position 40 instead of 40 and 80.
                    double localPosition = ctx.resetTileOffset && isLast ? (double)lastAbsoluteWaitDistance : absoluteWaitDistance;
                    ctx.dummyList.AppendMotfTileOffset(multiFieldOffset - localPosition);
                    ctx.commandList.Insert(offsetCi, ctx.dummyList.Last());

                    // The insertion before ci shifts the current command one place, so ci is moved
                    // to keep pointing at it.
                    ci++;
                    break;
                }

                currentTileCnt++;
            }
        }

        private void InsertTransformationSync(ref PostProcessState ctx) {
            if (!ctx.callProcessTrafoList) return;
            int ci = 0;
            for (int i = 0; i < ctx.commandList.Count; i++)
            {
                Command command = ctx.commandList[i];
                // Only commands after a LOOP_START are searched, and each later LOOP_START moves
                // the default insertion point to just after itself.
                if (command.CmdCode == CommandCode.LOOP_START) ci = i + 1;
                else if (ci == 0) continue;
                if (command.CmdCode != CommandCode.ACTIVATE_CUSTOM_TRANSFORMATION_LIST &&
                    command.CmdCode != CommandCode.SELECT_CUSTOM_TRANSFORMATION_LIST &&
                    command.CmdCode != CommandCode.MOTF_WP_WAIT_TRIGGER) continue;

                // The sync goes directly after the first custom transformation list activation or
                // selection, or MOTF trigger wait, found inside the loop.
                ci = i + 1;
                break;
            }

            // With no LOOP_START found, ci is 0 and the wait-for-signal and the process-trafo call
            // are put at the very start; the wait always comes before the call.
            ctx.dummyList.AppendWaitForSignal(_trafoSyncVariable, -1); ctx.commandList.Insert(ci++, ctx.dummyList.Last());
            ctx.dummyList.AppendCallList(ProcessTrafoListID); ctx.commandList.Insert(ci, ctx.dummyList.Last());
        }
        private bool IsMipResetCommand(Command cmd, ref PostProcessState ctx)
        {
            if (cmd.CmdCode != CommandCode.SET_IO_OUT_PIN_WITH_POLARITY) return false;
            ctx.reader.SetCommand(cmd);
            // The values read from the pin command must match the MIP port, zero and the bit mask
            // of the MIP pin, in that order.
            return ctx.reader.AsUInt32 == (uint)IOController.SpecialFunctions.Mip.Port &&
                   ctx.reader.AsUInt32 == 0 &&
                   ctx.reader.AsUInt32 == 1 << IOController.SpecialFunctions.Mip.Pin;
        }

        /// <summary>
        /// A zero matrix means no transformation was set, and with UseTransformationList the
        /// transformation is applied elsewhere, so both cases keep the raw bitmap coordinates.
        /// </summary>
        private Point3D TransformBitmapPoint(double px, double py, ref BitmapListState ctx) => UseTransformationList || ctx.transformation == dmat4.Zero ? new Point3D(px, py, 0) :
                                                                                          ((ctx.transformation * new dvec4(px, py, 0, 1)).xyz).ToRPoint3D();
        /// <summary>
        /// Horizontal scans index row-major as width*dim2 + dim1; otherwise the map is read
        /// rotated, so with width 4 and height 3, dim1 0 and dim2 0 read index 11, the last pixel.
        /// </summary>
        private (byte pixel, byte alpha) GetPixel(int dim1, int dim2, ref BitmapListState ctx) => ctx.pixelMap[ctx.bitmapMarkerProfile.IsHorizontalScanDirection ? ctx.width * dim2 + dim1 : ctx.width * (ctx.height - 1 - dim1) + (ctx.width - 1 - dim2)];
        /// <summary>
        /// The pixel scale multiplies the full 16-bit power range and laserPower before Math.Min is
        /// applied.
        /// </summary>
        private ushort GetModulatedPower(byte pixel, ref BitmapListState ctx) => Math.Min(ushort.MaxValue, (ushort)(GetPixelScale(pixel, ref ctx) * 65535 * ctx.laserPower));
        private double GetModulatedExposure(byte pixel, ref BitmapListState ctx) => GetPixelScale(pixel, ref ctx) * ctx.exposureTime;
        /// <summary>
        /// A power mapping is valid only with one entry per byte value (256) and every entry within
        /// 0 to 1.
        /// </summary>
        private bool IsPowerMappingValid(ref BitmapListState ctx) => ctx.bitmapMarkerProfile.PowerMapping.Length == 256 && !ctx.bitmapMarkerProfile.PowerMapping.Any(d => d is > 1 or < 0);
        /// <summary>
        /// Without a mapping the scale falls linearly: pixel 0 gives powerScale + MinScale and
        /// pixel 255 gives MinScale alone.
        /// </summary>
        private double GetPixelScale(byte pixel, ref BitmapListState ctx) => ctx.usePowerMapping ? ctx.bitmapMarkerProfile.PowerMapping[pixel] : ctx.powerScale * ((255 - pixel) / 255.0) + ctx.bitmapMarkerProfile.MinScale;

        private void GetScanLine(int index, out Point3D start, out Point3D end, bool reverse, ref BitmapListState ctx)
        {
            // Scan lines run across the full width from -max to +max, offset by index times the
            // pixel pitch along the other axis.
            if (ctx.horizontal)
            {
                double y = ctx.startBitmap.y + index * ctx.deltaPixel.y;
                start = TransformBitmapPoint(-ctx.max.x, y, ref ctx);
                end = TransformBitmapPoint(ctx.max.x, y, ref ctx);
            }
            else
            {
                double x = ctx.startBitmap.x + index * ctx.deltaPixel.x;
                start = TransformBitmapPoint(x, -ctx.max.y, ref ctx);
                end = TransformBitmapPoint(x, ctx.max.y, ref ctx);
            }

            // Reversing swaps the endpoints so that alternate lines can be marked in the opposite
            // direction.
            if (!reverse) return;
            Point3D tmp = end; end = start; start = tmp;
        }
        private bool ApplyScanLineModulation((byte, byte)[] values, ref Point3D start, ref Point3D end, ref BitmapListState ctx)
        {
            int startIndex = 0;
            int endIndex = values.Length - 1;
            // Trimming drops leading and trailing pixels whose second value is at or below 255 -
            // WhitePixelThreshold; masking drops pixels whose first value is 255.
            if (ctx.bitmapMarkerProfile.TrimScanLine || ctx.isMasked)
            {
                bool found = false;
                for (int i = 0; i < values.Length; i++)
                {
                    if ((ctx.bitmapMarkerProfile.TrimScanLine && values[i].Item2 <= 255 - ctx.bitmapMarkerProfile.WhitePixelThreshold) ||
                        (ctx.isMasked && values[i].Item1 >= 255)) continue;
                    startIndex = i;
                    found = true;
                    break;
                }
                // A line with no kept pixel returns false so that the caller can skip it.
                if (!found) return false;

                for (int i = values.Length; i-- > 0;)
                {
                    if ((ctx.bitmapMarkerProfile.TrimScanLine && values[i].Item2 <= 255 - ctx.bitmapMarkerProfile.WhitePixelThreshold) ||
                        (ctx.isMasked && values[i].Item1 >= 255)) continue;
                    endIndex = i;
                    break;
                }

                // A single kept pixel is widened by one neighbour, preferring the left one, so the
                // line keeps a length.
                if (startIndex == endIndex)
                {
                    if (startIndex > 0) startIndex--;
                    else if (endIndex < values.Length - 1) endIndex++;
                }
            }

            int count = values.Length;
            int modLen = endIndex - startIndex + 1;
            // Only one array is refilled per line: exposure times with constant power, power
            // levels otherwise, each sized to the kept range.
            if (ctx.constantPower) ctx.modulatedExposure = new double[modLen];
            else ctx.modulatedPower = new ushort[modLen];

            for (int i = 0, index = startIndex; index <= endIndex; index++)
            {
                // The second tuple value is inverted, so a value of 255 gives pixel 0 and the
                // largest scale.
                byte pixel = (byte)(255 - values[index].Item2);
                if (ctx.constantPower) ctx.modulatedExposure[i++] = GetModulatedExposure(pixel, ref ctx);
                else ctx.modulatedPower[i++] = GetModulatedPower(pixel, ref ctx);
            }

            // The endpoints move by whole pixel steps; for example, with 11 pixels from 0 to 10,
            // startIndex 2 and endIndex 7 give a line from 2 to 7.
            Point3D delta = (end - start) / (count - 1);
            start += startIndex * delta;
            end -= (count - 1 - endIndex) * delta;
            return true;
        }

        private void ApplyMotfSource(MotfDecoderProfile motfDecoderProfile, MotfSource spice3MotfSource)
        {
            spice3MotfSource.ModuleID = motfDecoderProfile.ModuleId;
            spice3MotfSource.SourceType = DecoderSourceTypeToSpice3(motfDecoderProfile.Profile.SourceType);
        }

        internal static void ApplyQuadratureDecoderSettings(MotfDecoderProfile motfDecoderProfile, QuadratureDecoderModule spice3QuadratureDecoderModule)
        {
            spice3QuadratureDecoderModule.EnableIndex = motfDecoderProfile.Profile.EnableIndex;
            spice3QuadratureDecoderModule.InvertDirection = motfDecoderProfile.Profile.InvertDirection;
            spice3QuadratureDecoderModule.DistancePerCount = motfDecoderProfile.Profile.DistancePerCount;
            spice3QuadratureDecoderModule.SimulateEncoder = motfDecoderProfile.Profile.Simulation.Enabled;
            spice3QuadratureDecoderModule.SimulationSpeed = motfDecoderProfile.Profile.Simulation.Speed;
            spice3QuadratureDecoderModule.SimulationAcceleration = motfDecoderProfile.Profile.Simulation.Acceleration;
        }

        /// <summary>
        /// Relative commands are first offset by the last commanded position, so the transformation
        /// acts on absolute coordinates.
        /// </summary>
        private dvec3 TransformCommandPoint(dvec3 point, ref BeltSimulationState ctx, ref CommandState cmdCtx) => (ctx.transformation * new dvec4((cmdCtx.command.IsRelCommand ? ctx.lastCommandedPosition : dvec3.Zero) + point, 1)).xyz;
        /// <summary>
        /// 2D commands read a 2D point, converted to a 3D vector before use.
        /// </summary>
        private dvec3 ReadCommandPoint(ref BeltSimulationState ctx, ref CommandState cmdCtx) => cmdCtx.command.Is3DCommand ? ctx.commandValueReader.AsPoint3D.ToDvec3() : ctx.commandValueReader.AsPoint2D.ToDvec3();
        private dvec3 ReadTransformedCommandPoint(ref BeltSimulationState ctx, ref CommandState cmdCtx) => TransformCommandPoint(ReadCommandPoint(ref ctx, ref cmdCtx), ref ctx, ref cmdCtx);

        private bool SimulatePolyline(BaseMetafileCommand metafileCommand, ref BeltSimulationState ctx, ref PolylineLoopState loopCtx)
        {
            PolyLineMetafileCommand li = metafileCommand.CreatePolyline(ctx.polyPoints, -1);
            // The last point of the polyline uses the poly delay when the next internal command is
            // a mark command, otherwise the mark delay; earlier points use no delay.
            double tmpDelay = (loopCtx.i != _internalList.Count - 1 && _internalList[loopCtx.i + 1].IsMarkCommand)
                ? ctx.polyDelay
                : ctx.markDelay;

            for (int i = 0; i < li.Points.Count; i++)
            {
                ctx.delay = i == li.PointCount - 1 ? tmpDelay : 0;
                AddLinearMove(li.Points[i], ctx.markSpeed, ctx.delay, Axes.XYZ, ref ctx);
                // Simulation stops at the first point outside the field and returns false; the
                // path is left in the layer in that case.
                if (!IsInsideField(ref ctx)) return false;
            }
            ctx.layer.RemovePath(0, true);
            return true;
        }
        private bool IsInsideField(ref BeltSimulationState ctx)
        {
            // Only the x coordinate is checked against the field's origin, so the test fails only
            // when the scanner is at or behind the field's left edge.
            return ctx.scannerPosition.x > ctx.fieldBox.Origin.x;
        }
    }
}
