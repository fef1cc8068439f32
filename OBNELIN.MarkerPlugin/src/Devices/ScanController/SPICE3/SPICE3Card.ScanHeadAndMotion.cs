/*
 * Runs motion, scan-head configuration, scanner I/O and serial-port work on the card through
 * SystemClient. Motion requests are built as CommandLists and executed by DoGoTo. DoGoTo registers
 * a ResetEventHolder in _resetEventMap under the list ID, so a blocking caller waits until that
 * event is set; DoAbortExecution sets and clears all of them. OnUpdateScanHeadConfiguration builds
 * a ScannerConfig from ScanHeads with AssignScanHeadConfig, GetAxes, GetBiasIndex and
 * SetHeadTransformation. It may first move to a safe position, then writes the configuration and
 * correction files between Configuration.BeginUpdate and EndUpdate. Serial writes are sent at
 * once, or built as a list and added to a parent list when a parent GUID is given.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using GlmSharp;
using OBNELIN.Marker;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Corrections;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.Marker.Device.SerialController;
using OBNELIN.MsgPack.Rpc;
using OBNELIN.Shared;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.ClientLib;
using OBNELIN.SPICE3.Utils;
using slf4net;
using Axes = OBNELIN.Marker.Common.Axes;

namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3
{
    internal partial class SPICE3Card : BaseSPICE3Device
    {
        /// <summary>
        /// Asks the card to abort list execution, and also aborts endless MOTF when a card socket
        /// exists. The finally block sets the cancel flags and releases every waiter even when the
        /// abort RPC throws.
        /// </summary>
        private void DoAbortExecution()
        {
            Logger.Trace($"{PluginMetadata.ShortLabel}: Sending abort.");

            try
            {
                SystemClient.List.AbortExecution();

                if (_cardSocket != null)
                {
                    AbortEndlessMotf();
                }
            }
            finally
            {
                // These flags cancel the waits for external start and for a port.
                _doCancelWaitForExternalStart = true;
                _doCancelWaitPort = true;

                // Every waiting ResetEventHolder is signalled before the map is cleared, since no
                // later progress callback can find them.
                lock (_resetEventMap)
                {
                    // abort all executions, and release all threads waiting for executions
                    foreach (var holders in _resetEventMap.Values)
                    {
                        foreach (var holder in holders)
                        {
                            // Setting the event releases both the WaitOne and the WaitAny paths in
                            // DoGoTo.
                            holder.ResetEvent.Set();
                        }
                    }

                    _resetEventMap.Clear();
                }
            }

            // This is reached only when the abort succeeded; an exception from the try block
            // propagates after the finally block, so the queue is then left as it is.
            lock (ProcessTransformationQueue)
            {
                ProcessTransformationQueue.Clear();
            }

            OnProcessTransformationCleared();
        }

        /// <summary>
        /// Queues the jump speed and an absolute jump. In blocking mode a second jump to the same
        /// point is appended before DoGoTo waits for the list.
        /// </summary>
        public override void GoToXY(dvec2 position, double jumpSpeed, bool async, CancellationToken? cancellationToken)
        {
            var list = new CommandList();

            list.AppendJumpSpeed(jumpSpeed);
            list.AppendJumpAbs(position.ToRPoint2D());

            if (!async)
            {
                list.AppendJumpAbs(position.ToRPoint2D());
            }

            DoGoTo(list, async, cancellationToken);
        }

        /// <summary>
        /// Same as the other GoToXY, but sets the jump delay before the jump.
        /// </summary>
        public override void GoToXY(dvec2 position, double jumpSpeed, double jumpDelay, bool async,
            CancellationToken? cancellationToken)
        {
            var list = new CommandList();

            list.AppendJumpSpeed(jumpSpeed);
            list.AppendJumpDelay(jumpDelay);
            list.AppendJumpAbs(position.ToRPoint2D());

            if (!async)
            {
                list.AppendJumpAbs(position.ToRPoint2D());
            }

            DoGoTo(list, async, cancellationToken);
        }

        /// <summary>
        /// Three-dimensional form of GoToXY: it uses the same jump speed, jump and repeated jump
        /// when blocking.
        /// </summary>
        public override void GoToXYZ(dvec3 position, double jumpSpeed, bool async,
            CancellationToken? cancellationToken)
        {
            var list = new CommandList();

            list.AppendJumpSpeed(jumpSpeed);
            list.AppendJumpAbs(position.ToRPoint3D());

            if (!async)
            {
                list.AppendJumpAbs(position.ToRPoint3D());
            }

            DoGoTo(list, async, cancellationToken);
        }

        /// <summary>
        /// Three-dimensional form with a jump delay set before the jump.
        /// </summary>
        public override void GoToXYZ(dvec3 position, double jumpSpeed, double jumpDelay, bool async,
            CancellationToken? cancellationToken)
        {
            var list = new CommandList();

            list.AppendJumpSpeed(jumpSpeed);
            list.AppendJumpDelay(jumpDelay);
            list.AppendJumpAbs(position.ToRPoint3D());

            if (!async)
            {
                list.AppendJumpAbs(position.ToRPoint3D());
            }

            DoGoTo(list, async, cancellationToken);
        }

        /// <summary>
        /// Passes null ID and GUID, so DoGoTo takes a fresh ID from GetNewId and a new GUID.
        /// </summary>
        private void DoGoTo(CommandList list, bool async, CancellationToken? cancellationToken)
        {
            DoGoTo(list, async, null, null, cancellationToken);
        }

        /// <summary>
        /// Registers a wait holder, uploads and executes the list, raises the custom-start callback
        /// for custom IDs, waits if blocking, and releases the ID. In async mode ReleaseId runs
        /// straight after Execute, while the list may still be running.
        /// </summary>
        private void DoGoTo(CommandList list, bool async, int? listId = null, Guid? listGuid = null,
            CancellationToken? cancellationToken = null)
        {
            var listID = listId ?? GetNewId();
            var listGUID = listGuid ?? Guid.NewGuid();

            // The holder is created before the list is sent, so its event exists before execution
            // can signal it.
            var eventHolder = new ResetEventHolder
            {
                ResetEvent = new ManualResetEvent(false),
                ListGuid = listGUID,
                ListID = listID,
                IsExecuting = true
            };

            lock (_resetEventMap)
            {
                // One list ID can hold several holders, one for each distinct GUID.
                if (!_resetEventMap.ContainsKey(listID))
                {
                    // add new reset list if not found for key
                    _resetEventMap.TryAdd(listID, new List<ResetEventHolder>());
                }

                var resetEvents = _resetEventMap[listID];
                // The check compares against the listGuid parameter, not the generated listGUID.
                // With no GUID passed (null), every stored holder differs, so a holder is always
                // added. A GUID that is already registered under this ID adds nothing and leaves
                // the GUID map unchanged.
                if (resetEvents.All(x => x.ListGuid != listGuid))
                {
                    // add unique intances (with empty guid) or those with different guids
                    resetEvents.Add(eventHolder);
                    // Lets a list GUID be resolved back to the card list ID it runs under.
                    _listGuidToListIdMap[listGUID] = listID;

                    Logger.Trace(
                        $"{PluginMetadata.ShortLabel}: mapping listGUID='{listGuid}' as list={listID}. Reset events count = {resetEvents.Count}");
                }
            }

            // The list is stored under listID before Execute, which runs whatever is stored under
            // that ID.
            SystemClient.List.Set(listID, list, false);
            SystemClient.List.Execute(listID);

            // The lifted comparison is false when listId is null, so only callers that pass an
            // explicit ID at or above _customCommandID (such as GoToAndTrigger) raise
            // OnCustomExecutionStarted.
            if (listId >= _customCommandID)
            {
                Logger.Trace("Do running custom progress callback.");
                OnCustomExecutionStarted((eventHolder.ListID, eventHolder.ListGuid));
                Logger.Trace("Done do running custom progress callback.");
            }

            if (!async)
            {
                // With a token, WaitAny returns when either the list event is set or the token is
                // cancelled. Without one, the wait lasts until the event is set, for example by
                // DoAbortExecution.
                if (cancellationToken.HasValue)
                {
                    WaitHandle.WaitAny(new[] { eventHolder.ResetEvent, cancellationToken.Value.WaitHandle });
                }
                else
                {
                    eventHolder.ResetEvent.WaitOne();
                }
            }

            ReleaseId(listID);
        }

        /// <summary>
        /// Builds a one-bit mask from the configured MIP pin and drives it high or low on its port;
        /// pin 3 gives 1 &lt;&lt; 3 = 8. The lock serializes concurrent writers.
        /// </summary>
        public override void SetMarkInProgress(bool isActive)
        {
            lock (_mipLock)
            {
                var mipPin = (uint) 1 << IOController.SpecialFunctions.Mip.Pin;

                PinAction mipAction = isActive ? PinAction.SetOutputHigh : PinAction.SetOutputLow;
                SystemClient.Gpio.Write(IOController.SpecialFunctions.Mip.Port, mipAction, mipPin);
            }
        }

        /// <summary>
        /// Same as SetMarkInProgress for the EIP pin. It has its own lock, so MIP and EIP writes do
        /// not block each other.
        /// </summary>
        public override void SetExecutionInProgress(bool isActive)
        {
            lock (_eipLock)
            {
                var eipPin = (uint) 1 << IOController.SpecialFunctions.Eip.Pin;

                PinAction eipAction = isActive ? PinAction.SetOutputHigh : PinAction.SetOutputLow;
                SystemClient.Gpio.Write(IOController.SpecialFunctions.Eip.Port, eipAction, eipPin);
            }
        }

        public override uint[] SpiTransceive(int module, uint[] commands, int timeoutMilliseconds = 1)
        {
            // Values sent and received a LSB aligned
            return SystemClient.Sfio.Spi.Transceive(module, commands, timeoutMilliseconds);
        }

        /// <summary>
        /// Copies each command shifted left by 4 bits into a new array, leaving the caller's array
        /// unchanged. It sends them, then shifts each reply right by 4 bits in place. The Axes
        /// value is cast across the two enums by its underlying number.
        /// </summary>
        public override uint[] TransceiveEnhanced(int head, Axes axes, uint[] commands, int timeoutMilliseconds = 1)
        {
            uint[] TEData = new uint[commands.Length];

            for (int i = 0; i < commands.Length; i++)
            {
                // Example: 0x0ABC becomes 0xABC0; bits above bit 27 of a command fall off the
                // 32-bit value.
                TEData[i] = commands[i] << 4;
            }

            var response = SystemClient.ScannerCommunication.TransceiveEnhanced(head, (OBNELIN.SPICE3.Axes)axes, TEData, timeoutMilliseconds);

            // Shift MSB aligned result to LSB
            for (int i = 0; i < response.Length; i++)
            {
                // Example: a reply of 0x12340 becomes 0x1234; the low 4 bits are dropped.
                response[i] >>= 4;
            }

            return response;
        }

        /// <summary>
        /// Send-only form of TransceiveEnhanced: it uses the same 4-bit left shift into a new array
        /// and reads no reply.
        /// </summary>
        public override void TransmitEnhanced(int head, Axes axes, uint[] commands)
        {
            uint[] TEData = new uint[commands.Length];

            for (int i = 0; i < commands.Length; i++)
            {
                TEData[i] = commands[i] << 4;
            }

            SystemClient.ScannerCommunication.TransmitEnhanced(head, (OBNELIN.SPICE3.Axes)axes, TEData);
        }

        /// <summary>
        /// Receive-only form: nothing is sent; each reply word is shifted right by 4 bits in place
        /// before it is returned.
        /// </summary>
        public override uint[] ReceiveEnhanced(int head, Axes axes, int timeoutMilliseconds = 1)
        {
            var response =
                SystemClient.ScannerCommunication.ReceiveEnhanced(head, (OBNELIN.SPICE3.Axes)axes, timeoutMilliseconds);

            // Shift MSB aligned result to LSB
            for (int i = 0; i < response.Length; i++)
            {
                response[i] >>= 4;
            }

            return response;
        }

        /// <summary>
        /// A null or blank path returns without contacting the card. A path to a missing file is
        /// logged and raises FileNotFoundException before anything is sent.
        /// </summary>
        public override void SetPowerCorrectionFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            if (!File.Exists(path))
            {
                Logger.Debug($"Power correction file '{path}' not found");
                throw new FileNotFoundException(string.Format("Power correction file '{0}' not found!", path), path);
            }

            SystemClient.PowerCorrection.Set(path);
        }

        /// <summary>
        /// Passing false makes AssignScanHeadConfig read Calibrations rather than
        /// PointerCalibrations.
        /// </summary>
        public override void OnUpdateScanHeadConfiguration()
        {
            OnUpdateScanHeadConfiguration(false); // always use calibration mode
        }

        /// <summary>
        /// Reads the card config, updates the head format, field size, magnification and delay, and
        /// builds each head's config. Under a configuration update bracket it may move to a safe
        /// position, writes the config, syncs correction slots, stores them and disables axes. Any
        /// failure inside the outer try marks the wrapper uninitialized and rethrows.
        /// </summary>
        internal void OnUpdateScanHeadConfiguration(bool usePointer)
        {
            // With no first head the method returns before the connection check and changes
            // nothing.
            var scanHead = ScanHeads[0];
            if (scanHead == null)
            {
                return;
            }

            if (!IsConnected)
            {
                throw new ApplicationException($"Device {PluginMetadata.ShortLabel} is not connected.");
            }

            var ignoredProps = scanHead.IgnoredProperties;
            var cfg = SystemClient.Scanner.GetConfig();
            // HeadCount follows the head format, so both are replaced together unless the format
            // is marked as ignored.
            if (!ignoredProps.HasFlag(ScannerProperties.HeadFormat))
            {
                cfg.HeadFormat = GetScanHeadFormat();
                cfg.HeadCount = ScannerConfig.GetHeadCount(cfg.HeadFormat);
            }

            // Field correction is forced off when any field-size component or the maximum
            // magnification differs from the card by more than _delta, or when a second head is
            // set. Example: card X 100 against head X 120 gives a difference of 20, which exceeds
            // _delta.
            bool forceDisableFieldCorrection = (cfg.FieldSize.ToDvec3() - scanHead.FieldSize).Any(x => Math.Abs(x) > _delta) ||
                                               Math.Abs(cfg.MaxMagnification - scanHead.MaxMagnification) > _delta ||
                                               ScanHeads[1] != null;

            cfg.FieldSize = scanHead.FieldSize.ToRPoint3D();
            cfg.MaxMagnification = scanHead.MaxMagnification;

            // The delay is the interpolation time plus 34, so 10 gives 44; with no interpolation
            // time it stays 0. It is written only if tracking error is not ignored.
            double laserOnDelayTime = 0;
            if (scanHead.InterpolationTime != null)
            {
                laserOnDelayTime = scanHead.InterpolationTime.Value + 20 + 14;
            }

            if (!ignoredProps.HasFlag(ScannerProperties.TrackingError))
            {
                cfg.ScanHeadDelay = laserOnDelayTime;
            }

            // Rejects the same head instance placed in both slots.
            if (ScanHeads[1] != null && scanHead == ScanHeads[1])
            {
                throw new ArgumentException($"Same scan head can only be assigned once.");
            }

            // Null slots are skipped. Every present head must match the first head's field size;
            // head 0 is compared with itself.
            for (var head = 0; head < cfg.HeadCount; head++)
            {
                var scanHead2 = ScanHeads[head];
                if (scanHead2 == null)
                {
                    continue;
                }

                if (ScanHeads[head].FieldSize != scanHead.FieldSize)
                {
                    throw new ArgumentException("In dual head mode, field sizes of correction files must be identical.");
                }

                // Correction is enabled only if it is not forced off, the head enables it and a
                // correction file is named. If the card has no correction in the selected slot, it
                // is disabled here and forced off for later heads.
                var enableFieldCorrection = !forceDisableFieldCorrection && scanHead2.EnableFieldCorrection &&
                                            !string.IsNullOrWhiteSpace(scanHead2.CorrectionFile);
                if (enableFieldCorrection &&
                    !SystemClient.HeadCorrection.Exists(head,
                        SystemClient.HeadCorrection.GetSelectedCorrection(head)))
                {
                    enableFieldCorrection = false;
                    forceDisableFieldCorrection = true;
                }

                AssignScanHeadConfig(head, usePointer, cfg, enableFieldCorrection, 0);
            }

            // Paired with EndUpdate in the inner finally, so the bracket is closed even when a
            // step inside fails.
            SystemClient.Configuration.BeginUpdate(); // lock configuration writing and card head update
            try
            {
                try
                {
                    var positions = SystemClient.Scanner.ReadPositions();
                    ScanHeadConfig scanHeadConfig = cfg.Heads[0];
                    // Tests the current nominal position plus the first head's offset against half
                    // the new field on each axis, and the magnification against the new maximum.
                    // Example: a field X of 100, an offset of 0 and X = 60 give 60 > 50, which
                    // triggers the move. The move runs before SetConfig, so it uses the
                    // configuration still on the card.
                    if (Math.Abs(positions.NominalAfterTransformation.X + scanHeadConfig.FieldTransform.Offset.X) >
                        cfg.FieldSize.X * 0.5 ||
                        Math.Abs(positions.NominalAfterTransformation.Y + scanHeadConfig.FieldTransform.Offset.Y) >
                        cfg.FieldSize.Y * 0.5 ||
                        Math.Abs(positions.NominalAfterTransformation.Z + scanHeadConfig.FieldTransform.Offset.Z) >
                        cfg.FieldSize.Z * 0.5 ||
                        positions.NominalAfterTransformation.M > cfg.MaxMagnification)
                    {
                        Logger.Debug("Setting save position for changing correction file");
                        var transformation = SystemClient.Process.GetVariables().Transformation;
                        // The target is the negated head offset mapped through the inverse process
                        // transformation. After the transformation it lands at -offset, so the
                        // position plus the offset becomes zero.
                        var safePosition = -scanHeadConfig.FieldTransform.Offset;
                        safePosition = transformation.Inverse().Transform(safePosition);

                        // The jump speed is 5. When bit 64 of the head format is set,
                        // magnification is first driven to 1 at speed 2e-4. The blocking DoGoTo
                        // finishes the move before the configuration changes.
                        var goToSafePosition = new CommandList();
                        goToSafePosition.AppendJumpSpeed(5);
                        if (((int) cfg.HeadFormat & 64) != 0)
                        {
                            goToSafePosition.AppendMagnificationSpeed(2e-4);
                            goToSafePosition.AppendMagnificationAbs(1, false);
                        }

                        goToSafePosition.AppendJumpAbs(safePosition);
                        DoGoTo(goToSafePosition, false, null);
                    }

                    SystemClient.Scanner.SetConfig(cfg); // necessary for setting correction buffers
                    for (var head = 0; head < cfg.HeadCount; head++)
                    {
                        if (ScanHeads[head] == null)
                        {
                            continue;
                        }

                        // The selection is read before any delete. Head 0 manages
                        // Wrapper.MaxCorrectionFiles slots; the other heads manage 2.
                        var selectedCorrection = SystemClient.HeadCorrection.GetSelectedCorrection(head);
                        var correctionCount = head == 0 ? Wrapper.MaxCorrectionFiles : 2;
                        for (var i = 0; i < correctionCount; i++)
                        {
                            // First pass: it deletes every slot with no file name, including slots
                            // past the end of the CorrectionFiles array.
                            if (i >= ScanHeads[head].CorrectionFiles.Length ||
                                string.IsNullOrWhiteSpace(ScanHeads[head].CorrectionFiles[i]))
                            {
                                SystemClient.HeadCorrection.Delete(head, i);
                            }
                        }

                        // Second pass: it loads each named file into its own slot. If the selected
                        // slot is now empty and is not 0, the selection moves to slot 0.
                        for (var i = 0; i < correctionCount; i++)
                        {
                            if (i < ScanHeads[head].CorrectionFiles.Length &&
                                !string.IsNullOrWhiteSpace(ScanHeads[head].CorrectionFiles[i]))
                            {
                                SetFieldCorrectionFile(head, ScanHeads[head].CorrectionFiles[i], false, i);
                            }
                            else if (i == selectedCorrection && i != 0) // selection will be reset by delete-call
                            {
                                SystemClient.HeadCorrection.SelectCorrection(head, 0);
                            }
                        }
                    }

                    // Persists the correction slot changes on the card.
                    SystemClient.HeadCorrection.Store();

                    var firstScanHead = ScanHeads.FirstOrDefault();

                    // Is4D is only cleared here, when there is no first head or it names no
                    // correction file; it is never set true.
                    if (firstScanHead?.CorrectionFile == null)
                        Is4D = false;

                    // Field correction was written as disabled in the first SetConfig. Now that
                    // the files are loaded, it is turned back on for each head that wants it and
                    // names a file, and the config is written again only if something changed.
                    if (forceDisableFieldCorrection)
                    {
                        bool correctionConfigChanged = false;
                        for (var matrixId = 0; matrixId < cfg.HeadCount; matrixId++)
                        {
                            if (ScanHeads[matrixId] != null && ScanHeads[matrixId].EnableFieldCorrection &&
                                !string.IsNullOrWhiteSpace(ScanHeads[matrixId].CorrectionFile))
                            {
                                cfg.Heads[matrixId].EnableFieldCorrection = true;
                                correctionConfigChanged = true;
                            }
                        }

                        if (correctionConfigChanged)
                        {
                            SystemClient.Scanner.SetConfig(cfg);
                        }
                    }

                    // Pilot-laser mode is read once and passed to DisableAxes for each present
                    // head.
                    bool pilotLaserContinuousMode = SystemClient.Laser.IsPilotEnabled();
                    for (var head = 0; head < cfg.HeadCount; head++)
                    {
                        if (ScanHeads[head] == null)
                        {
                            continue;
                        }

                        DisableAxes(head, pilotLaserContinuousMode);
                    }
                }
                finally
                {
                    SystemClient.Configuration.EndUpdate(); // unlock configuration writing
                }
            }
            catch
            {
                // Covers the work from BeginUpdate through EndUpdate. Failures before that, such
                // as the connection or field-size checks, propagate without changing the
                // initialized state.
                Wrapper.SetInitialized(false);
                throw;
            }
        }

        /// <summary>
        /// Without a first head, the format follows the protocol alone: Interlock gives
        /// Magnification_170_TEL, DualMotion gives Magnification_320_DMS, and any other gives
        /// Magnification_170. Otherwise CorrectionFileAnalyzer decides from the dual-head flag, the
        /// first head's magnification and axis features, and the protocol number.
        /// </summary>
        private ScanHeadFormat GetScanHeadFormat()
        {
            var scanHead1 = ScanHeads[0];
            if (scanHead1 == null)
            {
                return Wrapper.ScanHeadProtocol == ScanHeadProtocol.Interlock
                    ? ScanHeadFormat.Magnification_170_TEL
                    : (Wrapper.ScanHeadProtocol == ScanHeadProtocol.DualMotion
                        ? ScanHeadFormat.Magnification_320_DMS
                        : ScanHeadFormat.Magnification_170);
            }

            return CorrectionFileAnalyzer.GetScanHeadFormat(Wrapper.ScanHeadCount == 2, scanHead1.MaxMagnification,
                scanHead1.HasOpticalZoom, scanHead1.HasAuxiliaryAxis, scanHead1.HasSensorAxis, (int) Wrapper.ScanHeadProtocol);
        }

        /// <summary>
        /// Builds a new ScanHeadConfig that replaces the entry for this head. The previous entry's
        /// axis parameters are read first, so ignored properties can keep their old values. The
        /// calibration comes from the pointer or the normal set at correctionFileIndex.
        /// </summary>
        private void AssignScanHeadConfig(int head, bool usePointer, ScannerConfig scannerConfig,
            bool? enableFieldCorrection = null, int correctionFileIndex = 0)
        {
            var scanHeadConfig = new ScanHeadConfig();
            var axesParameters = scannerConfig.Heads[head].Axes;
            var calibration = usePointer ? ScanHeads[head].PointerCalibrations[correctionFileIndex] : ScanHeads[head].Calibrations[correctionFileIndex];
            SetHeadTransformation(scanHeadConfig, head, calibration);
            if (enableFieldCorrection != null)
            {
                scanHeadConfig.EnableFieldCorrection = enableFieldCorrection.Value;
            }
            else
            {
                // With no explicit flag, the head's current setting is kept. An index past the
                // Heads array falls back to head 0's flag, or to false when the array is empty.
                var fieldCorrection = scannerConfig.Heads.Length <= head
                    ? scannerConfig.Heads.Length != 0 && scannerConfig.Heads[0].EnableFieldCorrection
                    : scannerConfig.Heads[head].EnableFieldCorrection;
                scanHeadConfig.EnableFieldCorrection = fieldCorrection;
            }

            // The number of axis slots comes from the head format, not from the head's own axis
            // count.
            scanHeadConfig.Axes = new AxisParameterSet[ScannerConfig.GetAxisCount(scannerConfig.HeadFormat)];
            // loop over axes, not bias values
            for (var axis = 0; axis < scanHeadConfig.Axes.Length; axis++)
            {
                var axes = GetAxes(axis, head);
                var biasIndex = GetBiasIndex(axes, axis);
                var trackingError = 0.0;
                var accelerationTime = 0.0;

                // Acceleration time and tracking error stay 0 when the head has no state for this
                // axis group.
                if (ScanHeads[head].AxesStateMap.ContainsKey(axes))
                {
                    var axisState =
                        ScanHeads[head].AxesStateMap[axes];

                    // The active tuning is the one whose StorageNumber equals ActiveTuningIndex;
                    // if none matches, both values stay 0.
                    var tuning =
                        axisState
                            .Tunings.FirstOrDefault(x => x.StorageNumber == axisState.ActiveTuningIndex);
                    accelerationTime =
                        ScanHeads[head]
                            .AxesStateMap.ContainsKey(axes)
                            ? (tuning == null
                                ? 0.0
                                : /* save the zero, it counts until the scanhead has sent parameters. */
                                tuning.AxisParameter.AccelerationTime)
                            : 0.0;
                    // If acceleration time is ignored, the previous config value for this axis is
                    // kept, or 0 when the old config had fewer axes.
                    if (ScanHeads[head].IgnoredProperties.HasFlag(ScannerProperties.AccelerationTime))
                        accelerationTime = axis < axesParameters.Length
                            ? axesParameters[axis].AccelerationTime
                            : 0;

                    trackingError =
                        ScanHeads[head]
                            .AxesStateMap.ContainsKey(axes)
                            ? (tuning == null
                                ? 0.0
                                : /* save the zero, it counts until the scanhead has sent parameters. */
                                tuning.AxisParameter.TrackingError)
                            : 0.0;
                    // Same rule as acceleration time, applied to tracking error.
                    if (ScanHeads[head].IgnoredProperties.HasFlag(ScannerProperties.TrackingError))
                        trackingError = axis < axesParameters.Length
                            ? axesParameters[axis].TrackingError
                            : 0;
                }

                // Bias comes from the calibration only when the axis is within the head's axis
                // count and the bias index is within the Bias array. Example: an S axis at index 3
                // maps to bias 4, which needs at least 5 bias values.
                var headBias = axis < ScanHeads[head].Axes && biasIndex < calibration.Bias.Length
                    ? calibration.Bias[biasIndex]
                    : 0.0;
                scanHeadConfig.Axes[axis] = new AxisParameterSet
                {
                    AccelerationTime = accelerationTime,
                    TrackingError = trackingError,
                    HeadBias = headBias
                };
            }

            scannerConfig.Heads[head] = scanHeadConfig;
        }

        /// <summary>
        /// Maps an axis slot to its axis group. Slots 0 and 1 share XY and slot 2 is Z. Later slots
        /// depend on the head's features: zoom and auxiliary together give 3→M, 4→A, 5→S. Zoom only
        /// gives 3→M, 4→S; auxiliary only gives 3→A, 4→S. Any other slot throws.
        /// </summary>
        private Axes GetAxes(int axisIndex, int head)
        {
            switch (axisIndex)
            {
                case 0:
                case 1:
                    return Axes.AxisXY;
                case 2:
                    return Axes.AxisZ;
                case 3:
                    return ScanHeads[head].HasOpticalZoom
                        ? Axes.AxisM
                        : (ScanHeads[head].HasAuxiliaryAxis ? Axes.AxisA : Axes.AxisS);
                case 4:
                    return ScanHeads[head].HasOpticalZoom && ScanHeads[head].HasAuxiliaryAxis
                        ? Axes.AxisA
                        : Axes.AxisS;
                case 5:
                    return Axes.AxisS;
                default:
                    throw new ApplicationException($"Invalid axis count: {axisIndex}");
            }
        }

        /// <summary>
        /// XY, Z and M use the slot index as the bias index. S always uses 4 and A always uses 5,
        /// so with zoom and auxiliary slot 4 (A) reads bias 5 and slot 5 (S) reads bias 4.
        /// </summary>
        private int GetBiasIndex(Axes axes, int axisIndex)
        {
            switch (axes)
            {
                case Axes.AxisXY:
                case Axes.AxisZ:
                case Axes.AxisM:
                    return axisIndex;
                case Axes.AxisS:
                    return 4;
                case Axes.AxisA:
                    return 5;
                default:
                    throw new ApplicationException($"Invalid axes: {axes}");
            }
        }

        /// <summary>
        /// Builds the head's field transform in this order: scale by the calibration gain (negated
        /// per inverted axis), rotate about Z by the calibration rotation plus the orientation
        /// angle, then set the offset. Rotated270Degree gives -π/2; an orientation not listed adds
        /// 0.
        /// </summary>
        private void SetHeadTransformation(ScanHeadConfig scanHeadConfig, int head, FieldCalibration calibration)
        {
            var fieldTransform = new Transform3D();
            double orientionOffset = 0;
            switch (ScanHeads[head].Orientation)
            {
                case Orientation.Normal:
                    orientionOffset = 0;
                    break;
                case Orientation.Rotated90Degree:
                    orientionOffset = Math.PI / 2;
                    break;
                case Orientation.Rotated180Degree:
                    orientionOffset = Math.PI;
                    break;
                case Orientation.Rotated270Degree:
                    orientionOffset = -Math.PI / 2;
                    break;
            }

            fieldTransform.Scale(calibration.Gain.x * (ScanHeads[head].InvertXAxis ? -1 : 1),
                calibration.Gain.y * (ScanHeads[head].InvertYAxis ? -1 : 1),
                calibration.Gain.z);
            fieldTransform.RotateZ(calibration.Rotation + orientionOffset);
            fieldTransform.Offset = calibration.Offset.ToRPoint3D();
            // Single-index entries are rounded to 3 decimals and the 3×3 entries to 6, so
            // 0.1234567 becomes 0.123457.
            for (int i = 0; i < 3; ++i) // round values to avoid correction file mismatch
            {
                fieldTransform[i] = Math.Round(fieldTransform[i], 3);
                for (int j = 0; j < 3; ++j)
                    fieldTransform[i, j] = Math.Round(fieldTransform[i, j], 6);
            }

            scanHeadConfig.FieldTransform = fieldTransform;
        }

        /// <summary>
        /// Reads the card's current config rather than the local ScanHeads, and throws when head is
        /// greater than HeadCount.
        /// </summary>
        public override dmat4 GetActiveFieldTransformation(int head)
        {
            var cfg = SystemClient.Scanner.GetConfig();
            if (head > cfg.HeadCount)
            {
                throw new IndexOutOfRangeException($"Head is larger than the amount of heads: {cfg.HeadCount}");
            }

            return cfg.Heads[head].FieldTransform.ToDmat4();
        }

        /// <summary>
        /// Returns the head bias of each axis in the order of the card config's Axes array.
        /// </summary>
        public override IList<double> GetActiveBias(int head)
        {
            ScannerConfig cfg = SystemClient.Scanner.GetConfig();
            if (head > cfg.HeadCount)
            {
                throw new IndexOutOfRangeException($"Head is larger than the amount of heads: {cfg.HeadCount}");
            }

            var biasValues = new List<double>();
            foreach (var axesParameters in cfg.Heads[head].Axes)
            {
                biasValues.Add(axesParameters.HeadBias);
            }

            return biasValues;
        }

        public override double GetSpeedScale()
        {
            return SystemClient.Process.GetSpeedScale();
        }

        public override void SetSpeedScale(double scale)
        {
            SystemClient.Process.SetSpeedScale(scale);
        }

        /// <summary>
        /// Uses the card's counter when it exists; otherwise defers to the base implementation.
        /// </summary>
        public override int GetMarkCounter(string counterName)
        {
            MarkCounterAPI counters = SystemClient.Variables.MarkCounter;
            if (counters.Exists(counterName))
            {
                return counters.GetValue(counterName);
            }

            return base.GetMarkCounter(counterName);
        }

        /// <summary>
        /// Sets an existing card counter to 0; an unknown name is ignored.
        /// </summary>
        public override void ResetMarkCounter(string counterName)
        {
            MarkCounterAPI counters = SystemClient.Variables.MarkCounter;
            if (counters.Exists(counterName))
            {
                counters.SetValue(counterName, 0);
            }
        }

        /// <summary>
        /// The list starts with a progress marker and runs under _customCommandID with the custom
        /// list GUID, so DoGoTo raises the custom-start callback. Each position gets two jumps,
        /// then a trigger start and a wait for the pulse to stop. With no positions, a single
        /// trigger runs at the current place without changing speed or delay.
        /// </summary>
        public override void GoToAndTrigger(GoToAndTriggerCommand goToAndTriggerCommand, bool async,
            CancellationToken? token = null)
        {
            var list = new CommandList();

            var customProgress = _customCommandID;
            list.AppendProgress(customProgress);

            // Jump to start position
            if (goToAndTriggerCommand.Positions.Count > 0)
            {
                list.AppendJumpSpeed(goToAndTriggerCommand.JumpSpeed);
                list.AppendJumpDelay(goToAndTriggerCommand.JumpDelay);
                // Variable jump delay is written explicitly in both branches, together with its
                // minimum and length limit when enabled.
                if (goToAndTriggerCommand.IsVariableJumpDelay)
                {
                    list.AppendEnableVariableJumpDelay(true);
                    list.AppendMinimumJumpDelay(goToAndTriggerCommand.MinJumpDelay);
                    list.AppendJumpLengthLimit(goToAndTriggerCommand.JumpLengthLimit);
                }
                else
                {
                    list.AppendEnableVariableJumpDelay(false);
                }

                foreach (var position in goToAndTriggerCommand.Positions)
                {
                    var jumpAbsPosition = position.ToRPoint3D();
                    list.AppendJumpAbs(jumpAbsPosition);
                    list.AppendJumpAbs(jumpAbsPosition); // empty jump, to ensure position was reached
                    AppendStartTriggerAndWaitForPulseStart(goToAndTriggerCommand, list);
                    AppendWaitForPulseStop(goToAndTriggerCommand, list);
                }
            }
            else
            {
                AppendStartTriggerAndWaitForPulseStart(goToAndTriggerCommand, list);
                AppendWaitForPulseStop(goToAndTriggerCommand, list);
            }

            DoGoTo(list, async, customProgress, GetCustomListGuid(), token);
        }

        /// <summary>
        /// Clears all three serial delegates; SetSerialDelegates sets only the two write delegates,
        /// and SetSerialConfigDelegate sets the third.
        /// </summary>
        internal void DoRemoveSerialDelegates()
        {
            SerialController.WriteLineTextDelegate = null;
            SerialController.WriteLineBinaryDelegate = null;
            SerialController.SetSerialConfigDelegate = null;
        }

        internal void SetSerialDelegates()
        {
            SerialController.WriteLineTextDelegate = WriteLineTextSerialPort;
            SerialController.WriteLineBinaryDelegate = WriteLineBinarySerialPort;
        }

        internal void SetSerialConfigDelegate()
        {
            // The lambda checks the connection when it is invoked and does nothing while
            // disconnected. It reads the card config, copies the port definition fields over it
            // and writes it back, so settings not listed keep their card values.
            SerialController.SetSerialConfigDelegate = () =>
            {
                if (!IsConnected)
                {
                    return;
                }

                SerialPortConfig serialPortConfig = SystemClient.SerialPort.GetConfig();

                SerialPortDefinition serialPortDefinition = SerialController.Port;
                serialPortConfig.BaudRate = serialPortDefinition.BaudRate;
                serialPortConfig.DataBits = serialPortDefinition.DataSize;
                serialPortConfig.Handshake = serialPortDefinition.Handshake;
                serialPortConfig.NewLine = serialPortDefinition.NewLine.Text;
                serialPortConfig.Parity = serialPortDefinition.Parity;
                serialPortConfig.StopBits = serialPortDefinition.StopBits;
                serialPortConfig.ReadTimeout = serialPortDefinition.ReadTimeout;
                serialPortConfig.WriteTimeout = serialPortDefinition.WriteTimeout;
                serialPortConfig.Enabled = serialPortDefinition.IsEnabled;

                SystemClient.SerialPort.SetConfig(serialPortConfig);
            };
        }

        /// <summary>
        /// With a parent GUID, the messages become a list added to that parent and its GUID is
        /// returned. Otherwise they are sent at once and Guid.Empty is returned. Blank messages are
        /// skipped; a message with a response is verified, the others are just transmitted.
        /// </summary>
        private Guid WriteLineTextSerialPort(string portName, IList<SerialPortTextData> values, int delay,
            IOPortCondition condition,
            Guid? parentListGuid)
        {
            Logger.Debug($"Sending {values.Count} data to serial port (with embedded EOL)");

            // if in master list, create new list with serial writes, inject to master list as item
            if (parentListGuid != null)
            {
                return PrepareWriteLineTextSerialPort(values, delay, condition, parentListGuid);
            }

            foreach (var data in values)
            {
                if (string.IsNullOrWhiteSpace(data.TransmitMessage))
                {
                    continue;
                }

                try
                {
                    if (data.HasResponse)
                    {
                        SystemClient.SerialPort.VerifyResponseLine(data.TransmitMessage, data.ExpectedResponseMessage);
                    }
                    else
                    {
                        SystemClient.SerialPort.TransmitLine(data.TransmitMessage);
                    }
                }
                catch (RpcRemoteException rpcRemoteException)
                {
                    var innerException = rpcRemoteException.InnerException;
                    // Timeouts and I/O failures inside the RPC become an ApplicationException
                    // naming the device; other remote errors are rethrown unchanged.
                    if (innerException is TimeoutException or IOException)
                    {
                        throw new ApplicationException(
                            $"Timeout sending data to or receiving data from serial port of \"{PluginMetadata.ShortLabel}\".");
                    }

                    throw;
                }

                // The pause follows every message, including the last, but only when more than one
                // value was given.
                if (values.Count > 1)
                {
                    Thread.Sleep(delay);
                }
            }

            return Guid.Empty;
        }

        /// <summary>
        /// Builds the command list through CreateContentList with the port condition. The factory
        /// appends a verify or transmit command for each non-blank message. When there are several
        /// values, each message is followed by laser-off and a sleep of delay times
        /// MasterListOffset. The list is added to the parent and its GUID is returned.
        /// </summary>
        private Guid PrepareWriteLineTextSerialPort(IList<SerialPortTextData> values, int delay,
            IOPortCondition condition, Guid? parentListGuid)
        {
            var list = CreateContentList(condition, () =>
            {
                var innerList = new CommandList();

                foreach (var data in values)
                {
                    if (string.IsNullOrWhiteSpace(data.TransmitMessage))
                    {
                        continue;
                    }

                    if (data.HasResponse)
                    {
                        innerList.AppendSerialPortVerifyResponseLine(data.TransmitMessage,
                            data.ExpectedResponseMessage);
                    }
                    else
                    {
                        innerList.AppendSerialPortTransmitLine(data.TransmitMessage);
                    }

                    if (values.Count > 1)
                    {
                        innerList.AppendLaserOff();
                        innerList.AppendSleep(delay * MasterListOffset);
                    }
                }

                return innerList;
            });

            // if in master list, inject serial writes to master list as item
            AddToParentList(list, parentListGuid);

            return list.Guid;
        }
    }
}
