using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Marker.VectorGraphicElement;
using slf4net;

namespace OBNELIN.Marker.Job.Executor.JobElementExecutor
{
    /// <summary>
    /// Runs one processing holder (a job element in one iteration on one scan controller) through
    /// the stages of a run: rebuild, list acquisition, preparation, setting and execution. Each
    /// stage it passes sets its reset event, so a parent flow executor can wait for it, and is
    /// reported to the profile's ProcessingStageFinishedHandler.
    /// </summary>
    public abstract class BaseJobElementExecutor
    {
        private static int _lastExecutorId;

        private readonly IDictionary<WaitType, ManualResetEventSlim> _resetEvents;
        private readonly HashSet<WaitType> _reportedStages = new HashSet<WaitType>();
        private readonly Stopwatch _acquireTimeStopWatch = new Stopwatch();

        protected BaseJobElementExecutor()
        {
            ExecutorId = Interlocked.Increment(ref _lastExecutorId);
            _resetEvents = new[] { WaitType.ExecutorAcquired, WaitType.ContentDone, WaitType.ListAcquired, WaitType.ExecutionAppended, WaitType.ExecutionStarted, WaitType.ExecutionFinished }
                .ToDictionary(x => x, _ => new ManualResetEventSlim(false));

            InjectDependencies();
        }

        private void InjectDependencies()
        {
            Logger = InstanceResolver.Create<ILogger>();
            JobElementManager = InstanceResolver.Create<IJobElementManager>();
            PluginTypeMap = InstanceResolver.Create<IDictionary<Type, IDictionary<Type, Metadata>>>();
            DeviceCoordinator = InstanceResolver.Create<DeviceCoordinator>();
            JobsValidator = InstanceResolver.Create<JobsValidator>();
        }

        #region Parameters of the run

        protected internal int ExecutorId { get; }

        protected internal ILogger Logger { get; private set; }

        protected internal IJobElementManager JobElementManager { get; private set; }

        protected internal IDictionary<Type, IDictionary<Type, Metadata>> PluginTypeMap { get; private set; }

        protected internal DeviceCoordinator DeviceCoordinator { get; private set; }

        internal JobsValidator JobsValidator { get; private set; }

        /// <summary>
        /// Shared by all executors of a run: picks the controller that marks an element that
        /// several fields hold.
        /// </summary>
        protected internal ScanControllerTieBreaker ScanControllerTieBreaker { get; internal set; }

        protected internal JobDefinition JobDefinition { get; internal set; }

        protected internal ProcessingHolder ParentProcessingHolder { get; private set; }

        protected internal ProcessingHolder ProcessingHolder { get; private set; }

        protected internal BaseJobElement JobElement => ProcessingHolder.JobElementHolder.JobElement;

        protected internal MarkableConfiguration ProcessMarkableConfiguration { get; private set; }

        protected internal MarkableConfiguration ResolvedMarkableConfiguration { get; private set; }

        protected internal PenSet TopPenSet { get; private set; }

        protected internal BaseScanController ScanController { get; private set; }

        internal JobElementAllocationInfo ParentAllocationInfo { get; private set; }

        internal JobElementAllocationInfo AllocationInfo { get; private set; }

        /// <summary>
        /// The list pools of the scan controller this executor runs on, shared by all executors of
        /// the run on that controller.
        /// </summary>
        internal IDictionary<PoolType, ListPool> ListPools { get; set; }

        protected internal int Executions { get; private set; }

        protected internal WorkspaceConfiguration WorkspaceConfiguration { get; private set; }

        protected internal BaseJobExecutorProfile JobExecutorProfile { get; internal set; }

        protected internal CancellationToken CancellationToken { get; internal set; }

        /// <summary>
        /// The run this executor belongs to; flows raise their child events with it.
        /// </summary>
        protected internal Guid OwnerID { get; internal set; }

        protected internal bool IsSingleList => JobExecutorProfile.IsSingleList;

        /// <summary>
        /// A part of its parent's single list on the card: its run starts and ends when the card runs that
        /// part, which the executing flow reports (ReportStage).
        /// </summary>
        internal bool IsCardPart => IsSingleList && ParentAllocationInfo != null && PreparedLists.Any();

        protected internal bool IsIgnored => ProcessingHolder.IsIgnored;

