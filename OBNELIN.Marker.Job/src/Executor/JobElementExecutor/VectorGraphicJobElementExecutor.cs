/*
 * Turns a vector-graphic job element into scan-controller lists in one of two ways: as one
 * prepared list (DoPrepareLists, then DoExecute), or as a series of streamed chunks
 * (DoRunStreamLists, which prepares, sets and executes each chunk itself). Both routes go through
 * PrepareLayerWrappersForExecution. It can clone and optimize the graphic, applies the layer/path
 * ID filter, rejects unsupported mark-on-the-fly configurations, builds path wrappers for the
 * preview mode, and splits paths for ramping or non-marking pens in ProcessPathsForExecution. It
 * ends by filling the shared _pathMotfDistanceMap through the BuildMotfInformation callback, so
 * that map is complete before PrepareVectorGraphicList reads it. For mark-on-the-fly the map holds
 * a distance and a location per path, and the manual and automatic reset-jump modes build it
 * differently.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

using GlmSharp;

using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Profile;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.Filling;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using OBNELIN.Shared;

namespace OBNELIN.Marker.Job.Executor.JobElementExecutor
{
    /// <summary>
    /// Executor for BaseMarkableVectorGraphic job elements. One instance keeps per-list state
    /// (_lastGuids, _listIndex) from one streaming run to the next.
    /// </summary>
    internal class VectorGraphicJobElementExecutor : BaseMarkableJobElementExecutor
    {
        /// <summary>
        /// Per-path MOTF data handed to PrepareVectorGraphicList. The distance is set only for
        /// paths that start a segment and is null otherwise. The location is usually the start
        /// location computed for the following path, or null when there is none. It is cleared and
        /// rebuilt by BuildExtraMotfInformation.
        /// </summary>
        private readonly IDictionary<VectorGraphicPath, (double? MotFDistance, dvec3? MotFEndLocation)> _pathMotfDistanceMap;
        /// <summary>
        /// Last list GUID set on each list ID. RunStreamPartialList waits on it before reusing that
        /// list ID. It is kept across DoRunStreamLists calls, and every value is copied to
        /// ListGuids at the end of a run.
        /// </summary>
        private readonly Dictionary<int, Guid> _lastGuids;
        /// <summary>
        /// Round-robin position in AllocationInfo.ListIDs for streamed chunks. It wraps with modulo
        /// and continues from where the previous run stopped.
        /// </summary>
        private int _listIndex;
        /// <summary>
        /// AutomaticMotfResetJumps of the element last prepared for execution; read when the motf
        /// map is built.
        /// </summary>
        private bool _automaticMotfResetJumps;

        public VectorGraphicJobElementExecutor()
        {
            _lastGuids = new Dictionary<int, Guid>();
            _listIndex = 0;

            _pathMotfDistanceMap = new Dictionary<VectorGraphicPath, (double? MotFDistance, dvec3? MotFEndLocation)>();
        }

        /// <summary>
        /// Collects one MOTF distance and start location per distinct path, in wrapper order, then
        /// picks the manual or the automatic map builder. Each distance is computed with the
        /// running maximum of earlier distances as the previous rightmost point. For example,
        /// distances 10, 6 and 14 are computed with previous points 0, 10 and 10.
        /// </summary>
        private void BuildExtraMotfInformation(IList<VectorGraphicPathWrapper> pathWrappers, double motfAzimuth, dmat4 modelMatrix)
        {
            // The map is rebuilt from scratch on every build. Both builders use Dictionary.Add,
            // which would throw on an entry left from a previous build.
            _pathMotfDistanceMap.Clear();
            // Build a collection with the path and the motf start distance for each path
            List<(VectorGraphicPath, double, dvec3)> distances = new List<(VectorGraphicPath, double, dvec3)>();
            double prevRightmostPoint = 0;
            var checkedPaths = new HashSet<VectorGraphicPath>();
            foreach (var pathWrapper in pathWrappers)
            {
                var path = pathWrapper.Path;
                // A path can appear in several wrappers. Only its first occurrence is measured,
                // which also gives each path at most one map entry.
                if (!checkedPaths.Add(path)) continue;

                Cuboid pathBoundingBox = path.GetBoundingBox(modelMatrix);
                // The margin falls back to 0 when there is no scan controller. Item1 is the path's
                // MOTF distance and Item2 its start location.
                var distanceTuple = CalculateMotfDistance(pathBoundingBox, motfAzimuth, modelMatrix, ScanController?.MotfProfile.Margin ?? 0, () => path.Location, prevRightmostPoint);
                double distance = distanceTuple.Item1;
                var pathStartLocation = distanceTuple.Item2;
                distances.Add((path, distance, pathStartLocation));
                // A running maximum rather than the last value, so a short path after a long one
                // does not move the reference back.
                prevRightmostPoint = Math.Max(distance, prevRightmostPoint);
            }

            // The beltDirection values assumes motfAzimuth = 0. If we are using other values it changes
            var beltDirection = new dvec3(new dvec2(-1, 0).Rotated(motfAzimuth), 0);
            // The flag is copied from the engine just before BuildMotfInformation runs this
            // callback. Optimization with SegmentByTime clears it on the engine, so that case
            // takes the manual builder.
            if (_automaticMotfResetJumps)
            {
                AutoBuildMotfMap(beltDirection, distances);
            }
            else
            {
                ManualBuildMotfMap(beltDirection, distances);
            }
        }

        /// <summary>
        /// Builds the map from paths flagged IsMotfResetJump. Each reset jump gets the largest
        /// distance seen up to the end of its group, which runs until the next reset jump; other
        /// paths get a null distance. Each entry is written one iteration late, because its
        /// location comes from the following path.
        /// </summary>
        private void ManualBuildMotfMap(dvec3 beltDirection, List<(VectorGraphicPath, double, dvec3)> distances)
        {
            VectorGraphicPath previousPath = null;
            dvec3? lastStartLocation = null;
            double? lastMotfDistance = null;
            double currentMaxNextPathDistance = 0;
            for (int i = 0; i < distances.Count; i++)
            {
                var (path, distance, startLocation) = distances[i];

                if (path.IsMotfResetJump)
                {
                    // Scans from this reset jump up to, but not including, the next one. The j !=
                    // i test keeps the jump itself from ending its own scan.
                    for (int j = i; j < distances.Count; j++)
                    {
                        var nextPathData = distances[j];
                        if (nextPathData.Item1.IsMotfResetJump && j != i)
                        {
                            break;
                        }

                        // currentMaxNextPathDistance is never reset, so it carries the maximum
                        // from earlier groups; a later group can only raise it.
                        currentMaxNextPathDistance = Math.Max(nextPathData.Item2, currentMaxNextPathDistance);
                    }

                    // The maximum includes this path, so (distance − max) is zero or negative and
                    // the location moves along beltDirection by the gap. Example: distance 10,
                    // group max 25, azimuth 0 so beltDirection is (−1,0,0): start − (−15)·(−1,0,0)
                    // = start − (15,0,0).
                    lastStartLocation = startLocation - (distance - currentMaxNextPathDistance) * beltDirection;
                }
                else
                {
                    // Only reset-jump paths contribute a start location, so the previous path's
                    // entry gets null here.
                    lastStartLocation = null;
                }

                if (i > 0)
                {
                    // The previous path's entry pairs its own distance with the start location
                    // just computed for this path. Dictionary.Add throws for a path that already
                    // has an entry, and the map is cleared before each build, so each path may
                    // reach it once per build.
                    _pathMotfDistanceMap.Add(previousPath ?? throw new InvalidOperationException(), (lastMotfDistance, lastStartLocation));
                }

                // Kept for the previous-path entry, which is written in the next iteration or
                // after the loop.
                lastMotfDistance = path.IsMotfResetJump ? currentMaxNextPathDistance : (double?)null;
                previousPath = path;
            }

            // The last path has no follower, so its entry pairs its own distance with its own
            // start location. Nothing is added for an empty list.
            if (previousPath != null)
            {
                _pathMotfDistanceMap.Add(previousPath, (lastMotfDistance, lastStartLocation));
            }
        }

        /// <summary>
        /// Builds the map without reset-jump flags. Each path starts a new segment unless it fits
        /// inside travel already covered, or unless it would make a segment narrower than
        /// MarkOnTheFlyMinSegmentWidth; in that case it is merged into the nearest earlier segment.
        /// Example with min width 5 and distances A 10, B 12, C 30: A gets 10; B (12 &lt; 10 + 5)
        /// is merged, which raises A to 12 and clears A's location; C starts a segment of 30. The
        /// result is A (12, null), B (null, C's location), C (30, C's location).
        /// </summary>
        private void AutoBuildMotfMap(dvec3 beltDirection, List<(VectorGraphicPath, double, dvec3)> distances)
        {
            (double?, dvec3?) lastPath = (0, dvec3.Zero);
            VectorGraphicPath previousPath = null;
            double? lastMotfDistance = null;
            double currentMaxNextPathDistance = 0;

            for (int i = 0; i < distances.Count; i++)
            {
                var (path, motfDistance, location) = distances[i];

                // A path whose distance does not exceed the furthest point already reached needs
                // no new travel. The first path is never skipped this way.
                bool ignoreCurrentPath = motfDistance <= currentMaxNextPathDistance && i > 0;

                // Clears the location in the previous path's pending entry, because no jump
                // follows it.
                if (ignoreCurrentPath) lastPath.Item2 = null;

                // Entries are added one step late, so the line above can still change the previous
                // entry.
                if (i > 0)
                {
                    _pathMotfDistanceMap.Add(previousPath ?? throw new InvalidOperationException(), lastPath);
                }

                // Total distance of all later paths. Zero means this is the last path or all later
                // paths have zero distance.
                var nextPathsTotalDistance = distances
                    .Skip(i + 1)
                    .Sum(x => x.Item2);

                // Merge test. lastMotfDistance is null until the first segment starts, and a
                // lifted comparison with null is false, so the first path always starts a segment.
                // No merge happens when later paths add up to a positive amount below the minimum
                // width.
                if (!ignoreCurrentPath
                    && motfDistance < lastMotfDistance + MarkOnTheFlyMinSegmentWidth
                    && ((lastMotfDistance.HasValue && (nextPathsTotalDistance >= MarkOnTheFlyMinSegmentWidth || nextPathsTotalDistance == 0))))
                {
                    ignoreCurrentPath = true;

                    bool validJump = false;
                    double nextDistanceToLastJump = 0;

                    // Walks back through entries already added. The first entry with a distance is
                    // extended to this path's distance, and the entry before that one has its
                    // location moved along beltDirection by the amount added.
                    for (int j = i - 1; j >= 0; j--)
                    {
                        var jumpPath = distances[j].Item1;
                        var jumpTuple = _pathMotfDistanceMap[jumpPath];

                        // Runs on the entry just before the segment start, then stops. If the
                        // segment start is the first path there is no earlier entry, so nothing is
                        // shifted.
                        if (validJump)
                        {
                            jumpTuple.Item2 += nextDistanceToLastJump * beltDirection;
                            _pathMotfDistanceMap[jumpPath] = jumpTuple;
                            break;
                        }

                        if (jumpTuple.MotFDistance.HasValue)
                        {
                            validJump = true;
                            // Extra travel needed to cover the merged path, e.g. 12 − 10 = 2 in
                            // the example above.
                            nextDistanceToLastJump = motfDistance - jumpTuple.MotFDistance.Value;
                            jumpTuple.MotFDistance = motfDistance;
                            _pathMotfDistanceMap[jumpPath] = jumpTuple;
                        }

                        // The entry right before this path loses its location, since the merged
                        // path does not start a jump. This comes after any distance update to the
                        // same copy, so both changes are stored.
                        if (j == i - 1)
                        {
                            jumpTuple.Item2 = null;
                            _pathMotfDistanceMap[jumpPath] = jumpTuple;
                        }
                    }
                }

                // Merged and covered paths store a null distance, so later backward walks pass
                // over them.
                double? actualDistance = ignoreCurrentPath ? null : (double?)motfDistance;
                // The pending entry pairs this path's distance with the next path's start
                // location, or with its own location when it is last.
                lastPath = (actualDistance, i == distances.Count - 1 ? location : distances[i + 1].Item3);
                previousPath = path;
                currentMaxNextPathDistance = Math.Max(motfDistance, currentMaxNextPathDistance);
                // Only a path that starts a segment moves the reference for the min-width test.
                // Merged paths leave it unchanged, as B leaves 10 in the example.
                if (!ignoreCurrentPath) lastMotfDistance = currentMaxNextPathDistance;
            }

            // Adds the final pending entry. Nothing is added for an empty list.
            if (previousPath != null)
            {
                _pathMotfDistanceMap.Add(previousPath, lastPath);
            }
        }

        /// <summary>
        /// Returns the first plugin type registered for BaseMarkableVectorGraphic that derives from
        /// BaseMarkablePersistentVectorGraphic, or null when none does.
        /// </summary>
        protected override Type GetSplitType()
        {
            var type = PluginTypeMap[typeof(BaseMarkableVectorGraphic)].Keys.FirstOrDefault(x => typeof(BaseMarkablePersistentVectorGraphic).IsAssignableFrom(x));
            return type;
        }

        /// <summary>
        /// The delegate is returned uncalled, so the location is read from the current element
        /// whenever it is invoked.
        /// </summary>
        protected override Func<dvec3> GetMotfStartLocation()
        {
            return StrGetLocation;
        }

        /// <summary>
        /// Prepares the whole element as one list and returns its GUID. It returns Guid.Empty
        /// without calling the controller when no path wrapper is left after preparation.
        /// itemOffset and itemCount are passed through to the controller unchanged.
        /// </summary>
        protected override Guid DoPrepareLists(int itemOffset = 0, int itemCount = int.MaxValue)
        {
            // Guards the cast below. Other element types throw before any preparation starts.
            if (!(ProcessingHolder.JobElementHolder.JobElement is BaseMarkableVectorGraphic)) throw new ArgumentNullException(nameof(JobElement), "DoPrepareLists invalid JobElement type -> not BaseMarkableVectorGraphic ");

            var markableProfile = ResolveMarkableConfiguration();
            Guid? masterGuid = null;

            // An empty MasterId means no master, and null is passed to the controller.
            if (AllocationInfo.MasterId != Guid.Empty) masterGuid = AllocationInfo.MasterId;

            var modelMatrix = markableProfile.ModelMatrix;
            // A tile's matrix is applied on top of the profile's matrix. A zero matrix on the tile
            // is treated as absent.
            if (ProcessingHolder.TileItem != null && ProcessingHolder.TileItem.ModelMatrix != dmat4.Zero)
                modelMatrix = ProcessingHolder.TileItem.ModelMatrix * modelMatrix;
            var relativeModelMatrix = GetRelativeTransformationToScanController(modelMatrix);

            // Prefers the scan-controller tiled holder, then the tile's tiled holder, then the
            // element's own holder.
            var paramJobElementHolderUsed = ProcessingHolder.ScanControllerTiledJobElementHolder
                                            ?? ProcessingHolder.TileItem?.TiledJobElementHolder
                                            ?? ProcessingHolder.JobElementHolder;

            var paramBaseMarkableVectorGraphicCurrentlyUsed = (BaseMarkableVectorGraphic)paramJobElementHolderUsed.JobElement;
            // Tiled execution marks outlines only. The profile is copied first, so the resolved
            // profile keeps its own marking mode.
            var vectorGraphicMarkableProfile = (VectorGraphicMarkerProfile)UpdateMotfResetJump(markableProfile.MarkerProfile);
            if (ProcessingHolder.TileItem != null)
            {
                vectorGraphicMarkableProfile = (VectorGraphicMarkerProfile)new VectorGraphicMarkerProfile().CopyFrom(vectorGraphicMarkableProfile);
                vectorGraphicMarkableProfile.MarkingMode = MarkingMode.Outline;
            }

            var rootLayerWrappers = PrepareLayerWrappersForExecution(paramJobElementHolderUsed, vectorGraphicMarkableProfile, modelMatrix);
            bool repeatOnCard = AllocationInfo.RepeatMode == RepeatMode.Natively;
            // With path-level iteration the controller gets the total passes across all execution
            // sequences, e.g. sequences of 2 and 3 give 5. Other levels pass 1.
            int executionCount = paramBaseMarkableVectorGraphicCurrentlyUsed.MarkerProfile.IterationLevel == IterationLevel.Path
                ? paramBaseMarkableVectorGraphicCurrentlyUsed.ExecutionSequences.Sum(x => x.Executions)
                : 1;

            if (!rootLayerWrappers.Any(x => x.LayerWrappers.Any(layer => layer.PathWrappers.Any()))) return Guid.Empty;

            var iODataCondition = ResolveIOPortCondition();

            // _pathMotfDistanceMap was filled by PrepareLayerWrappersForExecution above, so this
            // call has to come after it.
            var guid = ScanController.PrepareVectorGraphicList(rootLayerWrappers,
                paramBaseMarkableVectorGraphicCurrentlyUsed.VectorGraphicEngine.DefaultPenNumber, relativeModelMatrix, markableProfile.MarkerProfile,
                _pathMotfDistanceMap, GetScanControllerOffset(), iODataCondition, ParentListGuid, itemOffset, itemCount, executionCount, repeatOnCard,
                IsSingleList, masterGuid);
            return guid;
        }

        /// <summary>
        /// Produces the layer wrappers to send to the controller. As a side effect it sets
        /// _automaticMotfResetJumps and rebuilds _pathMotfDistanceMap. Configuration errors throw
        /// ApplicationException, and preview modes not handled in the switch return an empty list
        /// without MOTF data.
        /// </summary>
        private IList<VectorGraphicLayersWrapper> PrepareLayerWrappersForExecution(JobElementHolder jobElementHolder, VectorGraphicMarkerProfile markerProfile, dmat4 modelMatrix)
        {
            bool hasOptimizationRequired = JobExecutorProfile.OptimizationSettings?.OptimizationRequired() ?? false;

            BaseMarkableVectorGraphic jobElement = (BaseMarkableVectorGraphic)jobElementHolder.JobElement;

            JobElementHolder clonedJobElementHolder;
            // Optimization works on a clone so the original element's geometry is not changed. The
            // clone is rebuilt with the current model matrix before it is used.
            if (hasOptimizationRequired)
            {
                clonedJobElementHolder = JobElementManager.Clone(jobElementHolder);
                // For a non-persistent graphic, the source layers are cloned and appended to the
                // clone's engine.
                if (!jobElement.PersistVectorGraphic)
                {
                    foreach (var layer in JobElementManager.CloneLayers(jobElement.VectorGraphicEngine.Layers))
                    {
                        var newVectorGraphicEngine = ((BaseMarkableVectorGraphic)clonedJobElementHolder.JobElement).VectorGraphicEngine;
                        newVectorGraphicEngine.InsertLayer(newVectorGraphicEngine.Layers.Count, layer);
                    }
                }

                jobElement = (BaseMarkableVectorGraphic)clonedJobElementHolder.JobElement;
                jobElement.Rebuild(modelMatrix);
            }

            var layers = jobElement.VectorGraphicEngine.Layers.ToList();

            // When the parent element is a distance-sensor flow, its layers are added to this
            // element's layers.
            var disDataCond = ParentProcessingHolder.JobElementHolder.JobElement as BaseDistanceSensorFlow;
            if (disDataCond != null)
            {
                var graphic = disDataCond.VectorGraphicEngine.Layers;
                layers.AddRange(graphic);
            }

            // With the Filter we are exporting, including or excluding Layers and/or Paths
            if (JobExecutorProfile.VectorGraphicElementFilterType == ListType.White)
            {
                var graphic = new List<VectorGraphicLayer>();
                // Layers or paths white listed
                foreach (var layer in layers)
                {
                    // Layer is whitelisted
                    if (JobExecutorProfile.VectorGraphicElementFilters.Any(x => x.ID == layer.ID))
                        graphic.Add(layer);
                    // Layer has paths whitelisted
                    else if (layer.Paths.Any(x => JobExecutorProfile.VectorGraphicElementFilters.Any(y => x.ID == y.ID)))
                    {
                        // A layer with only some paths listed is copied, and the unlisted paths
                        // are removed from the copy, leaving the original layer as it was. Indices
                        // are taken from the original layer and removal runs from the end, so
                        // earlier indices stay valid. Layers with nothing listed are dropped.
                        var newLayer = LayerFactory();
                        newLayer.CopyFrom(layer);
                        // Remove paths
                        for (var i = layer.Paths.Count - 1; i >= 0; i--)
                        {
                            if (JobExecutorProfile.VectorGraphicElementFilters.All(x => x.ID != layer.Paths[i].ID))
                                newLayer.RemovePath(i);
                        }
                        graphic.Add(newLayer);
                    }
                }
                layers = graphic;
            }
            else if (JobExecutorProfile.VectorGraphicElementFilterType == ListType.Black)
            {
                var graphic = new List<VectorGraphicLayer>();
                // Layers or paths black listed
                foreach (var layer in layers)
                {
                    // Layer is blacklisted
                    if (JobExecutorProfile.VectorGraphicElementFilters.Any(x => x.ID == layer.ID)) continue;
                    // Layer has paths blacklisted
                    if (layer.Paths.Any(x => JobExecutorProfile.VectorGraphicElementFilters.Any(y => x.ID == y.ID)))
                    {
                        // Same copy-and-remove scheme, removing the listed paths instead. Listed
                        // layers are dropped entirely, and layers with nothing listed are kept as
                        // they are.
                        var newLayer = LayerFactory();
                        newLayer.CopyFrom(layer);
                        // Remove paths
                        for (var i = layer.Paths.Count - 1; i >= 0; i--)
                        {
                            if (JobExecutorProfile.VectorGraphicElementFilters.Any(x => x.ID == layer.Paths[i].ID))
                                newLayer.RemovePath(i);
                        }
                        graphic.Add(newLayer);
                    }
                    else
                    {
                        graphic.Add(layer);
                    }
                }
                layers = graphic;
            }

            if (hasOptimizationRequired)
            {
                var universalScanController = ScanController;
                // Null-conditional propagation makes the whole sum null when there is no scan
                // controller, which gives 0.
                var motfStartAngle = universalScanController?.MotfProfile.PrimaryMotfDecoder.Direction.Azimuth + Math.PI ?? 0; // 180° since PLT/PD-LD geometry

                var paramMarkableConfiguration = ResolveMarkableConfiguration();

                jobElement.VectorGraphicEngine.VectorGraphicOptimizer.OptimizeVectors(
                    layers.ToList(),
                    JobExecutorProfile.OptimizationSettings,
                    modelMatrix,
                    motfStartAngle,
                    jobElement.VectorGraphicEngine.PenNumber ?? jobElement.PenNumber,
                    paramMarkableConfiguration.MarkerProfile.PenSet,
                    CancellationToken
                );

                // Time-based segmentation turns off automatic reset jumps on the engine, so
                // BuildExtraMotfInformation later takes the manual builder.
                if (JobExecutorProfile.OptimizationSettings.Sort.SegmentByTime)
                    jobElement.VectorGraphicEngine.AutomaticMotfResetJumps = false;
            }

            // True when exactly one layer is marked and that layer has exactly one path. This is
            // what allows multi-pass MOTF without path-level iteration.
            bool singleLayerSinglePath =
                layers.Count(x => x.VectorGraphicElementMarkerProfile.ShouldMark) == 1 &&
                layers.First(x => x.VectorGraphicElementMarkerProfile.ShouldMark).Paths.Count == 1;

            // A negative Executions count stands for infinite passes, which MOTF rejects.
            bool hasInfiniteExecutions = AllocationInfo.ExecutorOptions.HasFlag(ExecutorOptions.EnableMarkOnTheFly) &&
                jobElement.ExecutionSequences.Any(x => x.Executions < 0);

            if (hasInfiniteExecutions)
                throw new ApplicationException("Invalid marking configuration. MOTF with infinite passes is not supported.");

            // Example: two sequences of 1 pass each sum to 2, which counts as multiple passes.
            bool hasMultiplePasses = AllocationInfo.ExecutorOptions.HasFlag(ExecutorOptions.EnableMarkOnTheFly) &&
                jobElement.ExecutionSequences.Sum(x => x.Executions) > 1;

            if (hasMultiplePasses && !singleLayerSinglePath && markerProfile.IterationLevel != IterationLevel.Path)
                throw new ApplicationException(
                    "Invalid marking configuration. MOTF with multiple passes can only be executed in path-level iteration or if the object is only a single path.\n" +
                    "Segmentation optimization will create multiple paths.");

            // Tests the job element set on this executor, not the possibly tiled element being
            // prepared.
            if (JobElement is BaseMultiCrossSectionVectorGraphic && markerProfile.IterationLevel == IterationLevel.Session)
                throw new ApplicationException(
                    "Invalid marking configuration. Solid can only be executed in layer-level or path-level iteration.");

            // Works on the engine's own layers, not on the filtered list built above. It uses 500
            // and 100 as the tolerances when no optimization settings exist.
            if (JobExecutorProfile.ExecutorOptions.HasFlag(ExecutorOptions.EnableEndlessMarkOnTheFly))
            {
                foreach (var layer in jobElement.VectorGraphicEngine.Layers)
                    jobElement.VectorGraphicEngine.VectorGraphicOptimizer.ReplaceAllCommandsByPolylines(layer, JobExecutorProfile.OptimizationSettings?.TolerancesNumOfPoints ?? 500, JobExecutorProfile.OptimizationSettings?.TolerancesCollinearityDistance ?? 100);
            }

            IList<VectorGraphicLayersWrapper> preparedLayerWrappers = null;

            // isSessionMode is passed as removeSequence to ProcessPathsForExecution, which resets
            // every execution count to 1.
            bool isSessionMode = false;
            switch (JobExecutorProfile.PreviewMarkingMode)
            {
                // Same as JobElement, but with execution counts reset to a single pass.
                case PreviewMode.JobElementSingleSequence:
                    isSessionMode = true;
                    goto case PreviewMode.JobElement;

                // The pointer's live preview (the device panel's test pattern) marks the element.
                case PreviewMode.LivePreview:
                case PreviewMode.JobElement:
                    var executionWrappers = jobElement.VectorGraphicEngine
                        .PrepareLayersWrappers(
                            layers,
                            markerProfile.MarkingMode,
                            markerProfile.IterationLevel,
                            markerProfile.IsAlternate,
                            false,
                            JobExecutorProfile.IgnoreScanController);

                    // By this point the earlier check has forced path-level iteration or a single
                    // path. Here, multi-pass MOTF with fillings is rejected unless the object is a
                    // single path.
                    if (markerProfile.MarkingMode.HasFilling() && hasMultiplePasses && !singleLayerSinglePath)
                    {
                        bool paramMarkableJobElementHasFilling = jobElement.VectorGraphicEngine.FillingManager.FillingProfiles.Any()
                            || layers.Any(x => x.FillingManager.FillingProfiles.Any());
                        if (paramMarkableJobElementHasFilling)
                            throw new ApplicationException(
                                "Invalid marking configuration. MOTF with multiple passes can execute fillings in path only or if the object is only a single path.");
                    }

                    preparedLayerWrappers = ProcessPathsForExecution(executionWrappers,
                        markerProfile.PenSet, markerProfile.MarkingMode, markerProfile.IterationLevel, modelMatrix, false, isSessionMode);
                    break;

                // Forces outline wrappers and passes onlyGeometry true to both preparation steps.
                case PreviewMode.Outline:
                    isSessionMode = true;

                    var executionWrappers2 = jobElement.VectorGraphicEngine
                        .PrepareLayersWrappers(
                            layers,
                            MarkingMode.Outline,
                            markerProfile.IterationLevel,
                            markerProfile.IsAlternate,
                            true,
                            JobExecutorProfile.IgnoreScanController);

                    preparedLayerWrappers = ProcessPathsForExecution(executionWrappers2,
                        markerProfile.PenSet, markerProfile.MarkingMode, markerProfile.IterationLevel, modelMatrix, true, isSessionMode);
                    break;

                // Replaces the graphic with one closed rectangle path around its bounding box,
                // taken with the identity matrix. A null box yields a default Cuboid.
                case PreviewMode.BoundingRectangle:
                    isSessionMode = true;

                    var boundingRectangleLayer = LayerFactory();
                    var boundingRectangle = jobElement.GetBoundingBox(dmat4.Identity) ?? new Cuboid();
                    var boundingRectanglePath = boundingRectangleLayer.AddPath(boundingRectangle.Origin, false, false);
                    // The three remaining corners and then the origin again close the rectangle in
                    // the XY plane, at the box origin's z.
                    boundingRectanglePath.PolyLineTo(new List<dvec3>
                    {
                        boundingRectangle.Origin + new dvec3(boundingRectangle.Size.x, 0, 0),
                        boundingRectangle.Origin + new dvec3(boundingRectangle.Size.x, boundingRectangle.Size.y, 0),
                        boundingRectangle.Origin + new dvec3(0,boundingRectangle.Size.y, 0),
                        boundingRectangle.Origin
                    });

                    preparedLayerWrappers = new List<VectorGraphicLayersWrapper>
                    {
                        new VectorGraphicLayersWrapper
                        {
                            LayerWrappers =
                            {
                                new VectorGraphicLayerWrapper
                                {
                                    PathWrappers =
                                    {
                                        new VectorGraphicPathWrapper
                                        {
                                            Path = boundingRectanglePath
                                        }
                                    }
                                }
                            }
                        }
                    };
                    break;

                // Replaces the graphic with a single path holding its 2D convex hull.
                case PreviewMode.ConvexHull:
                    isSessionMode = true;

                    var convexHullLayer = LayerFactory();
                    var convexHullPath = convexHullLayer.InsertPath(0, jobElement.VectorGraphicEngine.GetConvexHull2D());

                    preparedLayerWrappers = new List<VectorGraphicLayersWrapper>
                    {
                        new VectorGraphicLayersWrapper
                        {
                            LayerWrappers =
                            {
                                new VectorGraphicLayerWrapper
                                {
                                    PathWrappers =
                                    {
                                        new VectorGraphicPathWrapper
                                        {
                                            Path = convexHullPath
                                        }
                                    }
                                }
                            }
                        }
                    };
                    break;
            }

            // MOTF data is built only when a preview mode produced wrappers.
            if (preparedLayerWrappers != null)
            {
                IList<VectorGraphicPathWrapper> pathWrappers = new List<VectorGraphicPathWrapper>();

                foreach (var layerWrapper in preparedLayerWrappers)
                {
                    foreach (var pathWrapper in layerWrapper.LayerWrappers)
                        pathWrappers.AddRange(pathWrapper.PathWrappers);
                }

                // Has to be set before BuildMotfInformation, whose callback reads it through
                // BuildExtraMotfInformation.
                _automaticMotfResetJumps = jobElement.VectorGraphicEngine.AutomaticMotfResetJumps;
                BuildMotfInformation(modelMatrix, markerProfile,
                    (motfAzimuth, localModelMatrix) => BuildExtraMotfInformation(pathWrappers, motfAzimuth, localModelMatrix));
            }

            return preparedLayerWrappers ?? new List<VectorGraphicLayersWrapper>();
        }

        /// <summary>
        /// Post-processes the wrappers in place and returns the same list. With removeSequence,
        /// Executions becomes 1 at every level. When any pen ramps or does not mark, paths using
        /// such pens are split by Path.PrepareExecution; the extra pieces are inserted after the
        /// original wrapper, and paths with no pieces are removed.
        /// </summary>
        private IList<VectorGraphicLayersWrapper> ProcessPathsForExecution(IList<VectorGraphicLayersWrapper> layersWrappers, PenSet penSet,
            MarkingMode markingMode, IterationLevel iterationLevel, dmat4 modelMatrix, bool onlyGeometry, bool removeSequence)
        {
            if (removeSequence)
            {
                foreach (var layerWrapper in layersWrappers)
                {
                    layerWrapper.Executions = 1;
                    foreach (var vectorGraphicLayerWrapper in layerWrapper.LayerWrappers)
                    {
                        vectorGraphicLayerWrapper.Executions = 1;
                        foreach (var pathWrapper in vectorGraphicLayerWrapper.PathWrappers)
                            pathWrapper.Executions = 1;
                    }
                }
            }

            // Skips the whole pass when no pen ramps and every pen marks.
            if (penSet.PenMap.Values.Any(x =>
                x.RampingMode != RampingMode.Disabled || x.ShouldMark == false))
            {
                // Prevents preparing the same path object twice when several wrappers share it.
                var processedPaths = new HashSet<VectorGraphicPath>();

                foreach (var layerWrapper in layersWrappers)
                {
                    foreach (var vectorGraphicLayerWrapper in layerWrapper.LayerWrappers)
                    {
                        // Save references since they may change in length during iteration.
                        var pathWrappers = new List<VectorGraphicPathWrapper>(vectorGraphicLayerWrapper.PathWrappers);
                        // Number of wrappers inserted so far in this layer. It maps indices in the
                        // snapshot to positions in the live list.
                        int splitPathsCount = 0;

                        List<int> nonMarkablePathWrapperIndices = new List<int>();

                        for (var index = 0; index < pathWrappers.Count; index++)
                        {
                            var pathWrapper = pathWrappers[index];

                            // The wrapper's own pen, plus every pen set by a SetPen command when
                            // the path is not a filling.
                            var penNumbers = new HashSet<int> { pathWrapper.PenNumber };
                            if (!pathWrapper.IsFilling)
                                penNumbers.UnionWith(pathWrapper.Path.Commands
                                    .Where(x => x is SetPenMetafileCommand)
                                    .Select(x => ((SetPenMetafileCommand)x).PenNumber));

                            var rampingInfo = (Start: false, End: false);
                            var hasNotMarkingCommands = false;

                            // Ramping is taken only from the wrapper's own pen. The pen condition
                            // holds when outlines are marked and the wrapper is not a filling, or
                            // when fillings are marked and it is one. Every collected pen is
                            // checked for ShouldMark under the same condition.
                            foreach (var commandPenNumber in penNumbers)
                            {
                                MarkerPen commandPen = penSet.PenMap.TryGetValue(commandPenNumber, out var pen) ? pen : penSet.DefaultPen;

                                // We need to prepare execution for path if ramping is enabled only if default pen has ramping enabled too if we are marking an outline, we are not filling or we are filling and the filling is starting or ending.
                                if (commandPenNumber == pathWrapper.PenNumber
                                   && commandPen.RampingMode != RampingMode.Disabled
                                   && (!(!markingMode.HasOutline() || pathWrapper.IsFilling) || (markingMode.HasFilling() && pathWrapper.IsFilling)))
                                    rampingInfo = (commandPen.RampingStartSegments.Any() || commandPen.SecondaryRampingStartSegments.Any(), commandPen.RampingEndSegments.Any() || commandPen.SecondaryRampingEndSegments.Any());

                                // A non-marking pen cannot be used with path-level iteration.
                                // Otherwise it flags the path for splitting.
                                if (commandPen.ShouldMark == false)
                                    if (!(!markingMode.HasOutline() || pathWrapper.IsFilling)
                                        || (markingMode.HasFilling() && pathWrapper.IsFilling))
                                    {
                                        if (iterationLevel == IterationLevel.Path)
                                            throw new ApplicationException(
                                                "Invalid marking configuration. A pen whose ShouldMark property is set to false cannot be used in path-level iteration.");
                                        hasNotMarkingCommands = true;
                                    }
                            }

                            var needsRampingPathExecution = rampingInfo.Start || rampingInfo.End;

                            // Paths that need neither ramping nor non-marking handling are left
                            // untouched.
                            if (!needsRampingPathExecution && !hasNotMarkingCommands) continue;

                            if (processedPaths.Contains(pathWrapper.Path))
                                continue;

                            // Variable marking speed means path-level iteration with exactly one
                            // execution sequence of more than one pass. That pass count is handed
                            // to PrepareExecution, otherwise −1 is passed.
                            var hasVariableMarkingSpeed = ((VectorGraphicMarkerProfile)((BaseMarkableVectorGraphic)JobElement).MarkerProfile).IterationLevel == IterationLevel.Path && ((BaseMarkableVectorGraphic)JobElement).ExecutionSequences.Count == 1 && ((BaseMarkableVectorGraphic)JobElement).ExecutionSequences.First().Executions > 1;

                            var paths = pathWrapper.Path.PrepareExecution(penSet, modelMatrix, needsRampingPathExecution, onlyGeometry, hasNotMarkingCommands, pathWrapper.PenNumber, hasVariableMarkingSpeed ? ((BaseMarkableVectorGraphic)JobElement).ExecutionSequences.First().Executions : -1);

                            var previousExecutionValue = pathWrapper.Executions;
                            if (paths.Count == 0)
                            {
                                // A path with no pieces is scheduled for removal. Its index is
                                // shifted by earlier insertions to match the live list.
                                nonMarkablePathWrapperIndices.Add(splitPathsCount + index);
                                processedPaths.Add(pathWrapper.Path);
                            }
                            else if (paths.Count > 0)
                            {
                                // The first piece replaces the wrapper's path in place, keeping
                                // the wrapper's position and pen.
                                pathWrapper.Path = paths.First();
                                processedPaths.Add(pathWrapper.Path);

                                // Example: with 5 passes and start ramping the first piece gets 1;
                                // with only end ramping it gets 4; with 2 passes it gets 1 either
                                // way.
                                if (hasVariableMarkingSpeed)
                                {
                                    // If hasVariableMarkingSpeed don't repeat
                                    if (previousExecutionValue == 2)
                                    {
                                        pathWrapper.Executions = 1;
                                    }
                                    else pathWrapper.Executions = rampingInfo.Start ? 1 : previousExecutionValue - (rampingInfo.Start ? 1 : 0) - (rampingInfo.End ? 1 : 0);
                                }
                            }

                            // Remaining pieces get new wrappers. Example with 5 passes, start and
                            // end ramping, and three pieces: the middle piece gets 5 − 1 − 1 = 3
                            // and the last gets 1; without end ramping the last would get 4. These
                            // counts are set whether or not variable speed applies.
                            for (int k = 1; k < paths.Count; k++)
                            {
                                var path = paths[k];
                                var subWrapper = new VectorGraphicPathWrapper
                                {
                                    Path = path,
                                    Executions = previousExecutionValue,
                                    PenNumber = path.PenNumber ?? pathWrapper.PenNumber,
                                    IsFilling = pathWrapper.IsFilling,
                                };
                                // Inserted right after the wrapper and its earlier pieces, so the
                                // pieces keep their order.
                                vectorGraphicLayerWrapper.PathWrappers.Insert(splitPathsCount + index + k, subWrapper);
                                // First path executes only once
                                if (previousExecutionValue == 2)
                                {
                                    subWrapper.Executions = 1;
                                }
                                else
                                {
                                    // Only end path executes only once
                                    subWrapper.Executions =
                                        k == paths.Count - 1 ? (rampingInfo.End ? 1 : previousExecutionValue - 1)
                                        // Non ramping path executions takes into account if start or end ramping execution has already been used.
                                        : previousExecutionValue - (rampingInfo.Start ? 1 : 0) - (rampingInfo.End ? 1 : 0);
                                }
                            }
                            // Keeps the snapshot-to-live offset in step for the wrappers that
                            // follow.
                            splitPathsCount += Math.Max(paths.Count - 1, 0);
                        }

                        // Remove paths not asigned to a pen to avoid jump to location
                        nonMarkablePathWrapperIndices.Reverse();
                        // Indices are recorded in ascending order, so removing them in reverse
                        // keeps the remaining ones valid.
                        foreach (var pathWrapperIndex in nonMarkablePathWrapperIndices)
                            vectorGraphicLayerWrapper.PathWrappers.RemoveAt(pathWrapperIndex);
                    }
                }
            }

            return layersWrappers;
        }

        /// <summary>
        /// Executes the list that DoPrepareLists set on the first allocated list ID.
        /// </summary>
        protected override void DoExecute()
        {
            var listId = AllocationInfo.ListIDs[0];

            var vectorGraphic = ProcessingHolder.JobElementHolder.JobElement as BaseMarkableVectorGraphic;
            // A split piece, as opposed to the split master itself, first sends a chain request
            // with the pen of its first path.
            bool isSplittedMaster = vectorGraphic != null
                              && ProcessingHolder.SplitMaster != null
                              && !ReferenceEquals(ProcessingHolder.SplitMaster, ProcessingHolder.JobElementHolder);

            if (isSplittedMaster)
            {
                var markableProfile = ResolveMarkableConfiguration();
                var vectorGraphicMarkableProfile = (VectorGraphicMarkerProfile)markableProfile.MarkerProfile;
                var penSet = vectorGraphicMarkableProfile.PenSet;

                // First() throws if the piece has no layer or no path.
                var layer = vectorGraphic.VectorGraphicEngine.Layers.First();
                var path = layer.Paths.First();
                // The path's pen overrides the element's pen, and a pen number missing from the
                // map falls back to the default pen.
                var penNumber = path.PenNumber ?? vectorGraphic.PenNumber;
                var pen = penSet.PenMap.TryGetValue(penNumber, out var markerPen) ? markerPen : penSet.DefaultPen;
                SendChainRequest(pen);
            }

            ScanController.ExecuteList(listId, true, CancellationToken);
            JobElementExecuteListCalledDelegate?.Invoke(JobElement);
        }

        /// <summary>
        /// Default entry point: the normal remaining-execution count, with mark-in-progress
        /// prepared.
        /// </summary>
        protected override void DoRunStreamLists()
        { DoRunStreamLists(false, true); }

        /// <summary>
        /// Streams the element in chunks sized by execution time and point count. All paths are
        /// flattened into one layer wrapper, with repeated passes expanded into separate wrappers.
        /// The split indices then cut that list into chunks, and each chunk is prepared, set and
        /// executed on list IDs taken in rotation.
        /// </summary>
        protected void DoRunStreamLists(bool forceRemainingExecutions, bool shouldTriggerMip)
        {
            if (!(ProcessingHolder.JobElementHolder.JobElement is BaseMarkableVectorGraphic)) throw new ArgumentNullException(nameof(JobElement), "DoRunStreamLists invalid JobElement type -> not BaseMarkableVectorGraphic ");

            var markableProfile = ResolveMarkableConfiguration();
            var modelMatrix = markableProfile.ModelMatrix;
            if (ProcessingHolder.TileItem != null && ProcessingHolder.TileItem.ModelMatrix != dmat4.Zero)
                modelMatrix = ProcessingHolder.TileItem.ModelMatrix * modelMatrix;

            var paramJobElementHolderUsed = ProcessingHolder.ScanControllerTiledJobElementHolder
                                            ?? ProcessingHolder.TileItem?.TiledJobElementHolder
                                            ?? ProcessingHolder.JobElementHolder;

            var paramBaseMarkableVectorGraphicCurrentlyUsed = (BaseMarkableVectorGraphic)paramJobElementHolderUsed.JobElement;
            var vectorGraphicMarkableProfile = (VectorGraphicMarkerProfile)UpdateMotfResetJump(markableProfile.MarkerProfile);
            if (ProcessingHolder.TileItem != null)
            {
                vectorGraphicMarkableProfile = (VectorGraphicMarkerProfile)new VectorGraphicMarkerProfile().CopyFrom(vectorGraphicMarkableProfile);
                vectorGraphicMarkableProfile.MarkingMode = MarkingMode.Outline;
            }

            var layers = PrepareLayerWrappersForExecution(paramJobElementHolderUsed, vectorGraphicMarkableProfile, modelMatrix);

            IList<VectorGraphicLayersWrapper> rootLayerWrappers = new List<VectorGraphicLayersWrapper>();
            var layerWrappers = new VectorGraphicLayersWrapper();
            rootLayerWrappers.Add(layerWrappers);

            var layerWrapper = new VectorGraphicLayerWrapper();
            layerWrappers.LayerWrappers.Add(layerWrapper);
            var pathWrappers = layerWrapper.PathWrappers;

            foreach (var layerItemWrapper in layers)
            {
                var layerItemPathWrappers = layerItemWrapper.GetFlattenedPaths();
                foreach (var pathWrapper in layerItemPathWrappers)
                {
                    // A wrapper with more passes is copied once per pass. A count of 0 or less
                    // adds no copy, so that path is dropped.
                    if (pathWrapper.Executions == 1)
                    {
                        pathWrappers.Add(pathWrapper);
                    }
                    else
                    {
                        for (var l = 0; l < pathWrapper.Executions; l++)
                        {
                            var subWrapper = new VectorGraphicPathWrapper
                            {
                                Path = pathWrapper.Path,
                                PenNumber = pathWrapper.PenNumber,
                                IsFilling = pathWrapper.IsFilling,
                            };
                            pathWrappers.Add(subWrapper);
                        }
                    }
                }
            }

            // Path indices where each later chunk starts. An empty result means a single chunk.
            var pathOffsets = paramBaseMarkableVectorGraphicCurrentlyUsed.GetExecutionTimeSplitIndices(rootLayerWrappers, markableProfile.MarkerProfile.PenSet,
                    modelMatrix, AllocationInfo.ExecutionTimeFirstList, AllocationInfo.ExecutionTimeSubsequentList, AllocationInfo.MinPointsPerList, AllocationInfo.MaxPointsPerList);
            var jobElementId = paramBaseMarkableVectorGraphicCurrentlyUsed.JobElementID;

            // Example: offsets [100, 250] give 3 chunks. forceRemainingExecutions reports 2 to
            // finish regardless of the chunk count.
            ProcessingHolder.RemainingExecutionsToStart = pathOffsets.Count + 1;
            ProcessingHolder.RemainingExecutionsToFinish = forceRemainingExecutions ? 2 : pathOffsets.Count + 1;
            // Only a single-chunk run may repeat on the card.
            bool repeatOnCard = pathOffsets.Count == 0;

            if (shouldTriggerMip)
                ScanController.PrepareMarkInProgress(JobElement is BaseMarkableJobElement, null);

            // i = −1 is the first chunk, which starts at 0. With offsets [100, 250] the chunks are
            // (0, 100), (100, 150) and (250, −1), where −1 means up to the end; with no offsets
            // the only chunk is (0, −1).
            for (int i = -1; i < pathOffsets.Count; i++)
            {
                // An abort stops before any further chunk and before the GUIDs are copied to
                // ListGuids.
                if (VerifyAbortState("run stream")) return;

                int offset = i == -1 ? 0 : pathOffsets[i];
                int count = i == pathOffsets.Count - 1 ? -1 : pathOffsets[i + 1] - offset;

                Logger?.Trace($"JobElementID={jobElementId} Executor={ExecutorId}: execution {i}/{Executions} -> begin streaming {count} paths starting from {offset}...");
                var listId = AllocationInfo.ListIDs[_listIndex];

                // A list ID seen for the first time has no earlier list to wait on.
                if (!_lastGuids.ContainsKey(listId))
                    _lastGuids.Add(listId, Guid.Empty);

                // Same chain request as in DoExecute, repeated for every chunk.
                var isSplittedMaster = ProcessingHolder.JobElementHolder.JobElement is BaseMarkableVectorGraphic
                    && ProcessingHolder.SplitMaster != null
                    && !ReferenceEquals(ProcessingHolder.SplitMaster, ProcessingHolder.JobElementHolder);
                if (isSplittedMaster)
                {
                    var splitMarkerProfile = (VectorGraphicMarkerProfile)markableProfile.MarkerProfile;
                    var penSet = splitMarkerProfile.PenSet;

                    var layer = paramBaseMarkableVectorGraphicCurrentlyUsed.VectorGraphicEngine.Layers.First();
                    var path = layer.Paths.First();
                    var penNumber = path.PenNumber ?? paramBaseMarkableVectorGraphicCurrentlyUsed.PenNumber;
                    var pen = penSet.PenMap.TryGetValue(penNumber, out var markerPen) ? markerPen : penSet.DefaultPen;
                    SendChainRequest(pen);
                }

                RunStreamPartialList(rootLayerWrappers, listId, modelMatrix, vectorGraphicMarkableProfile, offset, count, repeatOnCard, _lastGuids);

                // Advances the rotation. With two list IDs, chunks go to positions 0, 1, 0 and so
                // on.
                _listIndex = (_listIndex + 1) % AllocationInfo.ListIDs.Count;
                Logger?.Trace($"JobElementID={jobElementId} Executor={ExecutorId}: execution {i}/{Executions} -> end streaming {count} paths starting from {offset}...");
            }

            // Adds the last GUID of every list ID used so far, including IDs used in earlier runs
            // of this executor.
            foreach (var lastGuid in _lastGuids.Values)
                ListGuids.Add(lastGuid);
        }

        /// <summary>
        /// Prepares one chunk, waits until the previous list on the same list ID finishes, then
        /// sets and executes the new one. It returns early on abort before preparing, before
        /// setting and before executing.
        /// </summary>
        private void RunStreamPartialList(IList<VectorGraphicLayersWrapper> wrappers,
            int listId, dmat4 modelMatrix, VectorGraphicMarkerProfile markerProfile, int pathOffset, int pathCount, bool repeatOnCard, IDictionary<int, Guid> lastGuids)
        {
            if (VerifyAbortState("run stream")) return;

            PrepareTimeStopWatch.Start();

            // Same holder preference as in DoRunStreamLists.
            var jobElement = (BaseMarkableVectorGraphic)(ProcessingHolder.ScanControllerTiledJobElementHolder
                ?? ProcessingHolder.TileItem?.TiledJobElementHolder
                ?? ProcessingHolder.JobElementHolder).JobElement;
            var jobElementId = jobElement.JobElementID;

            var relativeModelMatrix = GetRelativeTransformationToScanController(modelMatrix);

            // Total passes across all execution sequences, passed to the controller unchanged.
            int executions = jobElement.ExecutionSequences.Sum(x => x.Executions);

            Logger?.Trace($"JobElementID={jobElementId} Executor={ExecutorId}: preparing streaming list {listId}...");

            var iODataCondition = ResolveIOPortCondition();
            // The IO condition applies only when the element uses a single list.
            if (!IsSingleList)
                iODataCondition.UseCondition = false;

            // Passes no parent list, true where the one-list route passes IsSingleList, and no
            // master GUID.
            var guid = ScanController.PrepareVectorGraphicList(wrappers,
                jobElement.VectorGraphicEngine.DefaultPenNumber, relativeModelMatrix, markerProfile,
                _pathMotfDistanceMap, GetScanControllerOffset(), iODataCondition, null, pathOffset, pathCount, executions, repeatOnCard, true);
            PrepareTimeStopWatch.Stop();
            // Lets later handling map this list GUID back to its processing holder.
            ListToJobElementMap[guid] = ProcessingHolder;
            // Clearing the master ID here means any later preparation for this allocation runs
            // without a master.
            AllocationInfo.MasterId = Guid.Empty;

            // Waits so that a list still running on this ID is not replaced.
            if (lastGuids.ContainsKey(listId) && lastGuids[listId] != Guid.Empty)
            {
                Logger?.Trace($"JobElementID={jobElementId} Executor={ExecutorId}: waiting streaming list {listId}");
                ScanController.WaitExecution(lastGuids[listId], CancellationToken);
                Logger?.Trace($"JobElementID={jobElementId} Executor={ExecutorId}: done waiting streaming list {listId}");
            }

            if (VerifyAbortState("run stream")) return;

            SetTimeStopWatch.Start();
            Logger?.Trace($"JobElementID={jobElementId} Executor={ExecutorId}: setting streaming list {listId}");
            ScanController.SetList(guid, listId, false, true);
            JobElementSetListCalledDelegate?.Invoke(JobElement);
            // Recorded only after SetList, so the next chunk on this ID waits for this one.
            lastGuids[listId] = guid;

            SetTimeStopWatch.Stop();
            if (VerifyAbortState("run stream")) return;

            Logger?.Trace($"JobElementID={jobElementId} Executor={ExecutorId}: executing streaming list {listId}...");
            ScanController.ExecuteList(listId, true, CancellationToken);
            JobElementExecuteListCalledDelegate?.Invoke(JobElement);
        }

        /// <summary>
        /// Location of the first path of the first layer of the executor's job element, or the zero
        /// vector when there is none.
        /// </summary>
        private dvec3 StrGetLocation()
        {
            var layer = ((BaseMarkableVectorGraphic)JobElement).VectorGraphicEngine.Layers.FirstOrDefault();
            return layer?.Paths.FirstOrDefault()?.Location ?? dvec3.Zero;
        }
    }
}
