using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using GlmSharp;
using OBNELIN.Marker.Device.IOController;
using OBNELIN.Marker.Device.LaserController;
using OBNELIN.Marker.Device.PositionDecoder;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.Marker.Device.SerialController;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using System.Windows.Media;
using OBNELIN.Marker.Assets;

namespace OBNELIN.Marker.Device.ScanController;

/// <summary>
/// Abstract base for scan card controllers. It holds the shared events, scan head slots, field size
/// and conversion of flat layer lists into wrapped lists, and leaves all device-specific work to
/// subclasses.
/// </summary>
public abstract class BaseScanController : BaseDeviceController
{
    /// <summary>
    /// Each member is a distinct bit, so values can be combined with |. All is the union of the
    /// four, so any new member must also be added to All.
    /// </summary>
    [Flags]
    public enum ConfigurationType
    {
        None = 0,
        Laser = 1,
        ScanHead = 2,
        Motf = 4,
        IO = 8,
        MotionTuning = Motf, ControllerIO = IO, Io = IO,
        All = Laser | ScanHead | Motf | IO
    }

    /// <summary>
    /// Static readonly, so every instance of every subclass shares this one GUID unless
    /// GetCustomListGuid is overridden.
    /// </summary>
    protected static readonly Guid CustomListGUID = new("9d70b83c-31d8-4c79-8a72-1e955201fb7c");

    public virtual Guid GetCustomListGuid() => CustomListGUID;

    #region DeviceController stuff

    public event EventHandler<ScannerErrorEventArgs>? ScanControllerError;

    /// <summary>
    /// Called on slice start using pfinfo and origin stop
    /// </summary>
    public event EventHandler<(int, Guid)>? SliceStarted;

    /// <summary>
    /// Called on job start using pfinfo and origin start
    /// </summary>
    public event EventHandler<(int, Guid)>? ExecutionStarted;

    /// <summary>
    /// Called on custom list start using pfinfo and origin start
    /// </summary>
    public event EventHandler<(int, Guid)>? CustomExecutionStarted;

    /// <summary>
    /// Called on job stop using pfinfo and origin stop
    /// </summary>
    public event EventHandler<(int, Guid)>? ExecutionFinished;

    /// <summary>
    /// Called on custom list stop using pfinfo and origin stop
    /// </summary>
    public event EventHandler<(int, Guid)>? CustomExecutionFinished;
    public event Action? FieldSizeChanged;
    public event Action<bool>? ReadyToMarkChanged;
    public event Action<BaseLaserController?, BaseLaserController?>? LaserControllerChanged;
    public event Action<BaseScanHead?, BaseScanHead?, int>? ScanHeadChanged;
    /// <summary>
    /// A <see cref="BaseDeviceController"/> Could request UI from for example the main window.
    /// The <see cref="BaseDeviceController"/> provides a callback for the ordered UI to call once it is finished and no longer needed.
    /// </summary>
    public event Action<BaseDeviceController, Action>? DeviceUIRequested;

    /// <summary>
    /// C# events can only be raised by their declaring class, so these helpers let subclasses raise
    /// them. With no subscribers, each helper does nothing.
    /// </summary>
    protected void InvokeDeviceUIRequested(BaseDeviceController deviceController, Action callback) => DeviceUIRequested?.Invoke(deviceController, callback);

    protected void InvokeReadyToMarkChanged(bool status) => ReadyToMarkChanged?.Invoke(status);

    protected void InvokeLaserControllerChanged(BaseLaserController? oldValue, BaseLaserController? newValue) => LaserControllerChanged?.Invoke(oldValue, newValue);

    protected void InvokeScanHeadChanged(BaseScanHead? oldValue, BaseScanHead? newValue, int index) => ScanHeadChanged?.Invoke(oldValue, newValue, index);

    public virtual void UpdateScanHeadConfiguration() { }

    /// <summary>
    /// Overrides that skip the base call stop the event from reaching subscribers.
    /// </summary>
    protected virtual void OnScanControllerError(ScannerErrorEventArgs e)
    {
        ScanControllerError?.Invoke(this, e);
    }

    /// <summary>
    /// Overrides that skip the base call stop the event from reaching subscribers. The same rule
    /// holds for the other On* hooks below.
    /// </summary>
    protected internal virtual void OnSliceStarted((int, Guid) e)
    {
        SliceStarted?.Invoke(this, e);
    }