        /// <summary>
        /// In single list mode the list this element is prepared into: its parent's (sub) master
        /// list; null for the root and in every other mode.
        /// </summary>
        protected internal Guid? ParentListGuid =>
            IsSingleList && ParentAllocationInfo != null && ParentAllocationInfo.MasterId != Guid.Empty ? ParentAllocationInfo.MasterId : (Guid?)null;

        protected internal Action<BaseJobElement> JobElementSetListCalledDelegate { get; internal set; }

        protected internal Action<BaseJobElement> JobElementExecuteListCalledDelegate { get; internal set; }

        protected internal Action CancelExecutionDelegate { get; internal set; }

        /// <summary>
        /// The lists this executor prepared, in preparation order.
        /// </summary>
        protected internal IList<Guid> PreparedLists { get; } = new List<Guid>();

        /// <summary>
        /// The lists this executor ran and waits for.
        /// </summary>
        protected internal IList<Guid> ListGuids { get; } = new List<Guid>();

        /// <summary>
        /// Shared by all executors of a run: which processing holder a list belongs to.
        /// </summary>
        protected internal IDictionary<Guid, ProcessingHolder> ListToJobElementMap { get; internal set; } = new ConcurrentDictionary<Guid, ProcessingHolder>();

        protected internal Stopwatch BuildTimeStopWatch { get; } = new Stopwatch();
        protected internal Stopwatch PrepareTimeStopWatch { get; } = new Stopwatch();
        protected internal Stopwatch SetTimeStopWatch { get; } = new Stopwatch();
        protected internal Stopwatch ExecutionTimeStopWatch { get; } = new Stopwatch();

        /// <summary>
        /// The first error of this executor's run; the job executor rethrows it.
        /// </summary>
        internal Exception Error { get; private set; }

        internal void SetParameters(JobElementExecutorParametersHolder parameters)
        {
            ParentProcessingHolder = parameters.ParentProcessingHolder;
            ProcessingHolder = parameters.ProcessingHolder;
            ProcessMarkableConfiguration = parameters.ProcessMarkableConfiguration;
            TopPenSet = parameters.TopPenSet;
            ScanController = parameters.ScanController;
            ParentAllocationInfo = parameters.ParentAllocationInfo;
            AllocationInfo = parameters.AllocationInfo;
            Executions = parameters.Executions;
            WorkspaceConfiguration = parameters.WorkspaceConfiguration;
            if (parameters.DisableLog) Logger = null;
        }

        #endregion

        #region Stages

        /// <summary>
        /// Runs all stages; whatever happens, every stage event is set at the end so that no parent
        /// waits for ever.
        /// </summary>
        internal void Run()
        {
            try
            {
                if (AllocationInfo.ExecutorOptions.HasFlag(ExecutorOptions.Stream)) RunStream();
                else RunNormal();
            }
            catch (Exception exception)
            {
                Error = exception;
                Logger?.Error($"JobElementID={JobElement.JobElementID} Executor={ExecutorId}: {exception.Message}");
            }
            finally
            {
                foreach (var resetEvent in _resetEvents.Values) resetEvent.Set();
            }
        }

        /// <summary>
        /// Stages of an element that is not streamed: rebuild, then (unless the element is part of
        /// its parent's single list) acquire lists, prepare, set and execute.
        /// </summary>
        protected virtual void RunNormal()
        {
            var options = AllocationInfo.ExecutorOptions;
            WakeupExecutorsWaitingFor(WaitType.ExecutorAcquired);

            if (options.HasFlag(ExecutorOptions.Rebuild)) Rebuild();
            WakeupExecutorsWaitingFor(WaitType.ContentDone);

            var ownLists = !IsSingleList || ParentAllocationInfo == null;
            if (!IsIgnored && ScanController != null && !JobExecutorProfile.IgnoreScanController)
            {
                if (options.HasFlag(ExecutorOptions.Prepare)) PrepareLists();
                if (ownLists && options.HasFlag(ExecutorOptions.Set) && PreparedLists.Any()) AcquireLists();
                WakeupExecutorsWaitingFor(WaitType.ListAcquired);

                if (ownLists && options.HasFlag(ExecutorOptions.Set) && AllocationInfo.ListIDs.Any()) SetLists();
                WakeupExecutorsWaitingFor(WaitType.ExecutionAppended);

                // An element runs its lists; one that prepared none and marks nothing (an
                // automation on the host) runs without any.
                var runsOnHost = !PreparedLists.Any() && !(JobElement is BaseMarkableJobElement);
                if (ownLists && options.HasFlag(ExecutorOptions.Execute) && (AllocationInfo.ListIDs.Any() || runsOnHost))
                {
                    Execute();
                    WaitExecution();
                }
            }

            WakeupExecutorsWaitingFor(WaitType.ExecutionFinished);
        }

