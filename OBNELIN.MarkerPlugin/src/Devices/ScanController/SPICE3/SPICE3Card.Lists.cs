/*
 * Drives an SP-ICE-3 card through its client library. Connect opens the system client, which
 * receives the card's progress, done, idle and error callbacks, adds pooled clients for uploads,
 * and then pushes heads, IO, serial, laser and MOTF configuration. The Prepare methods compile
 * graphics and control steps into command lists, wrap them in SPICE3ListWrapper objects registered
 * by guid in _masterListMap and attach them to a parent list. ExecuteList starts a card list id
 * and parks a ResetEventHolder in _resetEventMap, which the callbacks set. Sub list ids come from
 * GetNewId at MasterListOffset and up; fixed internal ids sit just below.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.IOController;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using OBNELIN.MarkerPlugin.JobElements;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.ClientLib;
using OBNELIN.SPICE3.Utils;
using Axes = OBNELIN.Marker.Common.Axes;
using ScanControllerErrorCode = OBNELIN.Marker.Common.ScanControllerError;

namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3
{
    /// <summary>
    /// Connection, list bookkeeping and the list compiler of the SP-ICE-3 card: prepared vector and
    /// bitmap graphics become 009 command lists that SetList uploads and ExecuteList starts; the card's
    /// progress, done and error events are turned into the execution events of the device.
    /// </summary>
    internal partial class SPICE3Card : BaseSPICE3Device
    {
        // Internal list ids sit just below the first id handed out by GetNewId.
        internal const int ProcessTrafoListID = MasterListOffset - 1;
        /// <summary>
        /// With MasterListOffset at 1000 these are 998 and 997, and ProcessTrafoListID is 999, so
        /// GetNewId, which starts at 1000, never hands them out.
        /// </summary>
        internal int ErrorListID => MasterListOffset - 2;
        internal int StandAloneListID => MasterListOffset - 3;

        /// <summary>
        /// Compared with _firmwareVersion; a version that could not be parsed stays 0.0 and fails
        /// every such check.
        /// </summary>
        private static readonly Version _minVersionTransformationQueue = new Version(3, 6);
        private static readonly Version _minVersionSkyWritingMerge = new Version(3, 6);
        private const double _delta = 1e-6;
        /// <summary>
        /// Micrometres per inch; turns a bitmap's pixels per field unit into the resolution
        /// MarkableBitmap takes.
        /// </summary>
        private const double _inchToUm = 25400.0;
        private const double _cwFrequency = 100.0;
        /// <summary>
        /// Names of boolean variables on the card; the job loop variable is what EnableJobLoop
        /// writes and the endless master loop tests.
        /// </summary>
        private const string _trafoSyncVariable = "ProcessTransformationSync";
        private const string _jobLoopVariable = "JobLoop";

        private ClientAPI _systemClient;
        /// <summary>
        /// Extra connections for uploads; GetClient takes one and ReleaseClient puts it back, while
        /// the system client is never added to the pool.
        /// </summary>
        private readonly ConcurrentBag<ClientAPI> _clientPool = new ConcurrentBag<ClientAPI>();
        /// <summary>
        /// Card list ids currently reserved by GetNewId; guarded by locking the set itself.
        /// </summary>
        private readonly HashSet<int> _usedListIds = new HashSet<int>();
        private Version _firmwareVersion = new Version(0, 0);
        private Socket _cardSocket;
        private string _debugLogPath;

        /// <summary>
        /// Per card list id, the events that ExecuteList and WaitExecution block on; changes to the
        /// lists happen under lock(_resetEventMap).
        /// </summary>
        private readonly ConcurrentDictionary<int, List<ResetEventHolder>> _resetEventMap = new ConcurrentDictionary<int, List<ResetEventHolder>>();
        private readonly ConcurrentDictionary<Guid, int> _listGuidToListIdMap = new ConcurrentDictionary<Guid, int>();
        /// <summary>
        /// Per list guid: the wrapper itself, a queue with one entry per RegisterList call, and a
        /// bag of held wrappers.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, (SPICE3ListWrapper Wrapper, ConcurrentQueue<SPICE3ListWrapper> Queue, ConcurrentBag<SPICE3ListWrapper> Hold)> _masterListMap =
            new ConcurrentDictionary<Guid, (SPICE3ListWrapper Wrapper, ConcurrentQueue<SPICE3ListWrapper> Queue, ConcurrentBag<SPICE3ListWrapper> Hold)>();
        private readonly Dictionary<Guid, string> _listHashMap = new Dictionary<Guid, string>();
        private readonly HashSet<int> _endlessMotfIDs = new HashSet<int>();
        /// <summary>
        /// Maps a progress id written by MapChildProgress to its list id and child guid;
        /// _runningChildren keeps the child currently running on each list id.
        /// </summary>
        private readonly ConcurrentDictionary<int, (int ListID, Guid ChildGuid)> _childProgressMap = new ConcurrentDictionary<int, (int ListID, Guid ChildGuid)>();
        private readonly ConcurrentDictionary<int, Guid> _runningChildren = new ConcurrentDictionary<int, Guid>();
        private CommandList _internalList = new CommandList();

        private volatile bool _doCancelWaitForExternalStart;
        private volatile bool _doCancelWaitPort;
        private readonly object _mipLock = new object();
        private readonly object _eipLock = new object();
        private ushort _ippToggle;

        private bool _listIdleSubscribed;
        private volatile bool _isWaitingForListIdleSync;
        private CancellationTokenSource _trafoSyncToken;
        private Task _trafoSyncTask;
        private readonly ManualResetEvent _trafoSyncQueue = new ManualResetEvent(false);
        private readonly AutoResetEvent _trafoSyncIdle = new AutoResetEvent(false);

        public SPICE3Card(SPICE3Device wrapper, slf4net.ILogger logger, Metadata metadata, string logDirectory) :
            base(wrapper, logger, metadata, logDirectory)
        {
        }

        internal ClientAPI SystemClient => _systemClient;

        /// <summary>
        /// 997 with MasterListOffset at 1000, the same value as StandAloneListID.
        /// </summary>
        public int ListCount => MasterListOffset - 3;

        public bool UseTransformationList => Wrapper.UseTransformationList;

        internal Queue<dmat4> ProcessTransformationQueue { get; } = new Queue<dmat4>();

        /// <summary>
        /// The last command list uploaded under each list id; locked because uploads can come from
        /// several pooled clients at once.
        /// </summary>
        internal Dictionary<int, CommandList> LatestCommandLists { get; } = new Dictionary<int, CommandList>();

        internal bool Is4D { get; set; }

        internal int EvaluationLeadTime { get; set; }

        /// <summary>
        /// Identity until SetProcessTransformation succeeds.
        /// </summary>
        private dmat4 _processTransformation = dmat4.Identity;

        public override dmat4 ProcessTransformation => _processTransformation;

        #region Connection

        public override DeviceInfo[] DiscoverCards() => ClientAPI.Discover().ToDeviceInfo();

        public override void Connect()
        {
            // A second Connect on a connected card does nothing, so it does not reinitialize
            // either.
            if (IsConnected) return;
            if (string.IsNullOrEmpty(Wrapper.IPAddress))
                throw new ApplicationException($"Device {PluginMetadata.ShortLabel} has no IP address.");

            Logger.Debug($"{PluginMetadata.ShortLabel}: connecting to {Wrapper.IPAddress}");
            var client = new ClientAPI();
            client.Connect(Wrapper.IPAddress, ClientAPI.DefaultPort);
            _systemClient = client;
            // TryParse leaves null when the firmware string does not parse, and the fallback 0.0
            // then makes the version gates refuse.
            Version.TryParse(client.System.GetFirmwareVersion(), out var firmwareVersion);
            _firmwareVersion = firmwareVersion ?? new Version(0, 0);
            Wrapper.SetSerialNumber(client.System.GetCardSerialNumber());

            // The callbacks are registered only on the system client, so all card events arrive
            // through that one connection.
            client.List.RegisterProgressCallback(ProgressCallback);
            client.List.RegisterListDoneCallback(ListDoneCallback);
            client.List.RegisterListIdleCallback(ListIdleCallback);
            client.List.RegisterErrorEventCallback(ErrorCallback);

            // Further connections upload lists while the system client serves the events.
            for (var i = 1; i < Wrapper.Connections; i++)
                _clientPool.Add(new ClientAPI(Wrapper.IPAddress));

            // Set before DoEnableLogging and InitializeSPICE, which return early or call the card
            // only when the device counts as connected.
            IsConnected = true;
            DoEnableLogging();
            SetIODelegates();
            SetSerialDelegates();
            SetSerialConfigDelegate();
            Wrapper.DoInvokeConnected(false);
            // Runs last, after the IO and serial delegates exist, because initializing the IO and
            // serial controllers goes through them.
            InitializeSPICE();
        }

        public override void Disconnect()
        {
            if (!IsConnected) return;
            // Stops the process transformation sync task before the clients it uses are disposed.
            _trafoSyncToken?.Cancel();
            _trafoSyncTask = null;
            DoRemoveIODelegates();
            DoRemoveSerialDelegates();
            // Empties the pool and disposes each pooled client; the system client follows after
            // its callbacks are unregistered.
            while (_clientPool.TryTake(out var client))
                client.Dispose();
            _systemClient.List.UnregisterProgressCallback(ProgressCallback);
            _systemClient.List.UnregisterListDoneCallback(ListDoneCallback);
            _systemClient.List.UnregisterListIdleCallback(ListIdleCallback);
            _systemClient.List.UnregisterErrorEventCallback(ErrorCallback);
            _systemClient.Dispose();
            IsConnected = false;
            // The wrapper is marked uninitialized so the next Connect runs InitializeSPICE again.
            Wrapper.SetInitialized(false);
            Wrapper.DoInvokeDisconnected();
        }

        /// <summary>
        /// Connects first when needed; connecting initializes the card.
        /// </summary>
        public override void Initialize()
        {
            // Connect already ends with InitializeSPICE, so exactly one of the two paths
            // initializes.
            if (!IsConnected) Connect();
            else InitializeSPICE();
        }

        /// <summary>
        /// Brings the card's configuration in line with the device: scan heads, IO ports, serial
        /// port, laser and mark-on-the-fly profile.
        /// </summary>
        private void InitializeSPICE()
        {
            EnsureSyncVariable(_trafoSyncVariable, true);
            EnsureSyncVariable(_jobLoopVariable, false);
            // Heads and laser assigned while the card was offline are connected now, as the
            // device does when they are assigned to a connected card.
            for (var i = 0; i < ScanHeads.Count; i++)
            {
                // Empty slots are skipped and heads already connected are left alone, so running
                // this again does not reconnect them.
                if (ScanHeads[i] == null || ScanHeads[i].IsConnected) continue;
                Wrapper.ScanHeadConnectors[i]?.SetupConnection();
                ScanHeads[i].Connect();
                ScanHeads[i].Initialize();
            }
            // Runs after the loop so the head configuration sees every head that was just
            // connected.
            OnUpdateScanHeadConfiguration();
            IOController.Initialize();
            SerialController.SetSerialConfig();
            // A card without a laser controller skips the whole laser block.
            if (LaserController != null)
            {
                if (!LaserController.IsConnected)
                {
                    LaserConnector?.SetupConnection();
                    LaserController.Connect();
                    LaserController.Initialize();
                }
                SetLaserDelegates();
                if (UseLaserDeviceProfile) SetLaserConfigDelegate();
                // The config delegate, when set, has to be in place before SetLaserConfig runs.
                LaserController.SetLaserConfig();
            }
            if (MotfProfile != null) SetMarkOnTheFlyProfile(MotfProfile);
            SetScannerMonitorConfiguration(Wrapper.ScannerMonitoring);
            // Reached only when every step above succeeded; an exception leaves the wrapper
            // uninitialized and not ready to mark.
            Wrapper.SetInitialized(true);
            Wrapper.InvokeReadyToMarkChangedWrapper();
        }

        /// <summary>
        /// Adds a check against the card on top of the local flag.
        /// </summary>
        public override bool VerifyConnection() => IsConnected && CheckConnection();

        /// <summary>
        /// With the pool empty, callers share the system client; releasing it later is a no-op, so
        /// it never lands in the pool.
        /// </summary>
        internal ClientAPI GetClient() => _clientPool.TryTake(out var client) ? client : SystemClient;

        private void ReleaseClient(ClientAPI client)
        {
            if (client != SystemClient) _clientPool.Add(client);
        }

        internal void DoEnableLogging()
        {
            if (!IsConnected) return;
            // With logging switched off in the wrapper, the client log is disabled and no
            // directory is made.
            if (!Wrapper.EnableLogging)
            {
                SystemClient.DisableLog();
                return;
            }
            var path = GetUsedLogPath();
            // The directory of the full log path is created first; creating one that already
            // exists is not an error.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            SystemClient.EnableLog(path);
        }

        internal void ResetLog()
        {
            var path = GetUsedLogPath();
            // Logging stops before the file is deleted and starts again afterwards, so the log
            // begins empty.
            SystemClient?.DisableLog();
            if (File.Exists(path)) File.Delete(path);
            DoEnableLogging();
        }

        public override string GetUsedLogPath() =>
            string.IsNullOrWhiteSpace(Wrapper.LogPath) ? LogDirectory + PluginMetadata.ShortLabel + ".log" : Wrapper.LogPath;

        internal void DoRemoveLaserDelegates()
        {
            // Clears every delegate the card set on the laser controller, so the controller no
            // longer calls into this card.
            if (LaserController == null) return;
            LaserController.SetPowerScaleMultiplierDelegate = null;
            LaserController.GetPowerScaleMultiplierDelegate = null;
            LaserController.SetPowerDelegate = null;
            LaserController.TurnLaserOffDelegate = null;
            LaserController.TurnLaserOnDelegate = null;
            LaserController.ArmLaserDelegate = null;
            LaserController.IsLaserArmedDelegate = null;
            LaserController.IsPointerEnabledDelegate = null;
            LaserController.EnablePointerDelegate = null;
            LaserController.SetPowerCalibrationFileDelegate = null;
            LaserController.SetPowerCorrectionFileDelegate = null;
            LaserController.ReadLaserStatusDelegate = null;
            LaserController.CheckControllerFeatureDelegate = null;
            LaserController.SetLaserConfigDelegate = null;
        }

        /// <summary>
        /// The card's list errors become the device's scan controller error, with the exception
        /// type naming the error.
        /// </summary>
        private void ErrorCallback(ClientAPI clientAPI, int listId, Exception e)
        {
            Logger.Warn($"{PluginMetadata.ShortLabel} error on list {listId}: {e}");
            // The lookup uses the exact exception type, so a subclass of a mapped exception
            // reports Unknown.
            if (!_exceptionToErrorMap.TryGetValue(e.GetType(), out var error))
                error = ScanControllerErrorCode.Unknown;
            OnScanControllerError(new ScannerErrorEventArgs { Error = error, Exception = e, Source = Wrapper });

            // The card ends the list on an error without a done event, so whoever waits for the
            // executing lists is released here.
            lock (_resetEventMap)
            {
                // A snapshot is iterated because entries and holders are removed inside the loop.
                foreach (var entry in _resetEventMap.ToList())
                {
                    // Only holders of running executions are released; holders not yet executing
                    // stay for a later run.
                    foreach (var holder in entry.Value.Where(x => x.IsExecuting).ToList())
                    {
                        holder.ResetEvent.Set();
                        entry.Value.Remove(holder);
                    }
                    // A list id with no holders left is dropped, so the next ExecuteList of it
                    // creates a fresh holder and guid.
                    if (!entry.Value.Any()) _resetEventMap.TryRemove(entry.Key, out _);
                }
            }
        }

        private static readonly Dictionary<Type, ScanControllerError> _exceptionToErrorMap = new Dictionary<Type, ScanControllerError>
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

        private void SetEventConfig(bool listIdle)
        {
            // Read-modify-write: only the idle event setting changes; the rest of the card's event
            // config is written back as read.
            var config = SystemClient.List.Events.GetConfig();
            config.EventSettings[EventType.Idle] = new EventStatus { EnableGlobally = listIdle };
            SystemClient.List.Events.SetConfig(config);
            _listIdleSubscribed = listIdle;
        }

        #endregion

        #region List ids and upload

        /// <summary>
        /// Reserves a card list id for a sub list, from MasterListOffset up; ReleaseId frees it.
        /// </summary>
        private int GetNewId()
        {
            lock (_usedListIds)
            {
                // Returns the lowest free id from 1000 up; with 1000, 1001 and 1003 reserved, the
                // result is 1002.
                var id = MasterListOffset;
                while (!_usedListIds.Add(id)) id++;
                return id;
            }
        }

        private void ReleaseId(int id)
        {
            lock (_usedListIds)
            {
                _usedListIds.Remove(id);
            }
        }

        private void SetList(ListAPI listAPI, int listID, CommandList list, bool append = false, int executionLimit = -1)
        {
            // The latest list is recorded only after the upload succeeds; a failing Set leaves the
            // previous record.
            listAPI.Set(listID, list, append, executionLimit);
            lock (LatestCommandLists)
            {
                LatestCommandLists[listID] = list;
            }
        }

        /// <summary>
        /// Starts the list uploaded under listID by SetList; ExecutionStarted follows with the list's
        /// progress mark, ExecutionFinished when the card reports it done.
        /// </summary>
        public override Guid ExecuteList(int listID, bool async, CancellationToken cancellationToken)
        {
            // Refuses to start a list instead of calling a disconnected client.
            if (!IsConnected)
                throw new ApplicationException($"Device {PluginMetadata.ShortLabel} is not connected.");
            Logger.Debug($"{PluginMetadata.ShortLabel}: executing list=#{listID} async={async}");

            ResetEventHolder holder;
            lock (_resetEventMap)
            {
                // GetOrAdd runs inside the lock so a list and its holders are created once even
                // with concurrent callers.
                var holders = _resetEventMap.GetOrAdd(listID, _ => new List<ResetEventHolder>());
                if (!holders.Any())
                {
                    // A list kept on the card (or stored there) runs again under the guid it was last set with.
                    var listGuid = _masterListMap.FirstOrDefault(x => x.Value.Wrapper.MasterID == listID).Key;
                    // The guid comes from a registered wrapper whose MasterID is this list id,
                    // else a new guid is made.
                    holders.Add(new ResetEventHolder { ResetEvent = new ManualResetEvent(false), ListGuid = listGuid == Guid.Empty ? Guid.NewGuid() : listGuid, ListID = listID });
                    _listGuidToListIdMap[holders[0].ListGuid] = listID;
                }
                // The last holder not yet executing is taken; when all are executing, the last one
                // is reused and its guid shared by both runs.
                holder = holders.LastOrDefault(x => !x.IsExecuting) ?? holders.Last();
                holder.IsExecuting = true;
            }

            // List id -2 is the internal list, which is uploaded just before it runs.
            if (listID == -2)
                SystemClient.List.Set(listID, _internalList);
            SystemClient.List.Execute(listID);

            if (!async)
                WaitHandle.WaitAny(new[] { holder.ResetEvent, cancellationToken.WaitHandle });
            return holder.ListGuid;
        }

        public override void WaitExecution(Guid listGuid, CancellationToken cancellationToken)
        {
            // A guid this card never executed returns at once, as does one whose holder has
            // already been released.
            if (!_listGuidToListIdMap.TryGetValue(listGuid, out var listID)) return;
            ResetEventHolder holder = null;
            lock (_resetEventMap)
            {
                if (_resetEventMap.TryGetValue(listID, out var holders))
                    holder = holders.FirstOrDefault(x => x.ListGuid == listGuid);
            }
            if (holder != null)
                WaitHandle.WaitAny(new[] { holder.ResetEvent, cancellationToken.WaitHandle });
        }

        public override void ReleaseList(List<int> listIDs)
        {
            foreach (var listID in listIDs)
            {
                // Every registered wrapper with this master id is forgotten; the card list itself
                // is deleted only while connected.
                foreach (var entry in _masterListMap.Where(x => x.Value.Wrapper.MasterID == listID).ToList())
                {
                    _masterListMap.TryRemove(entry.Key, out _);
                    _listHashMap.Remove(entry.Key);
                }
                if (IsConnected) SystemClient.List.Delete(listID);
            }
        }

        public override void AbortExecution(bool forceStopStandAlone)
        {
            // With stand-alone mode on, the card answers an abort with its error list.
            if (forceStopStandAlone && IsStandAlone)
                EnableStandAloneMode(false);
            // Stand-alone mode is switched off first, then the running list is aborted and the
            // wrapper records the abort.
            DoAbortExecution();
            Wrapper.SetAbortState();
        }

        public override bool IsExecutionInProgress() => SystemClient.List.IsExecutionInProgress();

        private void AbortEndlessMotf()
        {
            // Clears the ids of endless MOTF lists.
            lock (_endlessMotfIDs)
            {
                _endlessMotfIDs.Clear();
            }
        }

        #endregion

        #region Prepared lists

        /// <summary>
        /// Registers a wrapper for SetList: one queue entry per SetList call.
        /// </summary>
        private void RegisterList(SPICE3ListWrapper spice3List)
        {
            // TryAdd keeps an existing entry for a repeated guid, but the enqueue still runs, so
            // each call adds one queue entry.
            _masterListMap.TryAdd(spice3List.Guid, (spice3List, new ConcurrentQueue<SPICE3ListWrapper>(), new ConcurrentBag<SPICE3ListWrapper>()));
            _masterListMap[spice3List.Guid].Queue.Enqueue(spice3List);
        }

        /// <summary>
        /// Content lists go into the list given by listGuid, else under the parent list, else they
        /// are a list of their own.
        /// </summary>
        private Guid AddPreparedList(SPICE3ListWrapper spice3List, CommandList content, IOPortCondition condition, Guid? parentListGuid, Guid? listGuid)
        {
            // Appending to a known list: content and missing pens are added to that list, where
            // pens already present keep their ids; condition and parent are not applied again.
            if (listGuid is Guid target && _masterListMap.TryGetValue(target, out var existing))
            {
                existing.Wrapper.Content.Item1.AddRange(content);
                foreach (var pen in spice3List.PenIdMap.Where(x => !existing.Wrapper.PenIdMap.ContainsKey(x.Key)))
                    existing.Wrapper.PenIdMap.Add(pen.Key, pen.Value);
                return target;
            }
            content.WrapContentWithCondition(condition, spice3List.SingleListMode, IOController, EvaluationLeadTime);
            spice3List.Content = (content, null);
            spice3List.SetContent = true;
            // Pens get their own setup only outside single list mode; otherwise they are set
            // inline in the content.
            spice3List.SetPens = !spice3List.SingleListMode;
            RegisterList(spice3List);
            AddToParentList(spice3List, parentListGuid);
            return spice3List.Guid;
        }

        public override Guid PrepareVectorGraphicList(IList<VectorGraphicLayersWrapper> layersWrappers, int defaultPenNumber, dmat4 modelMatrix,
            GenericMarkerProfile markerProfile, IDictionary<VectorGraphicPath, (double? motfDelay, dvec3? triggerPoint)> pathMotfDistanceMap,
            dvec3 scanControllerOffset, IOPortCondition condition, Guid? parentListGuid, int pathOffset = 0,
            int pathBatchSize = int.MaxValue, int totalExecutions = 1, bool repeatOnCard = false, bool singleListMode = false, Guid? listGuid = null)
        {
            // Lists below a parent are copied into the parent's content, so their pens go inline.
            var spice3List = new SPICE3ListWrapper
            {
                SingleListMode = singleListMode || parentListGuid.HasValue,
                EvaluationLeadTime = EvaluationLeadTime,
                ScanControllerOffset = scanControllerOffset
            };
            var state = new VectorListState
            {
                card = this,
                spice3List = spice3List,
                markerProfile = markerProfile,
                singleListMode = spice3List.SingleListMode,
                transformation = modelMatrix
            };

            var content = new CommandList();
            // The counter runs across all layers: with pathBatchSize 10 and two layers of 8 paths,
            // the first gives 8 and the second 2, then the batch ends.
            var pathCounter = 0;
            foreach (var layersWrapper in layersWrappers)
            {
                var compiler = new VectorListCompiler { state = state, list = new CommandList() };
                // pathOffset is skipped in each layer separately, not once across all layers.
                foreach (var pathWrapper in layersWrapper.GetFlattenedPaths().Skip(pathOffset))
                {
                    // A negative pathBatchSize turns the cap off.
                    if (pathBatchSize >= 0 && ++pathCounter > pathBatchSize) break;
                    compiler.SetPen(pathWrapper.PenNumber, true);
                    AppendPath(pathWrapper.Path, compiler);
                }
                // Each layer is repeated on the card as many times as its own Executions value.
                var looped = new LoopedVectorListState { vectorList = compiler.list, finalVectorList = new CommandList() };
                BuildLoopedVectorList(layersWrapper.Executions, ref looped);
                content.AddRange(looped.finalVectorList);
            }

            // The whole job is looped on the card only when asked and when more or fewer than one
            // execution are wanted.
            if (repeatOnCard && totalExecutions != 1)
            {
                var looped = new LoopedVectorListState { vectorList = content, finalVectorList = new CommandList() };
                BuildLoopedVectorList(totalExecutions, ref looped);
                content = looped.finalVectorList;
            }
            // An empty job gets no laser-off command and stays empty.
            if (content.Any()) content.AppendLaserOff();

            return AddPreparedList(spice3List, content, condition, parentListGuid, listGuid);
        }

        /// <summary>
        /// A path is a jump to its start and marks along its geometry; curves are marked as the
        /// polyline they describe.
        /// </summary>
        private void AppendPath(VectorGraphicPath path, VectorListCompiler compiler)
        {
            var position = path.Location;
            // Paths without a jump continue from wherever the previous path ended.
            if (path.HasJump)
                compiler.JumpTo(position, path.IgnoreTransformation);
            foreach (var command in path.Commands)
            {
                switch (command)
                {
                    case SetPenMetafileCommand setPen:
                        compiler.SetPen(setPen.PenNumber, true);
                        break;
                    case LaserOnMetafileCommand laserOn:
                        // A drill fires its pulses (a time at the pen's frequency, as SplitByTime counts them); the list waits for them.
                        compiler.list.AppendLaserOn(laserOn.Mode == LaserOnMode.Pulse ? laserOn.Pulses : (int)Math.Round(laserOn.Time * compiler.state.laserFrequency), false);
                        break;
                    case SetDataMetafileCommand setData:
                        AppendSetData(setData, compiler.list);
                        break;
                    case HardwareTriggerMetafileCommand trigger:
                        var activeLow = OBNELIN.Marker.Device.IOController.Polarity.ActiveLow;
                        // A polarity is passed only when it is active low; the trigger helpers
                        // treat null as active high.
                        var triggerCommand = new GoToAndTriggerCommand { OutBit = trigger.OutPin, OutPort = trigger.OutPort, OutPolarity = trigger.OutPolarity == HardwareTriggerPolarity.ActiveLow ? activeLow : null,
                            InBit = trigger.InPin, InPort = trigger.InPort, InPolarity = trigger.InPolarity == HardwareTriggerPolarity.ActiveLow ? activeLow : null };
                        // As GoToAndTrigger fires its trigger; no code gives the unit of Duration.
                        AppendStartTriggerAndWaitForPulseStart(triggerCommand, compiler.list);
                        AppendWaitForPulseStop(triggerCommand, compiler.list);
                        break;
                    case SetBitmapMetafileCommand setBitmap when setBitmap.Bitmap != null:
                        // Marked as a bitmap element is (063's executor, PrepareBitmapGraphicList): the picture processed
                        // by a MarkableBitmap at the resolution that spans its extent, in bitmap lines about its centre.
                        var picture = new MarkableBitmap();
                        picture.BitmapHolder.Bitmap = setBitmap.Bitmap;
                        picture.MarkerProfile.BitmapMode = BitmapMode.Bitmap;
                        // Pixels per field unit times 25400: a 100 pixel wide picture over a size
                        // of 25.4 gives 100000.
                        picture.MarkerProfile.Resolution = new dvec2(setBitmap.Bitmap.Width, setBitmap.Bitmap.Height) / setBitmap.Size.xy * _inchToUm;
                        // The picture is placed about its centre, Position plus half its Size,
                        // inside the current model transformation.
                        var pictureMatrix = compiler.state.transformation * dmat4.Translate(setBitmap.Position + setBitmap.Size / 2);
                        AppendBitmapCommands(picture.GetProcessedBitmap(pictureMatrix), picture.MarkerProfile, compiler.list, new Dictionary<int, (double?, dvec3?)>(), 0, int.MaxValue,
                            pictureMatrix, compiler.state.activePen?.LaserPower ?? 0, compiler.state.activePen?.JumpSpeed, null);
                        break;
                    case LaserOffMetafileCommand:
                        compiler.list.AppendLaserOff();
                        break;
                    default:
                        // Non-geometric commands not handled above add nothing to the list.
                        if (!command.IsGeometric) break;
                        // Polylines give their points directly; other shapes are first flattened
                        // into a polyline.
                        var points = command is BasePolyLineMetafileCommand polyLine ? polyLine.Points : command.CreatePolyline().Points;
                        foreach (var point in points)
                        {
                            // Paths that ignore the transformation are marked at their raw
                            // coordinates.
                            var target = path.IgnoreTransformation ? point.ToRPoint3D() : compiler.Transform(point);
                            compiler.list.AppendMarkAbs(target);
                            compiler.state.lastPositionTransformed = target;
                        }
                        break;
                }
            }
        }

        public override Guid PrepareBitmapGraphicList(BitmapHolder bitmapHolder, dmat4 modelMatrix, BitmapMarkerProfile markerProfile,
            IOPortCondition condition, Guid? parentListGuid, int penNumber, IDictionary<int, (double? motfDelay, dvec3? triggerPoint)> scanLineMotfDistanceMap,
            int beginScanLine = 0, int scanlineCount = int.MaxValue, int repeat = 1, bool repeatOnCard = false, bool singleListMode = false, Guid? listGuid = null)
        {
            var spice3List = new SPICE3ListWrapper
            {
                SingleListMode = singleListMode || parentListGuid.HasValue,
                EvaluationLeadTime = EvaluationLeadTime
            };
            var state = new VectorListState
            {
                card = this,
                spice3List = spice3List,
                markerProfile = markerProfile,
                singleListMode = spice3List.SingleListMode,
                transformation = modelMatrix
            };
            var compiler = new VectorListCompiler { state = state, list = new CommandList() };
            // SetPen has to run before activePen is read; pen.LaserPower of null becomes power 0.
            compiler.SetPen(penNumber, true);
            var pen = state.activePen;
            AppendBitmapCommands(bitmapHolder, markerProfile, compiler.list, scanLineMotfDistanceMap, beginScanLine, scanlineCount, modelMatrix,
                pen.LaserPower ?? 0, pen.JumpSpeed, parentListGuid);

            var content = compiler.list;
            if (repeatOnCard && repeat != 1)
            {
                var looped = new LoopedVectorListState { vectorList = content, finalVectorList = new CommandList() };
                BuildLoopedVectorList(repeat, ref looped);
                content = looped.finalVectorList;
            }
            // Unlike the vector list, a laser-off command is always appended, even to an empty
            // bitmap list.
            content.AppendLaserOff();
            return AddPreparedList(spice3List, content, condition, parentListGuid, listGuid);
        }

        public override Guid PrepareDelay(double delay, IOPortCondition condition, Guid? parentListGuid)
        {
            var spice3List = CreateContentList(condition, () =>
            {
                var list = new CommandList();
                // The laser is switched off before the sleep, so the wait does not run with the
                // beam on.
                list.AppendLaserOff();
                list.AppendSleep(delay);
                return list;
            });
            AddToParentList(spice3List, parentListGuid);
            return spice3List.Guid;
        }

        public override Guid PrepareEnhancedCommand(int head, IList<(Axes axes, uint value)> commandsMap, int delay, IOPortCondition condition, Guid? parentListGuid)
        {
            var commands = new EnhancedCommandListBuilder { commandsMap = commandsMap, head = head, delay = delay };
            var spice3List = CreateContentList(condition, commands.CreateList);
            AddToParentList(spice3List, parentListGuid);
            return spice3List.Guid;
        }

        public override Guid PrepareSetDataCommand(SetDataMetafileCommand command, int delay, IOPortCondition condition, Guid? parentListGuid)
        {
            var spice3List = CreateContentList(condition, () =>
            {
                var list = new CommandList();
                AppendSetData(command, list);
                // A delay of 0 or less adds no laser-off and no sleep after the data command.
                if (delay > 0)
                {
                    list.AppendLaserOff();
                    list.AppendSleep(delay);
                }
                return list;
            });
            AddToParentList(spice3List, parentListGuid);
            return spice3List.Guid;
        }

        /// <summary>
        /// A set-data command as the card's command that carries it: the trace label, the dashed line's offset,
        /// a head bias (head, axes, one bias an axis) and the bias's settling delay (µs). No code gives the
        /// ramping codes data; the pen's ramps carry them.
        /// </summary>
        private void AppendSetData(SetDataMetafileCommand command, CommandList list)
        {
            var data = command.Data;
            switch (command.Code)
            {
                case SetDataMetafileCommandCode.SetLabel:
                    // The label number is data[0] cast to int, so any fraction is dropped.
                    AppendTraceLabel(list, (int)data[0]);
                    break;
                case SetDataMetafileCommandCode.SetDashPattern:
                    list.AppendEnableDashedLine(true, data[0]);
                    break;
                case SetDataMetafileCommandCode.SetActiveZBias:
                    // data[0] is the head, data[1] the axes value, the rest the biases: {0, 3,
                    // 0.1, 0.2} sends biases 0.1 and 0.2 to head 0 with axes value 3.
                    list.AppendHeadBias((int)data[0], (OBNELIN.SPICE3.Axes)(int)data[1], data.Skip(2).ToArray());
                    break;
                // Other codes append nothing, since the switch has no default branch.
                case SetDataMetafileCommandCode.SetBiasDelay:
                    list.AppendLaserOff();
                    list.AppendSleep(data[0]);
                    break;
            }
        }

        public override Guid PrepareSetCorrectionFileIndex(int index, Guid? parentListGuid)
        {
            var commands = new HeadCorrectionListBuilder { index = index, card = this };
            // Correction selection runs without an IO condition.
            var spice3List = CreateContentList(null, commands.CreateSelectCorrectionList);
            AddToParentList(spice3List, parentListGuid);
            return spice3List.Guid;
        }

        public override Guid PrepareMarkOnTheFlyHead(MarkOnTheFlyTriggerProfile motfTriggerProfile, Guid? parentListGuid)
        {
            // The head list is built when CreateContentList calls the delegate; the out distance
            // is not used.
            var spice3List = CreateContentList(null, () => CreateMotfHeadList(motfTriggerProfile, false, parentListGuid, false, out _));
            AddToParentList(spice3List, parentListGuid);
            return spice3List.Guid;
        }

        public override Guid PrepareMarkOnTheFlyTail(MarkOnTheFlyTriggerProfile motfTriggerProfile, Guid? parentListGuid)
        {
            var spice3List = CreateContentList(null, () => CreateMotfTailList(motfTriggerProfile));
            AddToParentList(spice3List, parentListGuid);
            return spice3List.Guid;
        }

        /// <summary>
        /// The master list is the parent of the job's content lists. Its head and tail wrap them:
        /// execution in progress, correction file selection, MOTF head and mark in progress before,
        /// the same in reverse after, and a loop over them for more than one execution.
        /// </summary>
        public override Guid PrepareMasterSingleList(int executions, bool assertExecutionInProgress, bool assertMarkInProgress,
            MarkOnTheFlyTriggerProfile motfTriggerHeadProfile, MarkOnTheFlyTriggerProfile motfTriggerTailProfile,
            MarkOnTheFlyTriggerProfile motfTriggerRepetitionProfile, Guid? parentListGuid, bool provideInfiniteLoopExit,
            int correctionFileIndex, string markCounterName, bool zeroPowerAfterExecution, bool callProcessTransformationList)
        {
            var head = new CommandList();
            // Each marker step is added only when asked for and supported by the card; the tail
            // mirrors the head in reverse.
            if (assertExecutionInProgress && ExecutionInProgressEnabled) AppendExecutionInProgress(head, true);
            head.AddRange(new HeadCorrectionListBuilder { index = correctionFileIndex, card = this }.CreateSelectCorrectionList());
            if (motfTriggerHeadProfile != null) head.AddRange(CreateMotfHeadList(motfTriggerHeadProfile, false, parentListGuid, false, out _));
            // A negative count becomes -1, an endless loop; with 5 executions the content between
            // loop start and end runs five times.
            if (executions != 1) head.AppendLoopStart(executions < 0 ? -1 : executions);
            // The repetition MOTF head sits inside the loop, so it waits for a new trigger on each
            // pass.
            if (motfTriggerRepetitionProfile != null) head.AddRange(CreateMotfHeadList(motfTriggerRepetitionProfile, true, parentListGuid, false, out _));
            if (assertMarkInProgress && MarkInProgressEnabled) AppendMarkInProgress(head, true);

            var tail = new CommandList();
            if (assertMarkInProgress && MarkInProgressEnabled) AppendMarkInProgress(tail, false);
            if (executions != 1)
            {
                // The mark counter is incremented once per pass, before the loop end.
                if (!string.IsNullOrWhiteSpace(markCounterName)) tail.AppendIncrementCounter(markCounterName);
                // An endless job leaves its loop once the job loop is switched off (EnableJobLoop).
                if (provideInfiniteLoopExit && executions < 0) tail.AppendExitList(_jobLoopVariable, true);
                tail.AppendLoopEnd();
            }
            if (motfTriggerTailProfile != null) tail.AddRange(CreateMotfTailList(motfTriggerTailProfile));
            // Power goes to 0 on both channels after the loop and MOTF tail, before execution in
            // progress is reset.
            if (zeroPowerAfterExecution) tail.AppendPower(0, PowerChannels.Both);
            if (assertExecutionInProgress && ExecutionInProgressEnabled) AppendExecutionInProgress(tail, false);

            // The master's own content stays empty; its child lists, added through
            // AddToParentList, fill it between head and tail.
            var master = new SPICE3ListWrapper
            {
                SingleListMode = true,
                EvaluationLeadTime = EvaluationLeadTime,
                CallProcessTransformationList = callProcessTransformationList,
                Content = (new CommandList(), null),
                MotfHead = (head, null),
                MotfTail = (tail, null)
            };
            RegisterList(master);
            AddToParentList(master, parentListGuid);
            return master.Guid;
        }

        /// <summary>
        /// An empty list the job's content lists are added to, run under the given condition.
        /// </summary>
        public override Guid PrepareSubMasterSingleList(IOPortCondition condition, Guid? parentListGuid)
        {
            var spice3List = new SPICE3ListWrapper
            {
                SingleListMode = true,
                Condition = condition,
                EvaluationLeadTime = EvaluationLeadTime,
                Content = (new CommandList(), null)
            };
            RegisterList(spice3List);
            AddToParentList(spice3List, parentListGuid);
            return spice3List.Guid;
        }

        public override void EnableJobLoop(bool enable) => SystemClient.Variables.BooleanVariable.SetValue(_jobLoopVariable, enable);

        #endregion

        /// <summary>
        /// Each child list's progress mark in a single list (the same command for every leaf, in the order
        /// RecursivelyGetContent walks them) becomes a mark of its own, a free list id, so that the card
        /// reports when it runs that child's part (see OnChildPart). The count of commands stays, so the
        /// condition branches keep their targets.
        /// </summary>
        private void MapChildProgress(SPICE3ListWrapper wrapper, CommandList list, CommandList progressList, int listID)
        {
            // Mappings from an earlier compile of this list id are dropped and their ids freed, so
            // recompiling does not use up ids.
            foreach (var old in _childProgressMap.Where(x => x.Value.ListID == listID).ToList())
            {
                _childProgressMap.TryRemove(old.Key, out _);
                ReleaseId(old.Key);
            }
            if (!progressList.Any()) return;
            // Leaves are found depth-first through the child list copies.
            IEnumerable<SPICE3ListWrapper> Leaves(SPICE3ListWrapper node) => node.HasChildList ? node.ChildListsCopies.SelectMany(Leaves) : new[] { node };
            using (var leaf = Leaves(wrapper).GetEnumerator())
            {
                for (var i = 0; i < list.Count; i++)
                {
                    // Matched by reference to the shared progress command; once the leaves run
                    // out, the remaining progress commands stay unchanged.
                    if (!ReferenceEquals(list[i], progressList[0]) || !leaf.MoveNext()) continue;
                    var progress = new CommandList();
                    var id = GetNewId();
                    progress.AppendProgress(id);
                    _childProgressMap[id] = (listID, leaf.Current.Guid);
                    // The command is replaced in place, so the list keeps its length.
                    list[i] = progress[0];
                }
            }
        }

        /// <summary>
        /// Ends the child part that runs on the list and starts the next one (none once the list is done):
        /// the execution events with the child's list guid.
        /// </summary>
        private void OnChildPart(int listID, Guid? childGuid)
        {
            // The child still running on this list is finished first; a null childGuid only
            // finishes it.
            if (_runningChildren.TryRemove(listID, out var running))
                OnExecutionFinished((listID, running));
            if (childGuid is Guid child)
            {
                _runningChildren[listID] = child;
                OnExecutionStarted((listID, child));
            }
        }

        #region MOTF lists

        private bool IsPowerMappingEnabled(BitmapMarkerProfile bitmapMarkerProfile, (byte, byte)[] pixelMap)
        {
            // Wraps the arguments in a compile state so the power mapping check can be used
            // outside a bitmap compile.
            var ctx = new BitmapListState { bitmapMarkerProfile = bitmapMarkerProfile, pixelMap = pixelMap };
            return IsPowerMappingValid(ref ctx);
        }

        private CommandList CreateMotfHeadList(MarkOnTheFlyTriggerProfile motfParameters, bool isRepetition, Guid? parentListGuid, bool resetTileOffset, out double motfHeadShiftDistance)
        {
            var list = new CommandList();
            list.AppendStartMotf();
            // The out distance is 0 on every path here.
            motfHeadShiftDistance = 0;
            // A digital-input trigger waits for the part sensor; the distance then counts from there.
            if (motfParameters.TriggerCondition == MarkOnTheFlyTriggerProfile.Trigger.Dio)
                list.AppendMotfWaitPart();
            // A distance of 0 or less adds no distance wait, so marking starts at the trigger.
            if (motfParameters.Distance > 0)
                list.AppendMotfWaitDistance(motfParameters.Distance, MotfDistanceMode.Distance);
            return list;
        }

        private CommandList CreateMotfTailList(MarkOnTheFlyTriggerProfile motfParameters)
        {
            var list = new CommandList();
            // Without a stop position the tail is an empty list.
            if (motfParameters.StopMotfPosition is dvec3 stopPosition)
                list.AppendStopMotf(stopPosition.ToRPoint3D());
            return list;
        }

        #endregion

        /// <summary>
        /// The card axes of a head, as the scanner monitoring addresses them.
        /// </summary>
        private OBNELIN.SPICE3.Axes GetAxes(int head)
        {
            var scanHead = ScanHeads[head];
            // An empty head slot gives no axes.
            if (scanHead == null) return OBNELIN.SPICE3.Axes.None;
            var axes = OBNELIN.SPICE3.Axes.XY;
            // Every head gets XY; e.g. a three-axis head with optical zoom gives XY, Z and ZoomZ.
            if (scanHead.Axes > 2) axes |= OBNELIN.SPICE3.Axes.Z;
            if (scanHead.HasOpticalZoom) axes |= OBNELIN.SPICE3.Axes.ZoomZ;
            if (scanHead.HasAuxiliaryAxis) axes |= OBNELIN.SPICE3.Axes.Auxiliary;
            if (scanHead.HasSensorAxis) axes |= OBNELIN.SPICE3.Axes.SensorZ;
            return axes;
        }

        #region Go to and trigger

        /// <summary>
        /// Sets the trigger output to its active level and waits until the input reports the
        /// pulse as started.
        /// </summary>
        private static void AppendStartTriggerAndWaitForPulseStart(GoToAndTriggerCommand command, CommandList list)
        {
            // The output changes only when both bit and port are set; bit 3 gives the mask 8,
            // cleared for active low and set otherwise.
            if (command.OutBit is int outBit && command.OutPort is int outPort)
                list.AppendGpioValue((IOPort)outPort, command.OutPolarity == OBNELIN.Marker.Device.IOController.Polarity.ActiveLow ? PinAction.Clear : PinAction.Set, 1u << outBit);
            if (command.InBit is int inBit && command.InPort is int inPort)
            {
                var mask = 1u << inBit;
                // For active low the pulse start is awaited as the masked bit reading 0, otherwise
                // as it reading 1.
                list.AppendWaitForInput(command.InPolarity == OBNELIN.Marker.Device.IOController.Polarity.ActiveLow ? 0u : mask, (IOPort)inPort, false, false, mask);
            }
        }

        /// <summary>
        /// Waits until the input reports the pulse as stopped and resets the trigger output.
        /// </summary>
        private static void AppendWaitForPulseStop(GoToAndTriggerCommand command, CommandList list)
        {
            if (command.InBit is int inBit && command.InPort is int inPort)
            {
                var mask = 1u << inBit;
                // The inverse of the start condition: the input must return to its idle level.
                list.AppendWaitForInput(command.InPolarity == OBNELIN.Marker.Device.IOController.Polarity.ActiveLow ? mask : 0u, (IOPort)inPort, false, false, mask);
            }
            // Both checks mirror the start, so the output goes back to its inactive level.
            if (command.OutBit is int outBit && command.OutPort is int outPort)
                list.AppendGpioValue((IOPort)outPort, command.OutPolarity == OBNELIN.Marker.Device.IOController.Polarity.ActiveLow ? PinAction.Set : PinAction.Clear, 1u << outBit);
        }

        #endregion

        #region Process state

        public override MarkerPen GetProcessVariables()
        {
            var variables = SystemClient.Process.GetVariables();
            // Raw power over 65535 gives a fraction: 32768 reads as about 0.5.
            return new MarkerPen { LaserPower = variables.Power / 65535.0, SecondaryPower = variables.Power1 / 65535.0 };
        }

        public override void SetProcessTransformation(dmat4 transformation)
        {
            SystemClient.Process.SetTransformation(transformation.ToTransform3D());
            // Cached only after the card accepts it; a failing call leaves the previous value.
            _processTransformation = transformation;
        }

        public override void ResetProcessTransformation() => SetProcessTransformation(dmat4.Identity);

        public override void SetFieldCorrectionFile(int head, string path, bool store = false, int index = 0)
        {
            // A missing file is reported before the card is contacted.
            if (!File.Exists(path))
                throw new FileNotFoundException($"Correction file '{path}' not found!", path);
            SystemClient.HeadCorrection.Set(head, index, path);
            // The correction is kept on the card only when store is set.
            if (store) SystemClient.HeadCorrection.Store();
        }

        public override void GetFieldCorrectionFile(int head, string path) => SystemClient.HeadCorrection.Get(head, path);

        public override void SelectHeadCorrection(int head, int index) => SystemClient.HeadCorrection.SelectCorrection(head, index);

        public override void SetFieldOffset(int head, dvec3 offset)
        {
            // Read-modify-write of the scanner config, so only the chosen head's offset changes.
            var config = SystemClient.Scanner.GetConfig();
            config.Heads[head].FieldTransform.Offset = offset.ToRPoint3D();
            SystemClient.Scanner.SetConfig(config);
        }

        public override void SetFieldOffset(int head, double x, double y, double z) => SetFieldOffset(head, new dvec3(x, y, z));

        public override void SetFieldSize(double x, double y, double z)
        {
            var config = SystemClient.Scanner.GetConfig();
            config.FieldSize = new Point3D(x, y, z);
            SystemClient.Scanner.SetConfig(config);
        }

        public override void SetFieldSize(dvec3 fieldSize) => SetFieldSize(fieldSize.x, fieldSize.y, fieldSize.z);

        public override dvec3 GetFieldSize() => SystemClient.Scanner.GetConfig().FieldSize.ToDvec3();

        public override void SetHeadOrientation(int head, double angle, bool reset)
        {
            var config = SystemClient.Scanner.GetConfig();
            // With reset, only the offset survives and the rotation starts over; otherwise the
            // angle adds to the current rotation.
            var transform = reset ? new Transform3D { Offset = config.Heads[head].FieldTransform.Offset } : config.Heads[head].FieldTransform;
            transform.RotateZ(angle);
            config.Heads[head].FieldTransform = transform;
            SystemClient.Scanner.SetConfig(config);
        }

        public override void SetScannerMonitorConfiguration(ScannerMonitoring scannerMonitoring)
        {
            var monitoring = new ScannerMonitoringState { card = this, config = SystemClient.System.GetConfig(), scannerMonitoring = scannerMonitoring };
            // The monitoring settings are built against the system config just read and written
            // back with it.
            monitoring.config.ScannerMonitoring = monitoring.CreateMonitoringConfig();
            monitoring.ApplySystemConfig();
        }

        public override void GetTimeInfo(out DateTime universalTime, out DateTime systemTime, out OBNELIN.SPICE3.TimeZone timeZone)
        {
            universalTime = SystemClient.System.GetUniversalTime();
            systemTime = SystemClient.System.GetTime();
            timeZone = SystemClient.System.GetConfig().TimeZone;
        }

        public override void SetTimeZone(OBNELIN.SPICE3.TimeZone timeZone)
        {
            var config = SystemClient.System.GetConfig();
            config.TimeZone = timeZone;
            SystemClient.System.SetConfig(config);
        }

        public override IList<OBNELIN.SPICE3.TimeZone> GetSupportedTimeZones() => SystemClient.System.GetSupportedTimeZones();

        public override OBNELIN.SPICE3.SpiConfig GetSpiConfig() => SystemClient.Sfio.Spi.GetConfig();

        public override void SetSpiConfig(OBNELIN.SPICE3.SpiConfig spiConfig) => SystemClient.Sfio.Spi.SetConfig(spiConfig);

        #endregion

        #region Stand-alone mode and position decoders

        /// <summary>
        /// Keeps the list last set under this ID on the card, so a stand-alone list can call it.
        /// </summary>
        public override void StoreStandAloneJob(int listID) => SystemClient.List.Store(listID);

        public override void DeleteStandAloneJob(int listID) => SystemClient.List.Delete(listID, true);

        /// <summary>
        /// Asks the card on every access; when disconnected it returns false without a query.
        /// </summary>
        public override bool IsStandAlone => IsConnected && SystemClient.System.GetConfig().EnableStandAloneMode;

        /// <summary>
        /// Builds the card's stand-alone list and its error list from the configuration, stores both and
        /// points the card's system config at them: the card starts the stand-alone list on its own when
        /// it boots with stand-alone mode enabled, and the error list after a list error.
        /// One pass: optionally arm the laser and wait for the external start, call each stored job (a job
        /// with binning only while its bit mask is set on the binning input port), then branch back to the
        /// stand-alone list.
        /// </summary>
        public override void SetStandAloneList(StandAloneConfiguration configuration)
        {
            // Lists are uploaded through a pooled client and the system config through the system
            // client; the finally block returns the pooled client.
            var standAlone = new StandAloneListState { client = GetClient(), card = this, configuration = configuration, systemConfig = SystemClient.System.GetConfig() };
            try
            {
                if (configuration.UseProcessTransformationQueue)
                {
                    // The stored jobs wait for the process transformations the host hands on after
                    // each list idle event, as in SetList.
                    if (_firmwareVersion < _minVersionTransformationQueue)
                        throw new ApplicationException("SPICE3 firmware for setting process transformation queue has to be 3.6 or higher.");
                    // The idle event is subscribed only when it is not on already.
                    if (!_listIdleSubscribed)
                        SetEventConfig(true);
                }

                var error = configuration.Error;
                var errorList = new CommandList();
                if (error.DisarmLaser)
                    standAlone.AppendArmLaser(errorList, false);
                if (error.DoWritePort && error.WritePort != null)
                {
                    ValidatePort(error.WritePort, PortDirection.Out, error.WritePortValue);
                    var (errorPort, errorStartBit) = FindPhysicalPort(error.WritePort);
                    // With DataSize 4, value 5 and start bit 8: valueMask is 0xF, setMask 0x500
                    // and clearMask 0xA00.
                    var valueMask = (1u << error.WritePort.DataSize) - 1u;
                    var setMask = (error.WritePortValue & valueMask) << errorStartBit;
                    var clearMask = (~error.WritePortValue & valueMask) << errorStartBit;
                    // With a setup time, the output first shows the inverse value, waits, and then
                    // a toggle of all field bits gives the target value.
                    if (error.EnableSetupTime && error.SetupTime > 0)
                    {
                        errorList.AppendGpioValue(errorPort, PinAction.Clear, setMask);
                        errorList.AppendGpioValue(errorPort, PinAction.Set, clearMask);
                        errorList.AppendLaserOff();
                        errorList.AppendSleep(error.SetupTime);
                        errorList.AppendGpioValue(errorPort, PinAction.Toggle, setMask | clearMask);
                    }
                    else
                    {
                        errorList.AppendGpioValue(errorPort, PinAction.Set, setMask);
                        errorList.AppendGpioValue(errorPort, PinAction.Clear, clearMask);
                    }
                    // The pulse toggles the field bits back after PulseWidth, so the value is held
                    // only for that long.
                    if (error.EnablePulse && error.PulseWidth > 0)
                    {
                        errorList.AppendLaserOff();
                        errorList.AppendSleep(error.PulseWidth);
                        errorList.AppendGpioValue(errorPort, PinAction.Toggle, setMask | clearMask);
                    }
                }
                if (error.DelayOnError > 0)
                {
                    errorList.AppendLaserOff();
                    errorList.AppendSleep(error.DelayOnError);
                }
                // Without the branch the error list ends after the steps above.
                if (error.RestartOnError)
                    errorList.AppendBranchStandAloneList();
                SetList(standAlone.client.List, ErrorListID, errorList);
                standAlone.StoreErrorList();

                var list = new CommandList();
                if (configuration.ArmLaser != StandAloneConfiguration.LaserArmMode.Disabled)
                    standAlone.AppendArmLaser(list, true);
                if (configuration.WaitStart)
                    list.AppendWaitStart();
                // The binning port is looked up once for all jobs.
                var binningPort = IOController.PortMaps.FirstOrDefault(standAlone.IsBinningPort);
                foreach (var job in configuration.JobLists)
                {
                    if (!job.UseBinning)
                    {
                        list.AppendCallList(job.ListID);
                        continue;
                    }
                    // Only a job with binning needs the port, so an unmapped port is an error only
                    // then.
                    if (binningPort == null)
                        throw new ApplicationException($"The stand-alone input port {configuration.Port?.Name} is not mapped to a port of {PluginMetadata.ShortLabel}.");
                    var startBit = binningPort.LogicalPort.StartingBitOffset;
                    // With DataSize 3 and start bit 4, fieldMask is 0x70, and PortValue 5 gives
                    // the condition value 0x50.
                    var fieldMask = ((1u << binningPort.LogicalPort.DataSize) - 1u) << startBit;
                    list.AppendCallList(job.ListID, (job.PortValue << startBit) & fieldMask, binningPort.PhysicalPort, true, false, fieldMask);
                }
                // The branch back makes the stand-alone list repeat without end.
                list.AppendBranchStandAloneList();
                SetList(standAlone.client.List, StandAloneListID, list);
                standAlone.client.List.Store(StandAloneListID);

                // The list ids are fixed; only the enable flag comes from the configuration.
                standAlone.systemConfig.EnableStandAloneMode = configuration.Enable;
                standAlone.systemConfig.StandAloneListID = StandAloneListID;
                standAlone.systemConfig.StandAloneExecuteOnErrorListID = ErrorListID;
                standAlone.ApplySystemConfig();
                // The config is stored on the card as well as set.
                SystemClient.System.StoreConfig();
            }
            finally
            {
                ReleaseClient(standAlone.client);
            }
        }

        public override void EnableStandAloneMode(bool enable)
        {
            // Read-modify-write of the system config, then stored on the card.
            var config = SystemClient.System.GetConfig();
            config.EnableStandAloneMode = enable;
            SystemClient.System.SetConfig(config);
            SystemClient.System.StoreConfig();
        }

        public override void RunStandAloneList() => SystemClient.List.Execute(StandAloneListID);

        public override int PositionDecoderCount => QuadratureDecoderConfig.ModuleCount;

        // The MOTF sources are the quadrature decoders.
        public override int MotfPositionDecoderCount => QuadratureDecoderConfig.ModuleCount;

        public override void ResetDecoderCounts(int decoderID) => SystemClient.Motf.QuadratureDecoder.ResetEncoderPosition(decoderID);

        public override void ResetMarkOnTheFlyState() => SystemClient.Motf.ResetState();

        /// <summary>
        /// The card's MOTF config (main source and direction from the primary decoder, compensation from the
        /// secondary one when it is enabled) and the decoders' settings.
        /// </summary>
        public override void SetMarkOnTheFlyProfile(MarkOnTheFlyProfile motfProfile)
        {
            var motf = SystemClient.Motf.GetConfig();
            motf.PartDistance = motfProfile.PartDistance;
            motf.EnableDebounce = motfProfile.EnableDebounce;
            motf.DebounceTime = motfProfile.DebounceTime;
            motf.EnableSuppression = motfProfile.EnableSuppression;
            motf.SuppressionDistance = motfProfile.SuppressionDistance;
            motf.ResponseTime = motfProfile.ResponseTime;
            motf.Offset = motfProfile.Offset.ToRPoint3D();
            // The main source comes from the primary decoder; the secondary decoder's source is
            // written even when compensation is off.
            ApplyMotfSource(motfProfile.PrimaryMotfDecoder, motf.MainSource);
            motf.MainDirection = motfProfile.PrimaryMotfDecoder.Direction.ToCartesian().ToRPoint3D();
            motf.UseCompensation = motfProfile.SecondaryMotfDecoder.Enabled;
            ApplyMotfSource(motfProfile.SecondaryMotfDecoder, motf.CompensationSource);
            motf.CompensationDirection = motfProfile.SecondaryMotfDecoder.Direction.ToCartesian().ToRPoint3D();
            SystemClient.Motf.SetConfig(motf);
            var decoders = SystemClient.Motf.QuadratureDecoder.GetConfig();
            // Both decoders are written into the module config by ModuleId; if both have the same
            // id, the secondary's settings win.
            foreach (var decoder in new[] { motfProfile.PrimaryMotfDecoder, motfProfile.SecondaryMotfDecoder })
                ApplyQuadratureDecoderSettings(decoder, decoders.Modules[decoder.ModuleId]);
            SystemClient.Motf.QuadratureDecoder.SetConfig(decoders);
        }

        public override void SetHeadBias(int head, dvec3 bias) => SetHeadBias(head, new[] { bias.x, bias.y, bias.z });

        /// <summary>
        /// The biases of the head's axes, in the card's axis order (X, Y, Z, zoom, auxiliary, sensor); the
        /// bias array holds X, Y, Z, M, S, A.
        /// </summary>
        public override void SetHeadBias(int head, double[] bias)
        {
            var axes = GetAxes(head);
            var slots = new[] { 0, 1, 2, 3, 5, 4 };
            // Each axis bit present picks a slot in the bias array, and missing slots send 0: the
            // dvec3 overload gives three values, so a head with an auxiliary axis gets bias 0 for
            // it.
            SystemClient.Scanner.SetHeadBias(head, axes, Enumerable.Range(0, slots.Length).Where(x => ((int)axes & (1 << x)) != 0)
                .Select(x => slots[x] < bias.Length ? bias[slots[x]] : 0).ToArray());
        }

        // The card's clock follows the host's.
        public override void SynchronizeDeviceTime() => SystemClient.System.SetSystemTime(DateTime.UtcNow);

        /// <summary>
        /// Raw counts, not scaled by distance per count.
        /// </summary>
        public override int ReadEncoderCounts(int decoderID) => SystemClient.Motf.QuadratureDecoder.ReadEncoderPosition(decoderID);

        /// <summary>
        /// The raw count times the decoder's distance per count, as SetMarkOnTheFlyProfile configured it.
        /// </summary>
        public override double ReadEncoderPosition(int decoderID) =>
            ReadEncoderCounts(decoderID) * SystemClient.Motf.QuadratureDecoder.GetConfig().Modules[decoderID].DistancePerCount;

        #endregion

        /// <summary>
        /// State of one run of the list compiler, shared by the pen, jump and mark steps of
        /// <see cref="VectorListCompiler"/>.
        /// </summary>
        private sealed class VectorListState
        {
            public SPICE3Card card;
            public SPICE3ListWrapper spice3List;
            public GenericMarkerProfile markerProfile;
            public bool singleListMode;
            public dmat4 transformation;
            /// <summary>
            /// The active pen is the one in effect now; lastPenNumber is the one set before it.
            /// </summary>
            public int? activePenNumber;
            public int? lastPenNumber;
            public MarkerPen activePen;
            public bool resetDashedLine;
            /// <summary>
            /// Used as the pulse rate when a timed laser-on command is turned into a pulse count.
            /// </summary>
            public double laserFrequency;
            public bool isMainRamping;
            public bool isSecondaryRamping;
            public bool velocityDependentPowerCorrection;
            public double? jumpSpeed;
            /// <summary>
            /// Null until the first mark; then the card coordinates of the last marked point.
            /// </summary>
            public Point3D? lastPositionTransformed;
            /// <summary>
            /// -1 means no beam profile or pulse width has been set in this compile yet.
            /// </summary>
            public int lastBeamProfile = -1;
            public int lastOpticalPulseWidthInNs = -1;

            /// <summary>
            /// Whether a power ramp of the active pen sets the power of channel 0 (main) or 1
            /// (secondary); this compiler runs no ramps, so the pen's power is always set.
            /// </summary>
            internal bool IsPowerSetByRamp(int channel) => false;
        }

        private sealed partial class VectorListCompiler
        {
            public VectorListState state;
            public CommandList list;

            /// <summary>
            /// Model coordinates to card coordinates.
            /// </summary>
            internal Point3D Transform(dvec3 location) => (state.transformation * new dvec4(location, 1)).xyz.ToRPoint3D();
        }
    }
}