    protected internal virtual void OnExecutionStarted((int, Guid) e)
    {
        ExecutionStarted?.Invoke(this, e);
    }

    protected internal virtual void OnCustomExecutionStarted((int, Guid) e)
    {
        CustomExecutionStarted?.Invoke(this, e);
    }

    protected internal virtual void OnExecutionFinished((int, Guid) e)
    {
        ExecutionFinished?.Invoke(this, e);
    }

    protected internal virtual void OnCustomExecutionFinished((int, Guid) e)
    {
        CustomExecutionFinished?.Invoke(this, e);
    }

    #endregion

    #region ScanHead stuff
    /// <summary>
    /// Slots may hold null. ScanHeadCount and OnDevicesChanged dereference this with !, so a
    /// subclass must assign the array before either runs, or they throw NullReferenceException.
    /// </summary>
    protected BaseScanHead[]? InternalScanHeads { get; set; }

    /// <summary>
    /// Returns the array of <see cref="BaseScanHead"/>s if any has been assigned.
    /// </summary>
    public IEnumerable<BaseScanHead> ScanHeads => InternalScanHeads != null ? Array.AsReadOnly(InternalScanHeads) : new List<BaseScanHead>().AsReadOnly();

    /// <summary>
    /// Assigns a <see cref="BaseScanHead"/> to a specific index, needs to be a value from 0 to <see cref="MaxScanHeads"/>-1.
    /// A <see cref="null"/> assignment will remove the currently linked scan head.
    /// </summary>
    public abstract void AssignScanHead(BaseScanHead scanHead, int index = 0);

    /// <summary>
    /// Assigns a collection of <see cref="BaseScanHead"/>s. The order in the collection defines which scan head will be placed at index 0, 1, ...
    /// The amount of assigned scan heads may be at most <see cref="MaxScanHeads"/>.
    /// </summary>
    public abstract void AssignScanHeads(IEnumerable<BaseScanHead> scanHeads);

    #endregion

    public virtual bool IsAbortActive { get; protected set; }

    public ISet<ScanControllerAutomationFeatureType> AutomationFeatureSet { get; }
    public int MaxCorrectionFiles { get; protected set; } = 1;
    public int MaxScanHeads { get; protected set; }

    /// <summary>The clock of the controller's output signals in Hz; 0 while unknown.</summary>
    public double SignalClock { get; protected set; }
    /// <summary>
    /// Counts slots up to the first empty one, checking from index 1, so slot 0 is always counted.
    /// For example, [A, B, null, D] gives 2, [null, null] gives 1 and [A, B, C] gives 3. An empty
    /// array gives 0, and a null array throws.
    /// </summary>
    public int ScanHeadCount
    {
        get
        {
            for (int i = 1; i < InternalScanHeads!.Length; ++i)
                if (InternalScanHeads[i] == null)
                    return i;
            return InternalScanHeads.Length;
        }
    }

    public abstract double StepPeriod { get; }

    public bool IsUsingEmulator { get; protected set; }

    /// <summary>
    /// The default is 300000 on x and y with z = 0, and it stays so until a subclass sets the field
    /// size.
    /// </summary>
    private dvec3 _fieldSize = new dvec3(300000,300000,0);
    public dvec3 FieldSize
    {
        get => _fieldSize;
        // FieldSizeChanged is raised on every assignment, even when the value is unchanged.
        protected set
        {
            _fieldSize = value;
            FieldSizeChanged?.Invoke();
        }
    }

    public dvec3 VirtualFieldSizeScalingFactor { get; protected set; } = new dvec3(1, 1, 1);

    /// <summary>
    /// Returns the actual current virtual field size, field size scaling factor and indicator scaling factor fields
    /// are considered
    /// </summary>
    public dvec3 VirtualFieldSize => FieldSize * VirtualFieldSizeScalingFactor;

    protected BaseScanController()
    {
        // The property is get-only, so this set instance is fixed for the object's lifetime.
        // Subclasses add features to it rather than replacing it.
        AutomationFeatureSet = new HashSet<ScanControllerAutomationFeatureType>();
    }

    public abstract MarkOnTheFlyProfile MotfProfile { get; set; }

    public abstract BaseLaserController? LaserController { get; set; }