        /// <summary>
        /// Stages of a streamed element: lists first, then the content, then the parts of the
        /// content streamed through those lists.
        /// </summary>
        protected virtual void RunStream()
        {
            WakeupExecutorsWaitingFor(WaitType.ExecutorAcquired);
            if (AllocationInfo.ExecutorOptions.HasFlag(ExecutorOptions.Set)) AcquireLists();
            WakeupExecutorsWaitingFor(WaitType.ListAcquired);
            if (AllocationInfo.ExecutorOptions.HasFlag(ExecutorOptions.Rebuild)) Rebuild();
            WakeupExecutorsWaitingFor(WaitType.ContentDone);
            // An element that marks nothing here (ignored, or left to its split parts) gives its lists back at once.
            if (!IsIgnored && ScanController != null && AllocationInfo.ListIDs.Any() && AllocationInfo.ExecutorOptions.HasFlag(ExecutorOptions.Stream))
            {
                RunStreamLists();
                WaitExecution();
            }
            else ReleaseLists();
            WakeupExecutorsWaitingFor(WaitType.ExecutionAppended);
            WaitExecutionStart();
            WakeupExecutorsWaitingFor(WaitType.ExecutionFinished);
        }

        protected void Rebuild()
        {
            if (VerifyAbortState("rebuild")) return;
            Logger?.Trace($"JobElementID={JobElement.JobElementID} Executor={ExecutorId}: rebuilding");
            DoRebuild();

            // A dry run registers each markable element it built for the job validation.
            if (JobExecutorProfile.PrepareJobValidation && JobDefinition != null && JobElement is BaseMarkableJobElement)
                JobsValidator?.AddJobElementHolder(JobDefinition, ProcessingHolder.JobElementHolder, ResolveMarkableConfiguration(), ProcessingHolder.Tag, ProcessingHolder.TileItem);
        }

        protected void PrepareLists()
        {
            if (VerifyAbortState("prepare")) return;
            PrepareTimeStopWatch.Start();
            var listGuid = DoPrepareLists();
            PrepareTimeStopWatch.Stop();
            if (listGuid == Guid.Empty || PreparedLists.Contains(listGuid)) return;
            PreparedLists.Add(listGuid);
            ListToJobElementMap[listGuid] = ProcessingHolder;
        }

        /// <summary>
        /// Takes the lists this element needs from the pool of its pool type, waiting until
        /// enough of them are free.
        /// </summary>
        protected void AcquireLists()
        {
            if (AllocationInfo.ListIDs.Any() || ListPools == null) return;
            if (!ListPools.TryGetValue(AllocationInfo.ReqPoolType, out var pool) || pool.Count == 0)
                ListPools.TryGetValue(PoolType.Static, out pool);
            if (pool == null || pool.Count == 0) throw new ApplicationException($"No list pool of type '{AllocationInfo.ReqPoolType}' is configured in the job executor profile.");

            _acquireTimeStopWatch.Start();
            var required = Math.Max(1, Math.Min(AllocationInfo.ReqLists, pool.Count));
            lock (pool)
            {
                while (true)
                {
                    var listIDs = pool.Acquire(required);
                    if (listIDs.Any())
                    {
                        AllocationInfo.ListIDs = listIDs;
                        break;
                    }
                    CancellationToken.ThrowIfCancellationRequested();
                    Monitor.Wait(pool, 100);
                }
            }
            _acquireTimeStopWatch.Stop();
            AllocationInfo.ExecutorID = ExecutorId;
            Logger?.Trace($"JobElementID={JobElement.JobElementID} Executor={ExecutorId}: acquired lists {string.Join(",", AllocationInfo.ListIDs)}");
        }

