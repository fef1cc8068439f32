using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Job.Executor.JobElementExecutor;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.JobElement.Plugin;
using OBNELIN.Marker.Profile.Model;

namespace OBNELIN.Marker.Job.Executor.FlowManagement
{
    /// <summary>
    /// Runs one job on one scan controller: starts an element executor for the job's master flow
    /// and one for every child a flow hands out while it iterates (ChildJobElementProcessingStarting,
    /// raised with this run's owner id). A child runs all its stages before its flow goes on with
    /// the next one, so the elements reach the controller in job order.
    /// </summary>
    internal class JobElementExecutorCoordinator
    {
        private readonly JobDefinition _jobDefinition;
        private readonly BaseJobExecutorProfile _profile;
        private readonly BaseScanController _scanController;
        private readonly WorkspaceConfiguration _workspaceConfiguration;
        private readonly Func<Type, BaseJobElementExecutor> _jobElementExecutorFactory;
        private readonly Action<BaseJobElementExecutor> _prepareExecutor;
        private readonly CancellationToken _cancellationToken;
        private readonly ScanControllerTieBreaker _scanControllerTieBreaker;
        private readonly string _variableScopeName;
        private readonly Guid _ownerID = Guid.NewGuid();
        private readonly IDictionary<PoolType, ListPool> _listPools;
        private readonly IDictionary<Guid, ProcessingHolder> _listToJobElementMap = new Dictionary<Guid, ProcessingHolder>();
        private readonly ConditionalWeakTable<ProcessingHolder, BaseJobElementExecutor> _executorMap = new ConditionalWeakTable<ProcessingHolder, BaseJobElementExecutor>();
        private readonly List<BaseJobElementExecutor> _executors = new List<BaseJobElementExecutor>();
        private readonly HashSet<BaseFlowJobElement> _subscribedFlows = new HashSet<BaseFlowJobElement>();
        private readonly Barrier _loopIterationBarrier;
        private (string Tag, JobElementHolder Parent) _lastSyncPoint;

        public JobElementExecutorCoordinator(JobDefinition jobDefinition, BaseJobExecutorProfile profile, BaseScanController scanController,
            WorkspaceConfiguration workspaceConfiguration, Func<Type, BaseJobElementExecutor> jobElementExecutorFactory,
            Action<BaseJobElementExecutor> prepareExecutor, ScanControllerTieBreaker scanControllerTieBreaker, string variableScopeName, CancellationToken cancellationToken,
            Barrier loopIterationBarrier = null)
        {
            _loopIterationBarrier = loopIterationBarrier;
            _variableScopeName = variableScopeName;
            _scanControllerTieBreaker = scanControllerTieBreaker;
            _jobDefinition = jobDefinition;
            _profile = profile;
            _scanController = scanController;
            _workspaceConfiguration = workspaceConfiguration;
            _jobElementExecutorFactory = jobElementExecutorFactory;
            _prepareExecutor = prepareExecutor;
            _cancellationToken = cancellationToken;
            _listPools = CreateListPools(profile.ListPoolMap);
        }

        /// <summary>
        /// The profile's list ids grouped into one pool per pool type; a virtual list serves as a
        /// static one (the pointer test pattern's single list).
        /// </summary>
        internal static IDictionary<PoolType, ListPool> CreateListPools(IDictionary<int, PoolType> listPoolMap)
        {
            return listPoolMap.GroupBy(x => x.Value == PoolType.Virtual ? PoolType.Static : x.Value)
                .ToDictionary(x => x.Key, x => new ListPool(x.Key, x.Select(y => y.Key).OrderBy(y => y).ToList()));
        }

        /// <summary>
        /// The stages every element runs: the profile's, or all four when it names none. A job
        /// kept on the card (KeepUploadedJob, NoListUpload) is only executed again.
        /// </summary>
        internal static ExecutorOptions ResolveExecutorOptions(ExecutorOptions options, MarkOnTheFlyMode markOnTheFlyMode)
        {
            if ((options & (ExecutorOptions.KeepUploadedJob | ExecutorOptions.NoListUpload)) != ExecutorOptions.None)
                options = (options & ~ExecutorOptions.ALL_ACTIVE) | ExecutorOptions.Execute;
            else if ((options & ExecutorOptions.ALL_ACTIVE) == ExecutorOptions.None) options |= ExecutorOptions.ALL_ACTIVE;
            if (!options.HasFlag(ExecutorOptions.IgnoreMakeOnTheFlyPreview))
            {
                if (markOnTheFlyMode == MarkOnTheFlyMode.On) options |= ExecutorOptions.EnableMarkOnTheFly;
                if (markOnTheFlyMode == MarkOnTheFlyMode.Endless) options |= ExecutorOptions.EnableEndlessMarkOnTheFly;
            }
            return options;
        }