    public abstract BaseIOController? IOController { get; set; }

    public abstract BaseSerialController? SerialController { get; set; }

    /// <summary>
    /// Always true for scan controllers unless a subclass overrides it.
    /// </summary>
    public override bool HasConnectedStatus => true;

    public abstract bool EnableLogging { get; set; }

    public abstract string LogPath { get; set; }

    public abstract int ListCount { get; }

    public abstract int MaxCommandsPerList { get; }

    public abstract string IPAddress { get; set; }

    public abstract bool IsStandAlone { get; }

    public abstract int PositionDecoderCount { get; }

    public abstract int MotfPositionDecoderCount { get; }

    public abstract bool UseLaserDeviceProfile { get; set; }

    public abstract bool MarkInProgressEnabled { get; }

    public abstract bool ExecutionInProgressEnabled { get; }

    public abstract void ResetDecoderCounts(int decoderID);

    public abstract int ReadEncoderCounts(int decoderID);

    public abstract double ReadEncoderPosition(int decoderID);

    /// <param name="singleListMode">if set to <c>true</c>, all batches meaning path batch and repetitions
    /// will be gathered into one single list</param>
    /// <param name="listGuid">optional list guid parameters, in case you want to define the content of the list yourself</param>
    public abstract Guid PrepareVectorGraphicList(IList<VectorGraphicLayersWrapper> layerWrappers, int defaultPenNumber, dmat4 modelMatrix, GenericMarkerProfile markerProfile, IDictionary<VectorGraphicPath, (double?, dvec3?)> pathMotfDistanceMap, dvec3 scanControllerOffset,
IOPortCondition condition, Guid? parentListGuid, int pathOffset = 0, int pathBatchSize = Int32.MaxValue, int totalExecutions = 1, bool repeatOnCard = false,
bool singleListMode = false, Guid? listGuid = null);

    public Guid PrepareVectorGraphicList(IReadOnlyCollection<VectorGraphicLayer> layers, int defaultPenNumber, dmat4 modelMatrix, GenericMarkerProfile markerProfile, IOPortCondition condition, Guid? parentListGuid, int pathOffset = 0, int pathBatchSize = Int32.MaxValue, int executions = 1, bool repeatOnCard = false, bool singleListMode = false, Guid? listGuid = null)
    {
        // Without a MOTF map, this passes an empty dictionary and a zero scan controller offset,
        // then goes through the layer wrapping overload below.
        return PrepareVectorGraphicList(layers, defaultPenNumber, modelMatrix, markerProfile, new Dictionary<VectorGraphicPath, (double?, dvec3?)>(), dvec3.Zero, condition, parentListGuid, pathOffset, pathBatchSize, executions, repeatOnCard, singleListMode, listGuid);
    }

    //This is quickfix for GUI support, different layers with different pens are not being supported yet in GUI!
    //so this function adapts lists in old format to list with the new layered format
    public Guid PrepareVectorGraphicList(IReadOnlyCollection<VectorGraphicLayer> layers, int defaultPenNumber, dmat4 modelMatrix, GenericMarkerProfile markerProfile, IDictionary<VectorGraphicPath, (double?, dvec3?)> pathMotfDistanceMap, dvec3 scanControllerOffset,
    IOPortCondition condition, Guid? parentListGuid, int pathOffset = 0, int pathBatchSize = Int32.MaxValue, int executions = 1, bool repeatOnCard = false,
    bool singleListMode = false, Guid? listGuid = null)
    {
        //Convert IReadOnlyCollection<VectorGraphicLayer> to IList<VectorGraphicLayersWrapper>
        IList<VectorGraphicLayersWrapper> layerWrappers = new List<VectorGraphicLayersWrapper>();
        // All layers go into a single top-level wrapper. The execution count is stored on the
        // wrapper and also passed on as totalExecutions.
        VectorGraphicLayersWrapper layerWrapper = new VectorGraphicLayersWrapper() { Executions = executions };
        layerWrappers.Add(layerWrapper);
        foreach(VectorGraphicLayer layer in layers)
        {
            // Each layer gets exactly one sub-wrapper, in collection order. A layer with no paths
            // still adds an empty sub-wrapper.
            VectorGraphicLayerWrapper subLayerWrapper = new VectorGraphicLayerWrapper();
            (layerWrapper.LayerWrappers).Add(subLayerWrapper);

            foreach (VectorGraphicPath path in layer.Paths)
            {
                VectorGraphicPathWrapper pathWrapper = new VectorGraphicPathWrapper();
                (subLayerWrapper.PathWrappers).Add(pathWrapper);
                pathWrapper.Path = path;
                // The pen is chosen by precedence: path pen, then layer pen, then default. For
                // example, a path with no pen on a layer with pen 3 and default 1 gets pen 3.
                pathWrapper.PenNumber = path.PenNumber ?? layer.PenNumber ?? defaultPenNumber;
            }
        }
        // The static type of layerWrappers is IList<VectorGraphicLayersWrapper>, so this call goes
        // to the abstract overload rather than back into this method.
        return PrepareVectorGraphicList(layerWrappers, defaultPenNumber, modelMatrix, markerProfile, pathMotfDistanceMap, scanControllerOffset, condition, parentListGuid, pathOffset, pathBatchSize, executions, repeatOnCard, singleListMode, listGuid);
    }

