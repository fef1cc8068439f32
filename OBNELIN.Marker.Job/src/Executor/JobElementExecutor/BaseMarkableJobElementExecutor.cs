/*
 * Prepares markable job elements for output on a scan controller. DoRebuild rebuilds dirty or
 * dynamic content and caches bounding boxes. It then decides whether the element is ignored for
 * the executor's scan controller, clips it to tile or field bounds through chained SplitAtPlane
 * calls, optionally spreads paths over heads, and folds execution statistics into
 * JobExecutorProfile.JobStatisticsMap keyed by controller label. Coverage helpers compare the
 * element's box, flattened to z = 0, with each field and classify it as Full, Partial or None.
 * MOTF helpers derive a trigger distance and stop position from field corners, head calibration
 * and the motion azimuth.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using GlmSharp;
using MIConvexHull;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.JobElement.Plugin;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Marker.VectorGraphicElement;
using MetafileCommand = OBNELIN.Marker.VectorGraphicElement.MetafileCommand;

namespace OBNELIN.Marker.Job.Executor.JobElementExecutor {
    /// <summary>
    /// Subclasses supply GetSplitType and may override GetMotfStartLocation; the helpers below read
    /// the current ProcessingHolder, ScanController and WorkspaceConfiguration.
    /// </summary>
    internal abstract class BaseMarkableJobElementExecutor : BaseJobElementExecutor {
        /// <summary>
        /// Looks up scan controller devices by short label, both when load-balanced path children
        /// are bound to a controller and when a field name has no entry in the workspace
        /// configuration.
        /// </summary>
        private IDeviceManager _deviceManager;

        /// <summary>
        /// Dependencies are resolved during construction, so the device manager and layer factory
        /// are available before the first rebuild.
        /// </summary>
        protected BaseMarkableJobElementExecutor() {
            InjectDependencies();
        }

        /// <summary>
        /// This method returns the concrete type that should be instantiated when splitting is needed, e.g. splitting at scan controller's field size.
        /// </summary>
        protected abstract Type GetSplitType();

        /// <summary>
        /// Factory for new vector graphic layers, resolved once at construction and exposed to
        /// derived executors; nothing here replaces it afterwards.
        /// </summary>
        protected Func<VectorGraphicLayer> LayerFactory { get; private set; }

        /// <summary>
        /// The minimum segment width used when the stop position of a Mark On The Fly (MOTF) trigger profile is updated.
        /// </summary>
        protected internal double MarkOnTheFlyMinSegmentWidth { get; set; }

        private void InjectDependencies() {
            _deviceManager = InstanceResolver.Create<IDeviceManager>();
            LayerFactory = InstanceResolver.Create<Func<VectorGraphicLayer>>();
        }

        /// <summary>
        /// Runs in four stages: rebuild the element and cache its box; decide whether it is ignored
        /// for this controller and clip it to tile or field bounds; record statistics; and, for a
        /// single-head split master with dynamic content, turn every path into per-pen child
        /// elements of the split flow. The local jobElement may be swapped for a clipped copy along
        /// the way, while ProcessingHolder.JobElementHolder keeps the source.
        /// </summary>
        protected override void DoRebuild() {
            var jobElementHolder = ProcessingHolder.JobElementHolder;
            var jobElement = (BaseMarkableJobElement) jobElementHolder.JobElement;
            var processedJobElement = jobElement;
            var resolvedMarkableConfiguration = ResolveMarkableConfiguration(false);
            // A dirty flag on the element or on the resolved configuration forces the rebuild
            // branch. When both are clean, only a dynamic vector graphic enters it. For example, a
            // clean static vector graphic gets false and keeps its cached box, while the same
            // graphic marked dynamic gets true.
            var hasDynamicContent = !(JobElement.IsDirty || resolvedMarkableConfiguration.IsDirty) ? jobElement is BaseMarkableVectorGraphic vectorGraphic && vectorGraphic.IsDynamic : true;
            // Multi-cross-section graphics always take this branch, even when clean and static, so
            // their marked slice index is re-evaluated on every pass.
            if (hasDynamicContent || JobElement is BaseMultiCrossSectionVectorGraphic) {
                // The pen set is adjusted before building, using the configuration resolved
                // without the flag; a second adjustment after the build uses the configuration
                // resolved with it.
                jobElement.AlterPenSetPreBuild(resolvedMarkableConfiguration.MarkerProfile.PenSet);
                Logger?.Trace($"JobElementID={ProcessingHolder.JobElementHolder.JobElement.JobElementID} Executor={ExecutorId}: checking for rebuilding : IsDirty={jobElement.IsDirty},{jobElement.MarkableConfiguration.IsDirty},{ProcessingHolder.JobElementHolder.MarkableConfiguration.IsDirty},{ProcessMarkableConfiguration.IsDirty}");
                // Dynamic content is refreshed before the rebuild with true; the matching call
                // after processing passes false. OwnerID is passed only when the profile sets
                // IgnoreDynamicContentUpdate, otherwise null. The holder's override flag
                // suppresses both calls.
                if (jobElement is BaseMarkableVectorGraphic markableVectorGraphic && markableVectorGraphic.IsDynamic && !ProcessingHolder.IgnoreDynamicContentUpdateOverride) {
                    markableVectorGraphic.UpdateDynamicContent(true, JobExecutorProfile.IgnoreDynamicContentUpdate ? OwnerID : (Guid?) null);
                }
                // The holder's matrix is applied after the element's own matrix; swapping the
                // factors changes the result whenever either contains rotation or non-uniform
                // scale.
                var absoluteModelMatrix = ProcessingHolder.JobElementHolder.MarkableConfiguration.ModelMatrix * jobElement.MarkableConfiguration.ModelMatrix;
                if (JobElement is BaseMultiCrossSectionVectorGraphic multiCrossSectionVectorGraphic) {
                    var formerMarkedSliceIndex = multiCrossSectionVectorGraphic.MarkedSliceIndex;
                    // && binds tighter than ||, so the active slice is marked when the scan
                    // controller is ignored outside single-list mode, or whenever non-active
                    // layers are ignored; otherwise the index is -1. The former index is kept to
                    // detect a change of active slice.
                    multiCrossSectionVectorGraphic.MarkedSliceIndex = JobExecutorProfile.IgnoreScanController && !IsSingleList || JobExecutorProfile.IgnoreNonActiveLayers ? multiCrossSectionVectorGraphic.ActiveSliceIndex : -1;
                    // A dirty element discards its slices so the builds below start from scratch.
                    if (jobElement.IsDirty) {
                        multiCrossSectionVectorGraphic.ClearSlices();
                    }
                    // With a scan controller every slice is built; slices 0 to SliceCount - 1 are
                    // all activated only when the executor is not streaming.
                    if (!JobExecutorProfile.IgnoreScanController) {
                        Logger?.Trace($"JobElementID={ProcessingHolder.JobElementHolder.JobElement.JobElementID} Executor={ExecutorId}: activating all {multiCrossSectionVectorGraphic.SliceCount} slices");
                        for (var index = 0; index < multiCrossSectionVectorGraphic.SliceCount; index++) {
                            multiCrossSectionVectorGraphic.BuildSlice(index, absoluteModelMatrix);
                        }
                        if (!AllocationInfo.ExecutorOptions.HasFlag(ExecutorOptions.Stream)) {
                            multiCrossSectionVectorGraphic.ActivateSlices(0, multiCrossSectionVectorGraphic.SliceCount - 1, absoluteModelMatrix);
                        }
                    } else {
                        // Without a scan controller only the active slice is built, and only when
                        // it changed since the previous pass or the element is dirty; activation
                        // is skipped when there are no slices.
                        if (formerMarkedSliceIndex != multiCrossSectionVectorGraphic.ActiveSliceIndex || jobElement.IsDirty) {
                            multiCrossSectionVectorGraphic.BuildSlice(multiCrossSectionVectorGraphic.ActiveSliceIndex, absoluteModelMatrix);
                            if (multiCrossSectionVectorGraphic.SliceCount > 0) {
                                multiCrossSectionVectorGraphic.ActivateSlices(multiCrossSectionVectorGraphic.ActiveSliceIndex, multiCrossSectionVectorGraphic.ActiveSliceIndex, absoluteModelMatrix);
                            }
                        }
                    }
                }
                // The stopwatch covers both the clone rebuild and the source rebuild below.
                if (jobElement.IsDirty && !ProcessingHolder.IgnoreDynamicContentUpdateOverride) {
                    Logger?.Trace($"JobElementID={ProcessingHolder.JobElementHolder.JobElement.JobElementID} Executor={ExecutorId}: rebuilding ( IsDirty={jobElement.IsDirty},{jobElement.MarkableConfiguration.IsDirty}");
                    BuildTimeStopWatch.Restart();
                    if (!IsIgnored && ScanController != null && ProcessingHolder.TileItem != null) {
                        // With a tile item and a scan controller, a clone of the holder is rebuilt
                        // and becomes processedJobElement, so the tile clipping further down
                        // splits the clone rather than the source element.
                        processedJobElement = (BaseMarkableJobElement) JobElementManager.Clone(new List<JobElementHolder>() { ProcessingHolder.JobElementHolder }).First().JobElement;
                        processedJobElement.Rebuild(absoluteModelMatrix);
                    }
                    // The source is rebuilt as well, except for a multi-cross-section graphic with
                    // the scan controller ignored, whose active slice was already built above.
                    if (!(JobElement is BaseMultiCrossSectionVectorGraphic) || ! JobExecutorProfile.IgnoreScanController) {
                        jobElement.Rebuild(absoluteModelMatrix);
                    }
                    BuildTimeStopWatch.Stop();
                }
                // The box is taken after the rebuild, using the resolved model matrix.
                ProcessingHolder.BoundingBox = ((BaseMarkableJobElement) JobElement).GetBoundingBox(resolvedMarkableConfiguration.ModelMatrix);
            } else if (jobElementHolder.Parent?.JobElement is BaseRenderableFlow) {
                ProcessingHolder.BoundingBox = ((BaseMarkableJobElement) JobElement).GetBoundingBox(resolvedMarkableConfiguration.ModelMatrix);
            } else {
                // Otherwise the transformed box cached on the holder is reused.
                ProcessingHolder.BoundingBox = jobElementHolder.TransformedBoundingBox;
            }
            // Editable holders store the transformed box, the box under identity, and the matrix
            // linking them; the transformed one is what the clean branch above reads on a later
            // pass.
            if (ProcessingHolder.IsEditable) {
                jobElementHolder.TransformedBoundingBox = ProcessingHolder.BoundingBox;
                jobElementHolder.NonTransformedBoundingBox = ((BaseMarkableJobElement) JobElement).GetBoundingBox(dmat4.Identity);
                jobElementHolder.BoundingBoxTransformMatrix = resolvedMarkableConfiguration.ModelMatrix;
            }
            // Only a root holder marks its box as processed.
            if (ProcessingHolder.JobElementHolder.Parent == null) ProcessingHolder.BoundingBoxIsProcessed = true;
            // Resolution is repeated with the flag set; this second configuration drives the
            // post-build pen set change, the marking mode, tiling matrices and all statistics
            // below.
            resolvedMarkableConfiguration = ResolveMarkableConfiguration(true);
            jobElement.AlterPenSetPostBuild(resolvedMarkableConfiguration.MarkerProfile.PenSet);
            // An element is ignored when there is no scan controller and controllers are not
            // deliberately ignored, when it is empty, or when its tile is skipped. Later steps
            // only ever set IsIgnored to true, never back to false.
            ProcessingHolder.IsIgnored = !(ScanController != null || JobExecutorProfile.IgnoreScanController) || ((BaseMarkableJobElement) JobElement).IsEmpty() || ProcessingHolder.TileItem?.IsSkipped == true;

            var jobElementStatistics = (JobElementStatistics) null;
            // Only a single-head run has a master, and the holder must itself be the split master;
            // in multi-head runs isMaster is false, so the split master goes through coverage and
            // load balancing instead.
            var isMaster = !ProcessingHolder.IsMultiHead && ProcessingHolder.SplitMaster != null && ProcessingHolder.SplitMaster == ProcessingHolder.JobElementHolder;
            // Profiles that are not vector-graphic profiles are treated as Sequential.
            var markingMode = resolvedMarkableConfiguration.MarkerProfile is VectorGraphicMarkerProfile vectorGraphicMarkerProfile ? vectorGraphicMarkerProfile.MarkingMode : MarkingMode.Sequential;
            // Coverage, tiling and load balancing run only for an element that is still active,
            // has a scan controller, has no single-output master and is not the single-head split
            // master.
            if (!IsIgnored && ScanController != null && ProcessingHolder.SingleOutputMaster == null && !isMaster) {
                // tileModelMatrix starts as the resolved matrix and gains the tile's matrix on the
                // left when one is set; dmat4.Zero counts as no tile matrix.
                var tileModelMatrix = resolvedMarkableConfiguration.ModelMatrix;
                if (ProcessingHolder.TileItem != null) {
                    // A tile that does not overlap the element's box drops the element for this
                    // pass.
                    var tileBoundCoverage = CheckTileBoundCoverage();
                    if (tileBoundCoverage == FieldCoverageType.None) {
                        ProcessingHolder.IsIgnored = true;
                    } else {
                        if (ProcessingHolder.TileItem.ModelMatrix != dmat4.Zero) {
                            tileModelMatrix = ProcessingHolder.TileItem.ModelMatrix * tileModelMatrix;
                        }
                        // For a partial overlap the element is clipped against the four edges of
                        // the tile boundary, centred on the origin and listed bottom, right, top,
                        // left. For a 100 x 60 boundary the lines run along y = -30, x = 50, y =
                        // 30 and x = -50. Each split keeps the side flagged PositiveSide, and the
                        // kept part feeds the next split.
                        if (tileBoundCoverage == FieldCoverageType.Partial) {
                            var tilingBounds = new List<WorkspaceConfiguration.TilingBound>();
                            var tileBoundary = ProcessingHolder.TileItem.Boundary;
                            tilingBounds.Add(new WorkspaceConfiguration.TilingBound() { P0 = new dvec2(-tileBoundary.SizeX / 2, -tileBoundary.SizeY / 2), P1 = new dvec2(tileBoundary.SizeX / 2, -tileBoundary.SizeY / 2), PositiveSide = true });
                            tilingBounds.Add(new WorkspaceConfiguration.TilingBound() { P0 = new dvec2(tileBoundary.SizeX / 2, -tileBoundary.SizeY / 2), P1 = new dvec2(tileBoundary.SizeX / 2, tileBoundary.SizeY / 2), PositiveSide = true });
                            tilingBounds.Add(new WorkspaceConfiguration.TilingBound() { P0 = new dvec2(tileBoundary.SizeX / 2, tileBoundary.SizeY / 2), P1 = new dvec2(-tileBoundary.SizeX / 2, tileBoundary.SizeY / 2), PositiveSide = true });
                            tilingBounds.Add(new WorkspaceConfiguration.TilingBound() { P0 = new dvec2(-tileBoundary.SizeX / 2, tileBoundary.SizeY / 2), P1 = new dvec2(-tileBoundary.SizeX / 2, -tileBoundary.SizeY / 2), PositiveSide = true });
                            var splitType = GetSplitType();
                            for (var k = 0; k < tilingBounds.Count; k++) {
                                var tilingBound = tilingBounds[k];
                                // Only the first cut uses the profile's marking mode; the
                                // remaining three use DelayMarking.
                                var tilingMarkingMode = k == 0 ? markingMode : MarkingMode.DelayMarking;
                                // Once a cut yields null, the null-conditional call makes every
                                // later cut return (null, null), so processedJobElement stays
                                // null.
                                var (insideVectorGraphic, outsideVectorGraphic) =
                                    processedJobElement?.SplitAtPlane(
                                        () => (BaseMarkableJobElement) JobElementManager.Create(splitType),
                                        tilingBound.P0, tilingBound.P1,
                                        tileModelMatrix,
                                        tilingMarkingMode,
                                        tilingBound.DeltaPositiveSide, tilingBound.DeltaNegativeSide
                                    ) ?? (null, null);
                                processedJobElement = tilingBound.PositiveSide ? insideVectorGraphic : outsideVectorGraphic;
                            }
                        } else {
                            // A fully covered element is not split; a dirty one that is not a
                            // persistent vector graphic is initialized instead.
                            if (processedJobElement.IsDirty && !(processedJobElement is BaseMarkablePersistentVectorGraphic)) {
                                processedJobElement.Initialize();
                            }
                        }
                        // The clipped element takes over the source's label, ID and configuration
                        // and is wrapped in a new holder positioned by tileModelMatrix. The tile
                        // item keeps that holder, and the local jobElement switches to it for the
                        // coverage and statistics steps below.
                        if (processedJobElement != null) {
                            ((BasePlugin) processedJobElement).PluginMetadata.ShortLabel = ((BasePlugin) jobElement).PluginMetadata.ShortLabel;
                            ((BaseJobElement) processedJobElement).JobElementID = ((BaseJobElement) jobElement).JobElementID;
                            processedJobElement.MarkableConfiguration.CopyFrom(jobElement.MarkableConfiguration);
                            var processedJobElementHolder = new JobElementHolder();
                            processedJobElementHolder.SetJobElement(processedJobElement);
                            processedJobElementHolder.CopyConfigurationFrom(ProcessingHolder.JobElementHolder);
                            processedJobElementHolder.MarkableConfiguration.ModelMatrix = tileModelMatrix;
                            ProcessingHolder.TileItem.TiledJobElementHolder = processedJobElementHolder;
                            jobElement = processedJobElement;
                        } else {
                            // Clipping left nothing of the element inside this tile.
                            ProcessingHolder.IsIgnored = true;
                        }
                    }
                }
                if (!IsIgnored) {
                    // The list has an entry for every allowed field, including fields with
                    // coverage None, so the test below only checks that this controller is allowed
                    // at all; the empty list returned for non-markable elements also ignores the
                    // element.
                    var fieldSizeCoverages = CalculateFieldSizeCoverages();
                    if (fieldSizeCoverages.All(x => x.FieldName != ScanController.PluginMetadata.ShortLabel)) {
                        ProcessingHolder.IsIgnored = true;
                    } else {
                        // Load balancing applies only in multi-head runs without tiling.
                        if (ProcessingHolder.IsMultiHead && ProcessingHolder.TileItem == null) {
                            var count = fieldSizeCoverages.Count(x => x.FieldSizeCoverageType != FieldCoverageType.None);
                            var hasMultiplePaths = jobElement.HasMultiplePaths();
                            // Paths are spread over heads only when statistics are computed,
                            // balancing is enabled, at least two fields cover the element, this
                            // holder is the split master and the element has more than one path.
                            if (JobExecutorProfile.CalculateStatistics && JobExecutorProfile.OptimizationSettings.ShouldLoadBalance && count > 1 && !isMaster && ProcessingHolder.SplitMaster == ProcessingHolder.JobElementHolder &&
                                hasMultiplePaths) {
                                // Assignment replaces every other executor option with Rebuild.
                                AllocationInfo.ExecutorOptions = ExecutorOptions.Rebuild;
                                // Only the executor whose controller is listed first in the
                                // coverage list performs the split, so executors of the other
                                // heads skip it.
                                if (hasDynamicContent && ScanController.PluginMetadata.ShortLabel == fieldSizeCoverages.First().FieldName) {
                                    // An empty assignment map splits the element into one holder
                                    // per path. Per-path coverages are then computed, and one
                                    // bucket is prepared for each field covering the element at
                                    // least partly, plus a "-" bucket when any field covers it
                                    // only partly.
                                    var jobElementHolders = JobElementManager.SplitAllPaths(ProcessingHolder.JobElementHolder, new Dictionary<string, ISet<Guid>>());
                                    var paths = CalculateVectorGraphicFieldSizeCoverages(jobElementHolders);
                                    var fieldSizeCoverageObjects = new Dictionary<string, ISet<Guid>>();
                                    var fieldNames = fieldSizeCoverages
                                        .Where(x => x.FieldSizeCoverageType != FieldCoverageType.None)
                                        .Select(x => x.FieldName).ToHashSet();
                                    foreach (var fieldName in fieldNames) {
                                        fieldSizeCoverageObjects.Add(fieldName, new HashSet<Guid>());
                                    }
                                    if (fieldSizeCoverages.Any(x => x.FieldSizeCoverageType == FieldCoverageType.Partial)) {
                                        fieldSizeCoverageObjects.Add("-", new HashSet<Guid>());
                                    }
                                    // Each path is paired with its contour execution time and the
                                    // names of the fields that hold it fully; BalanceTimeSpanList
                                    // returns one field name per path, in path order.
                                    var jobElementStatisticsList = jobElementHolders.Select(h => CalculateJobElementStatistics(h, ProcessingHolder.IterationTag, resolvedMarkableConfiguration)).ToList();
                                    var jobElementStatisticsListSelection = jobElementStatisticsList.Zip(paths, (elementStatistics, list) =>
                                        (
                                            elementStatistics.Contour.ExecutionTime,
                                            list.Where(l => l.Item2 == FieldCoverageType.Full).Select(l => l.Item1).ToList()
                                        )).ToList();
                                    var fieldCoverageStrings = ScanControllerTieBreaker.BalanceTimeSpanList(jobElementStatisticsListSelection);
                                    foreach (var (pathJobElementHolder, fieldCoverageName) in jobElementHolders.Zip(fieldCoverageStrings, (h, s) => (h, s))) {
                                        // An empty name means no field was chosen and the path
                                        // goes to the "-" bucket; a name without a bucket makes
                                        // the dictionary indexer throw.
                                        var fieldSizeCoverageName = fieldCoverageName == string.Empty ? "-" : fieldCoverageName;
                                        var fieldSizeCoverageObject = fieldSizeCoverageObjects[fieldSizeCoverageName];
                                        fieldSizeCoverageObject.Add(pathJobElementHolder.JobElement.JobElementID);
                                    }
                                    // The second split uses the filled buckets. Each child is
                                    // labelled with the source label plus its index, linked back
                                    // to the source holder, marked dirty, bound to its bucket's
                                    // controller unless the bucket is "-", and added to the split
                                    // content.
                                    jobElementHolders = JobElementManager.SplitAllPaths(ProcessingHolder.JobElementHolder, fieldSizeCoverageObjects);
                                    for (var k = 0; k < jobElementHolders.Count; k++) {
                                        var childJobElementHolder = jobElementHolders[k];
                                        ((BasePlugin) childJobElementHolder.JobElement).PluginMetadata.ShortLabel = $"{((BasePlugin) JobElement).PluginMetadata.ShortLabel} - path {k}";
                                        childJobElementHolder.SourceJobElementHolder = ProcessingHolder.JobElementHolder;
                                        childJobElementHolder.JobElement.IsDirty = true;
                                        if (childJobElementHolder.JobElement is BaseMarkableJobElement markableJobElement) {
                                            // First throws unless some bucket holds the child's
                                            // ID.
                                            var scanControllerName = fieldSizeCoverageObjects.First(x => x.Value.Contains(childJobElementHolder.JobElement.JobElementID))
                                                .Key;
                                            if (scanControllerName != "-") {
                                                markableJobElement.AllowedScanControllers.Add((BaseScanController) _deviceManager.GetDevice(scanControllerName));
                                            }
                                        }
                                        ProcessingHolder.JobElementHolder.SplitContent.AddJobElementHolder(childJobElementHolder);
                                    }
                                }
                            } else if (ProcessingHolder.SplitMaster != null && ProcessingHolder.SplitMaster == ProcessingHolder.JobElementHolder) {
                                ProcessingHolder.SplitMaster = null;
                                ProcessingHolder.JobElementHolder.SplitContent = null;
                                if (JobExecutorProfile.CalculateStatistics) {
                                    jobElementStatistics = CalculateJobElementStatistics(ProcessingHolder.JobElementHolder, ProcessingHolder.IterationTag, resolvedMarkableConfiguration);
                                }
                            }
                        }
                        // Statistics are computed for every element except the split master of a
                        // multi-head run; CheckScanControllerCoverage then decides whether this
                        // controller marks it.
                        if (JobExecutorProfile.CalculateStatistics && (!ProcessingHolder.IsMultiHead || ProcessingHolder.SplitMaster == null || ProcessingHolder.SplitMaster != ProcessingHolder.JobElementHolder)) {
                            jobElementStatistics = CalculateJobElementStatistics(ProcessingHolder.JobElementHolder, ProcessingHolder.IterationTag, resolvedMarkableConfiguration);
                            var fieldSizeCoverageType = CheckScanControllerCoverage(jobElementStatistics, fieldSizeCoverages);
                            
                            // A partial overlap is dropped when the element was already tiled for
                            // a scan controller, or when the workspace has exactly one scan
                            // controller.
                            var isSingleScanControllerTiling = (fieldSizeCoverageType == FieldCoverageType.Partial && ProcessingHolder.ScanControllerTiledJobElementHolder != null) ||
                                                               (fieldSizeCoverageType == FieldCoverageType.Partial && WorkspaceConfiguration.ScanControllers.Count == 1);
                            if (fieldSizeCoverageType == FieldCoverageType.None || isSingleScanControllerTiling) {
                                ProcessingHolder.IsIgnored = true;
                            } else if (fieldSizeCoverageType == FieldCoverageType.Partial && (JobExecutorProfile.CalculateStatistics || !JobExecutorProfile.IgnoreScanController)) {
                                Logger?.Trace(
                                    $"JobElementID={((BaseJobElement) jobElement).JobElementID} Executor={ExecutorId}: start of tiling");
                                processedJobElement = jobElement;
                                // First throws if the workspace has no scan controller entry with
                                // this controller's label.
                                var tilingBounds = WorkspaceConfiguration.ScanControllers.First(x => x.Name == ScanController.PluginMetadata.ShortLabel).TilingBounds;
                                var splitType = GetSplitType();
                                for (var k = 0; k < tilingBounds.Count; k++) {
                                    var tilingBound = tilingBounds[k];
                                    var tilingMarkingMode = k == 0 ? markingMode : MarkingMode.DelayMarking;
                                    var (insideVectorGraphic, outsideVectorGraphic) =
                                        processedJobElement?.SplitAtPlane(
                                            () => (BaseMarkableJobElement) JobElementManager.Create(splitType),
                                            tilingBound.P0, tilingBound.P1,
                                            tileModelMatrix,
                                            tilingMarkingMode,
                                            tilingBound.DeltaPositiveSide, tilingBound.DeltaNegativeSide
                                        ) ?? (null, null);
                                    processedJobElement = tilingBound.PositiveSide ? insideVectorGraphic : outsideVectorGraphic;
                                }
                                if (processedJobElement != null) {
                                    // With no tiling bounds configured the element stays unclipped
                                    // and none of the tiled state below is set.
                                    if (tilingBounds.Any()) {
                                        ((BasePlugin) processedJobElement).PluginMetadata.ShortLabel = ((BasePlugin) jobElement).PluginMetadata.ShortLabel + " - Tiled for " +
                                                                                                    ((BasePlugin) ScanController).PluginMetadata.ShortLabel;
                                        ((BaseJobElement) processedJobElement).JobElementID = ((BaseJobElement) jobElement).JobElementID;
                                        processedJobElement.MarkableConfiguration.CopyFrom(jobElement.MarkableConfiguration);
                                        // Once clipped, both the holder's profile and the resolved
                                        // profile are switched to DelayMarking.
                                        if (ProcessingHolder.JobElementHolder.MarkableConfiguration.MarkerProfile is VectorGraphicMarkerProfile profile) {
                                            profile.MarkingMode = MarkingMode.DelayMarking;
                                        }
                                        if (ResolvedMarkableConfiguration?.MarkerProfile is VectorGraphicMarkerProfile markableJobElementStatisticsProfile) {
                                            markableJobElementStatisticsProfile.MarkingMode = MarkingMode.DelayMarking;
                                        }
                                        var processedJobElementHolder = new JobElementHolder();
                                        processedJobElementHolder.SetJobElement(processedJobElement);
                                        processedJobElementHolder.CopyConfigurationFrom(ProcessingHolder.JobElementHolder);
                                        // This holder is what BuildMotfInformation and the
                                        // statistics merge see as the scan-controller tiled
                                        // element; its presence also makes a later partial overlap
                                        // count as single-controller tiling.
                                        ProcessingHolder.ScanControllerTiledJobElementHolder = processedJobElementHolder;
                                        jobElement = processedJobElement;
                                        // Statistics are redone on the clipped element, so only
                                        // the part inside this field is counted.
                                        jobElementStatistics = CalculateJobElementStatistics(processedJobElementHolder, ProcessingHolder.IterationTag, resolvedMarkableConfiguration);
                                    }
                                } else {
                                    // Clipping left nothing of the element inside this
                                    // controller's tiling bounds.
                                    ProcessingHolder.IsIgnored = true;
                                }
                            }
                        }
                    }
                }
            }
            if (IsIgnored) {
                Logger?.Warn($"JobElementID={ProcessingHolder.JobElementHolder.JobElement.JobElementID} Executor={ExecutorId}: IGNORED");
            }
            // The post-build dynamic update waits until there is no tiling, or until the last tile
            // of a new tag, where Iteration + 1 equals the product of the tile counts; for a 2 x 3
            // x 1 grid that is iteration 5. In multi-head modes other than Standalone only the
            // executor of the last listed controller performs it.
            var markableVectorGraphic2 = ProcessingHolder.JobElementHolder.JobElement as BaseMarkableVectorGraphic;
            if (markableVectorGraphic2?.IsDynamic == true && (ProcessingHolder.TileItem == null || ProcessingHolder.TileItem.Tag != ProcessingHolder.Tag &&
                                                               ProcessingHolder.TileItem.Iteration + 1 == ProcessingHolder.TileItem.TileCount.x * ProcessingHolder.TileItem.TileCount.y * ProcessingHolder.TileItem.TileCount.z)
                                                             && (WorkspaceConfiguration == null || WorkspaceConfiguration.MultiHeadMode == MultiHeadMode.Standalone ||
                                                                 ScanController.PluginMetadata.ShortLabel == WorkspaceConfiguration.ScanControllers.LastOrDefault()?.Name) && !ProcessingHolder.IgnoreDynamicContentUpdateOverride) {
                markableVectorGraphic2.UpdateDynamicContent(false, JobExecutorProfile.IgnoreDynamicContentUpdate ? OwnerID : (Guid?) null);
            }
            // Statistics are stored only for active, markable elements with a scan controller, no
            // single-output master, and not being the split master; a new JobStatistics is created
            // on first use of a controller label.
            if (JobExecutorProfile.CalculateStatistics && ProcessingHolder.SingleOutputMaster == null && (ProcessingHolder.SplitMaster == null || ProcessingHolder.SplitMaster != ProcessingHolder.JobElementHolder) && ScanController != null && !IsIgnored && jobElement.MarkableConfiguration.MarkerProfile.ShouldMark) {
                if (!JobExecutorProfile.JobStatisticsMap.TryGetValue(ScanController.PluginMetadata.ShortLabel, out var jobStatistics)) {
                    jobStatistics = new JobStatistics();
                    JobExecutorProfile.JobStatisticsMap[ScanController.PluginMetadata.ShortLabel] = jobStatistics;
                }
                // Tiled pieces carry their source's ID, so pieces from successive tiles merge into
                // one entry: contour and filling are added up, the latest end point wins, and the
                // first position is set only once.
                if (ProcessingHolder.TileItem?.TiledJobElementHolder != null || ProcessingHolder.ScanControllerTiledJobElementHolder != null) {
                    var jobStatisticsContainsElement = jobStatistics.JobElementStatistics.FirstOrDefault(x => x.ID == jobElementStatistics.ID);
                    if (jobStatisticsContainsElement == null) {
                        jobStatistics.AddStatistics(jobElementStatistics);
                    } else {
                        if (jobStatisticsContainsElement.Contour == null) {
                            jobStatisticsContainsElement.Contour = jobElementStatistics.Contour;
                        } else {
                            jobStatisticsContainsElement.Contour.Add(jobElementStatistics.Contour);
                        }
                        if (jobStatisticsContainsElement.Filling == null) {
                            jobStatisticsContainsElement.Filling = jobElementStatistics.Filling;
                        } else {
                            jobStatisticsContainsElement.Filling.Add(jobElementStatistics.Filling);
                        }
                        if (jobElementStatistics.EndPoint != null) {
                            jobStatistics.LastPosition = jobElementStatistics.EndPoint;
                        }
                        if (jobStatistics.FirstPosition == null) {
                            jobStatistics.FirstPosition = jobElementStatistics.FirstPosition;
                        }
                    }
                } else {
                    // An untiled element is added as is; when its source holder is a distance
                    // sensor flow, that flow's own statistics follow it.
                    if (jobElementStatistics != null) {
                        jobStatistics.AddStatistics(jobElementStatistics);
                        if (ProcessingHolder.JobElementHolder.SourceJobElementHolder?.JobElement is BaseDistanceSensorFlow distanceSensorFlow) {
                            jobStatistics.JobElementStatistics.Add(distanceSensorFlow.GetExecutionStats(MarkingMode.DelayMarking, null, default(dmat4), null));
                        }
                    }
                }
            }
            // For the single-head split master with dynamic content, each path of the resolved
            // graphic becomes one GenericVectorGraphicJobElement child of the split flow per pen
            // segment; the cast requires the split content to be a GenericFlowJobElement.
            if (hasDynamicContent && ProcessingHolder.SingleOutputMaster == null && isMaster) {
                AllocationInfo.ExecutorOptions = ExecutorOptions.Rebuild;
                var flow = (GenericFlowJobElement) (ProcessingHolder.JobElementHolder.SplitContent.JobElement);
                var fullyResolvedJobElement = (BaseMarkableVectorGraphic) jobElement;
                var layersWrappers = fullyResolvedJobElement.VectorGraphicEngine.PrepareLayersWrappers(fullyResolvedJobElement.VectorGraphicEngine.Layers, fullyResolvedJobElement.MarkerProfile.MarkingMode,
                    fullyResolvedJobElement.MarkerProfile.IterationLevel, fullyResolvedJobElement.MarkerProfile.IsAlternate, false, JobExecutorProfile.IgnoreScanController);
                foreach (var layerWrapper in layersWrappers) {
                    var pathsList = layerWrapper.GetFlattenedPaths();
                    foreach (var pathWrapper in pathsList) {
                        var commands = pathWrapper.Path.Commands.ToList();
                        // A path is an array path when iteration is per array element and some
                        // execution count is negative or the counts add up to more than 1; such a
                        // path containing a Set Pen command is rejected.
                        var isArrayPath = (fullyResolvedJobElement.MarkerProfile.IterationLevel == IterationLevel.ArrayElement &&
                                           (fullyResolvedJobElement.ExecutionSequences.Any(x => x.Executions < 0) || fullyResolvedJobElement.ExecutionSequences.Sum(x => x.Executions) > 1));
                        if (isArrayPath && commands.Any(x => x is MetafileCommand.SetPenMetafileCommand)) {
                            throw new ApplicationException("Multiple passes in path level is not supported for path with Set Pen command.");
                        }
                        // The split works on a clone of the path rather than on the resolved
                        // graphic's path.
                        var path = (VectorGraphicPath) JobElementManager.ClonePaths(new List<VectorGraphicPath>() { pathWrapper.Path }).First();
                        var commandSets = SplitMetafileCommands(path.Commands);
                        // Each segment starts where the previous one ended, beginning at the
                        // path's location, so the children trace the path as one continuous chain.
                        var location = path.Location;
                        foreach (var (penNumber, commandSet) in commandSets) {
                            var jobElementForFlow = new GenericVectorGraphicJobElement();
                            jobElementForFlow.MarkableConfiguration.CopyFrom(fullyResolvedJobElement.MarkableConfiguration);
                            jobElementForFlow.MarkableConfiguration.ModelMatrix = dmat4.Identity;
                            // Pen -1 marks commands before the first Set Pen; they use the path
                            // wrapper's pen.
                            jobElementForFlow.PenNumber = penNumber == -1 ? pathWrapper.PenNumber : penNumber;
                            jobElementForFlow.Executions = pathWrapper.Executions;
                            var pathInFlow = jobElementForFlow.VectorGraphicEngine.AddLayer().AddPath(location);
                            foreach (var command in commandSet) {
                                pathInFlow.InsertMetafileCommand(pathInFlow.Commands.Count, command);
                            }
                            location = pathInFlow.EndPoint;
                            flow.AddJobElement(jobElementForFlow);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds statistics by element kind: vector graphics use their own marking mode with the
        /// resolved pen set and matrix; bitmaps use the pen for their pen number, falling back to
        /// the default pen; any other kind gets an empty JobElementStatistics. ID, tag, label and
        /// jump speed are filled in for every kind.
        /// </summary>
        private JobElementStatistics CalculateJobElementStatistics(JobElementHolder jobElementHolder, string iterationTag, MarkableConfiguration resolvedMarkableConfiguration) {
            var jobElement = (BaseMarkableJobElement) jobElementHolder.JobElement;
            var jobElementStatistics = new JobElementStatistics();
            // Makes sure the map has an entry for this controller; TryAdd leaves an existing entry
            // untouched.
            JobExecutorProfile.JobStatisticsMap.TryAdd(ScanController.PluginMetadata.ShortLabel, new JobStatistics());
            var penNumber = jobElement.PenNumber;
            switch (jobElement) {
                case BaseMarkableVectorGraphic markableVectorGraphic:
                    jobElementStatistics = markableVectorGraphic.GetExecutionStats(markableVectorGraphic.MarkerProfile.MarkingMode,
                        resolvedMarkableConfiguration.MarkerProfile.PenSet,
                        resolvedMarkableConfiguration.ModelMatrix);
                    var outputLayer = markableVectorGraphic.VectorGraphicEngine.Layers.FirstOrDefault();
                    var outputPath = outputLayer?.Paths.FirstOrDefault();
                    if (outputPath != null) {
                        // The pen for the jump speed comes from the first path of the first layer,
                        // then that layer, then the element.
                        penNumber = outputPath.PenNumber ?? outputLayer.PenNumber ?? jobElement.PenNumber;
                    }
                    // Simple linear marking, or mixed marking with any filling profile, does not
                    // run all contours before all fillings.
                    if (markableVectorGraphic.MarkerProfile.MarkingMode == MarkingMode.SimpleLinearMarking
                        || (markableVectorGraphic.MarkerProfile.MarkingMode == MarkingMode.Mixed &&
                            markableVectorGraphic.VectorGraphicEngine.GetAllFillingProfiles().Any())) {
                        jobElementStatistics.ContourThenFilling = false;
                    }
                    break;
                case BaseMarkableBitmapGraphic markableBitmapGraphic:
                    var resolvedPenSet = resolvedMarkableConfiguration.MarkerProfile.PenSet;
                    var pen = resolvedPenSet.PenMap.TryGetValue(markableBitmapGraphic.PenNumber, out var result) ? result : resolvedPenSet.DefaultPen;
                    jobElementStatistics =
                        markableBitmapGraphic.GetExecutionStats(pen, 0, null, resolvedMarkableConfiguration.ModelMatrix, null, jobElement.Executions);
                    break;
            }
            jobElementStatistics.ID = jobElementHolder.JobElement.JobElementID;
            jobElementStatistics.Tag = iterationTag;
            jobElementStatistics.JobElementName = ((BasePlugin) jobElementHolder.JobElement).PluginMetadata.ShortLabel;
            // A pen without a jump speed counts as 1.
            jobElementStatistics.JumpSpeed = resolvedMarkableConfiguration.MarkerProfile.PenSet[penNumber].JumpSpeed ?? 1;
            return jobElementStatistics;
        }

        /// <summary>
        /// Acts only when Mark On The Fly is enabled. The most specific holder is used: the
        /// scan-controller tiled one, then the tile's, then the source. A missing trigger profile
        /// is created and stored on the marker profile, filled with the computed distance and stop
        /// position, and then extraMotfInformationBuilder runs with the azimuth and matrix.
        /// </summary>
        protected void BuildMotfInformation(dmat4 modelMatrix, GenericMarkerProfile markerProfile, Action<double, dmat4> extraMotfInformationBuilder) {
            var jobElement = (BaseMarkableJobElement) (ProcessingHolder.ScanControllerTiledJobElementHolder
                                  ?? ProcessingHolder.TileItem?.TiledJobElementHolder
                                  ?? ProcessingHolder.JobElementHolder).JobElement;
            if (AllocationInfo.ExecutorOptions.HasFlag(ExecutorOptions.EnableMarkOnTheFly)) {
                Logger?.Trace($"JobElement={jobElement.PluginMetadata.ShortLabel}, Centroid={jobElement.MarkableConfiguration.Offset}, Resolved centroid={modelMatrix.Column3.xyz}");
                var motfTriggerProfile = markerProfile.MotfTriggerProfile;
                if (motfTriggerProfile == null) {
                    motfTriggerProfile = new MarkOnTheFlyTriggerProfile();
                    markerProfile.MotfTriggerProfile = motfTriggerProfile;
                }
                // The motion azimuth is the decoder direction turned by pi, wrapped into [0, 2pi):
                // a direction of 3pi/2 gives 5pi/2 and then pi/2. Without a scan controller the
                // null-conditional chain skips the addition, so the azimuth is 0.
                var motfAzimuth = ScanController?.MotfProfile.PrimaryMotfDecoder.Direction.Azimuth + Math.PI ?? 0;
                motfAzimuth = (motfAzimuth + 2 * Math.PI) % (2 * Math.PI);
                // Tiled elements get a fresh box from the clipped element; otherwise the box
                // cached during DoRebuild is used, or an empty cuboid.
                var fieldRelativeBoundingBox = ProcessingHolder.ScanControllerTiledJobElementHolder != null || ProcessingHolder.TileItem != null
                    ? jobElement.GetBoundingBox(modelMatrix)
                    : ProcessingHolder.BoundingBox ?? new Cuboid();
                var (motfDistance, motfStopPointXY) = CalculateMotfDistance(fieldRelativeBoundingBox, motfAzimuth, modelMatrix, ScanController?.MotfProfile.Margin ?? 0, GetMotfStartLocation(), 0);
                motfTriggerProfile.TriggerCondition = MarkOnTheFlyTriggerProfile.Trigger.IndexExpired;
                motfTriggerProfile.Distance = motfDistance;
                motfTriggerProfile.StopMotfAxesTarget = Axes.Xy;
                motfTriggerProfile.StopMotfPosition = motfStopPointXY;
                extraMotfInformationBuilder?.Invoke(motfAzimuth, modelMatrix);
            }
        }

        /// <summary>
        /// Null by default, which makes CalculateMotfDistance start from the origin.
        /// </summary>
        protected virtual Func<dvec3> GetMotfStartLocation() => null;

        /// <summary>
        /// Calculates the distance to travel from a start point until the bounding box of the job element is outside of the scan controller's field.
        /// The calculated distance should be given to the MOTF trigger profile. The function accounts for the scanner's calibration so the
        /// provided distance works for uncalibrated scanners.
        /// </summary>
        /// <param name="boundingBox">The world bounding box including all the job element to be marked.</param>
        /// <param name="motfAzimuth">The direction toward which the world should be moving during MOTF.</param>
        /// <param name="modelMatrix">Model matrix for transformations.</param>
        /// <param name="margin">The margin to be added to the calculated distance,</param>
        /// <param name="startLocationGeneratorDelegate">Provides the location to start the MOTF move.</param>
        /// <param name="previousDistance">The minimum distance used to calculate the stop point.</param>
        protected (double, dvec3) CalculateMotfDistance(Cuboid boundingBox, double motfAzimuth, dmat4 modelMatrix, double margin, Func<dvec3> startLocationGeneratorDelegate, double previousDistance = 0) {
            // The first scan head's calibration rotation is added to the azimuth and the sum is
            // wrapped once toward [0, 2pi]; a single wrap only corrects a sum within one turn of
            // that range.
            var motfAzimuthCalibrated = motfAzimuth;
            var scanHead = ScanController.ScanHeads.FirstOrDefault();
            var calibration = scanHead?.Calibration;
            if (calibration != null) {
                motfAzimuthCalibrated += calibration.Rotation;
            }
            if (motfAzimuthCalibrated < 0) {
                motfAzimuthCalibrated += 2 * Math.PI;
            }
            if (motfAzimuthCalibrated > 2 * Math.PI) {
                motfAzimuthCalibrated -= 2 * Math.PI;
            }
            // Calibration maps the nominal field into head coordinates as offset, then rotation,
            // then gain, with x and y gains below 1 raised to 1; field corners are pushed through
            // its inverse.
            var scannerCalibration = dmat4.Identity;
            var scanHead2 = ScanController.ScanHeads.FirstOrDefault();
            var calibration2 = scanHead2?.Calibration;
            if (calibration2 != null) {
                scannerCalibration = dmat4.Translate(calibration2.Offset) *
                                                     dmat4.RotateZ(calibration2.Rotation) *
                                                     dmat4.Scale(Math.Max(1, calibration2.Gain.x), Math.Max(1, calibration2.Gain.y), calibration2.Gain.z);
            }
            // Padding is the larger of 0.01% of the bigger x or y field size and the margin; a 100
            // x 100 field with margin 0 gives 0.01.
            var padding = Math.Max(ScanController.FieldSize.xy.Values.Max() * 0.0001, margin);
            // Measures how far the box reaches past one field edge along the motion. The edge runs
            // from corner0 to corner1 in unit field coordinates scaled by half the field size, and
            // the box corners with the same unit coordinates are measured from it. Edges whose
            // outward direction has a cosine below 0.001 with the motion contribute 0.
            double CalculateMaxDistance(dvec2 corner0, dvec2 corner1, double mainDirection) {
                if (Math.Cos(motfAzimuthCalibrated - mainDirection) < 0.001) {
                    return 0;
                }
                var corner0Transformed = (ScanController.FieldSize / 2 * new dvec3(corner0, 1)).TransformPoint(scannerCalibration.Inverse).xy;
                var corner1Transformed = (ScanController.FieldSize / 2 * new dvec3(corner1, 1)).TransformPoint(scannerCalibration.Inverse).xy;
                var distance0 = CalculateDistanceFromPointToLine(boundingBox.Center.xy + corner0 * boundingBox.Size.xy / 2, corner0Transformed, corner1Transformed);
                var distance1 = CalculateDistanceFromPointToLine(boundingBox.Center.xy + corner1 * boundingBox.Size.xy / 2, corner0Transformed, corner1Transformed);
                // Example: 100 x 100 field, no calibration, azimuth 0, right edge from (50, 50) to
                // (50, -50), box corners at x = 65. Both distances are 15; divided by cos 0 = 1
                // plus padding 0.01 this gives 15.01.
                return Math.Max(distance0, distance1) / Math.Cos(motfAzimuthCalibrated - mainDirection) + padding;
            }
            double distance;
            // The azimuth quadrant picks the two edges the motion can leave through, and the
            // larger distance wins: below pi/2 right and top, then top and left, then left and
            // bottom, else bottom and right. In the example the top edge gives 0, so 15.01 stands;
            // a box well inside gives negative values, and the other edge's 0 may then win.
            if (motfAzimuthCalibrated >= 0 && motfAzimuthCalibrated < Math.PI / 2) {
                var distance0 = CalculateMaxDistance(new dvec2(1, 1), new dvec2(1, -1), 0);
                var distance1 = CalculateMaxDistance(new dvec2(-1, 1), new dvec2(1, 1), Math.PI / 2);
                distance = Math.Max(distance0, distance1);
            } else if (motfAzimuthCalibrated >= Math.PI / 2 && motfAzimuthCalibrated < Math.PI) {
                var distance0 = CalculateMaxDistance(new dvec2(-1, 1), new dvec2(1, 1), Math.PI / 2);
                var distance1 = CalculateMaxDistance(new dvec2(-1, -1), new dvec2(-1, 1), Math.PI);
                distance = Math.Max(distance0, distance1);
            } else if (motfAzimuthCalibrated >= Math.PI && motfAzimuthCalibrated <= 3 * Math.PI / 2) {
                var distance0 = CalculateMaxDistance(new dvec2(-1, -1), new dvec2(-1, 1), Math.PI);
                var distance1 = CalculateMaxDistance(new dvec2(1, -1), new dvec2(-1, -1), 3 * Math.PI / 2);
                distance = Math.Max(distance0, distance1);
            } else {
                var distance0 = CalculateMaxDistance(new dvec2(1, -1), new dvec2(-1, -1), 3 * Math.PI / 2);
                var distance1 = CalculateMaxDistance(new dvec2(1, 1), new dvec2(1, -1), 0);
                distance = Math.Max(distance0, distance1);
            }
            // The stop point is the start location mapped into this controller's frame, moved
            // against the uncalibrated azimuth by the larger of the new and previous distances,
            // with z lowered by the start location's z. The returned distance is the new one, not
            // that larger value.
            var motfStartLocation = startLocationGeneratorDelegate != null ? startLocationGeneratorDelegate() : dvec3.Zero;
            var motfStopPosition = (GetRelativeTransformationToScanController(modelMatrix) * new dvec4(motfStartLocation, 1)).xyz;
            var stopDistance = Math.Max(distance, previousDistance);
            var motfStopPointXY = motfStopPosition - new dvec3(new dvec2(stopDistance, 0).Rotated(motfAzimuth), motfStartLocation.z);
            return (distance, motfStopPointXY);
        }

        /// <summary>
        /// Signed distance from p to the line through l0 and l1: positive left of the direction l0
        /// to l1, negative right of it. For l0 = (50, 50), l1 = (50, -50) and p = (65, 0) it gives
        /// 15. Equal l0 and l1 divide by zero and give NaN or infinity.
        /// </summary>
        internal static double CalculateDistanceFromPointToLine(dvec2 p, dvec2 l0, dvec2 l1) {
            return ((l1.x - l0.x) * (p.y - l0.y) - (p.x - l0.x) * (l1.y - l0.y)) /
                   Math.Sqrt(Math.Pow(l1.x - l0.x, 2) + Math.Pow(l1.y - l0.y, 2));
        }

        /// <summary>
        /// Updates or creates a new profile that has the StopMotfPosition set to the value calculated by MOTF.
        /// </summary>
        protected internal GenericMarkerProfile UpdateMotfResetJump(GenericMarkerProfile profile) {
            // A profile without a trigger profile, or with its stop position already set, is
            // returned as is. Otherwise a new bitmap or vector-graphic profile copies the input,
            // and its trigger profile's stop position is computed from the field size, MOTF
            // margin, MarkOnTheFlyMinSegmentWidth and decoder azimuth; other profile kinds throw.
            if (profile.MotfTriggerProfile == null || profile.MotfTriggerProfile.StopMotfPosition != null) {
                return profile;
            }
            GenericMarkerProfile outputProfile;
            if (profile is BitmapMarkerProfile) {
                outputProfile = new BitmapMarkerProfile();
            } else if (profile is VectorGraphicMarkerProfile) {
                outputProfile = new VectorGraphicMarkerProfile();
            } else {
                throw new ArgumentException("Unknown profile type");
            }
            outputProfile.CopyFrom(profile);
            outputProfile.MotfTriggerProfile.UpdateStopMotfPosition(ScanController.FieldSize, ScanController.MotfProfile.Margin, MarkOnTheFlyMinSegmentWidth,
                ScanController.MotfProfile.PrimaryMotfDecoder.Direction.Azimuth);
            return outputProfile;
        }

        /// <summary>
        /// Queues four laser settings from the pen, in the order power, pulse width, optical pulse
        /// width index and repetition rate, and hands them to the device coordinator for this scan
        /// controller with the executor's cancellation token.
        /// </summary>
        protected void SendChainRequest(MarkerPen pen) {
            var chainRequests = new List<Tuple<ChainableFeatureType, ExpandoObject>>();
            dynamic config = new ExpandoObject();
            config.LaserPower = pen.LaserPower;
            chainRequests.Add(new Tuple<ChainableFeatureType, ExpandoObject>(ChainableFeatureType.LaserPower, config));
            config = new ExpandoObject();
            config.LaserPulseWidth = pen.LmWidth;
            chainRequests.Add(new Tuple<ChainableFeatureType, ExpandoObject>(ChainableFeatureType.LaserPulseWidth, config));
            config.LaserOpticalPulseWidthIndex = pen.OpticalPulseWidthIndex;
            chainRequests.Add(new Tuple<ChainableFeatureType, ExpandoObject>(ChainableFeatureType.LaserOpticalPulseWidth, config));
            config = new ExpandoObject();
            config.LaserPulseRepetition = pen.LaserFrequency;
            chainRequests.Add(new Tuple<ChainableFeatureType, ExpandoObject>(ChainableFeatureType.LaserPulseRepetition, config));
            DeviceCoordinator.HandleChainRequest(ScanController, chainRequests, CancellationToken);
        }

        /// <summary>
        /// Decides whether this controller marks the element. If any field covers it fully: in
        /// Standalone mode this controller marks it only if it has an entry in the list; in other
        /// modes a single full field decides alone and several go to ScanControllerTieBreaker.
        /// Without a full field, this controller's own entry decides; the caller has already
        /// checked that it exists.
        /// </summary>
        private FieldCoverageType CheckScanControllerCoverage(JobElementStatistics jobElementStatistics, IList<(string FieldName, FieldCoverageType FieldSizeCoverageType, Cuboid Cuboid)> fieldSizeCoverages) {
            if (!(ProcessingHolder.JobElementHolder.JobElement is BaseMarkableJobElement markableJobElement)) {
                return FieldCoverageType.Full;
            }
            if (fieldSizeCoverages.Any(x => x.FieldSizeCoverageType == FieldCoverageType.Full)) {
                if (WorkspaceConfiguration.MultiHeadMode == MultiHeadMode.Standalone || WorkspaceConfiguration == null) {
                    if (fieldSizeCoverages.Any(x => x.FieldName == ScanController.PluginMetadata.ShortLabel)) {
                        return FieldCoverageType.Full;
                    }
                    return FieldCoverageType.None;
                }
                var fullySupportedFields = fieldSizeCoverages.Where(x => x.FieldSizeCoverageType == FieldCoverageType.Full).Select(x => x.FieldName).ToHashSet();
                var decision = fullySupportedFields.Count == 1 ? fullySupportedFields.First() : ScanControllerTieBreaker.BreakTie(JobElement, jobElementStatistics, ProcessingHolder.IterationTag, fullySupportedFields);
                if (decision == ScanController.PluginMetadata.ShortLabel) {
                    Logger?.Debug($"Executing {markableJobElement.PluginMetadata.ShortLabel} on {ScanController.PluginMetadata.ShortLabel}");
                    return FieldCoverageType.Full;
                }
                Logger?.Debug($"Skipping {markableJobElement.PluginMetadata.ShortLabel} on {ScanController.PluginMetadata.ShortLabel}, as it is fully contained within {decision}'s field.");
                return FieldCoverageType.None;
            }
            var fieldBoundingBox = fieldSizeCoverages.First(x => x.FieldName == ScanController.PluginMetadata.ShortLabel);
            var fieldSizeCoverageType = fieldBoundingBox.Item2;
            var cuboid = fieldBoundingBox.Item3;
            if (fieldSizeCoverageType == FieldCoverageType.Partial) {
                Logger?.Debug($"{markableJobElement.PluginMetadata.ShortLabel} is partially contained on {ScanController.PluginMetadata.ShortLabel}");
            } else {
                Logger?.Debug($"Skipping partial {markableJobElement.PluginMetadata.ShortLabel} on {ScanController.PluginMetadata.ShortLabel}, field origin: " + cuboid.Origin.ToString(", ", "0.###", CultureInfo.InvariantCulture) + ", size: " + cuboid.Size.ToString(", ", "0.###", CultureInfo.InvariantCulture));
            }
            return fieldSizeCoverageType;
        }

        /// <summary>
        /// Coverages of the processing holder alone; empty when the element is not markable.
        /// </summary>
        private IList<(string FieldName, FieldCoverageType FieldSizeCoverageType, Cuboid Cuboid)> CalculateFieldSizeCoverages() {
            var fieldSizeCoverageses = CalculateVectorGraphicFieldSizeCoverages(new List<JobElementHolder>(1) { ProcessingHolder.JobElementHolder });
            return fieldSizeCoverageses.Any() ? fieldSizeCoverageses.First() : new List<(string FieldName, FieldCoverageType FieldSizeCoverageType, Cuboid Cuboid)>();
        }

        /// <summary>
        /// Returns, per holder in input order, one entry per allowed field in field order. Tiled
        /// processing accepts a single holder only, and Mark On The Fly with several controllers is
        /// rejected outside Standalone mode. Fields come from the element's allowed controllers, or
        /// from all workspace controllers when that set is empty.
        /// </summary>
        private IList<IList<(string FieldName, FieldCoverageType FieldSizeCoverageType, Cuboid Cuboid)>> CalculateVectorGraphicFieldSizeCoverages(IList<JobElementHolder> jobElementHolders) {
            if (ProcessingHolder.TileItem != null && jobElementHolders.Count > 1) {
                throw new ApplicationException("Split tiled items are not yet supported at this moment.");
            }
            var jobElement = ProcessingHolder.JobElementHolder.JobElement as BaseMarkableJobElement;
            if (jobElement == null || jobElementHolders.Any(x => !(x.JobElement is BaseMarkableJobElement))) {
                return new List<IList<(string FieldName, FieldCoverageType FieldSizeCoverageType, Cuboid Cuboid)>>();
            }
            MarkableConfiguration resolvedMarkableConfiguration = ResolveMarkableConfiguration(false);
            if (AllocationInfo.ExecutorOptions.HasFlag(ExecutorOptions.EnableMarkOnTheFly) && WorkspaceConfiguration.ScanControllers.Count > 1 && WorkspaceConfiguration.MultiHeadMode != MultiHeadMode.Standalone) {
                throw new ApplicationException("MOTF with multiple scan controllers in multihead mode is not supported.");
            }
            var fieldNames = jobElement.AllowedScanControllers.Any()
                ? jobElement.AllowedScanControllers.Select(x => x.PluginMetadata.ShortLabel).ToList()
                : WorkspaceConfiguration.ScanControllers.Select(x => x.Name).ToList();
            var fieldBoundingBoxes = new List<(Cuboid FieldBoundingBox, IList<dvec3> ConvexHull)>();
            var fieldSizeCoveragesList = new List<IList<(string FieldName, FieldCoverageType FieldSizeCoverageType, Cuboid Cuboid)>>();
            foreach (var fieldName in fieldNames) {
                var fieldBoundingBox = GetExtendedScanControllerField(fieldName);
                var convexHull = new List<dvec3>();
                // Under Mark On The Fly each field is replaced by the convex hull of its four
                // corners and the same corners shifted 1e9 units opposite to the motion azimuth, a
                // strip that stretches the field far along the motion axis.
                if (AllocationInfo.ExecutorOptions.HasFlag(ExecutorOptions.EnableMarkOnTheFly) || AllocationInfo.ExecutorOptions.HasFlag(ExecutorOptions.EnableEndlessMarkOnTheFly)) {
                    var motfVector = new dvec2(-1_000_000_000, 0).Rotated(ScanController.MotfProfile.PrimaryMotfDecoder.Direction.Azimuth);
                    var points = Enumerable.Range(0, 4).Select(index => fieldBoundingBox[index].xy.ToArray()).ToList();
                    for (var index = 0; index < 4; index++) {
                        points.Add(new[] { points[index][0] + motfVector.x, points[index][1] + motfVector.y });
                    }
                    var convexHullResult =
                        MIConvexHull.ConvexHull.Create2D(points);
                    convexHull = convexHullResult.Result.Select(p => new dvec3(p.X, p.Y, 0)).ToList();
                }
                fieldBoundingBoxes.Add((fieldBoundingBox, convexHull));
            }
            foreach (var jobElementHolder in jobElementHolders) {
                var currentJobElement = (BaseMarkableJobElement) jobElementHolder.JobElement;
                // With a tile item the box comes from the tile's clipped element, which the tile
                // step in DoRebuild must already have stored, and the tile matrix is then applied.
                var jobElementBoundingBox = ProcessingHolder.TileItem == null
                    ? currentJobElement.GetBoundingBox(resolvedMarkableConfiguration.ModelMatrix)
                    : ((BaseMarkableJobElement) ProcessingHolder.TileItem.TiledJobElementHolder.JobElement).GetBoundingBox(resolvedMarkableConfiguration
                        .ModelMatrix);
                if (ProcessingHolder.TileItem != null && ProcessingHolder.TileItem.ModelMatrix != dmat4.Zero) {
                    jobElementBoundingBox.Transform(ProcessingHolder.TileItem.ModelMatrix);
                }
                // The box is copied and then flattened to z = 0, so only its xy footprint is
                // compared with the fields.
                jobElementBoundingBox = jobElementBoundingBox != null ? new Cuboid().CopyFrom(jobElementBoundingBox) : new Cuboid();
                var projectedJobElementBoundingBox = new Cuboid().CopyFrom(jobElementBoundingBox);
                projectedJobElementBoundingBox.Z = 0;
                projectedJobElementBoundingBox.SizeZ = 0;
                var fieldCornerObjects = new List<IList<dvec3>>();
                for (var index = 0; index < fieldNames.Count; index++) {
                    var cuboid = fieldBoundingBoxes[index].FieldBoundingBox;
                    fieldCornerObjects.Add(new List<dvec3>(4) {
                            cuboid.MinMinMin,
                            cuboid.MaxMinMin,
                            cuboid.MaxMaxMin,
                            cuboid.MinMaxMin
                        }
                    );
                }
                // When PolygonInsidePolygon returns false for the field rectangles and the box,
                // every field gets None without further tests; Mark On The Fly skips this
                // shortcut.
                var boundingBoxIsOutOfAnyField = VectorOperations.PolygonInsidePolygon(fieldCornerObjects, new List<dvec3>(4) {
                        projectedJobElementBoundingBox.MinMinMin,
                        projectedJobElementBoundingBox.MaxMinMin,
                        projectedJobElementBoundingBox.MaxMaxMin,
                        projectedJobElementBoundingBox.MinMaxMin
                    }
                );
                var fieldSizeCoveragesPerElement = new List<(string FieldName, FieldCoverageType FieldSizeCoverageType, Cuboid Cuboid)>();
                fieldSizeCoveragesList.Add(fieldSizeCoveragesPerElement);
                for (var index = 0; index < fieldNames.Count; index++) {
                    var fieldName = fieldNames[index];
                    var fieldBoundingBox = fieldBoundingBoxes[index];
                    var insideCurrentScanController = true;
                    var partiallyInsideCurrentScanController = false;
                    // Under Mark On The Fly, all four box corners inside the hull give Full, some
                    // give Partial, and none give None.
                    if (AllocationInfo.ExecutorOptions.HasFlag(ExecutorOptions.EnableMarkOnTheFly) || AllocationInfo.ExecutorOptions.HasFlag(ExecutorOptions.EnableEndlessMarkOnTheFly)) {
                        foreach (var corner in Enumerable.Range(0, 4).Select(cornerIndex => projectedJobElementBoundingBox[cornerIndex])) {
                            var insideField = VectorOperations.PointInsidePolygon(fieldBoundingBox.ConvexHull, corner);
                            insideCurrentScanController &= insideField;
                            partiallyInsideCurrentScanController |= insideField;
                        }
                    } else if (!boundingBoxIsOutOfAnyField) {
                        fieldSizeCoveragesPerElement.Add((fieldName, FieldCoverageType.None, fieldBoundingBox.Item1));
                        continue;
                    } else {
                        // Otherwise a contained box is Full, an overlapping one Partial, and the
                        // rest None.
                        insideCurrentScanController = fieldBoundingBox.FieldBoundingBox.Contains(projectedJobElementBoundingBox);
                        if (!insideCurrentScanController) {
                            partiallyInsideCurrentScanController = fieldBoundingBox.FieldBoundingBox.IsPartlyInCuboid(projectedJobElementBoundingBox);
                        }
                    }
                    fieldSizeCoveragesPerElement.Add(insideCurrentScanController
                        ? (fieldName, FieldCoverageType.Full, fieldBoundingBox.FieldBoundingBox) : (fieldName, partiallyInsideCurrentScanController ? FieldCoverageType.Partial : FieldCoverageType.None, fieldBoundingBox.FieldBoundingBox));
                }
            }
            return fieldSizeCoveragesList;
        }

        /// <summary>
        /// Coverage of a box by a field or tile: not at all, completely, or in part.
        /// </summary>
        enum FieldCoverageType {
            None, Full, Partial
        }

        /// <summary>
        /// Classifies the cached processing box, moved by the tile matrix and flattened, against
        /// the tile boundary. Non-markable elements and untiled runs count as Full, and Mark On The
        /// Fly with tiling is rejected.
        /// </summary>
        private FieldCoverageType CheckTileBoundCoverage() {
            if (!(ProcessingHolder.JobElementHolder.JobElement is BaseMarkableJobElement) || ProcessingHolder.TileItem == null) {
                return FieldCoverageType.Full;
            }
            if (AllocationInfo.ExecutorOptions.HasFlag(ExecutorOptions.EnableMarkOnTheFly)) {
                throw new ApplicationException("MOTF with tiling is not supported.");
            }
            var jobElementBoundingBox = new Cuboid().CopyFrom(ProcessingHolder.BoundingBox);
            if (ProcessingHolder.TileItem.ModelMatrix != dmat4.Zero) {
                jobElementBoundingBox.Transform(ProcessingHolder.TileItem.ModelMatrix);
            }
            var projectedJobElementBoundingBox = new Cuboid().CopyFrom(jobElementBoundingBox);
            projectedJobElementBoundingBox.Z = 0;
            projectedJobElementBoundingBox.SizeZ = 0;
            if (ProcessingHolder.TileItem.Boundary.Contains(projectedJobElementBoundingBox)) {
                return FieldCoverageType.Full;
            }
            if (ProcessingHolder.TileItem.Boundary.IsPartlyInCuboid(projectedJobElementBoundingBox)) {
                return FieldCoverageType.Partial;
            }
            return FieldCoverageType.None;
        }

        /// <summary>
        /// Applies the extra transformation after the resolved model matrix; non-markable elements
        /// give an empty cuboid.
        /// </summary>
        protected internal override Cuboid GetBoundingBox(dmat4 transformation) {
            if (!(ProcessingHolder.JobElementHolder.JobElement is BaseMarkableJobElement)) {
                return new Cuboid();
            }
            return ((BaseMarkableJobElement) JobElement).GetBoundingBox(transformation * ResolveMarkableConfiguration(false).ModelMatrix);
        }

        /// <summary>
        /// In Parallel and Join modes world coordinates are shifted by minus this head's xy offset,
        /// so a head offset of (100, 0) maps world x = 130 to 30. Other modes leave the
        /// transformation unchanged, and a controller without a workspace entry makes First throw.
        /// </summary>
        protected dmat4 GetRelativeTransformationToScanController(dmat4 absoluteTransformation) {
            var scanHeadSettings = WorkspaceConfiguration.ScanControllers.First(x => x.Name == ScanController.PluginMetadata.ShortLabel);
            var resultedTransformation = (WorkspaceConfiguration.MultiHeadMode == MultiHeadMode.Parallel) || WorkspaceConfiguration.MultiHeadMode == MultiHeadMode.Join ?
                dmat4.Translate(new dvec3(-scanHeadSettings.Offset.xy, 0)) * absoluteTransformation :
                absoluteTransformation;
            return resultedTransformation;
        }

        /// <summary>
        /// The offset that GetRelativeTransformationToScanController removes, or zero in modes that
        /// remove none.
        /// </summary>
        protected dvec3 GetScanControllerOffset() {
            var scanHeadSettings = WorkspaceConfiguration.ScanControllers.First(x => x.Name == ScanController.PluginMetadata.ShortLabel);
            var resultedTransformation = (WorkspaceConfiguration.MultiHeadMode == MultiHeadMode.Parallel) || WorkspaceConfiguration.MultiHeadMode == MultiHeadMode.Join ?
                new dvec3(scanHeadSettings.Offset.xy, 0) :
                dvec3.Zero;
            return resultedTransformation;
        }

        /// <summary>
        /// Cuts a command list at each Set Pen command, which starts its own group and sets that
        /// group's pen number; commands before the first one get pen -1. [A, SetPen 2, B, SetPen 3]
        /// gives (-1, [A]), (2, [SetPen 2, B]) and (3, [SetPen 3]). Empty groups are never emitted,
        /// so empty input gives an empty list.
        /// </summary>
        private IList<(int PenNumber, IList<MetafileCommand.BaseMetafileCommand> commandSet)> SplitMetafileCommands(IEnumerable<MetafileCommand.BaseMetafileCommand> commands) {
            var result = new List<(int PenNumber, IList<MetafileCommand.BaseMetafileCommand> commandSet)>();
            var penNumberCommandTrack = -1;
            IList<MetafileCommand.BaseMetafileCommand> commandTrack = new List<MetafileCommand.BaseMetafileCommand>();
            foreach (var command in commands) {
                if (command is MetafileCommand.SetPenMetafileCommand setPenCommand) {
                    if (commandTrack.Count > 0) result.Add((penNumberCommandTrack, commandTrack));
                    commandTrack = new List<MetafileCommand.BaseMetafileCommand>();
                    penNumberCommandTrack = setPenCommand.PenNumber;
                }
                commandTrack.Add(command);
            }
            if (commandTrack.Count > 0) result.Add((penNumberCommandTrack, commandTrack));
            return result;
        }

        /// <summary>
        /// In Parallel mode the field is centred on the head's offset with its own size: offset
        /// (100, 0, 0) and size (160, 160, 20) give origin (20, -80, -10). In other modes every
        /// head uses the workspace's intersected field. The size falls back to the device's field
        /// size when the workspace has no entry for the name.
        /// </summary>
        private Cuboid GetExtendedScanControllerField(string name) {
            var opticalScanControllerSettings = WorkspaceConfiguration.ScanControllers
                .FirstOrDefault(x => x.Name == name);
            var scanControllerSize = opticalScanControllerSettings?.FieldSize
                                     ?? _deviceManager.Devices.OfType<BaseScanController>().First(x => x.PluginMetadata.ShortLabel == name).FieldSize;
            var (fieldPosition, fieldSize) = WorkspaceConfiguration.MultiHeadMode switch
            {
                MultiHeadMode.Parallel => ((opticalScanControllerSettings?.Offset ?? dvec3.Zero) - scanControllerSize / 2, scanControllerSize),
                _ => (WorkspaceConfiguration.IntersectedField.Offset - WorkspaceConfiguration.IntersectedField.Size / 2, WorkspaceConfiguration.IntersectedField.Size)
            };
            var fieldBoundingBox = new Cuboid()
            {
                Origin = fieldPosition,
                Size = fieldSize
            };
            return fieldBoundingBox;
        }
    }
}