        /// <summary>
        /// Gives this element's lists back to their pool.
        /// </summary>
        protected void ReleaseLists()
        {
            if (!AllocationInfo.ListIDs.Any() || ListPools == null) return;
            foreach (var pool in ListPools.Values)
            {
                lock (pool)
                {
                    var own = AllocationInfo.ListIDs.Where(x => pool.GetAllIDs().Contains(x) && !pool.GetFreeIDs().Contains(x)).ToList();
                    if (!own.Any()) continue;
                    pool.Release(own);
                    Monitor.PulseAll(pool);
                }
            }
            AllocationInfo.ListIDs = new List<int>();
        }

        /// <summary>
        /// Sets each prepared list on one of the acquired list ids, round robin.
        /// </summary>
        protected void SetLists()
        {
            SetTimeStopWatch.Start();
            for (var index = 0; index < PreparedLists.Count; index++)
            {
                if (VerifyAbortState("set")) break;
                var listID = AllocationInfo.ListIDs[index % AllocationInfo.ListIDs.Count];
                ScanController.SetList(PreparedLists[index], listID, false, false);
                JobElementSetListCalledDelegate?.Invoke(JobElement);
            }
            SetTimeStopWatch.Stop();
        }

        protected void Execute()
        {
            if (VerifyAbortState("execute")) return;
            WakeupExecutorsWaitingFor(WaitType.ExecutionStarted);
            ExecutionTimeStopWatch.Start();
            DoExecute();
        }

        /// <summary>
        /// Waits until every list of this element has run, then gives its list ids back.
        /// </summary>
        protected void WaitExecution()
        {
            try
            {
                foreach (var listGuid in PreparedLists.Concat(ListGuids).Distinct().ToList())
                {
                    if (VerifyAbortState("wait")) break;
                    ScanController?.WaitExecution(listGuid, CancellationToken);
                }
            }
            finally
            {
                ExecutionTimeStopWatch.Stop();
                ReleaseLists();
            }
        }

        /// <summary>
        /// Reports the start of the execution when the stages ran without the Execute step (a
        /// streamed element starts its lists itself).
        /// </summary>
        protected void WaitExecutionStart()
        {
            if (!_resetEvents[WaitType.ExecutionStarted].IsSet) WakeupExecutorsWaitingFor(WaitType.ExecutionStarted);
        }

        protected void RunStreamLists()
        {
            if (VerifyAbortState("run stream")) return;
            WakeupExecutorsWaitingFor(WaitType.ExecutionStarted);
            ExecutionTimeStopWatch.Start();
            DoRunStreamLists();
        }

        internal void CleanUp()
        {
            DoCleanUp();
            foreach (var resetEvent in _resetEvents.Values) resetEvent.Dispose();
        }

        #endregion

        #region Coordination

        /// <summary>
        /// The event that is set once this executor passed the given stage.
        /// </summary>
        protected internal ManualResetEventSlim GetResetEvent(WaitType waitType) => _resetEvents[waitType];

        /// <summary>
        /// Marks the stage as passed: wakes the executors waiting for it and reports it.
        /// </summary>
        protected internal void WakeupExecutorsWaitingFor(WaitType waitType)
        {
            var resetEvent = _resetEvents[waitType];
            if (resetEvent.IsSet) return;
            resetEvent.Set();
            if (!(IsCardPart && waitType is WaitType.ExecutionStarted or WaitType.ExecutionFinished)) ReportStage(waitType);
        }

        /// <summary>
        /// Reports a stage to the profile's handler, once a run.
        /// </summary>
        internal void ReportStage(WaitType waitType)
        {
            lock (_reportedStages)
                if (!_reportedStages.Add(waitType)) return;
            if (JobExecutorProfile.ExecutorOptions.HasFlag(ExecutorOptions.NoEvents)) return;
            JobExecutorProfile.ProcessingStageFinishedHandler?.Invoke(this, new ProcessingStageFinishedEventArgs
            {
                WaitType = waitType,
                ParentJobElement = ParentProcessingHolder,
                JobElement = ProcessingHolder,
                ProcessMarkableConfiguration = ProcessMarkableConfiguration,
                IgnoreScanController = JobExecutorProfile.IgnoreScanController
            });
        }