    public abstract Guid PrepareBitmapGraphicList(BitmapHolder bitmapHolder, dmat4 modelMatrix,
BitmapMarkerProfile markerProfile, IOPortCondition condition, Guid? parentListGuid, int penNumber,
IDictionary<int, (double?, dvec3?)> scanLineMotfDistanceMap, int beginScanLine = 0,
int scanlineCount = int.MaxValue, int executions = 1, bool repeatOnCard = false, bool singleListMode = false, Guid? listGuid = null);

    /// <summary>
    /// Converts existing list from static transformation to endless matrix form
    /// This function uses the previosly defined motf profile from the card and does the matrix registration of the translation
    /// components onto the predefied direction vectors
    /// This function can be useful for implementations where the virtual list needs to be relative timing sensitive to the
    /// unpredictablity of the motf controller i.e. ScanLab. This countinuous endless list form is then recalculated over time
    /// if the motf input changes
    /// </summary>
    /// <param name="listID">the desired list id to convert</param>
    /// <returns>the motf distance used to register the transformation matrix</returns>
    public abstract double ConvertListToEndlessMotf(int listID);

    /// <summary>
    /// Returns the list hash
    /// </summary>
    /// <param name="listGuid">ListGUID to get hash for</param>
    /// <returns>List hash string</returns>
    public abstract string GetListHash(Guid listGuid);

    #region Commands preparation methods

    /// <summary>
    /// Just sets a delay on the execution of the list.
    /// There also might be implementations of controllers where we can directly set a jump delay, please consider this approach
    /// to maximize<see cref="ConnectionType.ScaniLabController"/> performance.
    /// We strongly recommend to not rely on delay commands as the performance is quite bad!
    /// </summary>
    /// <param name="delay">delay in µs</param>
    /// <param name="condition">IO condition for delay execution</param>
    /// <param name="parentListGuid">Optional existing list to prepend command to rather than create new list</param>
    /// <returns>ListGUID to use on further requests and SetList</returns>
    public abstract Guid PrepareDelay(double delay, IOPortCondition condition, Guid? parentListGuid);

    public abstract Guid PrepareEnhancedCommand(int head, IList<(Axes axes, uint value)> commands, int delay,
IOPortCondition condition, Guid? parentListGuid);

    public abstract Guid PrepareSetDataCommand(SetDataMetafileCommand command, int delay, IOPortCondition condition, Guid? parentListGuid);

    /// <summary>
    /// This prepares scan controller commands to set an output pin to high while
    /// executing the markings with present laser control signal.
    /// </summary>
    /// <param name="isActive">defines whether the mark in progress should be set</param>
    /// <param name="parentListGuid">Optional existing list to prepend command to rather than create new list</param>
    /// <returns>ListGUID to use on further requests and SetList</returns>
    public abstract Guid PrepareMarkInProgress(bool isActive, Guid? parentListGuid);

    /// <summary>
    /// This prepares scan controller commands to set an output pin to high while
    /// executing anything.
    /// </summary>
    /// <param name="isActive">defines whether the execution in progress should be set</param>
    /// <param name="parentListGuid">Optional existing list to prepend command to rather than create new list</param>
    /// <returns>ListGUID to use on further requests and SetList</returns>
    public abstract Guid PrepareExecutionInProgress(bool isActive, Guid? parentListGuid);

