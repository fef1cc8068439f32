/*
 * Holds one marking job: a tree of job elements under a master flow element, the pen sets,
 * workspace geometry, a background bitmap, the scan controllers and statistics for each scan
 * controller. The constructor resolves its collaborators through InstanceResolver and subscribes
 * to the master element's child-change event. It then builds the pen set from the configured
 * active pen set and selects a default workspace configuration. Repetition and mark-on-the-fly
 * settings are not stored here but read from and written to the master element. Raw statistics
 * arrive through the internal update methods, keyed by scan controller short label. GetStatistics
 * derives a synchronised or unsynchronised view from them once, and SetJobStatisticsMap clears
 * both views.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.JobElement.Plugin;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Shared;

namespace OBNELIN.Marker.Job
{
    public class JobDefinition
    {
        /// <summary>
        /// Backing element for the whole tree; Executions, Repeat and every mark-on-the-fly
        /// property read and write through it, so it must exist before any of them is touched.
        /// </summary>
        private JobMasterFlowJobElement _jobMasterFlowJobElement;
        private IConfigurationManager _configurationManager;
        private IDeviceManager _deviceManager;

        /// <summary>
        /// Copy of a configured pen set; its pen numbers decide which pens PenSet must contain.
        /// </summary>
        private PenSet _storedPenSet;
        private string _workspaceConfiguration;
        /// <summary>
        /// Raw statistics keyed by PluginMetadata.ShortLabel; the update methods create entries
        /// here on demand.
        /// </summary>
        private readonly IDictionary<string, JobStatistics> _jobStatisticsMap;
        /// <summary>
        /// Cached results of GetStatistics, one map for each sync mode; an empty map means it has
        /// not been computed yet.
        /// </summary>
        private readonly Dictionary<string, JobStatistics> _jobStatisticNonSyncMap;
        private readonly Dictionary<string, JobStatistics> _jobStatisticSyncMap;

        /// <summary>
        /// Its Children list is what JobElements exposes; it is paired with the master element in
        /// the constructor.
        /// </summary>
        internal JobMasterFlowJobElementHolder InternalMasterJobElementHolder { get; private set; }

        public Guid InternalID { get; private set; }

        public event Action JobElementsChanged;

        public event Action WorkspaceChanged;

        /// <summary>Raised when a change of the job's contents made outside it is reported (pens edited in the GUI).</summary>
        public event Action ObjectChanged;

        public void RaiseObjectChanged() => ObjectChanged?.Invoke();

        public string Label { get; set; }

        public string Description { get; set; }

        public Version Version { get; internal set; }

        public Version ApplicationVersion { get; private set; }

        public PenSet StoredPenSet
        {
            get => _storedPenSet;
            // The order matters: the removal pass must compare the old PenSet with the new value
            // before _storedPenSet is replaced. Both value and PenSet must be non-null. Example:
            // PenSet has pens 1, 2 and 5 and value has 1 and 2, so pen 5 is dropped only if
            // IsAllDefault; if value also had 7, a blank pen 7 would be added.
            set
            {
                // remove loaded pens from PenSet if they're not defined in the selected penset and not manually configured
                foreach (var penNumber in PenSet.PenMap.Keys.ToList())
                {
                    if (!value.PenMap.ContainsKey(penNumber) && PenSet[penNumber].IsAllDefault()) PenSet.RemovePen(penNumber);
                }

                _storedPenSet = value;
                // add locked pens if they're not already in PenSet
                foreach (var penNumber in value.PenMap.Keys)
                {
                    // Pens that already exist keep their settings; only missing numbers get a
                    // blank MarkerPen.
                    if (!PenSet.PenMap.ContainsKey(penNumber)) PenSet.AddPen(penNumber, new MarkerPen());
                }

                PenSet.DefaultPenNumber = StoredPenSet.DefaultPenNumber;
            }
        }

        public bool RefreshStoredPenSetOnLoad { get; set; }

        public PenSet PenSet { get; internal set; }

        public IBitmapManager BitmapManager { get; private set; }

        public IReadOnlyList<JobElementHolder> JobElements => InternalMasterJobElementHolder.Children;

        public bool HasDynamicChild => _jobMasterFlowJobElement.HasDynamicChild();

        public bool HasInfinitePassChild => _jobMasterFlowJobElement.HasInfinitePassChild();

        public IList<BaseScanController> ScanControllers { get; }

        /// <summary>
        /// Each assignment raises WorkspaceChanged, even when the value is the same.
        /// </summary>
        public dvec3 Workspace
        {
            get => _workspace;
            set
            {
                _workspace = value;
                WorkspaceChanged?.Invoke();
            }
        }

        public dvec3 WorkspaceOffset
        {
            get => _workspaceOffset;
            set
            {
                _workspaceOffset = value;
                WorkspaceChanged?.Invoke();
            }
        }

        public string WorkspaceConfiguration
        {
            get => _workspaceConfiguration;
            // Only the top-level flow elements get the name here; elements added later receive it
            // in InsertJobElement, and the master element is set separately in the constructor.
            set
            {
                _workspaceConfiguration = value;
                foreach (var jobElement in JobElements)
                {
                    if (jobElement.JobElement is BaseFlowJobElement jobElementHolder)
                    {
                        jobElementHolder.WorkspaceConfiguration = value;
                    }
                }
            }
        }

        public long Executions { get => _jobMasterFlowJobElement.Iterations; set => _jobMasterFlowJobElement.Iterations = value; }

        /// <summary>
        /// The default workspace extent is 300000 by 300000 with z 0.
        /// </summary>
        private dvec3 _workspace = new dvec3(300000d, 300000d, 0d);
        private dvec3 _workspaceOffset = dvec3.Zero;
        public OptimizationSettings ExecutionOptimization { get; } = new OptimizationSettings();

        public bool Repeat { get => _jobMasterFlowJobElement.Repeat; set => _jobMasterFlowJobElement.Repeat = value; }
        /// <summary>
        /// Writing true selects On and false selects Off; reading is true only for On, so any other
        /// mode reads as false.
        /// </summary>
        [Obsolete("Please use MarkOnTheFlyMode instead.")]
        public bool EnableMarkOnTheFly { get => _jobMasterFlowJobElement.MarkOnTheFlyMode == MarkOnTheFlyMode.On; set => _jobMasterFlowJobElement.MarkOnTheFlyMode = value ? MarkOnTheFlyMode.On : MarkOnTheFlyMode.Off; }
        public MarkOnTheFlyMode MarkOnTheFlyMode { get => _jobMasterFlowJobElement.MarkOnTheFlyMode; set => _jobMasterFlowJobElement.MarkOnTheFlyMode = value; }
        public MarkOnTheFlyTriggerProfile MarkOnTheFlyTriggerProfile { get => _jobMasterFlowJobElement.MotfTriggerProfile; set => _jobMasterFlowJobElement.MotfTriggerProfile = value; }
        public MarkOnTheFlyTriggerProfile MarkOnTheFlyRepetitionTriggerProfile { get => _jobMasterFlowJobElement.MotfRepetitionTriggerProfile; set => _jobMasterFlowJobElement.MotfRepetitionTriggerProfile = value; }
        public double MarkOnTheFlyRepetitionAngle { get => _jobMasterFlowJobElement.MarkOnTheFlyRepetitionAngle; set => _jobMasterFlowJobElement.MarkOnTheFlyRepetitionAngle = value; }
        public double MarkOnTheFlyMinSegmentWidth { get => _jobMasterFlowJobElement.MarkOnTheFlyMinSegmentWidth; set => _jobMasterFlowJobElement.MarkOnTheFlyMinSegmentWidth = value; }
        public int? BackgroundResourceID { get; set; }
        public int CorrectionFileIndex { get; set; }
        public IDictionary<string, string> VariableMap { get; }

        /// <summary>
        /// Order matters: collaborators are resolved first, and PenSet must exist before
        /// ResetStoredPenSet, because the StoredPenSet setter reads PenSet.
        /// </summary>
        public JobDefinition()
        {
            this.InternalID = Guid.NewGuid();
            this._jobStatisticsMap = new Dictionary<string, JobStatistics>();
            this._jobStatisticSyncMap = new Dictionary<string, JobStatistics>();
            this._jobStatisticNonSyncMap = new Dictionary<string, JobStatistics>();

            // The event hook and SetJobElement below both need the master element and holder
            // created here.
            this.InjectDependencies();

            this._jobMasterFlowJobElement.ChildJobElementsChanged += this.OnChildJobElementsChanged;

            this.InternalMasterJobElementHolder.SetJobElement(this._jobMasterFlowJobElement);

            this.ScanControllers = new List<BaseScanController>();

            this.PenSet = new PenSet();
            this.VariableMap = new Dictionary<string, string>();

            // With Guid.Empty this always returns true, so the result is not checked.
            this.ResetStoredPenSet();

            foreach (var penNumber in this.StoredPenSet.PenMap.Keys) this.PenSet.AddPen(penNumber, new MarkerPen());

            // Uses the first configuration marked default that lists at least one scan controller;
            // if none matches, the name stays null.
            WorkspaceConfiguration = _configurationManager.LoadWorkspaceConfigurations()
                .FirstOrDefault(x => x.IsDefault && x.ScanControllers.Count > 0)?.Name;

            // The master element gets the same BitmapManager and the same ScanControllers list
            // object, so later changes to that list are visible to it.
            this._jobMasterFlowJobElement.BitmapManager = this.BitmapManager;
            this._jobMasterFlowJobElement.ScanControllers = this.ScanControllers;
            // The WorkspaceConfiguration setter reaches only child elements, so the master element
            // is given the name directly.
            _jobMasterFlowJobElement.WorkspaceConfiguration = WorkspaceConfiguration;

            this.ApplicationVersion = System.Reflection.Assembly.GetAssembly(typeof(JobDefinition)).GetName().Version;
        }

        /// <summary>
        /// The master element is created before the two trigger profiles because those property
        /// setters write into it.
        /// </summary>
        private void InjectDependencies()
        {
            BitmapManager = InstanceResolver.Create<IBitmapManager>();
            _configurationManager = InstanceResolver.Create<IConfigurationManager>();
            _deviceManager = InstanceResolver.Create<IDeviceManager>();

            _jobMasterFlowJobElement = InstanceResolver.Create<JobMasterFlowJobElement>();
            InternalMasterJobElementHolder = InstanceResolver.Create<JobMasterFlowJobElementHolder>();
            MarkOnTheFlyTriggerProfile = InstanceResolver.Create<MarkOnTheFlyTriggerProfile>();
            MarkOnTheFlyRepetitionTriggerProfile = InstanceResolver.Create<MarkOnTheFlyTriggerProfile>();
        }

        /// <summary>
        /// A position of -1 makes InsertJobElement append at the end.
        /// </summary>
        public JobElementHolder AddJobElement(BaseJobElement jobElement) => this.InsertJobElement(jobElement, -1);

        /// <summary>
        /// Prepares the element, then inserts it through the master element and returns the holder
        /// found at the target index. Any negative position means append. Example: with 3 children
        /// and position -1, the element goes to index 3 and Children[3] is returned.
        /// </summary>
        public JobElementHolder InsertJobElement(BaseJobElement jobElement, int position)
        {
            // Bitmap elements and flow elements share this job's BitmapManager; flow elements also
            // share the scan controller list and workspace name.
            if (jobElement is BaseMarkableBitmapGraphic bitmapGraphic) bitmapGraphic.BitmapManager = this.BitmapManager;
            if (jobElement is BaseFlowJobElement jobElementHolder)
            {
                jobElementHolder.BitmapManager = this.BitmapManager;
                jobElementHolder.ScanControllers = ScanControllers;
                jobElementHolder.WorkspaceConfiguration = this.WorkspaceConfiguration;
            }

            // The count is read before insertion so that it equals the append index.
            var count = this.InternalMasterJobElementHolder.Children.Count;

            if (jobElement is BaseMarkableJobElement markableJobElement)
            {
                // Makes sure a markable element has at least one execution sequence; the first one
                // gets the job's default pen only if it has no outline pen yet.
                if (!markableJobElement.ExecutionSequences.Any()) markableJobElement.ExecutionSequences.Add(new ExecutionSequence());

                var s = markableJobElement.ExecutionSequences.First();
                s.OutlinePenNumber ??= PenSet.DefaultPenNumber;
            }

            this._jobMasterFlowJobElement.InsertJobElement(jobElement, position < 0 ? count : position);
            return this.InternalMasterJobElementHolder.Children[position < 0 ? count : position];
        }

        public void RemoveJobElement(int position) => this._jobMasterFlowJobElement.RemoveJobElement(position);

        public void ClearAllJobElements() => this._jobMasterFlowJobElement.ClearAllJobElements();

        /// <summary>
        /// Guid.Empty makes StoreSystemPenSetAsLocal pick the configured active pen set.
        /// </summary>
        public bool ResetStoredPenSet() => StoreSystemPenSetAsLocal(Guid.Empty);

        /// <summary>
        /// Reloads the configured pen set with the same ID; returns false and keeps StoredPenSet
        /// unchanged if that ID no longer exists.
        /// </summary>
        public bool RefreshStoredPenSet() => StoreSystemPenSetAsLocal(StoredPenSet.ID);

        /// <summary>
        /// If no configuration has the current name, the offset of a new WorkspaceConfiguration is
        /// used; the assignment raises WorkspaceChanged.
        /// </summary>
        public void ResetWorkspaceOffset()
        {
            var selectedConfiguration = _configurationManager.LoadWorkspaceConfigurations()
                .FirstOrDefault(x => x.Name == WorkspaceConfiguration) ?? new WorkspaceConfiguration();
            WorkspaceOffset = selectedConfiguration.Workspace.Offset;
        }

        private void OnChildJobElementsChanged(object sender, ChildJobElementsChangedEventArgs eventArgs)
        {
            JobElementsChanged?.Invoke();
        }

        /// <summary>
        /// Collects candidate pen sets in this order: system sets, then the default configuration's
        /// DefaultPenSet, then the default configuration's other sets. It stores a fresh copy of
        /// the chosen set, so the stored set is a separate object from the configuration's. It
        /// returns false only when a specific ID is requested and not found.
        /// </summary>
        private bool StoreSystemPenSetAsLocal(Guid penSetID)
        {
            var isOK = true;
            var defaultConfiguration = this._configurationManager.LoadApplicationConfiguration(ConfigurationLevel.Default);
            var systemConfiguration = this._configurationManager.LoadApplicationConfiguration(ConfigurationLevel.System);

            var penSets = new List<PenSet>();
            penSets.AddRange(systemConfiguration.PenSetsConfiguration.PenSets);
            penSets.Add(defaultConfiguration.PenSetsConfiguration.DefaultPenSet);
            penSets.AddRange(defaultConfiguration.PenSetsConfiguration.PenSets);

            if (penSetID == Guid.Empty)
            {
                // A negative ActivePenSetIndex n points into the system sets at -n-1, so -1 gives
                // 0 and -2 gives 1. A non-negative n is shifted past the system sets. Example:
                // with 2 system sets, 0 gives index 2, which is DefaultPenSet, and 1 gives the
                // first set of the default configuration.
                var index = systemConfiguration.PenSetsConfiguration.ActivePenSetIndex < 0
                    ? -systemConfiguration.PenSetsConfiguration.ActivePenSetIndex - 1
                    : systemConfiguration.PenSetsConfiguration.ActivePenSetIndex +
                      systemConfiguration.PenSetsConfiguration.PenSets.Count;

                // An index outside the list falls back to the default configuration's
                // DefaultPenSet.
                var selectedPenSet = index >= 0 && index < penSets.Count ? penSets[index] : defaultConfiguration.PenSetsConfiguration.DefaultPenSet;
                StoredPenSet = new PenSet().CopyFrom(selectedPenSet, false);
            }
            else
            {
                // When IDs repeat, the first match in list order wins, so system sets take
                // precedence.
                var penSet = penSets.FirstOrDefault(x => x.ID == penSetID);

                if (penSet != null)
                {
                    StoredPenSet = new PenSet().CopyFrom(penSet, false);
                }
                else
                {
                    isOK = false;
                }
            }

            return isOK;
        }

        /// <summary>
        /// With no workspace name set, the shared ScanControllers list itself is returned.
        /// Otherwise a new list is built from the enabled controllers of the named configuration,
        /// looked up by name in the device manager. Names whose device is missing or is not a
        /// BaseScanController are skipped.
        /// </summary>
        public IList<BaseScanController> GetScanControllers()
        {
            if (string.IsNullOrWhiteSpace(WorkspaceConfiguration))
                return ScanControllers;

            var _scanControllers = new List<BaseScanController>();

            var selectedConfiguration = _configurationManager.LoadWorkspaceConfigurations()
                .FirstOrDefault(x => x.Name == WorkspaceConfiguration) ?? new WorkspaceConfiguration();
            var scanControllerNames = selectedConfiguration.ScanControllers.Where(x => x.IsEnabled).Select(x => x.Name);

            foreach (var scanControllerName in scanControllerNames)
            {
                var scanController = _deviceManager.GetDevice(scanControllerName) as BaseScanController;
                if (scanController != null)
                    _scanControllers.Add(_deviceManager.GetDevice(scanControllerName) as BaseScanController);
            }

            return _scanControllers;
        }

        /// <summary>
        /// Any previous background bitmap is removed before the new one is loaded, and the ID
        /// returned by the loader is stored.
        /// </summary>
        public void SetBackground(string path, bool embed)
        {
            if (BackgroundResourceID != null) BitmapManager.RemoveBitmap((int)BackgroundResourceID);
            BackgroundResourceID = embed ? BitmapManager.LoadFromFileAndEmbed(path, true) : BitmapManager.LoadFromFile(path, true);
        }

        public void RemoveBackground()
        {
            // Does nothing when no background is set.
            if (BackgroundResourceID is null) return;
            BitmapManager.RemoveBitmap((int)BackgroundResourceID);
            BackgroundResourceID = null;
        }

        public override string ToString() => string.Format("{0}, {1} jobElements", Label, InternalMasterJobElementHolder.Children.Count);

        /// <summary>
        /// Clearing the two derived maps makes the next GetStatistics call recompute them from the
        /// new entries.
        /// </summary>
        internal void SetJobStatisticsMap(IDictionary<string, JobStatistics> statisticsMap)
        {
            _jobStatisticsMap.Clear();
            _jobStatisticNonSyncMap.Clear();
            _jobStatisticSyncMap.Clear();
            foreach (var key in statisticsMap.Keys) _jobStatisticsMap.Add(key, statisticsMap[key]);
        }

        /// <summary>
        /// Returns a new dictionary, so changes the caller makes to it do not reach the internal
        /// map.
        /// </summary>
        internal IDictionary<string, JobStatistics> GetJobStatisticsMap() => _jobStatisticsMap.ToDictionary(x => x.Key, x => x.Value);

        internal void UpdateJobStatisticEndlessMotfBeltSpeed(string scanControllerLabel, double speed)
        {
            // Creates an entry on first use, sets one field and writes the entry back; the derived
            // maps are not touched.
            var jobStatistic = _jobStatisticsMap.TryGetValue(scanControllerLabel, out var value) ? value : new JobStatistics();
            jobStatistic.EndlessMotfBeltSpeed = speed;
            _jobStatisticsMap[scanControllerLabel] = jobStatistic;
        }

        internal void UpdateJobStatisticListHashCode(string scanControllerLabel, string hash)
        {
            // Same pattern as the belt speed update: create the entry if missing, set the hash,
            // then store it.
            var jobStatistic = _jobStatisticsMap.TryGetValue(scanControllerLabel, out var value)
                ? value
                : new JobStatistics();
            jobStatistic.ListHash = hash;
            _jobStatisticsMap[scanControllerLabel] = jobStatistic;
        }

        public double GetEndlessMotfBeltSpeed(BaseScanController scanController)
        {
            // Returns -1 when the raw map has no entry for this controller's short label.
            if (!_jobStatisticsMap.TryGetValue(scanController.PluginMetadata.ShortLabel, out var statistic))
                return -1;

            return statistic.EndlessMotfBeltSpeed;
        }

        public string GetListHash(BaseScanController scanController)
        {
            // Returns String.Empty when the raw map has no entry for this controller's short
            // label.
            if (!_jobStatisticsMap.TryGetValue(scanController.PluginMetadata.ShortLabel, out var statistic))
                return String.Empty;

            return statistic.ListHash;
        }

        /// <summary>
        /// Derives statistics for one controller and caches the result in the map for the chosen
        /// sync mode. The result is built only while that map is empty. Throws if the controller is
        /// not among GetScanControllers; this also guarantees that timeMap is never empty when Max
        /// is called below. With a single controller there is nothing to synchronise, so the
        /// unsynchronised map is used.
        /// </summary>
        public JobStatistics GetStatistics(BaseScanController scanController, bool loopIterationSync)
        {
            var scanControllers = this.GetScanControllers().ToList();
            if (!scanControllers.Contains(scanController)) throw new ArgumentException($"Scan controller {scanController} not contained in job.");
            if (scanControllers.Count == 1) loopIterationSync = false;
            var map = loopIterationSync ? _jobStatisticSyncMap : _jobStatisticNonSyncMap;
            //calculate statistic
            if (!map.Keys.Any())
            {
                // Only leaf holders are collected; flow elements with children are searched
                // through but not included.
                var jobElementHolders = new HashSet<JobElementHolder>();
                this.FindAllJobElementHolders(this.JobElements, jobElementHolders);
                var timeMap = new Dictionary<string, TimeSpan>();
                // Every current controller starts with an empty statistic and zero time, so
                // controllers without raw data still appear in the result.
                foreach (var sc in scanControllers)
                {
                    map[sc.PluginMetadata.ShortLabel] = new JobStatistics();
                    timeMap[sc.PluginMetadata.ShortLabel] = TimeSpan.Zero;
                }

                // lastTag and lastJobElementHolder are declared outside the controller loop, so
                // their values carry from one controller into the next.
                var lastTag = "";
                var maxTime = TimeSpan.Zero;

                JobElementHolder lastJobElementHolder = InternalMasterJobElementHolder;
                foreach (var localScanControllerLabel in _jobStatisticsMap.Keys)
                {
                    // Raw entries for labels that are not current controllers are ignored.
                    if (!timeMap.ContainsKey(localScanControllerLabel)) continue;
                    var localStatistic = _jobStatisticsMap[localScanControllerLabel];
                    foreach (var jobElementStatistics in localStatistic.JobElementStatistics)
                    {
                        var jobElementHolder =
                            jobElementHolders.FirstOrDefault(x =>
                                x.JobElement.JobElementID == jobElementStatistics.ID);
                        // A wait point is an automation entry, a change of Tag, or a parent holder
                        // that differs from the previous entry's parent; at such a point, maxTime
                        // becomes the largest running time of all controllers.
                        var doWait = jobElementStatistics.IsAutomation || lastTag != jobElementStatistics.Tag ||
                                     jobElementHolder?.Parent != lastJobElementHolder;
                        if (doWait)
                            maxTime = timeMap.Values.Max();
                        AddSyncWaitTime(localScanControllerLabel, doWait, loopIterationSync, maxTime, ref map, ref timeMap);
                        lastTag = jobElementStatistics.Tag;
                        lastJobElementHolder = jobElementHolder?.Parent;
                    }

                    //Add the current local statistic to the job statistics
                    var statisticCopy = new JobStatistics
                    {
                        EndlessMotfBeltSpeed = localStatistic.EndlessMotfBeltSpeed,
                        ListHash = localStatistic.ListHash,
                        FirstPosition = localStatistic.FirstPosition,
                        LastPosition = localStatistic.LastPosition
                    };
                    // The copy gets the same element statistics, so "Sync wait" entries added
                    // later go into the copy and not into the raw map's entry.
                    foreach (var elementStatistics in localStatistic.JobElementStatistics) statisticCopy.AddStatistics(elementStatistics);
                    map[localScanControllerLabel] = statisticCopy;
                    // The controller's running time becomes the total execution time of its raw
                    // statistic.
                    timeMap[localScanControllerLabel] = _jobStatisticsMap[localScanControllerLabel].GetExecutionTime();

                    var index = 0;
                    // Numbers this controller's element statistics from 0 in the order the leaf
                    // holders are enumerated; leaves without a matching statistic take no number.
                    foreach (var holder in jobElementHolders)
                    {
                        var jobElementStatistics =
                            localStatistic.JobElementStatistics.FirstOrDefault(x =>
                                x.ID == holder.JobElement.JobElementID);
                        if (jobElementStatistics == null) continue;
                        jobElementStatistics.Index = index++;
                    }
                }

                //add waiting time
                maxTime = timeMap.Values.Max();
                foreach (var sc in scanControllers)
                {
                    AddSyncWaitTime(sc.PluginMetadata.ShortLabel, true, loopIterationSync, maxTime, ref map, ref timeMap);
                }
            }

            // Every controller in scanControllers has an entry, so this lookup succeeds for the
            // controller checked above.
            return map[scanController.PluginMetadata.ShortLabel];
        }

        /// <summary>
        /// Returns without change unless sync mode is on and this is a wait point, or when the
        /// controller is already at maxTime. Otherwise it appends an automation entry whose contour
        /// time fills the gap and advances the controller's running time by the same amount.
        /// </summary>
        private static void AddSyncWaitTime(string localScanControllerLabel, bool doWait, bool loopIterationSync, TimeSpan maxTime, ref Dictionary<string, JobStatistics> map, ref Dictionary<string, TimeSpan> timeMap)
        {
            var diffTime = timeMap[localScanControllerLabel];
            if (!(loopIterationSync && doWait) || diffTime == maxTime) return;
            var waitTime = maxTime.Subtract(diffTime);
            //Add executiontime for controllers in sync mode that waits for other controllers
            map[localScanControllerLabel].AddStatistics(new JobElementStatistics
            {
                Contour = new ListTypeStatistics
                {
                    ExecutionTime = waitTime
                },
                JobElementName = "Sync wait",
                IsAutomation = true,
                ID = Guid.NewGuid()
            });
            timeMap[localScanControllerLabel] = timeMap[localScanControllerLabel].Add(waitTime);
        }

        /// <summary>
        /// Depth-first search that adds holders without children and recurses into the rest.
        /// </summary>
        private void FindAllJobElementHolders(IEnumerable<JobElementHolder> holders, HashSet<JobElementHolder> holderList)
        {
            foreach (var holder in holders)
                if (!holder.Children.Any()) holderList.Add(holder);
                else FindAllJobElementHolders(holder.Children, holderList);
        }

        /// <summary>
        /// Depth-first, parent before children: a markable holder is returned even if it has
        /// children. Returns null when the subtree has no markable element.
        /// </summary>
        internal static JobElementHolder GetFirstMarkableJobelement(JobElementHolder jobElementHolder)
        {
            JobElementHolder holder = null;
            var jobElement = jobElementHolder.JobElement;
            if (jobElement is BaseMarkableJobElement)
            {
                holder = jobElementHolder;
            }
            else
            {
                if (jobElementHolder.Children.Count > 0)
                {
                    foreach (var childHolder in jobElementHolder.Children)
                    {
                        holder = GetFirstMarkableJobelement(childHolder);
                        if (holder != null)
                            break;
                    }
                }
            }

            return holder;
        }

        /// <summary>
        /// Lazy: for each controller entry, yields at most one statistic, the first with the given
        /// ID.
        /// </summary>
        public IEnumerable<JobElementStatistics> GetJobElementStatistics(Guid jobElementID)
        {
            foreach (JobStatistics item in _jobStatisticsMap.Values)
            {
                JobElementStatistics stats = item.JobElementStatistics.FirstOrDefault(x => x.ID == jobElementID);
                if (stats != null)
                    yield return stats;
            }
        }

        /// <summary>
        /// StoredPenSet, PenSet and BitmapManager are assigned by reference, so both jobs share
        /// those objects afterwards. The StoredPenSet setter first adjusts this job's current
        /// PenSet, which is then replaced. Job elements, statistics, VariableMap, the background
        /// and CorrectionFileIndex are left as they are.
        /// </summary>
        public void CopySettingFrom(JobDefinition jobDefinition)
        {
            this.Label = jobDefinition.Label;
            this.Description = jobDefinition.Description;
            this.Version = jobDefinition.Version;
            this.ApplicationVersion = jobDefinition.ApplicationVersion;
            this.StoredPenSet = jobDefinition.StoredPenSet;
            this.PenSet = jobDefinition.PenSet;
            this.BitmapManager = jobDefinition.BitmapManager;
            // The list is cleared and refilled rather than replaced, so the master element and the
            // flow elements that hold this same list see the new controllers.
            this.ScanControllers.Clear();
            this.ScanControllers.AddRange(jobDefinition.ScanControllers);
            this.Workspace = jobDefinition.Workspace;
            this.WorkspaceOffset = jobDefinition.WorkspaceOffset;
            this.WorkspaceConfiguration = jobDefinition.WorkspaceConfiguration;
            this.Executions = jobDefinition.Executions;
            this.Repeat = jobDefinition.Repeat;
            this.MarkOnTheFlyMode = jobDefinition.MarkOnTheFlyMode;
            this.MarkOnTheFlyTriggerProfile = jobDefinition.MarkOnTheFlyTriggerProfile;
            this.MarkOnTheFlyRepetitionTriggerProfile = jobDefinition.MarkOnTheFlyRepetitionTriggerProfile;
            this.MarkOnTheFlyRepetitionAngle = jobDefinition.MarkOnTheFlyRepetitionAngle;
            this.MarkOnTheFlyMinSegmentWidth = jobDefinition.MarkOnTheFlyMinSegmentWidth;
            this.ExecutionOptimization.CopyFrom(jobDefinition.ExecutionOptimization);
        }

        /// <summary>
        /// Takes the first markable element in tree order and computes the homogeneous start point
        /// in its local space. It transforms that point by the holder's resulting model matrix and
        /// keeps xyz without dividing by w. Returns null when there is no markable element or the
        /// vector graphic has no path.
        /// </summary>
        public dvec3? GetStartPosition()
        {
            dvec3? startPosition = null;
            JobElementHolder firstMarkableJobelement = null;

            foreach (var jobElement in this.JobElements)
            {
                firstMarkableJobelement = GetFirstMarkableJobelement(jobElement);
                if (firstMarkableJobelement != null)
                {
                    break;
                }
            }

            if (firstMarkableJobelement != null)
            {
                dvec4 startLocation;
                if (firstMarkableJobelement.JobElement is BaseMarkableBitmapGraphic markableImageJobElement)
                {
                    var ul = markableImageJobElement.GetStartPosition();
                    // The bitmap's 2D start point gets z 0 and w 1.
                    startLocation = new dvec4(ul, 0, 1.0);
                }
                else
                {
                    var markableVectorGraphic = (BaseMarkableVectorGraphic)firstMarkableJobelement.JobElement;
                    var vectorGraphicEngine = markableVectorGraphic.VectorGraphicEngine;
                    // An engine without layers is initialised once; if it still has no layers, or
                    // its first layer has no paths, there is no start point.
                    if (vectorGraphicEngine.Layers.Count == 0)
                        markableVectorGraphic.Initialize();
                    if (vectorGraphicEngine.Layers.Count == 0 || vectorGraphicEngine.Layers[0].Paths.Count == 0)
                        return null;

                    var path = vectorGraphicEngine.Layers[0].Paths[0];

                    startLocation = new dvec4(path.Location, 1.0);
                }

                var resultingModelMatrix = firstMarkableJobelement.CalculateResultingModelMatrix();

                startPosition = (resultingModelMatrix * startLocation).xyz;
            }

            return startPosition;
        }

        /// <summary>
        /// Unused IDs are collected first and removed afterwards, so BitmapMap is not changed while
        /// it is being enumerated. A bitmap counts as used if it is the background or referenced by
        /// a bitmap element reachable through flow elements.
        /// </summary>
        public void TrimUnusedBitmaps()
        {
            var unusedBitmaps = new List<int>();

            foreach (var key in BitmapManager.BitmapMap.Keys)
            {
                var isUsed = BackgroundResourceID == key || FindJobElementResourceID(JobElements, key);

                if (!isUsed)
                    unusedBitmaps.Add(key);
            }

            foreach (var bm in unusedBitmaps) { BitmapManager.RemoveBitmap(bm); }
        }

        /// <summary>
        /// Flattens the whole tree, parents before their children, then keeps the holders whose
        /// element short label equals jobElementName under the given comparison.
        /// </summary>
        public IList<JobElementHolder> FindJobElements(string jobElementName, StringComparison stringComparison = StringComparison.Ordinal)
        {
            var flattenedJobElements = new List<JobElementHolder>();
            FlattenJobelementHolder(JobElements);

            return flattenedJobElements.Where(e => jobElementName.Equals(e.JobElement.PluginMetadata.ShortLabel, stringComparison)).ToList();

            void FlattenJobelementHolder(IEnumerable<JobElementHolder> jobElements)
            {
                var holders = jobElements.ToList();
                flattenedJobElements.AddRange(holders);

                foreach (var holder in holders)
                {
                    FlattenJobelementHolder(holder.Children);
                }
            }
        }

        /// <summary>
        /// Matches by JobElementID and returns each selected element, all of its descendants and
        /// all of its ancestors. Example: in the tree A{B{C}, D}, selecting C gives C, B, A;
        /// selecting B gives B, C, A.
        /// </summary>
        internal List<BaseJobElement> GetJobelementsWithParentsAndChildren(IEnumerable<BaseJobElement> jobElements)
        {
            var selectedjobElements = jobElements.Distinct();
            var selectedJobelements = new List<BaseJobElement>();

            WithParents(JobElements, selectedjobElements, false);

            return selectedJobelements.Distinct().ToList();

            // Returns true if any holder in this list, or anything below it, was added, so a
            // caller can add the parent. When parentContained is set, every holder is added
            // regardless of selection.
            bool WithParents(IEnumerable<JobElementHolder> holders, IEnumerable<BaseJobElement> selectedjobElements, bool parentContained)
            {
                var last = false;

                foreach (var holder in holders)
                {
                    if (selectedjobElements.Any(x => x.JobElementID == holder.JobElement.JobElementID) || parentContained)
                    {
                        selectedJobelements.Add(holder.JobElement);

                        // Propagate parent selection to child elements
                        WithParents(holder.Children, selectedjobElements, true);

                        last = true;
                    }
                    else
                    {
                        var childContained = WithParents(holder.Children, selectedjobElements, false);

                        // A child of a child was contained - propagate it to the parent
                        if (childContained)
                        {
                            selectedJobelements.Add(holder.JobElement);
                            last = true;
                        }
                    }
                }

                return last;
            }
        }

        /// <summary>
        /// Depth-first search that stops at the first element whose type gives true as the first
        /// value of InheritsFrom.
        /// </summary>
        internal bool ContainsJobelementType(Type jobElementType)
        {
            return ContainsType(JobElements, jobElementType);

            static bool ContainsType(IEnumerable<JobElementHolder> holders, Type jobElementType)
            {
                foreach (var holder in holders)
                {
                    var (isbaseType, _) = holder.JobElement.GetType().InheritsFrom(jobElementType);
                    if (isbaseType)
                        return true;

                    if (ContainsType(holder.Children, jobElementType))
                        return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Recursion goes only into flow elements, so the children of other element types are not
        /// searched.
        /// </summary>
        private bool FindJobElementResourceID(IReadOnlyList<JobElementHolder> jobElementHolders, int resourceID)
        {
            foreach (var jeh in jobElementHolders)
            {
                if (jeh.JobElement is BaseMarkableBitmapGraphic bmg)
                {
                    if (bmg.ResourceID == resourceID) return true;
                }

                else if (jeh.JobElement is BaseFlowJobElement)
                {
                    var inSub = FindJobElementResourceID(jeh.Children, resourceID);
                    if (inSub) return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The source entry under the element's ResourceID decides the copy path. An embedded
        /// bitmap is embedded again with its data and path; a file-based one is loaded from its
        /// path. The new ID and the element's existing ResourceID are then passed to MoveResource.
        /// </summary>
        internal void CopyBitmapFromJob(BaseMarkableBitmapGraphic bitmap, JobDefinition source)
        {
            var newResID = source.BitmapManager.BitmapMap[bitmap.ResourceID].IsEmbedded ?
                BitmapManager.EmbedBitmap(source.BitmapManager.BitmapMap[bitmap.ResourceID].Bitmap, source.BitmapManager.BitmapMap[bitmap.ResourceID].Path) :
                 BitmapManager.LoadFromFile(source.BitmapManager.BitmapMap[bitmap.ResourceID].Path, false);

            BitmapManager.MoveResource(newResID, bitmap.ResourceID);
        }
    }
}