        /// <summary>
        /// What an element asks of the list pools: an element that can stream (a vector graphic on
        /// a scan controller, not in a single list) whose stages all run streams its content
        /// through every list of the profile's stream pool, set once each (two lists at least, so
        /// one is set while the other runs); any other element takes one list of the static pool.
        /// </summary>
        internal static JobElementAllocationInfo CreateAllocationInfo(ExecutorOptions options, IDictionary<int, PoolType> listPoolMap, bool canStream)
        {
            const ExecutorOptions listStages = ExecutorOptions.Prepare | ExecutorOptions.Set | ExecutorOptions.Execute;
            var streamLists = listPoolMap.Count(x => x.Value == PoolType.Stream);
            var stream = canStream && streamLists > 1 && (options & listStages) == listStages;
            return new JobElementAllocationInfo
            {
                ReqLists = stream ? streamLists : 1,
                ReqPoolType = stream ? PoolType.Stream : PoolType.Static,
                RepeatMode = stream ? RepeatMode.SetOnce : RepeatMode.Trigger,
                ExecutorOptions = stream ? options | ExecutorOptions.Stream : options
            };
        }

        public void Run()
        {
            var rootProcessingHolder = new ProcessingHolder
            {
                JobElementHolder = _jobDefinition.InternalMasterJobElementHolder,
                Tag = string.Empty,
                ScanController = _scanController,
                IsEditable = true
            };

            try
            {
                var rootExecutor = CreateExecutor(null, null, rootProcessingHolder, new MarkableConfiguration());
                rootExecutor.Run();
                if (rootExecutor.Error != null) ExceptionDispatchInfo.Capture(rootExecutor.Error).Throw();
            }
            finally
            {
                foreach (var flow in _subscribedFlows) flow.ChildJobElementProcessingStarting -= OnChildJobElementProcessingStarting;
                foreach (var executor in _executors) executor.CleanUp();
            }
        }

        private void OnChildJobElementProcessingStarting(object sender, ChildJobElementProcessingStartingEventArgs e)
        {
            if (e.OwnerID != _ownerID) return;
            _cancellationToken.ThrowIfCancellationRequested();

            _executorMap.TryGetValue(e.ParentJobElement, out var parentExecutor);
            var childExecutor = CreateExecutor(parentExecutor, e.ParentJobElement, e.JobElement, e.ProcessMarkableConfiguration);
            if (childExecutor == null) return;

            // With LoopIterationSync the scan controllers wait for each other where the job's
            // statistics add their sync waits: before an automation, and where the iteration tag
            // or the parent of the elements changes.
            var jobElement = e.JobElement.JobElementHolder.JobElement;
            if (_loopIterationBarrier != null && !(jobElement is BaseFlowJobElement))
            {
                var syncPoint = (e.JobElement.Tag, e.JobElement.JobElementHolder.Parent);
                if (jobElement is BaseAutomationJobElement || syncPoint != _lastSyncPoint) _loopIterationBarrier.SignalAndWait(_cancellationToken);
                _lastSyncPoint = syncPoint;
            }

            childExecutor.Run();
            if (childExecutor.Error != null) ExceptionDispatchInfo.Capture(childExecutor.Error).Throw();
        }