    /// <summary>
    /// Prepares the Mark On The Fly motf draw head sub routine
    /// </summary>
    /// <param name="parentListGuid">Optional existing list to prepend command to rather than create new list</param>
    /// <returns>The list guid</returns>
    public abstract Guid PrepareMarkOnTheFlyHead(MarkOnTheFlyTriggerProfile motfTriggerProfile, Guid? parentListGuid);

    /// <summary>
    /// Prepares the Mark On The Fly motf draw tail sub routine
    /// </summary>
    /// <param name="parentListGuid">Optional existing list to prepend command to rather than create new list</param>
    /// <returns>The list guid</returns>
    public abstract Guid PrepareMarkOnTheFlyTail(MarkOnTheFlyTriggerProfile motfTriggerProfile, Guid? parentListGuid);

    /// <summary>
    /// Prepare a routine to execute the master list
    /// Master list
    /// Layout: 
    /// MOTF(Active) -> Set "EXECUTION_IN_PROGRESS" signal -> SetFieldIndex(1) -> Execute list (SubMasterList) -> MOTF (Deactive) -> Reset "EXECUTION_IN_PROGRESS" signal
    /// 
    /// Submaster list (Motf master list)
    /// MOTF (Active) -> Set "MARK_IN_PROGRESS" signal -> MASTER_ROUTINE -> MOTF (Deactive) -> Reset "MARK_IN_PROGRESS" signal
    /// 
    /// MOTF -> Takes the MotfTriggerProfile which defines the trigger sequence
    ///         This defines the output channel, the trigger gaps/region etc
    ///         Please read the scanlab program manual first
    /// Set -> The two status signals displayed within the above diagram
    /// MASTER_ROUTINE -> This is the prepared master list
    /// </summary>
    /// <param name="zeroPowerAfterExecution">sets power to 0 after running list</param>
    public abstract Guid PrepareMasterSingleList(
        int executions,
        bool assertExecutionInProgress,
        bool assertMarkInProgress,
        MarkOnTheFlyTriggerProfile? motfTriggerHeadProfile,
        MarkOnTheFlyTriggerProfile? motfTriggerTailProfile,
        MarkOnTheFlyTriggerProfile? motfTriggerRepetitionProfile,
        Guid? parentListGuid,
        bool provideInfiniteLoopExit,
        int correctionFileIndex,
        string markCounterName,
        bool zeroPowerAfterExecution,
        bool callProcessTransformationList
    );

    /// <summary>
    /// Prepares the sub master list of standard master list which itself executes the cached lists
    /// </summary>
    /// <param name="condition">the condition for executing the list</param>
    /// <param name="parentListGuid">the corresponding parent list</param>
    /// <returns>the list guid</returns>
    public abstract Guid PrepareSubMasterSingleList(
        IOPortCondition condition,
        Guid? parentListGuid
    );

    #endregion

    public abstract Guid PrepareSetCorrectionFileIndex(int index, Guid? parentListGuid);

    public abstract void SetList(Guid listGuid, int listID, bool appendMode, bool releaseList);

    public abstract Guid ExecuteList(int listID, bool @async, CancellationToken cancellationToken);

    public abstract void ReleaseList(List<int> listIDs);

    public abstract void WaitExecution(Guid listGuid, CancellationToken cancellationToken);

    public abstract void GetFieldCorrectionFile(int head, string path);

    public abstract void ResetProcessTransformation();

    public abstract void ResetMarkOnTheFlyState();

    protected abstract void SetMarkOnTheFlyProfile(MarkOnTheFlyProfile motfProfile);

    public abstract MarkerPen GetProcessVariables();

    public abstract void SetProcessTransformation(dmat4 transformation);

    public abstract dmat4 GetProcessTransformation();

    public abstract void AbortExecution(bool forceStopStandAlone = false);

    public abstract void ClearLists();

    public abstract void GoToXY(dvec2 position, double jumpSpeed, bool @async = true, CancellationToken? cancellationToken = null);
    public abstract void GoToXY(dvec2 position, double jumpSpeed, double jumpDelay, bool @async = true, CancellationToken? cancellationToken = null);

    public abstract void GoToXYZ(dvec3 position, double jumpSpeed, bool @async = true, CancellationToken? cancellationToken = null);
    public abstract void GoToXYZ(dvec3 position, double jumpSpeed, double jumpDelay, bool @async = true, CancellationToken? cancellationToken = null);

