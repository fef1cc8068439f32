/*
 * Emulates a SPICE3 scan controller in memory, keeping prepared lists as SPICE3List records in a
 * concurrent map keyed by Guid. For vector graphics, the Prepare methods sum an estimated
 * execution time from path lengths, pen speeds and delays. SetList binds a list Guid to a numeric
 * ID; ExecuteList finds the list by that ID, and InvokeEvents raises started and finished events
 * around a timed wait on a shared event that AbortExecution signals. WaitExecution blocks on a
 * per-ID AutoResetEvent that ListIdleCallback sets, so SetList must run before ExecuteList and
 * WaitExecution. Jumps and vector end points are checked against the rotated, offset field, and
 * failures are reported through error events rather than thrown.
 */
using OBNELIN.Marker;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using OBNELIN.Shared;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.Correction;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using glm = GlmSharp;
using Axes = OBNELIN.Marker.Common.Axes;
using ScanControllerErrorCode = OBNELIN.Marker.Common.ScanControllerError;

namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3
{
    class SPICE3Emulator : BaseSPICE3Device
    {
        /// <summary>
        /// One correction file path per head, indexed by head number, so SetFieldCorrectionFile
        /// accepts only head 0 or 1; any other index throws IndexOutOfRangeException.
        /// </summary>
        private readonly string[] _correctionFile = new[] { string.Empty, string.Empty };
        private readonly CorrectionFileLib _correctionFileLib = new CorrectionFileLib();
        /// <summary>
        /// Never reassigned, so every jump time is measured from the origin: a jump to (150000, 0,
        /// 0) counts 150000 of travel however many jumps came before.
        /// </summary>
        private readonly glm.dvec3 _lastPosition = glm.dvec3.Zero;
        /// <summary>
        /// Replaced from the first scan head by SetFieldSize() during Initialize and on head
        /// configuration updates.
        /// </summary>
        private glm.dvec3 _fieldSize = new glm.dvec3(300 * 1000); // Field is 300 mm
        private glm.dvec3 _fieldOffset = glm.dvec3.Zero;
        private glm.dmat4 _processTransformation = glm.dmat4.Identity;
        /// <summary>
        /// Used as radians by Math.Cos and Math.Sin in CheckBounds; one orientation is shared by
        /// all heads.
        /// </summary>
        private double _headOrientation;
        private double _laserPower;
        private string _powerCorrectionFile;
        private string _powerCalibrationFile;

        private Task _executionTask;
        private readonly AutoResetEvent _eventReset = new AutoResetEvent(true);
        /// <summary>
        /// Per list ID: the event that WaitExecution blocks on, and the number of remaining runs
        /// that ListIdleCallback counts down.
        /// </summary>
        private readonly ConcurrentDictionary<int, Tuple<AutoResetEvent, int>> _resetEventMap = new ConcurrentDictionary<int, Tuple<AutoResetEvent, int>>();
        /// <summary>
        /// Filled only by SetList; WaitExecution returns at once for any Guid not in here.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, int> _listGuidToListIdMap = new ConcurrentDictionary<Guid, int>();
        /// <summary>
        /// Shared by every execution: InvokeEvents waits on it as a timer, and AbortExecution is
        /// the only place in this class that sets it.
        /// </summary>
        private readonly ManualResetEventSlim _listDoneResetEvent = new ManualResetEventSlim(false);

        /// <summary>
        /// All prepared lists by Guid; ExecuteList, ReleaseList and SetList search the values by
        /// the numeric ID that SetList assigns.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, SPICE3List> _masterListMap = new ConcurrentDictionary<Guid, SPICE3List>();
        /// <summary>
        /// Start time of each decoder's simulated motion, set on first read or by
        /// ResetDecoderCounts.
        /// </summary>
        private readonly ConcurrentDictionary<int, DateTime> _decoderStarts = new ConcurrentDictionary<int, DateTime>();

        private readonly double _powerScale = 1;
        /// <summary>
        /// Divides the mark speed in vector time estimates, so a scale of 2 halves the marking part
        /// of the time.
        /// </summary>
        private double _speedScale = 1;
        private readonly glm.dvec3 _defaultFieldSize = new glm.dvec3(300 * 1000); // Field is 300 mm


        public SPICE3Emulator(MarkerAPI markerAPI, SPICE3Device wrapper, slf4net.ILogger logger, Metadata metadata, string logDirectory) :
            base(wrapper, logger, metadata, logDirectory)
        {
        }

        /// <summary>
        /// A blank path is ignored and keeps the previous file; unlike most setters here, this one
        /// does not require a connection.
        /// </summary>
        public override void SetPowerCorrectionFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;

            if (File.Exists(path))
            {
                _powerCorrectionFile = path;
            }
            else
            {
                Logger.Debug($"Power correction file '{path}' not found");
                throw new FileNotFoundException($"Power correction file '{path}' not found!", path);
            }
        }

        /// <summary>
        /// IsConnected is set first, so CheckConnection passes from the moment the wrapper events
        /// are raised.
        /// </summary>
        public override void Connect()
        {
            IsConnected = true;
            Wrapper.SetInitialized(true);
            Wrapper.DoInvokeConnected(true);
            Wrapper.InvokeReadyToMarkChangedWrapper();
        }

        public override void Disconnect()
        {
            IsConnected = false;
            Wrapper.DoInvokeDisconnected(true);
            Wrapper.InvokeReadyToMarkChangedWrapper();
        }

        public override DeviceInfo[] DiscoverCards() => new[] { new DeviceInfo(new IPAddress(0L), "SP3Emulator0", 0) };

        /// <summary>
        /// Synchronously the caller blocks for the list's ExecutionTime / 1000 milliseconds;
        /// asynchronously the playback runs on a task. Returns Guid.Empty, with no events raised,
        /// when no list carries the ID.
        /// </summary>
        public override Guid ExecuteList(int listID, bool async, CancellationToken cancellationToken)
        {
            Logger.Debug($"{PluginMetadata.ShortLabel}: executing list=#{listID} async={async} ");
            CheckConnection();

            // If several lists share the ID, whichever the dictionary enumerates first is used.
            var masterList = _masterListMap.Where(item => item.Value.MasterID == listID)
                .Select(item => item.Value)
                .FirstOrDefault();

            // When executing a scan head config list, no master list is registered for it.
            // That is why we don't invoke any execution events.
            if (masterList != null)
            {
                if (!async)
                    InvokeEvents(listID, masterList.ExecutionTime, masterList.Guid);
                else
                {
                    // A new task starts only when none exists or the last one ran to completion;
                    // otherwise the playback is chained with ContinueWith, so asynchronous
                    // executions run one after another in call order.
                    if (_executionTask == null || _executionTask.Status == TaskStatus.RanToCompletion)
                        _executionTask = Task.Factory.StartNew(() =>
                            InvokeEvents(listID, masterList.ExecutionTime, masterList.Guid), cancellationToken);
                    else
                        _executionTask =
                            _executionTask.ContinueWith(_ => InvokeEvents(listID, masterList.ExecutionTime, masterList.Guid),
                                cancellationToken);
                }
            }
            return masterList?.Guid ?? Guid.Empty;
        }

        /// <summary>
        /// Any exception thrown by an error handler is swallowed and only logged; the shared done
        /// event is reset afterwards so later executions wait again.
        /// </summary>
        public override void AbortExecution(bool forceStopStandAlone)
        {
            _listDoneResetEvent.Set();
            try
            {
                OnScanControllerError(new ScannerErrorEventArgs { Error = ScanControllerErrorCode.SPICE3AbortedException, Exception = new AbortedException(), Source = Wrapper });

            }
            catch
            {
                Logger.Debug($"{PluginMetadata.ShortLabel}: Error raising scanner error event");
            }
            _listDoneResetEvent.Reset();
        }

        /// <summary>
        /// Performs the jump, then always sleeps jumpDelay milliseconds, truncated to an int, even
        /// when async is true.
        /// </summary>
        public override void GoToXYZ(glm.dvec3 position, double jumpSpeed, double jumpDelay, bool async = true, CancellationToken? cancellationToken = null)
        {
            GoToXYZ(position, jumpSpeed, async, cancellationToken);
            Thread.Sleep((int)jumpDelay);
        }

        /// <summary>
        /// Jumps in the XY plane with Z fixed at 0.
        /// </summary>
        public override void GoToXY(glm.dvec2 position, double jumpSpeed, bool async, CancellationToken? cancellationToken) => GoToXYZ(new glm.dvec3(position, 0), jumpSpeed, async, cancellationToken);

        public override void GoToXYZ(glm.dvec3 position, double jumpSpeed, bool async, CancellationToken? cancellationToken)
        {
            CheckConnection();
            // An out-of-field target is only reported through the error event; the jump still
            // runs.
            CheckBounds(position);

            // Convert.ToInt32 rounds to the nearest integer: a jump of 150000 at speed 2 gives
            // 150000 / 2e6 = 0.075, which rounds to 0.
            var listTime = Convert.ToInt32(ExecutionTimeLine(position, jumpSpeed));

            // Runs as a list with ID MasterListOffset and no Guid, so no master list is removed
            // afterwards. This call blocks for listTime / 1000 milliseconds whatever async says.
            InvokeEvents(MasterListOffset, listTime, Guid.Empty);

            // The synchronous case then also waits listTime × MasterListOffset milliseconds,
            // ending early when the token is cancelled.
            if (!async)
            {
                if (cancellationToken.HasValue)
                    cancellationToken.Value.WaitHandle.WaitOne(listTime * MasterListOffset);
                else
                    Thread.Sleep(listTime * MasterListOffset);
            }
        }

        public override void Initialize()
        {
            // Connecting first lets the later calls that check the connection pass; the field size
            // then comes from the first scan head.
            Connect();
            SetFieldSize();
            // The assigned heads are connected and initialized as the card connects them.
            foreach (var scanHead in ScanHeads.Where(x => x != null && !x.IsConnected))
            {
                scanHead.Connect();
                scanHead.Initialize();
            }
        }

        public override Guid PrepareMasterSingleList(int executions, bool assertExecutionInProgress,
            bool assertMarkInProgress, MarkOnTheFlyTriggerProfile motfTriggerHeadProfile,
            MarkOnTheFlyTriggerProfile motfTriggerTailProfile, MarkOnTheFlyTriggerProfile motfTriggerRepetitionProfile,
            Guid? parentListGuid, bool provideInfiniteLoopExit, int correctionFileIndex,
            string markCounterName, bool zeroPowerAfterExecution, bool callProcessTransformationList)
        {
            // The content prepared into a master list adds to the list it lies in, as the content
            // of any list does here.
            return parentListGuid ?? DoSetList();
        }

        public override void EnableJobLoop(bool enable)
        {
        }

        public override Guid PrepareMarkInProgress(bool isActive, Guid? parentListGuid)
        {
            // Always creates a new empty list; the parent Guid is ignored.
            return DoSetList();
        }

        public override Guid PrepareMarkOnTheFlyHead(MarkOnTheFlyTriggerProfile motfTriggerProfile, Guid? parentListGuid) => DoSetList();

        public override Guid PrepareMarkOnTheFlyTail(MarkOnTheFlyTriggerProfile motfTriggerProfile, Guid? parentListGuid) => DoSetList();

        public override Guid PrepareBitmapGraphicList(BitmapHolder bitmapHolder, glm.dmat4 modelMatrix, BitmapMarkerProfile markerProfile,
            IOPortCondition condition, Guid? parentListGuid, int penNumber, IDictionary<int, (double? motfDelay, glm.dvec3? triggerPoint)> scanLineMotfDistanceMap,
            int beginScanLine = 0, int scanlineCount = int.MaxValue,
            int repeat = 0, bool repeatOnCard = false, bool singleListMode = default, Guid? listGuid = default)
        {
            // Bitmaps add no content and no time, so each call returns a new list with zero
            // execution time.
            double executionTimeBitMap = 0;
            return DoSetList(executionTimeBitMap);
        }

        public override Guid PrepareDelay(double delay, IOPortCondition condition, Guid? parentListGuid)
        {
            // The list's execution time is the delay itself, so executing it waits delay / 1000
            // milliseconds; the parent Guid is ignored.
            var masterList = new SPICE3List { ExecutionTime = delay };
            _masterListMap.TryAdd(masterList.Guid, masterList);
            return masterList.Guid;
        }

        public override Guid PrepareVectorGraphicList(IList<VectorGraphicLayersWrapper> layersWrappers, int defaultPenNumber, glm.dmat4 modelMatrix,
            GenericMarkerProfile markerProfile, IDictionary<VectorGraphicPath, (double? motfDelay, glm.dvec3? triggerPoint)> pathMotfDistanceMap,
            glm.dvec3 scanControllerOffset, IOPortCondition condition, Guid? parentListGuid, int PathOffset = 0,
            int pathBatchSize = int.MaxValue, int totalExecutions = 1, bool repeatOnCard = false, bool singleListMode = default, Guid? listGuid = null)
        {
            double executionTimeVector = 0;

            // An explicit listGuid wins, then the parent Guid, otherwise a new list is made; the
            // indexer below throws KeyNotFoundException if the chosen Guid is not a prepared list.
            var listGuidUsed = listGuid ?? parentListGuid ?? DoSetList();
            var masterList = _masterListMap[listGuidUsed];

            double totalPathCounter = 0;
            var flattenedPathWrappers = new List<VectorGraphicPathWrapper>();
            foreach (var layersWrapper in layersWrappers)
            {
                // One layer with a negative execution count returns before any path is added, even
                // paths from earlier layers; 1e12 / 1000 makes InvokeEvents wait 1e9 ms, about
                // 11.6 days.
                if (layersWrapper.Executions < 0)
                {
                    masterList.ExecutionTime = 1e+12;  // seems like an infinite loop
                    return listGuidUsed;
                }
                flattenedPathWrappers.AddRange(layersWrapper.GetFlattenedPaths());
            }
            // PathOffset and pathBatchSize count flattened paths, as the card does.
            foreach (var flattened in flattenedPathWrappers.Skip(PathOffset))
            {
                // A negative batch size means no limit. With PathOffset 2 and pathBatchSize 3 over
                // ten paths, paths 2, 3 and 4 are processed, and path 5 raises the counter to 4
                // and breaks.
                if (pathBatchSize >= 0 && ++totalPathCounter > pathBatchSize)
                    break;

                var flattenedPath = flattened.Path;
                var id = flattened.PenNumber;
                // Each path starts with its own pen if the pen set maps that number, otherwise
                // with the profile's default pen.
                var activePen = markerProfile.PenSet.PenMap.ContainsKey(id)
                    ? markerProfile.PenSet[id]
                    : markerProfile.DefaultPen;

                var commandList = flattenedPath.Commands;
                for (int j = 0; j < commandList.Count; j++)
                {
                    // Null entries are skipped.
                    if (commandList[j] is not  {} cmd)
                        continue;

                    // The end point is moved by the model matrix before the bounds check; an
                    // out-of-field point raises an error event but does not stop the list from
                    // being built.
                    if (cmd.SegmentEndPointPair.Item2 != glm.dvec3.NaN)
                        CheckBounds(cmd.SegmentEndPointPair.Item2.TransformPoint(modelMatrix, true));

                    switch (cmd)
                    {
                        case SetPenMetafileCommand c:
                            // Pen changes last only to the end of the current path and are not
                            // added to the list contents.
                            activePen = markerProfile.PenSet.PenMap.ContainsKey(c.PenNumber)
                                    ? markerProfile.PenSet[c.PenNumber]
                                    : markerProfile.DefaultPen;
                            break;
                        default:
                            {
                                var distance = cmd.GetTransformedLength(modelMatrix);
                                // Segments without a length, or shorter than 1e-12, add no time.
                                // Others add length / (mark speed × speed scale) plus the mark
                                // delay, so 10000 at speed 5 and scale 1 with delay 100 adds 2100.
                                if (distance is { } d && d >= Math.Pow(10.0, -12.0))
                                {
                                    executionTimeVector += d / (activePen.MarkSpeed.Value * _speedScale);
                                    executionTimeVector += activePen.MarkDelay.Value;
                                }

                                // Every command other than a pen change is stored, including
                                // zero-length ones.
                                masterList.Contents.Add(cmd);
                                break;
                            }
                    }
                }
            }

            // Added rather than assigned, so repeated calls with the same Guid accumulate time
            // across batches.
            masterList.ExecutionTime += executionTimeVector;

            return listGuidUsed;
        }

        public override void ReleaseList(List<int> listIDs)
        {
            // Removes every list whose ID is in listIDs; when more than one is found, the warning
            // names only the first requested ID.
            var conflictLists = _masterListMap.Where(item => item.Value.MasterID.HasValue && listIDs.Contains(item.Value.MasterID.Value))
                .Select(item => item.Key)
                .ToList();

            if (conflictLists.Count > 1)
                Logger.Warn(
                    $"{PluginMetadata.ShortLabel}: Id ({listIDs.First()}) is already assigned multiple times!");

            foreach (var guid in conflictLists)
                _masterListMap.TryRemove(guid, out _);
        }

        public override void SetFieldCorrectionFile(int head, string path, bool store = false, int index = 0)
        {
            CheckConnection();
            // The path is stored only if the file exists; otherwise the error is logged and
            // FileNotFoundException is thrown.
            if (File.Exists(path))
            {
                _correctionFile[head] = path;
            }
            else
            {
                Logger.Error($"Correction file '{path}' not found");
                throw new FileNotFoundException($"Correction file '{path}' not found!", path);
            }
        }

        public override void SetFieldOffset(int head, glm.dvec3 offset)
        {
            CheckConnection();
            // A single offset is shared by all heads and is added to positions in CheckBounds.
            _fieldOffset = offset;
        }

        public override void SetFieldOffset(int head, double x, double y, double z) => SetFieldOffset(head, new glm.dvec3(x: x, y: y, z: z));

        /// <summary>
        /// A decoder with simulation moves at its profile's speed (distance per µs) and acceleration since its
        /// first read or last reset, as the card's simulated encoders count; one without stands still.
        /// </summary>
        public override double ReadEncoderPosition(int decoderID)
        {
            // A null motion profile, or a decoder whose simulation is not enabled, reads as
            // position 0.
            var simulation = MotfProfile?.GetDecoderByID(decoderID).Profile.Simulation;
            if (simulation?.Enabled != true) return 0;
            // The first read starts the clock through GetOrAdd and so returns 0; elapsed
            // milliseconds are multiplied by MasterListOffset.
            var time = (DateTime.UtcNow - _decoderStarts.GetOrAdd(decoderID, _ => DateTime.UtcNow)).TotalMilliseconds * MasterListOffset;
            // Uniform acceleration: speed 2 at time 500 gives 1000, and acceleration 0.01 adds
            // 0.01 × 250000 / 2 = 1250, for 2250.
            return simulation.Speed * time + simulation.Acceleration * time * time / 2;
        }

        /// <summary>
        /// Divides the position by the decoder's distance per count and truncates toward zero;
        /// without a motion profile the divisor is 1.
        /// </summary>
        public override int ReadEncoderCounts(int decoderID) => (int)(ReadEncoderPosition(decoderID) / (MotfProfile?.GetDecoderByID(decoderID).Profile.DistancePerCount ?? 1));

        /// <summary>
        /// Restarts the simulated motion, so the next read starts again from 0.
        /// </summary>
        public override void ResetDecoderCounts(int decoderID) => _decoderStarts[decoderID] = DateTime.UtcNow;

        public override void SetHeadBias(int head, glm.dvec3 offset)
        {
            CheckConnection();
        }

        public override void SetFieldSize(double x, double y, double z)
        {
            CheckConnection();
            // Components are full widths; CheckBounds allows half of each on either side.
            _fieldSize = new glm.dvec3(x: x, y: y, z: z);
        }

        public override glm.dvec3 GetFieldSize()
        {
            CheckConnection();
            return _fieldSize;
        }

        public override void SetFieldSize(glm.dvec3 fieldSize) => SetFieldSize(x: fieldSize.x, y: fieldSize.y, z: fieldSize.z);

        public override void SetHeadOrientation(int head, double angle, bool reset)
        {
            CheckConnection();
            // Without reset the angle accumulates, so 0.5 followed by 0.25 gives 0.75 radians.
            if (reset)
                _headOrientation = angle;
            else
                _headOrientation += angle;
        }

        public override void SetList(Guid listGuid, int listID, bool appendMode, bool releaseList)
        {
            // An unknown Guid changes nothing, and WaitExecution on it then returns at once.
            CheckConnection();
            // Set every instance that uses given guid to the new ID
            var masterList = _masterListMap.Where(item => item.Value.Guid == listGuid)
                .Select(item => item.Value)
                .FirstOrDefault();

            if (masterList is SPICE3List list)
            {
                // Remove every other instance that uses that ID
                // Each list should only exist once or be repeated by the execution count
                var conflictLists = _masterListMap.Where(x => x.Value.MasterID == listID)
                    .ToList();

                foreach (var conflictList in conflictLists)
                    _masterListMap.TryRemove(conflictList.Key, out _);

                list.MasterID = listID;
                _listGuidToListIdMap[listGuid] = listID;
            }
        }

        public double GetLaserPower()
        {
            CheckConnection();
            return _laserPower;
        }

        public void SetPower(double powerLevel)
        {
            CheckConnection();
            _laserPower = powerLevel;
        }

        public override void WaitExecution(Guid listGuid, CancellationToken cancellationToken)
        {
            // A Guid never bound by SetList returns immediately.
            if (!_listGuidToListIdMap.ContainsKey(listGuid)) return;
            var listID = _listGuidToListIdMap[listGuid];
            // If no event is registered, for example because the playback has already finished and
            // ListIdleCallback removed it, only a warning is logged and nothing waits.
            if (!_resetEventMap.TryGetValue(listID, out var pair))
                Logger.Warn($"Waiting for a list ({listID}) that has not been executed");
            // An AutoResetEvent releases one waiter per signal, so among several callers waiting
            // on the same list, only one wakes.
            if (pair != null) WaitHandle.WaitAny(new[] { pair.Item1, cancellationToken.WaitHandle });
        }

        # region Helper methods

        /// <summary>
        /// Calculates the execution time to go from start to end position at a given speed
        /// Units are: microns
        /// </summary>
        /// <param name="startPosition">starting position</param>
        /// <param name="endPosiiton">ending posiiton</param>
        /// <param name="speed">Units: m/s</param>
        private double ExecutionTimeLine(glm.dvec3 startPosition, glm.dvec3 endPosiiton, double speed)
        {
            var length = (endPosiiton - startPosition).Length;
            // Speed is multiplied by 1e6 before dividing, so a length of 300000 at speed 3 gives
            // 0.1.
            return length / (speed * 1000 * 1000);
        }

        private double ExecutionTimeLine(glm.dvec3 endPosiiton, double speed) => ExecutionTimeLine(_lastPosition, endPosiiton, speed);

        /// <summary>
        /// Rotates the point about the origin by the head orientation, adds the field offset and
        /// compares only X and Y with half the field size. Only the first offending axis is
        /// reported, through ErrorCallback, and nothing is thrown. With a 300000 field, orientation
        /// 0 and no offset, X = 160000 exceeds 150000.
        /// </summary>
        private void CheckBounds(glm.dvec3 position)
        {
            var axisLables = new[] { 'X', 'Y', 'Z' };

            var cos = Math.Cos(_headOrientation);
            var sin = Math.Sin(_headOrientation);

            var transfoPosition = new glm.dvec3((position.x * cos) - (position.y * sin), (position.x * sin) + (position.y * cos), position.z);

            var positionOffset = transfoPosition + _fieldOffset;

            for (var i = 0; i < 2; i++)
            {
                if (Math.Abs(positionOffset[i]) > _fieldSize[i] / 2)
                {
                    ErrorCallback(0, new OutOfFieldException($"Point {position} is out of the field on axis {axisLables[i]}"));
                    return;
                }
            }
        }

        private void ErrorCallback(int id, Exception e)
        {
            Logger.Warn($"{PluginMetadata.ShortLabel} error: {e}");

            // The lookup uses the exact runtime type, so a subclass of a listed exception maps to
            // Unknown.
            var exceptionToErrorMap = new Dictionary<Type, ScanControllerError>
            {
                {typeof(AbortedException), ScanControllerErrorCode.SPICE3AbortedException},
                {typeof(ExecutionException), ScanControllerErrorCode.SPICE3ExecutionException},
                {typeof(ListException), ScanControllerErrorCode.SPICE3ListException},
                {typeof(ListExecutionException), ScanControllerErrorCode.SPICE3ListExecutionException},
                {typeof(ListNotFoundException), ScanControllerErrorCode.SPICE3ListNotFoundException},
                {typeof(NotConnectedException), ScanControllerErrorCode.SPICE3NotConnectedException},
                {typeof(OutOfFieldException), ScanControllerErrorCode.SPICE3OutOfFieldException},
                {typeof(ScannerCommunicationException), ScanControllerErrorCode.SPICE3ScannerCommunicationException},
                {typeof(VersionMismatchException), ScanControllerErrorCode.SPICE3VersionMismatchException}
            };

            if (!exceptionToErrorMap.TryGetValue(e.GetType(), out var error))
                error = ScanControllerErrorCode.Unknown;

            OnScanControllerError(new ScannerErrorEventArgs { Error = error, Exception = e, Source = Wrapper });
        }

        private void ListDoneCallback(int listId)
        {
        }

        /// <summary>
        /// Each completed run consumes one count: the entry is removed, and put back with one run
        /// fewer when more than one remained, before the event is set. Missing IDs at or above
        /// MasterListOffset are not warned about.
        /// </summary>
        private void ListIdleCallback(int listId)
        {
            // Remove and return the value here
            if (!_resetEventMap.TryRemove(listId, out var pair) && listId < MasterListOffset)
                Logger.Warn($"listIdle #{listId} not mapped");

            // Perform Logic on value only when found
            if (pair != null)
            {
                var areset = pair.Item1;
                var executionRuns = pair.Item2;

                if (executionRuns > 1)
                    _resetEventMap.TryAdd(listId, Tuple.Create(areset, executionRuns - 1));

                areset?.Set();
            }
        }

        private void ProgressCallback(int progressId)
        {
            Logger.Debug($"{PluginMetadata.ShortLabel}: list {progressId} progress callback");
        }

        /// <summary>
        /// Registers a wait event with one run (TryAdd keeps any existing entry for the ID), raises
        /// started, waits on the shared event, then signals idle and raises finished. Lists with
        /// IDs below 10 are then removed from the master map, so they must be prepared and bound
        /// again before the next run.
        /// </summary>
        private void InvokeEvents(int listID, double sleep, Guid guid)
        {
            _resetEventMap.TryAdd(listID, Tuple.Create(new AutoResetEvent(false), 1));

            OnExecutionStarted((listID, guid));
            if (sleep < 0)
                _listDoneResetEvent.Wait();
            else
                _listDoneResetEvent.Wait(Convert.ToInt32(sleep / 1000));
            ListIdleCallback(listID);
            OnExecutionFinished((listID, guid));

            // Checks the rule "Each list ID should only exist once (or be assigned again by the number of repeats)"
            if (listID < 10)
                _masterListMap.TryRemove(guid, out var _);
        }



        #endregion
        /// <summary>
        /// Guards most device calls, throwing InvalidOperationException with no message while
        /// disconnected.
        /// </summary>
        private void CheckConnection()
        {
            if (!IsConnected)
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// A prepared list with a fresh Guid per instance, an execution time that InvokeEvents
        /// turns into a wait, and an ID that stays null until SetList binds it.
        /// </summary>
        private class SPICE3List
        {
            public Guid Guid { get; } = Guid.NewGuid();
            public double ExecutionTime { get; set; }
            public int? MasterID { get; set; }
            public IList<BaseMetafileCommand> Contents { get; } = new List<BaseMetafileCommand>();
        }

        public override MarkerPen GetProcessVariables()
        {
            return new MarkerPen();
        }

        internal void SetProcessVariables(MarkerPen pen)
        {
        }

        /// <summary>
        /// Answers each command with 0, returning an array of the same length.
        /// </summary>
        public override uint[] TransceiveEnhanced(int head, Axes axes, uint[] commands, int timeoutMilliseconds = 1) => new uint[commands.Length];

        public override void ResetProcessTransformation()
        {
        }

        public override void SetProcessTransformation(glm.dmat4 transformation)
        {
            _processTransformation = transformation;
        }

        public override glm.dmat4 ProcessTransformation => _processTransformation;

        #region Helper methods

        /// <summary>
        /// Most Prepare methods use this to register a new empty list, optionally with an initial
        /// execution time.
        /// </summary>
        private Guid DoSetList(double delay = default)
        {
            var masterList = new SPICE3List { ExecutionTime = delay };
            _masterListMap.TryAdd(masterList.Guid, masterList);
            return masterList.Guid;
        }
        #endregion
        public override double GetSpeedScale() => _speedScale;
        public override void SetSpeedScale(double scale) => _speedScale = scale;
        public override Guid PrepareSubMasterSingleList(IOPortCondition condition, Guid? parentListGuid)
        {
            var masterList = new SPICE3List();
            _masterListMap.TryAdd(masterList.Guid, masterList);
            return masterList.Guid;
        }
        public override void OnUpdateScanHeadConfiguration() => SetFieldSize();
        /// <summary>
        /// Falls back to 300000 on each axis when the first scan head is null.
        /// </summary>
        private void SetFieldSize() => _fieldSize = ScanHeads[0]?.FieldSize ?? _defaultFieldSize;
        double _powerScaleMultiplier;
        bool _laserArmed, _pointerEnabled;
        /// <summary>
        /// Binds the laser controller's calls to local state: the power multiplier and the armed
        /// and pointer flags are kept and logged here, arming and the pointer raise their changed
        /// events, and the laser on and off calls only log.
        /// </summary>
        internal override void SetLaserDelegates()
        {
            // These are the laser controller part for the emulator
            LaserController.SetPowerScaleMultiplierDelegate = (powerLevel) =>
            {
                Logger.Debug($"{PluginMetadata.ShortLabel}: setting power to {powerLevel}");
                _powerScaleMultiplier = powerLevel;
            };
            LaserController.GetPowerScaleMultiplierDelegate = () =>
            {
                Logger.Debug($"{PluginMetadata.ShortLabel}: getting power -> {_powerScale}");
                return _powerScaleMultiplier;
            };
            LaserController.TurnLaserOffDelegate = () => Logger.Debug($"{PluginMetadata.ShortLabel}: turning laser off");
            LaserController.TurnLaserOnDelegate = () => Logger.Debug($"{PluginMetadata.ShortLabel}: turning laser on");
            LaserController.ArmLaserDelegate = (enable, _, _, _) =>
            {
                Logger.Debug($"{PluginMetadata.ShortLabel}: setting ArmLaser to {enable}");
                _laserArmed = enable;
                LaserController.InvokeArmedChanged(enable);
                return Guid.Empty;
            };
            LaserController.IsLaserArmedDelegate = () =>
            {
                Logger.Debug($"{PluginMetadata.ShortLabel}: getting ArmLaser -> {_laserArmed}");
                return _laserArmed;
            };
            LaserController.IsPointerEnabledDelegate = () =>
            {
                Logger.Debug($"{PluginMetadata.ShortLabel}: getting PointerEnabled -> {_pointerEnabled}");
                return _pointerEnabled;
            };
            LaserController.EnablePointerDelegate = (enable, _, _, _) =>
            {
                Logger.Debug($"{PluginMetadata.ShortLabel}: setting EnablePointer to {enable}");
                _pointerEnabled = enable;
                LaserController.InvokePointerEnabledChanged(enable);
                return Guid.Empty;
            };
            LaserController.SetPowerCalibrationFileDelegate = (path, index) =>
            {
                // A blank path is ignored; an existing file is stored, and a missing one throws
                // FileNotFoundException.
                if (string.IsNullOrWhiteSpace(path))
                    return;
                Logger.Debug($"{PluginMetadata.ShortLabel} is setting power calibration file to '{path}'");
                if (File.Exists(path))
                {
                    _powerCalibrationFile = path;
                }
                else
                {
                    Logger.Debug($"Power calibration file '{path}' not found");
                    throw new FileNotFoundException($"Power calibration file '{path}' not found!", path);
                }
            };
            LaserController.SetPowerCorrectionFileDelegate = (path) =>
            {
                if (string.IsNullOrWhiteSpace(path))
                    return;
                Logger.Debug($"{PluginMetadata.ShortLabel} is setting power correction file to '{path}'");
                // Checks the path the same way as the calibration delegate, but nothing is stored.
                if (!File.Exists(path))
                {
                    Logger.Debug($"Power correction file '{path}' not found");
                    throw new FileNotFoundException($"Power correction file '{path}' not found!", path);
                }
            };
        }
        internal override void SetLaserConfigDelegate()
        {
            LaserController.SetLaserConfigDelegate = () =>
            {
            };
        }

        public override void TransmitEnhanced(int head, Axes axes, uint[] commands)
        {
        }
    }
}
