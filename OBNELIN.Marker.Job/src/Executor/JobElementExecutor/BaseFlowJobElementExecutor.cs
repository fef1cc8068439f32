/*
 * Coordinates a flow job element with the executors below it, so that a tree of executors moves
 * through the stages together: executor acquired, content done, list acquired, execution appended
 * and execution finished. For each stage the flow waits on every registered child's reset event in
 * list order, does its own work, then wakes the executors waiting on it, so a parent sees a stage
 * only once the whole subtree has passed it. During the content stage it unions the children's
 * bounding boxes and, for a single output master, copies child paths and layers into one renderer.
 * A flow that owns a single list acquires, sets and runs it on the scan controller, and reports
 * its card parts' stages from the controller's events. The child list is shared with other threads
 * and guarded by a lock, and the timing of removed children is folded into this executor's totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.JobElement.Plugin;
using OBNELIN.Marker.VectorGraphicElement;

namespace OBNELIN.Marker.Job.Executor.JobElementExecutor
{
    internal abstract class BaseFlowJobElementExecutor : BaseJobElementExecutor
    {
        /// <summary>
        /// Guards _childExecutors; CleanUpChildExecutors also takes this lock on nested flow
        /// executors while walking the tree.
        /// </summary>
        private readonly object _childExecutorsLock;

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate while other threads
        /// register or remove children; each read allocates a new list.
        /// </summary>
        internal IReadOnlyList<BaseJobElementExecutor> ChildExecutors
        {
            get
            {
                lock (_childExecutorsLock)
                {
                    return _childExecutors.ToList();
                }
            }
        }

        /// <summary>
        /// These report the accumulated fields rather than the base values; the fields grow when
        /// children are removed (UpdateStatTimes) and when RunNormal adds the base set and
        /// execution times.
        /// </summary>
        protected internal override long BuildTime() => _buildTime;
        protected internal override long AcquireTime() => _acquireTime;
        protected internal override long PrepareTime() => _prepareTime;
        protected internal override long SetTime() => _setTime;
        protected internal override long ExecutionTime() => _executionTime;

        protected BaseFlowJobElementExecutor()
        {
            _childExecutorsLock = new object();
        }

        /// <summary>
        /// A flow has no list content of its own to prepare, so it returns Guid.Empty whatever
        /// offset and count are passed.
        /// </summary>
        protected override Guid DoPrepareLists(int itemOffset = 0, int itemCount = int.MaxValue) => Guid.Empty;

        /// <summary>
        /// Does nothing unless this flow runs as a single list; the list then contains its
        /// children's parts.
        /// </summary>
        protected override void DoExecute()
        {
            if (IsSingleList)
            {
                // Runs the list this flow set; without a Set stage (a job kept on the card) the
                // profile's first static or virtual list.
                var pool = AllocationInfo.ListIDs.DefaultIfEmpty(JobExecutorProfile.ListPoolMap.FirstOrDefault(x => x.Value != PoolType.Stream).Key).First();
                // Assigned only if ExecuteList returns, so the wait and ListGuids.Add below are
                // reached only for a started list.
                Guid listGuid;
                // The card reports the parts of the list it runs under their list guids.
                EventHandler<(int, Guid)> started = (_, e) => ReportCardPart(e.Item2, WaitType.ExecutionStarted);
                // Kept in locals so the very same delegate instances can be unsubscribed in the
                // outer finally.
                EventHandler<(int, Guid)> finished = (_, e) => ReportCardPart(e.Item2, WaitType.ExecutionFinished);
                // Subscribed before ExecuteList so events raised as soon as the list starts are
                // not missed.
                ScanController.ExecutionStarted += started;
                ScanController.ExecutionFinished += finished;
                try
                {
                    try
                    {
                        // The returned guid identifies this run and is the one waited on below.
                        listGuid = ScanController.ExecuteList(pool, true, CancellationToken);
                    }
                    finally
                    {
                        // Raised in a finally so listeners learn that ExecuteList was called even
                        // when it throws.
                        JobElementExecuteListCalledDelegate?.Invoke(JobElement);
                    }
                    // Blocks until the list has run or the token is cancelled; cancellation skips
                    // ListGuids.Add.
                    ScanController.WaitExecution(listGuid, CancellationToken);

                    ListGuids.Add(listGuid);
                }
                finally
                {
                    // Unsubscribing here stops later executions on ScanController from calling
                    // back into this executor, whether the run succeeded or threw.
                    ScanController.ExecutionStarted -= started;
                    ScanController.ExecutionFinished -= finished;
                    // Parts that were not reported on their own (the emulator reports the whole list) end with it.
                    foreach (var part in CardParts())
                    {
                        // Every card part gets both stages here, whether or not the controller
                        // events already reached it, so waiters on the parts are released even on
                        // failure.
                        part.ReportStage(WaitType.ExecutionStarted);
                        part.ReportStage(WaitType.ExecutionFinished);
                    }
                }
            }
        }

        /// <summary>
        /// The executors below this flow whose lists are parts of its single list.
        /// </summary>
        private IEnumerable<BaseJobElementExecutor> CardParts() =>
            ChildExecutors.SelectMany(x => (x as BaseFlowJobElementExecutor)?.CardParts().Prepend(x) ?? new[] { x }).Where(x => x.IsCardPart);

        /// <summary>
        /// Looks up the holder for the reported list guid; an unknown guid is ignored, and only the
        /// first card part with that holder receives the stage.
        /// </summary>
        private void ReportCardPart(Guid listGuid, WaitType waitType)
        {
            if (ListToJobElementMap.TryGetValue(listGuid, out var processingHolder))
                CardParts().FirstOrDefault(x => x.ProcessingHolder == processingHolder)?.ReportStage(waitType);
        }

        /// <summary>
        /// Runs the stage pipeline: for each stage every non-null child is awaited in list order,
        /// then this executor's own waiters are woken. A null child is logged and skipped, so it
        /// never blocks a stage. Cancellation of CancellationToken ends any of the waits.
        /// </summary>
        protected override void RunNormal()
        {
            var id = ProcessingHolder.JobElementHolder.JobElement.JobElementID;
            // Rebuilds this flow only when the allocation asks for it.
            if (AllocationInfo.ExecutorOptions.HasFlag(ExecutorOptions.Rebuild)) Rebuild();

            // The cast requires the element to be a BaseLoopFlow; any other type throws here
            // before any stage runs.
            var flowJobElement = (BaseLoopFlow)ProcessingHolder.JobElementHolder.JobElement;
            // initialBoundingBox collects the boxes the children compute under this flow's inverse
            // model matrix; boundingBox collects the children's processed boxes. Both stay null if
            // no child contributes one.
            Cuboid initialBoundingBox = null;
            Cuboid boundingBox = null;
            
            
            // AcquireExecutor
            foreach (var childExecutor in ChildExecutors)
            {
                if (childExecutor == null)
                {
                    Logger?.Error($"Child executor is null - 1.");
                    continue;
                }
                Logger?.Trace(
                    $"JobElementID={id} Executor={ExecutorId}: waiting child executor {childExecutor.ExecutorId} to acquire an executor");
                // Waiting in list order still ends only after all children are set; a slow first
                // child just delays checking the later ones.
                childExecutor.GetResetEvent(WaitType.ExecutorAcquired).Wait(CancellationToken);
                Logger?.Trace(
                    $"JobElementID={id} Executor={ExecutorId}: done waiting child executor {childExecutor.ExecutorId} to acquire an executor");
            }

            // Released only after every child has acquired its executor, so anything waiting on
            // this flow sees the whole subtree ready.
            WakeupExecutorsWaitingFor(WaitType.ExecutorAcquired);

            // The flow's combined transform: process, holder and element matrices multiplied in
            // that order; its inverse is passed to each child's GetBoundingBox.
            var modelMatrix = ProcessMarkableConfiguration.ModelMatrix *
                              ProcessingHolder.JobElementHolder.MarkableConfiguration.ModelMatrix *
                              ((IMarkableJobElement)JobElement).MarkableConfiguration.ModelMatrix;
            var boundingBoxInverseModelMatrix = modelMatrix.Inverse;
            
        
            // Rebuild
            foreach (var childExecutor in ChildExecutors)
            {
                if (childExecutor == null)
                {
                    Logger?.Error($"Child executor is null - 2.");
                    continue;
                }
                Logger?.Trace($"JobElementID={id} Executor={ExecutorId}: waiting child executor {childExecutor.ExecutorId} to rebuild");
                // After this loop every child's processed bounding box and output content are
                // final, which the loop below reads.
                childExecutor.GetResetEvent(WaitType.ContentDone).Wait(CancellationToken);
                Logger?.Trace($"JobElementID={id} Executor={ExecutorId}: done waiting child executor {childExecutor.ExecutorId} to rebuild");
            }
            
            // rendererJobElement is dereferenced only inside the SingleOutputMaster branch below.
            var renderer = ProcessingHolder.SingleOutputContent;
            var rendererJobElement = (GenericVectorGraphicJobElement)renderer?.JobElement;
            foreach (var childExecutor in ChildExecutors)
            {
                if (childExecutor == null)
                {
                    Logger?.Error($"Child executor is null - 3.");
                    continue;
                }
                var childProcessingHolder = childExecutor.ProcessingHolder;
                var holder = childProcessingHolder.JobElementHolder;
                
                // Markable children add to both boxes and, when this flow has a single output
                // master, have their geometry copied into the renderer.
                if (holder.JobElement is IMarkableJobElement)
                {
                    var childBoundingBox = childProcessingHolder.BoundingBox;
                    if (childBoundingBox != null)
                        boundingBox = boundingBox == null ? childBoundingBox : boundingBox.UnionWith(childBoundingBox);
                    
                    var childInitialBoundingBox = childExecutor.GetBoundingBox(boundingBoxInverseModelMatrix);
                    if (childInitialBoundingBox != null)
                        initialBoundingBox =
                            initialBoundingBox == null
                                ? childInitialBoundingBox
                                : initialBoundingBox.UnionWith(childInitialBoundingBox);

                    if (ProcessingHolder.SingleOutputMaster != null)
                    {
                        if (holder.JobElement is BaseMarkableVectorGraphic childMarkableVectorGraphic)
                        {
                            // One new renderer layer per child vector graphic holds all of that
                            // child's paths.
                            var layer = rendererJobElement.VectorGraphicEngine.AddLayer();
                            // Inverse of this flow's combined matrix times the child's combined
                            // matrix: the child's transform relative to the flow, so its paths
                            // land in the renderer's space without applying the flow's transform
                            // twice.
                            var childModelMatrix = (ProcessMarkableConfiguration.ModelMatrix *
                                                    ProcessingHolder.JobElementHolder.MarkableConfiguration.
                                                        ModelMatrix *
                                                    flowJobElement.MarkableConfiguration.ModelMatrix).Inverse *
                                                   childExecutor.ProcessMarkableConfiguration.ModelMatrix *
                                                   childProcessingHolder.JobElementHolder.MarkableConfiguration
                                                       .ModelMatrix * childMarkableVectorGraphic
                                                       .MarkableConfiguration.ModelMatrix;

                            // Builds layer wrappers from the child's marker profile (marking mode,
                            // iteration level, alternation), giving each path its pen number and
                            // number of executions.
                            var layersWrappers = childMarkableVectorGraphic.VectorGraphicEngine.PrepareLayersWrappers(
                                childMarkableVectorGraphic.VectorGraphicEngine.Layers,
                                childMarkableVectorGraphic.MarkerProfile.MarkingMode,
                                childMarkableVectorGraphic.MarkerProfile.IterationLevel,
                                childMarkableVectorGraphic.MarkerProfile.IsAlternate, false,
                                JobExecutorProfile.IgnoreScanController);
                            
                            foreach (var vectorGraphicLayerWrapper in layersWrappers)
                            {
                                var pathWrappers = vectorGraphicLayerWrapper.GetFlattenedPaths();

                                foreach (var vectorGraphicPathWrapper in pathWrappers)
                                {
                                    // A path is appended once per execution: Executions of 3 gives
                                    // three copies, 0 gives none.
                                    for (var iteration = 0;
                                        iteration < vectorGraphicPathWrapper.Executions;
                                        iteration++)
                                    {
                                        // Cloning keeps the Transform below from changing the
                                        // child's own path.
                                        var tmpPath = JobElementManager.ClonePaths(new List<VectorGraphicPath>
                                                                                   {
                                                                                       vectorGraphicPathWrapper.Path
                                                                                   })
                                                                       .First();
                                        tmpPath.PenNumber = vectorGraphicPathWrapper.PenNumber;
                                        tmpPath.Transform(childModelMatrix);
                                        layer.AppendPath(tmpPath);
                                    }
                                }
                            }
                            // Skips the nested flow branch; a child is either a vector graphic or
                            // a flow here.
                            continue;
                        }
                        
                        // A nested flow has already merged its own subtree into its renderer, so
                        // its layers are moved over instead of its paths.
                        if (holder.JobElement is BaseFlowJobElement)
                        {
                            // Relies on the child flow having a single output content; a null one
                            // would throw here.
                            var childRenderer = (GenericVectorGraphicJobElement)childProcessingHolder.SingleOutputContent.JobElement;

                            var childModelMatrix = (ProcessMarkableConfiguration.ModelMatrix *
                                                    ProcessingHolder.JobElementHolder.MarkableConfiguration.
                                                        ModelMatrix *
                                                    flowJobElement.MarkableConfiguration.ModelMatrix).Inverse *
                                                   childExecutor.ProcessMarkableConfiguration.ModelMatrix *
                                                   childProcessingHolder.JobElementHolder.MarkableConfiguration
                                                       .ModelMatrix * childRenderer.MarkableConfiguration.ModelMatrix;
                            
                            var childLayers = childRenderer.VectorGraphicEngine.Layers;

                            for (var layerIndex = 0; layerIndex < childLayers.Count; layerIndex++)
                            {
                                var layer = childLayers[layerIndex];

                                // The child's layer objects are transformed and handed to
                                // InsertLayer without a clone here, unlike the path branch above.
                                layer.Transform(childModelMatrix);

                                // Inserting at the current count appends, so the children's layer
                                // order is kept.
                                rendererJobElement.VectorGraphicEngine.InsertLayer(
                                    rendererJobElement.VectorGraphicEngine.Layers.Count, layer);
                            }
                        }
                    }
                }
                else if (holder.JobElement is IMarkableConfigurationExecutor)
                {
                    var childBoundingBox = childProcessingHolder.BoundingBox;
                    if (childBoundingBox != null)
                        boundingBox = boundingBox == null ? childBoundingBox : boundingBox.UnionWith(childBoundingBox);
                    
                    var childInitialBoundingBox = childExecutor.GetBoundingBox(boundingBoxInverseModelMatrix);
                    if (childInitialBoundingBox != null)
                        initialBoundingBox =
                            initialBoundingBox == null
                                ? childInitialBoundingBox
                                : initialBoundingBox.UnionWith(childInitialBoundingBox);
                }
            }

            // Null when no child provided a bounding box.
            ProcessingHolder.BoundingBox = boundingBox;

            // Editable holders also get the untransformed box and the matrix that maps it to the
            // transformed one.
            if (ProcessingHolder.IsEditable)
            {
                ProcessingHolder.JobElementHolder.TransformedBoundingBox = boundingBox;
                ProcessingHolder.JobElementHolder.NonTransformedBoundingBox = initialBoundingBox;
                ProcessingHolder.JobElementHolder.BoundingBoxTransformMatrix = modelMatrix;
            }

            // Only the root flow marks its box processed here.
            if (ProcessingHolder.JobElementHolder.Parent == null)
                ProcessingHolder.BoundingBoxIsProcessed = true;

            if (ProcessingHolder.JobElementHolder.JobElement is BaseRenderableFlow renderableFlow)
            {
                // Runs after the box is final, so PostRebuild sees the union of all children.
                renderableFlow.PostRebuild(ParentProcessingHolder, ProcessingHolder, ProcessingHolder.BoundingBox);
            }

            // Signalled only after bounding boxes and the renderer are complete, so waiters never
            // read partial content.
            NotifyWaitTypeWaitingThreads(WaitType.ContentDone);
            // Clears dirty flags of direct child flows after the content stage, so a later rebuild
            // starts clean.
            ResetChildFlowJobElementDirtyFlag();

            // Set
            var noExecutorAssigned = flowJobElement != null && IsSingleList && ParentAllocationInfo == null;

            foreach (var childExecutor in ChildExecutors)
            {
                if (childExecutor == null)
                {
                    Logger?.Error($"Child executor is null - 4.");
                    continue;
                }
                Logger?.Trace($"JobElementID={id} Executor={ExecutorId}: waiting child executor {childExecutor.ExecutorId} to acquire list");
                childExecutor.GetResetEvent(WaitType.ListAcquired).Wait(CancellationToken);
                Logger?.Trace($"JobElementID={id} Executor={ExecutorId}: done waiting child executor {childExecutor.ExecutorId} to acquire list");
            }

            // Lists are acquired only after every child has acquired its own, and only when the
            // Set option is on.
            if (noExecutorAssigned && AllocationInfo.ExecutorOptions.HasFlag(ExecutorOptions.Set)) AcquireLists();

            WakeupExecutorsWaitingFor(WaitType.ListAcquired);

            foreach (var childExecutor in ChildExecutors)
            {
                if (childExecutor == null)
                {
                    Logger?.Error($"Child executor is null - 5.");
                    continue;
                }
                Logger?.Trace($"JobElementID={id} Executor={ExecutorId}: waiting child executor {childExecutor.ExecutorId} to queue execution");
                childExecutor.GetResetEvent(WaitType.ExecutionAppended).Wait(CancellationToken);
                Logger?.Trace($"JobElementID={id} Executor={ExecutorId}: done waiting child executor {childExecutor.ExecutorId} to queue execution");
            }

            // The owning flow sets its lists and, if asked, runs them and waits before releasing
            // ExecutionAppended, so its parent sees the append only after execution.
            if (noExecutorAssigned)
            {
                if (AllocationInfo.ExecutorOptions.HasFlag(ExecutorOptions.Set)) SetLists();

                if (AllocationInfo.ExecutorOptions.HasFlag(ExecutorOptions.Execute))
                {
                    Execute();
                    WaitExecution();
                }
            }

            // Adds this executor's own set time to the children's totals already folded in.
            _setTime += base.SetTime();

            WakeupExecutorsWaitingFor(WaitType.ExecutionAppended);

            // With the scan controller ignored, children's completion is not awaited, yet
            // ExecutionFinished is still released below.
            if (!JobExecutorProfile.IgnoreScanController)
            {
                foreach (var childExecutor in ChildExecutors)
                {
                    if (childExecutor == null)
                    {
                        Logger?.Error($"Child executor is null - 6.");
                        continue;
                    }
                    Logger?.Trace($"JobElementID={id} Executor={ExecutorId}: waiting child executor {childExecutor.ExecutorId} to finish execution");
                    childExecutor.GetResetEvent(WaitType.ExecutionFinished).Wait(CancellationToken);
                    Logger?.Trace($"JobElementID={id} Executor={ExecutorId}: done waiting child executor {childExecutor.ExecutorId} to finish execution");
                }
            }

            _executionTime += base.ExecutionTime();
            NotifyWaitTypeWaitingThreads(WaitType.ExecutionFinished);
        }

        /// <summary>
        /// Stream mode runs the same staged pipeline as normal mode.
        /// </summary>
        protected override void RunStream()
        {
            RunNormal();
        }

        /// <summary>
        /// Added under the lock; List.Add accepts the same executor twice.
        /// </summary>
        internal void RegisterChildExecutor(BaseJobElementExecutor childExecutor)
        {
            Logger?.Trace($"Register child executor #{childExecutor.ExecutorId} to executor #{ExecutorId}");
            lock (_childExecutorsLock)
            {
                _childExecutors.Add(childExecutor);
            }
        }

        /// <summary>
        /// Times are folded in before removal so totals survive the child; Remove drops only the
        /// first occurrence, and times are added even if the child is absent.
        /// </summary>
        internal void RemoveChildExecutor(BaseJobElementExecutor childExecutor)
        {
            Logger?.Trace($"Remove child executor #{childExecutor.ExecutorId} from executor #{ExecutorId}");
            lock (_childExecutorsLock)
            {
                UpdateStatTimes(childExecutor);
                _childExecutors.Remove(childExecutor);
            }
        }

        /// <summary>
        /// Takes no lock itself; callers here hold the relevant flow's lock while calling it.
        /// </summary>
        private void UpdateStatTimes(BaseJobElementExecutor childExecutor)
        {
            _buildTime += childExecutor.BuildTime();
            _prepareTime += childExecutor.PrepareTime();
            _acquireTime += childExecutor.AcquireTime();
            _setTime += childExecutor.SetTime();
            _executionTime += childExecutor.ExecutionTime();
        }
        
        /// <summary>
        /// Walks the tree below the given executor: marks its box processed, waits for each leaf
        /// child to pass all five stages, folds the child's times into its flow, recurses into
        /// nested flows and removes each child. Indices run backwards so RemoveAt does not shift
        /// entries still to be visited.
        /// </summary>
        private void CleanUpChildExecutors(BaseJobElementExecutor jobElementExecutor)
        {
            jobElementExecutor.ProcessingHolder.BoundingBoxIsProcessed = true;

            if (!(jobElementExecutor is BaseFlowJobElementExecutor flowJobElementExecutor)) return;
            
            lock (flowJobElementExecutor._childExecutorsLock)
            {
                for (var childExecutorIndex = flowJobElementExecutor._childExecutors.Count - 1;
                    childExecutorIndex >= 0;
                    childExecutorIndex--)
                {
                    var childExecutor = flowJobElementExecutor._childExecutors[childExecutorIndex];
                    // Only leaf children are awaited here; leaves under a nested flow are awaited
                    // when the recursion reaches them.
                    if (!(childExecutor is BaseFlowJobElementExecutor))
                    {
                        childExecutor.GetResetEvent(WaitType.ExecutorAcquired).Wait(CancellationToken);
                        childExecutor.GetResetEvent(WaitType.ContentDone).Wait(CancellationToken);
                        childExecutor.GetResetEvent(WaitType.ListAcquired).Wait(CancellationToken);
                        childExecutor.GetResetEvent(WaitType.ExecutionAppended).Wait(CancellationToken);
                        childExecutor.GetResetEvent(WaitType.ExecutionFinished).Wait(CancellationToken);
                    }

                    flowJobElementExecutor.UpdateStatTimes(childExecutor);
                    Logger?.Trace($"Removing child executor #{childExecutor.ExecutorId} from executor #{ExecutorId}");
                    if (childExecutor is BaseFlowJobElementExecutor childFlowJobElementExecutor)
                        childFlowJobElementExecutor.CleanUpChildExecutors(childExecutor);
                    flowJobElementExecutor._childExecutors.RemoveAt(childExecutorIndex);
                }
            }
        }

        /// <summary>
        /// Works on a snapshot so the lock is not held while flags are reset; only direct child
        /// flows are reset, and deeper ones reset their own children when their RunNormal calls
        /// this.
        /// </summary>
        internal void ResetChildFlowJobElementDirtyFlag()
        {
            List<BaseJobElementExecutor> childExecutors;
            lock (_childExecutorsLock)
            {
                childExecutors = _childExecutors.ToList();
            }

            foreach (var childExecutor in childExecutors)
            {
                if (childExecutor is not BaseFlowJobElementExecutor childFlowJobElementExecutor) continue;

                ResetDirtyFlag(childFlowJobElementExecutor);
            }

            // A master flow also resets its own flags.
            if (ProcessingHolder.JobElementHolder is JobMasterFlowJobElementHolder)
                ResetDirtyFlag(this);
        }

        /// <summary>
        /// Unions the boxes of markable children under the given transformation; nested flows
        /// recurse through this override. Returns null when no child yields a box, and
        /// configuration children are left out here, unlike in RunNormal.
        /// </summary>
        protected internal override Cuboid GetBoundingBox(GlmSharp.dmat4 transformation)
        {
            Cuboid boundingBox = null;

            List<BaseJobElementExecutor> childExecutors;
            lock (_childExecutorsLock)
            {
                childExecutors = _childExecutors.ToList();
            }

            foreach (var childExecutor in childExecutors)
            {
                if (childExecutor.JobElement is not IMarkableJobElement) continue;

                var childBoundingBox = childExecutor.GetBoundingBox(transformation);

                if (childBoundingBox != null)
                    boundingBox = boundingBox == null ? childBoundingBox : boundingBox.UnionWith(childBoundingBox);
            }

            return boundingBox;
        }

        /// <summary>
        /// Clears the children without folding their times into the totals.
        /// </summary>
        protected override void DoCleanUp()
        {
            lock (_childExecutorsLock)
            {
                _childExecutors.Clear();
            }
        }

        private void NotifyWaitTypeWaitingThreads(WaitType waitType)
        {
            WakeupExecutorsWaitingFor(waitType);
        }
        
        /// <summary>
        /// The element must be a BaseFlowJobElement or the cast throws; the process configuration
        /// may be null and is then skipped.
        /// </summary>
        internal static void ResetDirtyFlag(BaseFlowJobElementExecutor jobElementExecutor)
        {
            var jobElement = (BaseFlowJobElement)jobElementExecutor.JobElement;

            jobElement.IsDirty = false;
            jobElement.MarkableConfiguration.IsDirty = false;
            jobElementExecutor.ProcessingHolder.JobElementHolder.MarkableConfiguration.IsDirty = false;
            if (jobElementExecutor.ProcessMarkableConfiguration != null)
                jobElementExecutor.ProcessMarkableConfiguration.IsDirty = false;
        }

        /// <summary>
        /// Read and written only under _childExecutorsLock.
        /// </summary>
        private readonly IList<BaseJobElementExecutor> _childExecutors = new List<BaseJobElementExecutor>();

        /// <summary>
        /// Accumulated stage times of this executor and of every child removed through
        /// RemoveChildExecutor or CleanUpChildExecutors.
        /// </summary>
        private long _buildTime;
        private long _acquireTime;
        private long _prepareTime;
        private long _setTime;
        private long _executionTime;
    }
}