        private BaseJobElementExecutor CreateExecutor(BaseJobElementExecutor parentExecutor, ProcessingHolder parentProcessingHolder, ProcessingHolder processingHolder, MarkableConfiguration processMarkableConfiguration)
        {
            var jobElement = processingHolder.JobElementHolder.JobElement;
            if (parentExecutor != null && !IsSelected(jobElement)) return null;

            var executorType = GetExecutorType(jobElement);
            if (executorType == null) return null;

            processingHolder.ScanController ??= _scanController;
            // The elements read and write their variables in the job's scope.
            jobElement.VariableScopeName = _variableScopeName;
            var executor = _jobElementExecutorFactory(executorType);
            executor.JobExecutorProfile = _profile;
            executor.JobDefinition = _jobDefinition;
            executor.CancellationToken = _cancellationToken;
            executor.OwnerID = _ownerID;
            executor.ListToJobElementMap = _listToJobElementMap;
            executor.ListPools = _listPools;
            executor.ScanControllerTieBreaker = _scanControllerTieBreaker;
            _prepareExecutor(executor);

            var allocationInfo = CreateAllocationInfo(ResolveExecutorOptions(_profile.ExecutorOptions, _jobDefinition.MarkOnTheFlyMode), _profile.ListPoolMap,
                // Streaming counts its passes (endless ones stay on the card's list).
                jobElement is BaseMarkableVectorGraphic vectorGraphic && vectorGraphic.ExecutionSequences.All(x => x.Executions > 0) && !_profile.IsSingleList && !_profile.IgnoreScanController);
            executor.SetParameters(new JobElementExecutorParametersHolder
            {
                ParentProcessingHolder = parentProcessingHolder,
                ProcessingHolder = processingHolder,
                ProcessMarkableConfiguration = processMarkableConfiguration,
                TopPenSet = new PenSet().CopyFrom(_jobDefinition.PenSet).MergeFrom(_jobDefinition.StoredPenSet),
                ScanController = _scanController,
                ParentAllocationInfo = parentExecutor?.AllocationInfo,
                AllocationInfo = allocationInfo,
                Executions = (jobElement as BaseMarkableJobElement)?.ExecutionSequences.Sum(x => x.Executions) ?? 1,
                WorkspaceConfiguration = _workspaceConfiguration,
                DisableLog = _profile.DisableLog
            });
            if (executor is MarkOnTheFlyJobElementExecutor motfExecutor) motfExecutor.MarkOnTheFlyMinSegmentWidth = _jobDefinition.MarkOnTheFlyMinSegmentWidth;
            if (executor is BaseMarkableJobElementExecutor markableExecutor) markableExecutor.MarkOnTheFlyMinSegmentWidth = _jobDefinition.MarkOnTheFlyMinSegmentWidth;

            _executorMap.Remove(processingHolder);
            _executorMap.Add(processingHolder, executor);
            _executors.Add(executor);
            if (jobElement is BaseFlowJobElement flow && _subscribedFlows.Add(flow)) flow.ChildJobElementProcessingStarting += OnChildJobElementProcessingStarting;
            (parentExecutor as BaseFlowJobElementExecutor)?.RegisterChildExecutor(executor);

            return executor;
        }

        /// <summary>
        /// Applies the profile's type and element filters; flows are always taken, so that the
        /// elements inside them can still be selected.
        /// </summary>
        private bool IsSelected(BaseJobElement jobElement)
        {
            var isFlow = jobElement is BaseFlowJobElement;
            var typeMatches = _profile.Filters.Any(x => x.IsInstanceOfType(jobElement));
            if (_profile.FilterType == ListType.White && !typeMatches && !isFlow) return false;
            if (_profile.FilterType == ListType.Black && typeMatches) return false;
            // The run's own job settings are no element of the job, which the element filters
            // pick from.
            if (jobElement is JobSettingsAutomation) return true;

            var elementMatches = _profile.JobElementFilters.Contains(jobElement);
            if (_profile.JobElementFilterType == ListType.White && !elementMatches && !isFlow) return false;
            if (_profile.JobElementFilterType == ListType.Black && elementMatches) return false;
            return true;
        }

        /// <summary>
        /// The element executor that runs a kind of job element; null for elements nothing runs.
        /// </summary>
        internal Type GetExecutorType(BaseJobElement jobElement)
        {
            switch (jobElement)
            {
                case BaseFlowJobElement _: return typeof(FlowJobElementExecutor);
                case BaseMarkOnTheFlyJobElement _: return typeof(MarkOnTheFlyJobElementExecutor);
                case BaseMultiCrossSectionVectorGraphic _: return typeof(SolidJobElementExecutor);
                case BaseMarkableVectorGraphic _: return typeof(VectorGraphicJobElementExecutor);
                case BaseMarkableBitmapGraphic _: return typeof(BitmapGraphicsJobElementExecutor);
                case BaseDialogAutomation _: return typeof(DialogAutomationJobElementExecutor);
                case BaseAutomationJobElement _: return _profile.IsSingleList ? typeof(AutomationJobElementExecutor) : typeof(OnHostAutomationJobElementExecutor);
                default: return null;
            }
        }
    }
}