    public abstract DeviceInfo[] DiscoverCards();

    /// <summary>
    /// SPI (Serial Peripheral Interface) is an interface built on a Master Slave Interface, where one or more peripherals
    /// are connected via cable to the scan cards. We offer multiple SPI-masters to connect toe the SPI-bus and
    /// transmit commands effortlessly. Currently these modules are in use:
    /// 
    /// 0 = TMC5130-SPI-Master --> Optional external TMC5130 communication
    /// 1 = MCP23017-SPI-Master --> access internal input/output registers
    /// </summary>
    /// <param name="module">Valid module on card (not always correct since we cannot recognize if a module is even attached)</param>
    /// <param name="commands">List of commands</param>
    /// <param name="timeoutMilliseconds">How long we should wait for response data</param>
    /// <returns>Returns array of uint returned via SPI</returns>
    public abstract uint[] SpiTransceive(int module, uint[] commands, int timeoutMilliseconds = 1);

    /// <summary>
    /// Performs a direct request and response on an enhanced scan head interface
    /// </summary>
    /// <param name="head">The zero based head index</param>
    /// <param name="axes">The axes to de-/select for this head</param>
    /// <param name="commands">Array of 24-bit commands to send</param>
    /// <param name="timeoutMilliseconds">Maximum timeout to wait for answer</param>
    /// <returns>An array of 24-bit responses</returns>
    public abstract uint[] TransceiveEnhanced(int head, Axes axes, uint[] commands, int timeoutMilliseconds = 1);

    /// <summary>
    /// Performs a direct request on an enhanced scan head interface without waiting for the response
    /// </summary>
    /// <param name="head">The zero based head index</param>
    /// <param name="axes">The axes to de-/select for this head</param>
    /// <param name="commands">Array of 24-bit commands to send</param>
    public abstract void TransmitEnhanced(int head, Axes axes, uint[] commands);

    /// <summary>
    /// Receives data without an active request via the enhanced scan head interface
    /// </summary>
    /// <param name="head">The zero based head index</param>
    /// <param name="axes">The axes to de-/select for this head</param>
    /// <param name="timeoutMilliseconds">Maximum timeout to wait for answer</param>
    /// <returns>An array of 24-bit responses</returns>
    public abstract uint[] ReceiveEnhanced(int head, Axes axes, int timeoutMilliseconds = 1);

    public abstract void SetPowerCorrectionFile(string path);

    /// <summary>
    /// Gets the actually active <see cref="dmat4"/> field transformation matrix for the head with the specified index.
    /// This will be the active field transformation if a physical head is available at this index and will be the identity
    /// <see cref="dmat4"/> if the head is only emulated, the specified indices are out of bounds or there is no head assigned
    /// at the specified index.
    /// This function can be useful for scaling corrections, within the virtual field coordinates to accomplish a statically
    /// created virtual list until executing the list created for the virtual head through this function applies a
    /// correction to its coordinates.
    /// The actual field transformation doesn't need to be identity matrix, as the applied orientation and translation correction
    /// needs to be performed before executing the virtual list
    /// </summary>
    /// <param name="head">The scan head index</param>
    /// <returns>The actual field transformation matrix</returns>
    public abstract dmat4 GetActiveFieldTransformation(int head);

    public abstract IList<double> GetActiveBias(int head);

    /// <summary>
    /// The default does nothing. Only subclasses that override it apply a bias.
    /// </summary>
    public virtual void SetHeadBias(int head, dvec3 bias)
    {
    }

    /// <summary>
    /// The default does nothing. Only subclasses that override it apply a bias.
    /// </summary>
    public virtual void SetHeadBias(int head, double[] bias)
    {
    }

    public abstract void SynchronizeDeviceTime();

    /// <summary>
    /// Sets the device's mark in progress signal.
    /// Usually this signal will be set to 1 by the device when a list execution was issued with the mark in progress command set.
    /// This function outputs the given state on a defined output at any time
    /// </summary>
    public abstract void SetMarkInProgress(bool active);

    /// <summary>
    /// Sets the device's execution in progress signal.
    /// Usually this signal will be set to 1 by the device when a list execution was issued with the execution in progress command set.
    /// This function outputs the given state on a defined output at any time
    /// </summary>
    public abstract void SetExecutionInProgress(bool active);

