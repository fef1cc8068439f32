/*
 * Shared contract of the SP-ICE-3 scan controller back ends. The wrapper-owned laser, IO, serial,
 * MOTF and head state is read through the wrapper on every access rather than copied, so a back
 * end always sees the wrapper's current objects. Events are raised through protected On* helpers
 * with this back end as sender, which lets the wrapper subscribe once to either back end. Abstract
 * members must be implemented by every back end. Virtual members return neutral values (false, 0,
 * -1, empty, Guid.Empty, identity) or do nothing, so a back end without a feature answers quietly
 * instead of failing.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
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
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using OBNELIN.SPICE3.ClientLib;
using Axes = OBNELIN.Marker.Common.Axes;

namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3
{
    /// <summary>
    /// Common base of the two back ends of <see cref="SPICE3Device"/>: the SP-ICE-3 card reached through the
    /// client library (<see cref="SPICE3Card"/>) and the host-side emulator (<see cref="SPICE3Emulator"/>).
    /// The wrapping device forwards its scan controller calls to the active back end and re-raises the
    /// execution events of both; laser, IO, serial controller and scan heads stay owned by the wrapper.
    /// </summary>
    internal abstract class BaseSPICE3Device
    {
        /// <summary>
        /// List ids from this value up are internal lists; time values handed in milliseconds are
        /// multiplied by it for list sleeps (µs), and µs values divided by it for host waits (ms).
        /// </summary>
        protected const int MasterListOffset = 1000;

        /// <summary>
        /// Only stores its arguments; no connection is opened until Connect.
        /// </summary>
        protected BaseSPICE3Device(SPICE3Device wrapper, slf4net.ILogger logger, Metadata metadata, string logDirectory)
        {
            Wrapper = wrapper;
            Logger = logger;
            PluginMetadata = metadata;
            LogDirectory = logDirectory;
        }

        #region Wrapper state

        internal SPICE3Device Wrapper { get; }

        protected slf4net.ILogger Logger { get; }

        protected Metadata PluginMetadata { get; }

        protected string LogDirectory { get; }

        /// <summary>
        /// Only a derived back end can change this flag; the base never sets it.
        /// </summary>
        public bool IsConnected { get; protected set; }

        /// <summary>
        /// False here; the card overrides it to read the stand-alone flag from its configuration.
        /// </summary>
        public virtual bool IsStandAlone => false;

        /// <summary>
        /// Each access goes through the wrapper, so a laser controller or connector swapped on the
        /// wrapper is seen on the next call.
        /// </summary>
        protected BaseLaserController LaserController => Wrapper.LaserController;

        protected BaseLaserDeviceConnector LaserConnector => Wrapper.LaserConnector;

        /// <summary>
        /// The cast throws InvalidCastException if the wrapper holds an IO controller of another
        /// type; the same holds for the serial controller below.
        /// </summary>
        protected SPICE3IOController IOController => (SPICE3IOController)Wrapper.IOController;

        protected SPICE3SerialController SerialController => (SPICE3SerialController)Wrapper.SerialController;

        protected MarkOnTheFlyProfile MotfProfile => Wrapper.MotfProfile;

        /// <summary>
        /// The wrapper's head slots by index; an empty slot is null.
        /// </summary>
        protected IList<BaseScanHead> ScanHeads => Wrapper.ScanHeads.ToList();

        /// <summary>
        /// Forwarded unchanged to the wrapper, which decides the feature set for both back ends.
        /// </summary>
        public bool HasAutomationFeature(ScanControllerAutomationFeatureType feature) => Wrapper.HasAutomationFeature(feature);

        protected Guid GetCustomListGuid() => Wrapper.GetCustomListGuid();

        #endregion

        #region Events

        public event EventHandler<ScannerErrorEventArgs> ScanControllerError;
        /// <summary>
        /// The tuple carries the card list id and the list guid that ExecuteList returned or a
        /// child list's guid.
        /// </summary>
        public event EventHandler<(int, Guid)> SliceStarted;
        public event EventHandler<(int, Guid)> ExecutionStarted;
        public event EventHandler<(int, Guid)> ExecutionFinished;
        public event EventHandler<(int, Guid)> CustomExecutionStarted;
        public event EventHandler<(int, Guid)> CustomExecutionFinished;

        /// <summary>
        /// The null-conditional invoke makes raising an event without subscribers a no-op.
        /// </summary>
        protected void OnScanControllerError(ScannerErrorEventArgs e) => ScanControllerError?.Invoke(this, e);
        protected void OnSliceStarted((int, Guid) e) => SliceStarted?.Invoke(this, e);
        protected void OnExecutionStarted((int, Guid) e) => ExecutionStarted?.Invoke(this, e);
        protected void OnExecutionFinished((int, Guid) e) => ExecutionFinished?.Invoke(this, e);
        protected void OnCustomExecutionStarted((int, Guid) e) => CustomExecutionStarted?.Invoke(this, e);
        protected void OnCustomExecutionFinished((int, Guid) e) => CustomExecutionFinished?.Invoke(this, e);

        #endregion

        #region Implemented by both back ends

        public abstract void Connect();
        public abstract void Disconnect();
        public abstract void Initialize();
        public abstract DeviceInfo[] DiscoverCards();
        public abstract Guid ExecuteList(int listID, bool async, CancellationToken cancellationToken);
        public abstract void AbortExecution(bool forceStopStandAlone);
        public abstract void WaitExecution(Guid listGuid, CancellationToken cancellationToken);
        public abstract void SetList(Guid listGuid, int listID, bool appendMode, bool releaseList);
        public abstract void ReleaseList(List<int> listIDs);

        public abstract void GoToXY(dvec2 position, double jumpSpeed, bool async, CancellationToken? cancellationToken);
        /// <summary>
        /// A 2D go-to with a jump delay becomes the 3D overload with z = 0, so a back end only has
        /// to implement GoToXYZ for this case.
        /// </summary>
        public virtual void GoToXY(dvec2 position, double jumpSpeed, double jumpDelay, bool async, CancellationToken? cancellationToken) =>
            GoToXYZ(new dvec3(position, 0), jumpSpeed, jumpDelay, async, cancellationToken);
        public abstract void GoToXYZ(dvec3 position, double jumpSpeed, bool async, CancellationToken? cancellationToken);
        public abstract void GoToXYZ(dvec3 position, double jumpSpeed, double jumpDelay, bool async, CancellationToken? cancellationToken);

        /// <summary>
        /// Returns the guid under which the compiled list is registered; pathOffset and
        /// pathBatchSize pick a slice of the paths, and listGuid appends to an already prepared
        /// list.
        /// </summary>
        public abstract Guid PrepareVectorGraphicList(IList<VectorGraphicLayersWrapper> layersWrappers, int defaultPenNumber, dmat4 modelMatrix,
            GenericMarkerProfile markerProfile, IDictionary<VectorGraphicPath, (double? motfDelay, dvec3? triggerPoint)> pathMotfDistanceMap,
            dvec3 scanControllerOffset, IOPortCondition condition, Guid? parentListGuid, int pathOffset = 0,
            int pathBatchSize = int.MaxValue, int totalExecutions = 1, bool repeatOnCard = false, bool singleListMode = false, Guid? listGuid = null);

        /// <summary>
        /// The bitmap counterpart: beginScanLine and scanlineCount pick the scan lines, repeat with
        /// repeatOnCard loops them on the card.
        /// </summary>
        public abstract Guid PrepareBitmapGraphicList(BitmapHolder bitmapHolder, dmat4 modelMatrix, BitmapMarkerProfile markerProfile,
            IOPortCondition condition, Guid? parentListGuid, int penNumber, IDictionary<int, (double? motfDelay, dvec3? triggerPoint)> scanLineMotfDistanceMap,
            int beginScanLine = 0, int scanlineCount = int.MaxValue, int repeat = 1, bool repeatOnCard = false, bool singleListMode = false, Guid? listGuid = null);

        public abstract Guid PrepareDelay(double delay, IOPortCondition condition, Guid? parentListGuid);
        public abstract Guid PrepareMarkInProgress(bool isActive, Guid? parentListGuid);
        public abstract Guid PrepareMarkOnTheFlyHead(MarkOnTheFlyTriggerProfile motfTriggerProfile, Guid? parentListGuid);
        public abstract Guid PrepareMarkOnTheFlyTail(MarkOnTheFlyTriggerProfile motfTriggerProfile, Guid? parentListGuid);
        public abstract Guid PrepareMasterSingleList(int executions, bool assertExecutionInProgress, bool assertMarkInProgress,
            MarkOnTheFlyTriggerProfile motfTriggerHeadProfile, MarkOnTheFlyTriggerProfile motfTriggerTailProfile,
            MarkOnTheFlyTriggerProfile motfTriggerRepetitionProfile, Guid? parentListGuid, bool provideInfiniteLoopExit,
            int correctionFileIndex, string markCounterName, bool zeroPowerAfterExecution, bool callProcessTransformationList);
        public abstract Guid PrepareSubMasterSingleList(IOPortCondition condition, Guid? parentListGuid);
        public abstract void EnableJobLoop(bool enable);

        public abstract MarkerPen GetProcessVariables();
        public abstract dmat4 ProcessTransformation { get; }
        public abstract void SetProcessTransformation(dmat4 transformation);
        public abstract void ResetProcessTransformation();
        public abstract double GetSpeedScale();
        public abstract void SetSpeedScale(double scale);

        /// <summary>
        /// The default timeout is 1 ms unless a caller passes another.
        /// </summary>
        public abstract uint[] TransceiveEnhanced(int head, Axes axes, uint[] commands, int timeoutMilliseconds = 1);
        public abstract void TransmitEnhanced(int head, Axes axes, uint[] commands);

        public abstract void SetPowerCorrectionFile(string path);
        public abstract void SetFieldCorrectionFile(int head, string path, bool store = false, int index = 0);
        public abstract void SetFieldOffset(int head, dvec3 offset);
        public abstract void SetFieldOffset(int head, double x, double y, double z);
        public abstract void SetFieldSize(double x, double y, double z);
        public abstract void SetFieldSize(dvec3 fieldSize);
        public abstract dvec3 GetFieldSize();
        public abstract void SetHeadOrientation(int head, double angle, bool reset);
        public abstract void OnUpdateScanHeadConfiguration();

        internal abstract void SetLaserDelegates();
        internal abstract void SetLaserConfigDelegate();

        #endregion

        #region Card features (the card overrides them; the emulator overrides some)

        /// <summary>
        /// Defaults for a back end without these features: no mark or execution in progress outputs
        /// and no position decoders.
        /// </summary>
        public virtual bool MarkInProgressEnabled => false;
        public virtual bool ExecutionInProgressEnabled => false;
        public virtual int PositionDecoderCount => 0;
        public virtual int MotfPositionDecoderCount => 0;

        /// <summary>
        /// Here only the local flag is returned; nothing is sent to the device.
        /// </summary>
        public virtual bool VerifyConnection() => IsConnected;
        public virtual void ClearLists() { }
        public virtual void GetFieldCorrectionFile(int head, string path) { }
        public virtual void SetHeadBias(int head, dvec3 bias) { }
        public virtual void SetHeadBias(int head, double[] bias) { }
        /// <summary>
        /// Returns an already completed task, so awaiting it finishes at once.
        /// </summary>
        public virtual Task HandleExternalDeviceRequestAsync(IList<Tuple<ChainableFeatureType, ExpandoObject>> chainRequests, CancellationToken cancellationToken) => Task.FromResult(0);
        public virtual double ConvertListToEndlessMotf(int listID) => 0;

        /// <summary>
        /// Guid.Empty stands for "no list prepared" in these defaults.
        /// </summary>
        public virtual Guid PrepareEnhancedCommand(int head, IList<(Axes axes, uint value)> commandsMap, int delay, IOPortCondition condition, Guid? parentListGuid) => Guid.Empty;
        public virtual Guid PrepareSetDataCommand(SetDataMetafileCommand command, int delay, IOPortCondition condition, Guid? parentListGuid) => Guid.Empty;
        public virtual Guid PrepareExecutionInProgress(bool isActive, Guid? parentListGuid) => Guid.Empty;
        public virtual Guid PrepareSetCorrectionFileIndex(int index, Guid? parentListGuid) => Guid.Empty;

        public virtual void ResetMarkOnTheFlyState() { }
        public virtual void SetMarkOnTheFlyProfile(MarkOnTheFlyProfile motfProfile) { }
        /// <summary>
        /// The default answer is an all-zero array as long as the commands sent; a null commands
        /// array throws NullReferenceException.
        /// </summary>
        public virtual uint[] SpiTransceive(int module, uint[] commands, int timeoutMilliseconds = 1) => new uint[commands.Length];
        public virtual uint[] ReceiveEnhanced(int head, Axes axes, int timeoutMilliseconds = 1) => Array.Empty<uint>();
        public virtual void SelectHeadCorrection(int head, int index) { }
        /// <summary>
        /// Identity transformation and no biases when the back end cannot report them.
        /// </summary>
        public virtual dmat4 GetActiveFieldTransformation(int head) => dmat4.Identity;
        public virtual IList<double> GetActiveBias(int head) => new List<double>();
        public virtual void SynchronizeDeviceTime() { }
        public virtual void SetMarkInProgress(bool active) { }
        public virtual void SetExecutionInProgress(bool active) { }

        public virtual void SetStandAloneList(StandAloneConfiguration configuration) { }
        public virtual void EnableStandAloneMode(bool enable) { }
        public virtual void RunStandAloneList() { }
        public virtual void StoreStandAloneJob(int listID) { }
        public virtual void DeleteStandAloneJob(int listID) { }

        public virtual bool IsExecutionInProgress() => false;
        public virtual void ResetDecoderCounts(int decoderID) { }
        public virtual int ReadEncoderCounts(int decoderID) => 0;
        public virtual double ReadEncoderPosition(int decoderID) => 0;
        public virtual void SetScannerMonitorConfiguration(ScannerMonitoring scannerMonitoring) { }

        /// <summary>
        /// The default reports the host's clocks and the default value of the time zone type.
        /// </summary>
        public virtual void GetTimeInfo(out DateTime universalTime, out DateTime systemTime, out OBNELIN.SPICE3.TimeZone timeZone)
        {
            universalTime = DateTime.UtcNow;
            systemTime = DateTime.Now;
            timeZone = default;
        }

        public virtual void SetTimeZone(OBNELIN.SPICE3.TimeZone timeZone) { }
        public virtual IList<OBNELIN.SPICE3.TimeZone> GetSupportedTimeZones() => new List<OBNELIN.SPICE3.TimeZone>();
        /// <summary>
        /// The wrapper's LogPath as it is; the card overrides this with a fallback when the path is
        /// blank.
        /// </summary>
        public virtual string GetUsedLogPath() => Wrapper.LogPath;

        /// <summary>
        /// -1 tells the caller that no counter could be read.
        /// </summary>
        public virtual int GetMarkCounter(string counterName) => -1;
        public virtual void ResetMarkCounter(string counterName) { }
        public virtual void GoToAndTrigger(GoToAndTriggerCommand goToAndTriggerCommand, bool async, CancellationToken? token = null) { }
        public virtual OBNELIN.SPICE3.SpiConfig GetSpiConfig() => null;
        public virtual void SetSpiConfig(OBNELIN.SPICE3.SpiConfig spiConfig) { }
        public virtual double GetExpectedMaxBeltSpeed(double motfFieldRange) => 0;

        /// <summary>
        /// The default returns an empty wrapper and never calls the generator delegate.
        /// </summary>
        internal virtual SPICE3ListWrapper CreateContentList(IOPortCondition condition, Func<CommandList> contentListGeneratorDelegate) => new SPICE3ListWrapper();
        internal virtual void AddToParentList(SPICE3ListWrapper spice3List, Guid? parentListGuid) { }
        /// <summary>
        /// An empty hash when the back end keeps none.
        /// </summary>
        internal virtual string GetListHash(Guid listGuid) => string.Empty;

        #endregion
    }
}