        /// <summary>
        /// True when the run was cancelled or the element's parent flow was aborted; the stage
        /// named is then skipped.
        /// </summary>
        protected internal bool VerifyAbortState(string stage)
        {
            var aborted = CancellationToken.IsCancellationRequested ||
                          (ParentProcessingHolder?.JobElementHolder.JobElement as BaseFlowJobElement)?.IsAborted == true;
            if (aborted) Logger?.Debug($"JobElementID={JobElement.JobElementID} Executor={ExecutorId}: aborted before {stage}");
            return aborted;
        }

        #endregion

        #region Resolution

        /// <summary>
        /// The configuration this element is marked with: the process, holder and element model
        /// matrices in that order, and the element's profile with the pens resolved from the job
        /// down to the element, each pen completed by the default pen. The result is kept;
        /// forceUpdate computes it again.
        /// </summary>
        protected internal MarkableConfiguration ResolveMarkableConfiguration(bool forceUpdate = false)
        {
            if (ResolvedMarkableConfiguration != null && !forceUpdate) return ResolvedMarkableConfiguration;

            var jobElementHolder = ProcessingHolder.JobElementHolder;
            var elementConfiguration = (JobElement as ITransformable)?.MarkableConfiguration;
            var sourceProfile = elementConfiguration?.MarkerProfile ?? jobElementHolder.MarkableConfiguration.MarkerProfile;

            var resolved = new MarkableConfiguration();
            var profile = (GenericMarkerProfile)Activator.CreateInstance(sourceProfile?.GetType() ?? typeof(GenericMarkerProfile));
            if (sourceProfile != null) profile.CopyFrom(sourceProfile);
            profile.PenSet = jobElementHolder.ResolvePenSet(TopPenSet ?? new PenSet()).InheritFromDefault();
            resolved.MarkerProfile = profile;

            var modelMatrix = (ProcessMarkableConfiguration?.ModelMatrix ?? dmat4.Identity) * jobElementHolder.MarkableConfiguration.ModelMatrix;
            if (elementConfiguration != null) modelMatrix *= elementConfiguration.ModelMatrix;
            resolved.ModelMatrix = modelMatrix;
            resolved.IsDirty = (ProcessMarkableConfiguration?.IsDirty ?? false) || jobElementHolder.MarkableConfiguration.IsDirty || (elementConfiguration?.IsDirty ?? false);

            ResolvedMarkableConfiguration = resolved;
            return resolved;
        }

        /// <summary>
        /// The I/O condition this element runs under: the holder's when it uses one, otherwise the
        /// element's. A copy, so the caller may switch it off.
        /// </summary>
        protected internal IOPortCondition ResolveIOPortCondition()
        {
            var holderCondition = ProcessingHolder.JobElementHolder.Condition;
            var source = holderCondition != null && holderCondition.UseCondition ? holderCondition : JobElement.Condition;
            var condition = new IOPortCondition();
            if (source != null) condition.CopyFrom(source);
            return condition;
        }

        #endregion

        #region Statistics

        protected internal virtual long BuildTime() => BuildTimeStopWatch.ElapsedMilliseconds;
        protected internal virtual long AcquireTime() => _acquireTimeStopWatch.ElapsedMilliseconds;
        protected internal virtual long PrepareTime() => PrepareTimeStopWatch.ElapsedMilliseconds;
        protected internal virtual long SetTime() => SetTimeStopWatch.ElapsedMilliseconds;
        protected internal virtual long ExecutionTime() => ExecutionTimeStopWatch.ElapsedMilliseconds;

        #endregion

        #region Element specific steps

        protected abstract void DoRebuild();

        /// <summary>
        /// Prepares the element's list (or the given part of it) and returns its id, or
        /// Guid.Empty when nothing was prepared.
        /// </summary>
        protected abstract Guid DoPrepareLists(int itemOffset = 0, int itemCount = int.MaxValue);

        protected abstract void DoExecute();

        protected virtual void DoRunStreamLists() { }

        protected virtual void DoCleanUp() { }

        /// <summary>
        /// The element's bounding box under the given transformation and the resolved
        /// configuration; null for elements without geometry.
        /// </summary>
        protected internal abstract Cuboid GetBoundingBox(dmat4 transformation);

        #endregion
    }
}