    /// <summary>
    /// Starts or stops the embedded StandAlone job
    /// </summary>
    /// <remarks> For ScanLab:
    /// In contrast to a normal list, the job loop is executed endlessly in the background after job start.
    /// List commands can still be executed normally. </remarks>
    public abstract void EnableJobLoop(bool enable);

    /// <summary>
    /// Sets and stores the StandAlone configuration 
    /// </summary>
    public abstract void SetStandAloneList(StandAloneConfiguration configuration);

    /// <summary>
    /// Enables and disables the standalone mode
    /// </summary>
    public abstract void EnableStandAloneMode(bool enable);

    /// <summary>
    /// Executes the StandAlone list
    /// </summary>
    public abstract void RunStandAloneList();

    /// <summary>
    /// Stores a cached list in the standalone list 
    /// </summary>
    public abstract void StoreStandAloneJob(int listID);

    /// <summary>
    /// Deletes the cache list from the standalone list
    /// </summary>
    public abstract void DeleteStandAloneJob(int listID);

    /// <summary>
    /// Returns whether the issued list has been fully executed or not.
    /// This information can be used for triggering operation parts after the list has been executed
    /// of the card with the signal for example.
    /// </summary>
    /// <returns>Returns true if no list execution is running</returns>
    public abstract bool IsExecutionInProgress();

    public abstract double GetSpeedScale();

    public abstract void SetSpeedScale(double scale);

    public abstract void UpdateConfiguration(ConfigurationType type);

    #region Method for device logger

    public virtual string GetUsedLogPath() => LogPath;

    #endregion //Method for device logger

    /// <summary>
    /// Abort takes precedence over standalone mode, and both take precedence over the base device
    /// status.
    /// </summary>
    public override Tuple<Color, string> GetDeviceStatusRepresentation()
    {
        if (IsAbortActive)
        {
            return Tuple.Create(Colors.Peru, GUIResources.AbortActive);
        }
        if (IsStandAlone)
        {
            return Tuple.Create(Colors.Orange, GUIResources.DeviceIsInStandAloneMode);
        }
        return base.GetDeviceStatusRepresentation();
    }
    /// <summary>
    /// Gets the internal counter value for a given counter name
    /// </summary>
    /// <param name="counterName">The counter name to return the value for</param>
    /// <returns>The internal counter value</returns>
    public virtual int GetMarkCounter(string counterName) => -1;

    /// <summary>
    /// Resets the internal counter value to 0 for the given counter name
    /// </summary>
    /// <param name="counterName">The counter name to reset the counter value for</param>
    public virtual void ResetMarkCounter(string counterName)
    {
    }

    /// <summary>
    /// The default does nothing. Controllers that do not override it ignore the command, including
    /// the async flag and the token.
    /// </summary>
    public virtual void GoToAndTrigger(GoToAndTriggerCommand goToAndTriggerCommand, bool @async, CancellationToken? token = null)
    {
    }

    /// <summary>
    /// Drops references to devices no longer in the set. The laser goes through the abstract
    /// LaserController setter. Scan head slots are cleared directly in the array, so this base code
    /// does not call AssignScanHead or raise ScanHeadChanged. It throws if InternalScanHeads was
    /// never assigned.
    /// </summary>
    protected override void OnDevicesChanged(ISet<BaseDeviceController> devices)
    {
        if (LaserController != null && !devices.Contains(LaserController))
            LaserController = null;

        for (var i = 0; i < InternalScanHeads!.Length; ++i)
        {
            if (InternalScanHeads![i] != null && !devices.Contains(InternalScanHeads![i]!))
                InternalScanHeads[i] = null;
        }
    }

    /// <summary>
    /// Gets the expected max belt speed from the motf profile, belt range and input motor speed.
    /// </summary>
    /// <param name="motfFieldRange">The belt range in mm</param>
    /// <returns>motf max belt speed in mm/s</returns>
    public virtual double GetExpectedMaxBeltSpeed(double motfFieldRange) => 0;

    public virtual void RefreshReadyToMark() { }

    /// <summary>
    /// The default reports the cached IsConnected flag and does not contact the device.
    /// </summary>
    public virtual bool VerifyConnection() => IsConnected;
}
