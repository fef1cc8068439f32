/*
 * Cuts an imported solid's facets into flat slices stacked along z and turns each slice into a
 * markable vector layer with fillings. DoBuildSlice first creates one unmarkable placeholder layer
 * per slice. DoDoBuildSlice intersects the facets with the slice plane through SplitFacet, joins
 * the cut segments with MergePolyLines and writes the result into that layer. BuildSliceFillings
 * then adds fillings at the slice height. Slices are built one at a time on request or all in
 * parallel by BuildAllSlices, which share _builtSlicesMap and VectorGraphicEngine.Layers. Import
 * settings come from plugin configuration at construction and are replaced and saved after each
 * import.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GlmSharp;
using Newtonsoft.Json;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.Filling;
using OBNELIN.Marker.VectorGraphicElement.Solid;
using OBNELIN.Shared;

namespace OBNELIN.MarkerPlugin.JobElements
{
    [PluginMetadata("Solid", "Surface defined vector graphic")]
    public class MarkableSolid : BaseMarkableSolid
    {
        #region Fields

        /// <summary>
        /// Tolerance on x and y used by IsSamePoint when joining segment ends; two points closer
        /// than this on both axes count as one.
        /// </summary>
        private const double _minDistance = 0.001;
        /// <summary>
        /// When true, each slice build step writes its elapsed milliseconds to debug output.
        /// </summary>
        private readonly bool _debugPerformance = false;
        /// <summary>
        /// Filled from configuration defaults at construction and replaced in PostImport; DoShowUI
        /// and GetImportSettings read it back.
        /// </summary>
        private SolidImportSettings _importSettings;
        /// <summary>
        /// Indices of slices already built; only key presence matters, the value is unused.
        /// ClearSlices empties it.
        /// </summary>
        private readonly ConcurrentDictionary<int, bool> _builtSlicesMap = new ConcurrentDictionary<int, bool>();
        /// <summary>
        /// Guards placeholder creation so concurrent DoBuildSlice calls create the layers once.
        /// </summary>
        private readonly object _placeholderLock = new object();

        #endregion

        #region Properties

        /// <summary>
        /// When set, each built slice drops its path with the largest bounding-box area, see
        /// DoDoBuildSlice.
        /// </summary>
        public bool IsNegative { get; set; }
        /// <summary>
        /// Makes BuildFillings build every slice even when MarkedSliceIndex selects one.
        /// </summary>
        public bool ShouldBuildAllSlices { get; set; }

        #endregion

        #region Constructors

        public MarkableSolid()
            => LoadDefaultSettings();

        /// <summary>
        /// Falls back to a new PluginConfiguration when none is stored. Scale-to-size and unit
        /// scaling exclude each other: with ScaleToSize on, ScaleSize is kept and UnitScale is 1.0;
        /// otherwise ScaleSize is null and UnitScale is UnitScale times Unit, e.g. 2 and 1000 give
        /// 2000.
        /// </summary>
        private void LoadDefaultSettings()
        {
            var pluginConfiguration = ConfigurationManager.LoadConfiguration<PluginConfiguration>("Plugin") ?? new PluginConfiguration();

            var shouldScaleToSize = pluginConfiguration.Solid.ScaleToSize;
            this._importSettings = new SolidImportSettings
            {
                ScaleSize = shouldScaleToSize ? pluginConfiguration.Solid.ScaleSize : (double?)null,
                UnitScale = shouldScaleToSize ? 1.0 : pluginConfiguration.Solid.UnitScale * pluginConfiguration.Solid.Unit,
                Center = pluginConfiguration.Solid.Center,
                ZAlignment = pluginConfiguration.Solid.ZAlignment,
                ZReference = pluginConfiguration.Solid.ZReference,
                FlipHorizontally = pluginConfiguration.Solid.FlipHorizontally,
                FlipVertically = pluginConfiguration.Solid.FlipVertically
            };

            DeltaZ = pluginConfiguration.Solid.DeltaZ;
            FirstLayerOffset = pluginConfiguration.Solid.FirstLayerOffset;
            IsNegative = pluginConfiguration.Solid.IsNegative;
            ProcessingOrder = pluginConfiguration.Solid.ProcessingOrder;
        }

        #endregion

        /// <summary>
        /// Keeps the settings of this import and updates the recent-files list. The path is removed
        /// first so it appears once, then inserted at the front; when that takes the list to eleven
        /// entries, removing index 10 drops the oldest.
        /// </summary>
        protected override void PostImport(SolidImportSettings importSettings)
        {
            this._importSettings = importSettings;

            var pluginConfiguration = ConfigurationManager.LoadConfiguration<PluginConfiguration>("Plugin") ?? new PluginConfiguration();
            pluginConfiguration.LastUsedPaths.Solid = Path.GetDirectoryName(importSettings.FilePath);

            pluginConfiguration.LastUsedPaths.Solids.Remove(importSettings.FilePath);
            pluginConfiguration.LastUsedPaths.Solids.Insert(0, importSettings.FilePath);

            if (pluginConfiguration.LastUsedPaths.Solids.Count > 10)
                pluginConfiguration.LastUsedPaths.Solids.RemoveAt(10);

            ConfigurationManager.SaveConfiguration(pluginConfiguration, "Plugin");
        }

        /// <summary>
        /// True only if placeholder layers exist and the index was recorded as built, so after
        /// ClearSlices it returns false for every index.
        /// </summary>
        public override bool HasSlice(int sliceIndex)
            => VectorGraphicEngine.Layers.Count > 0 && this._builtSlicesMap.ContainsKey(sliceIndex);

        /// <summary>
        /// Clears both command lists and the built map, so DoBuildSlice rebuilds any slice asked
        /// for next.
        /// </summary>
        public override void ClearSlices()
        {
            Logger?.Trace("Clear all slices");

            VectorGraphicEngine.Clear(CommandListType.Marking);
            VectorGraphicEngine.Clear(CommandListType.Preview);
            this._builtSlicesMap.Clear();
        }

        /// <summary>
        /// Single-slice builds let filling generation use several threads; BuildAllSlices passes
        /// false because its slices already run in parallel.
        /// </summary>
        protected override bool DoBuildSlice(int sliceIndex, dmat4 modelMatrix)
            => this.DoBuildSlice(sliceIndex, modelMatrix, true);

        /// <summary>
        /// Returns true only when this call built the slice; it returns false when there are no
        /// slices or the slice was already built. Bounds are updated for the given model matrix
        /// before SliceCount is checked.
        /// </summary>
        private bool DoBuildSlice(int sliceIndex, dmat4 modelMatrix, bool shouldMultiThreadFilling)
        {
            Debug.WriteLineIf(this._debugPerformance, $"Building slice #{sliceIndex}");

            var stopWatch = Stopwatch.StartNew();
            this.UpdateBounds(modelMatrix);
            if (this.SliceCount < 1)
                return false;

            //init slices, if slices list are empty create one layer for each slice and mark is as slice place holder
            lock (this._placeholderLock)
            {
                // The first slice built creates one unmarkable layer per slice, so
                // Layers[sliceIndex] exists for any index below SliceCount; DoDoBuildSlice later
                // fills the layer and makes it markable.
                if (VectorGraphicEngine.Layers.Count == 0)
                {
                    Logger?.Trace($"Create {this.SliceCount} layers for slice placeholders.");
                    for (var i = 0; i < this.SliceCount; i++)
                    {
                        var placeholderLayer = VectorGraphicEngine.AddLayer();
                        placeholderLayer.VectorGraphicElementMarkerProfile.ShouldMark = false; //mark placeholder as unmarkable
                    }
                }
            }

            var isSlicedBuilt = this._builtSlicesMap.TryGetValue(sliceIndex, out _);
            if (isSlicedBuilt)
                return false;

            var (sliceZ, layer) = DoDoBuildSlice(sliceIndex, modelMatrix);

            // Recorded as built before fillings are generated.
            _ = this._builtSlicesMap.TryAdd(sliceIndex, true);
            // A zero model matrix skips filling generation, leaving the slice with outline paths
            // only.
            if (modelMatrix != dmat4.Zero)
                BuildSliceFillings(sliceIndex, layer, modelMatrix, shouldMultiThreadFilling);

            IsDirty = false;

            Debug.WriteLineIf(this._debugPerformance, $"Built slice #{sliceIndex} in {stopWatch.ElapsedMilliseconds}");
            return true;
        }

        /// <summary>
        /// Clamps the range to 0 through SliceCount - 1 and returns those layers, which may still
        /// be unbuilt placeholders. For example, start -3 and end 50 with SliceCount 10 yield
        /// layers 0 to 9; an inverted range gives an empty list.
        /// </summary>
        public override IList<VectorGraphicLayer> GetSlices(int startIndex, int endIndex)
        {
            var result = new List<VectorGraphicLayer>();
            if (!VectorGraphicEngine.Layers.Any())
                return result;

            var startIndex2 = Math.Max(0, startIndex);
            var endIndex2 = Math.Min(SliceCount - 1, endIndex);
            for (var i = startIndex2; i <= endIndex2; i++)
                result.Add(VectorGraphicEngine.Layers[i]);

            return result;

        }

        protected override void BuildContent()
        {
            //Do nothing because BuildSlice is overwritten
        }

        protected override void BuildFillings(dmat4 modelMatrix)
        {
            // A negative MarkedSliceIndex or ShouldBuildAllSlices builds every slice; otherwise
            // only the marked one.
            if (MarkedSliceIndex < 0 || ShouldBuildAllSlices)
                BuildAllSlices(modelMatrix);
            else
                BuildSlice(MarkedSliceIndex, modelMatrix);
        }

        /// <summary>
        /// Copies the stored import settings into a new settings view. With no settings, the view
        /// is empty and holds default values; Scale is on exactly when a ScaleSize is set.
        /// </summary>
        protected override System.Windows.Controls.Control DoShowUI(JobElementHolder jobElementHolder, string id)
        {
            var settings = _importSettings;
            return new MarkableSolidSettingsView
            {
                Path = settings?.FilePath,
                IsEmpty = string.IsNullOrWhiteSpace(settings?.FilePath),
                Scale = settings?.ScaleSize != null,
                ScaleSize = settings?.ScaleSize ?? 0,
                Center = settings?.Center ?? false,
                ZAlignment = settings?.ZAlignment ?? default,
                ZReference = settings?.ZReference ?? 0,
                FlipHorizontally = settings?.FlipHorizontally ?? false,
                FlipVertically = settings?.FlipVertically ?? false,
                FlipZ = settings?.FlipZ ?? false,
                DeltaZ = DeltaZ,
                FirstLayerOffset = FirstLayerOffset,
                IsNegative = IsNegative,
                ProcessingOrder = ProcessingOrder
            };
        }

        /// <summary>
        /// Import runs whenever the view's path is non-blank, even if it did not change. The
        /// slicing parameters at the end are applied in every case.
        /// </summary>
        protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
        {
            var markableSolidSettingsView = settingsView.CustomSettingsView as MarkableSolidSettingsView;
            if (markableSolidSettingsView == null)
                return;

            if (!string.IsNullOrWhiteSpace(markableSolidSettingsView.Path))
            {
                var solidImportSettings = new SolidImportSettings()
                {
                    FilePath = markableSolidSettingsView.Path,
                    ScaleSize = markableSolidSettingsView.Scale ? markableSolidSettingsView.ScaleSize : (double?)null,
                    UnitScale = markableSolidSettingsView.UnitScale * markableSolidSettingsView.Unit,
                    FlipHorizontally = markableSolidSettingsView.FlipHorizontally,
                    FlipVertically = markableSolidSettingsView.FlipVertically,
                    FlipZ = markableSolidSettingsView.FlipZ,
                    Center = markableSolidSettingsView.Center,
                    ZAlignment = markableSolidSettingsView.ZAlignment,
                    ZReference = markableSolidSettingsView.ZReference
                };

                Import(solidImportSettings);

                // Only the default label is replaced, by the file name without extension (e.g.
                // part.stl gives part); any other label is kept.
                if (settingsView.SharedPluginSettingsView.ShortLabel == "Solid")
                    settingsView.SharedPluginSettingsView.ShortLabel = System.IO.Path.GetFileNameWithoutExtension(markableSolidSettingsView.Path);
            }

            DeltaZ = markableSolidSettingsView.DeltaZ;
            FirstLayerOffset = markableSolidSettingsView.FirstLayerOffset;
            IsNegative = markableSolidSettingsView.IsNegative;
            ProcessingOrder = markableSolidSettingsView.ProcessingOrder;
        }

        /// <summary>
        /// Uses about two thirds of the processor count as tasks, at least one: with 8 cores,
        /// (int)5.36 gives 5. The tasks share one counter and each takes the next index under
        /// sliceLock, so every index goes to exactly one task.
        /// </summary>
        private void BuildAllSlices(dmat4 modelMatrix)
        {
            if (!Facets.Any())
                return;

            this.UpdateBounds(modelMatrix);

            var threadCount = Math.Max(1, (int)(Environment.ProcessorCount * .67));
            var sliceCount = this.SliceCount;
            var slice = 0;
            var sliceLock = new object();

            var tasks = new Task[threadCount];
            for (var i = 0; i < threadCount; i++)
            {
                // Cancellation before all tasks start leaves null entries in tasks, which the
                // final wait filters out.
                if (CancellationToken.IsCancellationRequested)
                    break;

                var task = Task.Factory.StartNew(() =>
                {
                    // This unlocked read only decides whether to loop again; the check after the
                    // lock stops a task that drew an index past the end.
                    while (slice < sliceCount)
                    {
                        if (CancellationToken.IsCancellationRequested)
                            return;

                        int sliceIndex;
                        lock (sliceLock)
                        {
                            sliceIndex = slice;
                            slice++;
                        }

                        if (sliceIndex >= this.SliceCount)
                            return;

                        // Filling stays single-threaded inside each slice; InvokeSliceBuilt fires
                        // only for slices this call actually built.
                        var wasSliceBuilt = DoBuildSlice(sliceIndex, modelMatrix, false);
                        if (wasSliceBuilt)
                            this.InvokeSliceBuilt(sliceIndex);
                    }
                });

                tasks[i] = task;
            }

            Task.WaitAll(tasks.Where(x => x != null).ToArray());
        }

        /// <summary>
        /// Copies the engine's filling profiles into the slice, generates filling elements for its
        /// paths, moves them to the slice height and gives them execution sequences.
        /// </summary>
        private void BuildSliceFillings(int sliceIndex, VectorGraphicLayer slice, dmat4 modelMatrix, bool shouldMultiThread)
        {
            slice.FillingManager.ClearAllFillings();

            foreach (var item in VectorGraphicEngine.FillingManager.FillingProfiles)
                slice.FillingManager.AddFilling(item);

            // Iteration-based profiles cannot be combined with any sequence whose Executions is
            // negative.
            if (VectorGraphicEngine.FillingManager.FillingProfiles.Any(x => x.IsIterationBased) &&
                ExecutionSequences.Any(x => x.Executions < 0))
                throw new ApplicationException("Filling with delta properties such as for angle and pitch is not supported with infinite pass.");

            // Total passes over all sequences; the start value passed below is sliceIndex times
            // this, e.g. 3 passes and slice 4 give 12.
            var executions = ExecutionSequences.Sum(x => x.Executions);
            Utils.GetScaleAbsRotation3D(modelMatrix, out _, out var rotation);
            // Removes the z rotation and the translation, so the bounding box given to filling
            // generation ignores both.
            var rotationZ = dmat4.RotateZ(-rotation.z) * modelMatrix;
            rotationZ.Column3 = dvec4.UnitW;

            slice.FillingManager.GenerateFillingElements(slice.Paths.ToList(), modelMatrix, executions, sliceIndex * executions, true, GetTransformedBoundingBox(rotationZ), shouldMultiThread: shouldMultiThread);

            var sliceZ = GetSliceZ(sliceIndex);
            var modelMatrixInverse = modelMatrix.Inverse;
            // With w = 0 the inverse applies only its linear part to (model x, model y, sliceZ);
            // adding the inverse translation completes the mapping, and the resulting translation
            // moves fillings to the slice height.
            var transformedModelCenter = (modelMatrixInverse * new dvec4(modelMatrix.Column3.x, modelMatrix.Column3.y, sliceZ, 0.0)).xyz;
            transformedModelCenter = transformedModelCenter + modelMatrixInverse.Column3.xyz;
            var translationMatrix = dmat4.Translate(transformedModelCenter.xyz);

            foreach (var fillingSequenceList in slice.FillingManager.SequenceFillings)
            {
                foreach (var fillingParent in fillingSequenceList)
                    fillingParent.Transform(translationMatrix);
            }

            // Every filling path gets the layer's execution sequences in place of its own.
            gc(slice.FillingManager, slice.ExecutionSequences);
        }

        /// <summary>
        /// Returns the slice height and the slice's layer, now holding the cut outline as paths.
        /// </summary>
        private (double sliceZ, VectorGraphicLayer slice) DoDoBuildSlice(int sliceIndex, dmat4 modelMatrix)
        {
            var watch = Stopwatch.StartNew();
            var sliceZ = this.GetSliceZ(sliceIndex);

            // The plane through three points at height sliceZ, combined with modelMatrix by
            // Utils.GetPlane.
            var facetSlicingPlane = Utils.GetPlane(new dvec3(0, 0, sliceZ), new dvec3(1, 0, sliceZ), new dvec3(0, 1, sliceZ), modelMatrix);
            var polyLines = new List<List<dvec3>>();
            foreach (var facet in Facets)
                SplitFacet(facet, facetSlicingPlane, polyLines);

            Debug.WriteLineIf(this._debugPerformance, $"splitting facets: {watch.ElapsedMilliseconds}");
            watch.Restart();

            //join polylines together, where an end point is equal to another start point
            polyLines = MergePolyLines(polyLines);
            Debug.WriteLineIf(this._debugPerformance, $"merge polylines: {watch.ElapsedMilliseconds}");
            watch.Restart();

            //create layer and convert polylines to paths
            var layer = VectorGraphicEngine.Layers[sliceIndex];
            layer.VectorGraphicElementMarkerProfile.ShouldMark = true;           //mark as markable
            // Height divided by 1000 with three decimals, e.g. 2500 gives z = 2.500.
            layer.Label = $"z = {sliceZ / 1000.0:N3}";
            foreach (var polyLine in polyLines)
                layer.AddPath(polyLine[0]).PolyLineTo(polyLine.Skip(1));
            Debug.WriteLineIf(this._debugPerformance, $"creating paths for layer: {watch.ElapsedMilliseconds}");
            watch.Restart();

            // Sorts paths to shorten jumps, drops empty paths and removes nearly collinear points,
            // using the tolerances given here.
            VectorGraphicEngine.VectorGraphicOptimizer.OptimizeVectors(new List<VectorGraphicLayer>() { layer }, new OptimizationSettings()
            {
                Sort =
                {
                    MinimizeJumpLength = true,
                    TolerancesSort = 1.0,
                    RemoveEmptyPaths = true
                },
                RemoveStraightPoints = true,
                TolerancesCollinearityDistance = 10.0
            }, modelMatrix);
            Debug.WriteLineIf(this._debugPerformance, $"optimize vectors: {watch.ElapsedMilliseconds}");
            watch.Restart();

            // Starting at double.MinValue makes the first path win even with zero area, so exactly
            // one path is removed when any exist.
            var biggestNegativePathIndex = 0;
            var biggestNegativeArea = double.MinValue;
            if (IsNegative && layer.Paths.Any())
            {
                for (var i = 0; i < layer.Paths.Count; i++)
                {
                    var path = layer.Paths[i];
                    var lBox = path.GetBoundingBox(modelMatrix);
                    var area = lBox.SizeX * lBox.SizeY;
                    if (area > biggestNegativeArea)
                    {
                        biggestNegativeArea = area;
                        biggestNegativePathIndex = i;
                    }
                }

                layer.RemovePath(biggestNegativePathIndex, true);
            }

            return (sliceZ, layer);
        }

        /// <summary>
        /// TopDown counts down from MaxBound.z, otherwise up from MinBound.z. For example,
        /// MinBound.z 0, DeltaZ 0.1 and FirstLayerOffset 0.05 put slice 3 at 0.35.
        /// </summary>
        private double GetSliceZ(int sliceIndex)
            => ProcessingOrder == ProcessingOrder.TopDown ?
                MaxBound.z - (sliceIndex * this.DeltaZ) - this.FirstLayerOffset :
                MinBound.z + (sliceIndex * this.DeltaZ) + this.FirstLayerOffset;

        /// <summary>
        /// Walks the edges from point 0 to 1, 1 to 2 and 2 to 3 and collects a point wherever the
        /// side changes. Fewer than two such points adds nothing.
        /// </summary>
        private void SplitFacet(Facet facet, dvec4 plane, List<List<dvec3>> polyLines)
        {
            var previousPoint = facet[0];
            var previousSide = GetPointSpace(previousPoint, plane);
            var splitIntersection = new List<dvec3>();
            for (var point = 1; point < 4; point++)
            {
                var triPoint = facet[point];
                var currentSide = GetPointSpace(triPoint, plane);
                // Any change of side, including to or from Neutral, counts as a crossing.
                if (previousSide != currentSide)
                {
                    var S = triPoint - previousPoint;
                    // Solves dot((p,1), plane) + scalar * dot(S, plane.xyz) = 0, so triPoint +
                    // scalar * S lies on the plane.
                    var scalar = -dvec4.Dot(new dvec4(triPoint, 1.0), plane) / dvec3.Dot(S, plane.xyz);
                    var intersection = triPoint + (scalar * S);
                    splitIntersection.Add(intersection);
                }

                previousPoint = triPoint;
                previousSide = currentSide;
            }

            if (splitIntersection.Count <= 1)
                return;

            var splitIntersectionBegin = splitIntersection[0];
            var splitIntersectionEnd = splitIntersection.Last();

            // Scans polylines from newest to oldest and attaches the segment to the first one
            // whose start or end matches either segment end. Points are reversed as needed so the
            // chain stays in order, and the shared point is not added twice.
            for (var i = polyLines.Count; --i >= 0;)
            {
                var line = polyLines[i];
                if (this.IsSamePoint(line.Last(), splitIntersectionBegin))
                {
                    line.AddRange(splitIntersection.Skip(1));
                    return;
                }

                if (this.IsSamePoint(line.Last(), splitIntersectionEnd))
                {
                    // Appends the crossings in reverse, skipping the last, which equals the line's
                    // end.
                    for (var intersection = splitIntersection.Count - 1; --intersection >= 0;)
                        line.Add(splitIntersection[intersection]);
                    return;
                }

                if (this.IsSamePoint(line[0], splitIntersectionBegin))
                {
                    // Reversed so the segment ends at the line's start; all but that shared point
                    // are then prepended.
                    splitIntersection.Reverse();
                    line.InsertRange(0, splitIntersection.Take(splitIntersection.Count - 1));

                    return;
                }

                if (this.IsSamePoint(line[0], splitIntersectionEnd))
                {
                    // Prepends all but the last crossing, which equals the line's start.
                    line.InsertRange(0, splitIntersection.Take(splitIntersection.Count - 1));
                    return;
                }
            }

            // No match: the segment starts a new polyline.
            polyLines.Add(splitIntersection);
        }

        /// <summary>
        /// Folds each line into the first later line that shares an endpoint and nulls its slot.
        /// The later line can then absorb further lines when the outer loop reaches it, and null
        /// slots are dropped at the end.
        /// </summary>
        private List<List<dvec3>> MergePolyLines(List<List<dvec3>> polyLines)
        {
            for (var outerIndex = 0; outerIndex < polyLines.Count; outerIndex++)
            {
                var currentLine = polyLines[outerIndex];
                var beginPoint = currentLine[0];
                var endPoint = currentLine.Last();
                for (var innerIndex = outerIndex + 1; innerIndex < polyLines.Count; innerIndex++)
                {
                    var nextLine = polyLines[innerIndex];
                    if (this.IsSamePoint(nextLine.Last(), beginPoint))
                    {
                        nextLine.AddRange(currentLine.Skip(1));
                        polyLines[outerIndex] = null;
                        break;
                    }

                    if (this.IsSamePoint(nextLine.Last(), endPoint))
                    {
                        // Appends currentLine backwards from its second-to-last point, since its
                        // last point equals nextLine's end.
                        for (var i = currentLine.Count - 1; --i >= 0;)
                            nextLine.Add(currentLine[i]);

                        polyLines[outerIndex] = null;
                        break;
                    }

                    if (this.IsSamePoint(nextLine[0], beginPoint))
                    {
                        // Reversed so currentLine ends at nextLine's start, then prepended without
                        // that shared point.
                        currentLine.Reverse();
                        nextLine.InsertRange(0, currentLine.Take(currentLine.Count - 1));

                        polyLines[outerIndex] = null;
                        break;
                    }

                    if (this.IsSamePoint(nextLine[0], endPoint))
                    {
                        nextLine.InsertRange(0, currentLine.Take(currentLine.Count - 1));
                        polyLines[outerIndex] = null;
                        break;
                    }
                }
            }

            var polyLine = new List<List<dvec3>>();
            foreach (var line in polyLines)
            {
                if (line != null)
                    polyLine.Add(line);
            }

            return polyLine;
        }

        /// <summary>
        /// Compares only x and y within _minDistance; z is ignored, e.g. (1.0, 2.0) and (1.0005,
        /// 2.0) match.
        /// </summary>
        private bool IsSamePoint(dvec3 lhs, dvec3 rhs)
            => Math.Abs(lhs.x - rhs.x) < _minDistance && Math.Abs(lhs.y - rhs.y) < _minDistance;

        /// <summary>
        /// Points closer than Delta to the plane are Neutral; otherwise the sign of the distance
        /// picks the side.
        /// </summary>
        private Space GetPointSpace(dvec3 point, dvec4 plane)
        {
            var distance = Utils.GetPointPlaneDistance(plane, point);
            if (Math.Abs(distance) < Delta)
                return Space.Neutral;

            return distance > 0 ? Space.Positive : Space.Negatve;
        }

        public override SolidImportSettings GetImportSettings()
            => this._importSettings;

        /// <summary>
        /// Replaces the execution sequences of every filling path in every sequence filling with
        /// the given list.
        /// </summary>
        internal static void gc(IFillingManager fillingManager, IList<ExecutionSequence> executionSequences)
        {
            foreach (var fillingSequenceList in fillingManager.SequenceFillings)
            {
                foreach (var fillingParent in fillingSequenceList)
                {
                    foreach (var fillingPath in fillingParent.Paths)
                    {
                        fillingPath.ExecutionSequences.Clear();
                        fillingPath.ExecutionSequences.AddRange(executionSequences);
                    }
                }
            }
        }

        /// <summary>
        /// Side of the slicing plane a point lies on, as returned by GetPointSpace.
        /// </summary>
        private enum Space
        {
            Negatve,
            Neutral,
            Positive,
        }
    }
}
