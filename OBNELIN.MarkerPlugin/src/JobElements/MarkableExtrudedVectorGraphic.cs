/*
 * Turns one imported contour layer into a stack of marking slices, one engine layer per slice,
 * each moved to its own Z height. Placeholder layers for every slice are created once, and each
 * slice then gets a fresh clone of the contour. Slices at or above ExtrudedSliceCount become
 * chamfer slices and gain inset rings. The start point of each closed path is rotated along its
 * length by an amount that grows with the slice index. The engine's filling profiles are then
 * generated per slice, and the paths are moved into the slice's placeholder layer. Building may
 * run on several tasks, so the placeholder step is locked and built indices go into a concurrent
 * map.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GlmSharp;
using Newtonsoft.Json;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.JobElement.GUI;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.Filling;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using OBNELIN.Shared;

namespace OBNELIN.MarkerPlugin.JobElements
{
    /// <summary>
    /// Plugin job element whose import and optimization defaults come from the user-level "Plugin"
    /// configuration and whose extrusion parameters are edited through the settings view.
    /// </summary>
    [PluginMetadata("Extruded vector graphic", "Simple extruded vector graphic", "D:\\Git\\Obrotor\\OBNELIN.Marker\\OBNELIN.MarkerPlugin\\JobElements\\MarkableExtrudedVectorGraphic.cs")]
    public class MarkableExtrudedVectorGraphic : BaseMarkableExtrudedVectorGraphic
    {
        /// <summary>
        /// When true, BuildFillings builds every slice even if MarkedSliceIndex selects a single
        /// one.
        /// </summary>
        public bool ShouldBuildAllSlices { get; set; }

        /// <summary>
        /// Holds the indices of slices already built (the value is always true); concurrent because
        /// the BuildAllSlices tasks add to it in parallel and HasSlice reads it.
        /// </summary>
        private readonly ConcurrentDictionary<int, bool> _builtSlicesMap = new ConcurrentDictionary<int, bool>();

        /// <summary>
        /// Unit value handed to the settings view on load and replaced by the unit chosen there in
        /// DoShowUICallback.
        /// </summary>
        private double _unit = 1000;

        /// <summary>
        /// Guards the one-time creation of placeholder layers when several build tasks enter
        /// DoBuildSlice together.
        /// </summary>
        private object _addLayerLock = new object();

        /// <summary>
        /// Loads defaults before anything else reads ImportSettings; new instances stack slices
        /// bottom to top.
        /// </summary>
        public MarkableExtrudedVectorGraphic()
        {
            LoadImportSettings();
            ProcessingOrder = ProcessingOrder.BottomToTop;
        }

        public override void Initialize()
        {
            BuildContent();
        }

        private void LoadImportSettings()
        {
            // A missing user configuration falls back to a default-constructed one, so the reads
            // below never see a null configuration.
            PluginConfiguration pluginConfiguration = ConfigurationManager.LoadConfiguration<PluginConfiguration>("Plugin", ConfigurationLevel.User) ?? new PluginConfiguration();

            var vectorGraphicConfig = pluginConfiguration.VectorGraphic;
            // With ScaleToSize on, UnitScale is fixed at 1 and ScaleSize is set. Otherwise
            // ScaleSize is null and UnitScale is UnitScale times Unit, for example 2 × 1000 =
            // 2000.
            bool shouldScale = vectorGraphicConfig.ScaleToSize;

            // Load default settings
            ImportSettings = new ImportSettings
            {
                UnitScale = shouldScale ? 1 : vectorGraphicConfig.UnitScale * vectorGraphicConfig.Unit,
                ScaleSize = shouldScale ? (double?)vectorGraphicConfig.ScaleSize : null,
                Center = vectorGraphicConfig.Center,
                ZAlignment = vectorGraphicConfig.ZAlignment,
                ZReference = vectorGraphicConfig.ZReference,
                FlipHorizontally = vectorGraphicConfig.FlipHorizontally,
                FlipVertically = vectorGraphicConfig.FlipVertically,
                FlipZ = vectorGraphicConfig.FlipZ,
                ImportHiddenElements = vectorGraphicConfig.ImportHiddenElements,
                OverwritePens = vectorGraphicConfig.OverwritePens,
                SinglePen = vectorGraphicConfig.SinglePen,
                OptimizationSettings =
                {
                    Sort =
                    {
                        MinimizeJumpLength = vectorGraphicConfig.SortVectors,
                        ByDirection = vectorGraphicConfig.SortVectorsByDirection,
                        SortDirection = vectorGraphicConfig.SortDirection
                    },
                    ClosePaths = vectorGraphicConfig.ClosePaths,
                    CloseGaps = vectorGraphicConfig.CloseGaps,
                    ChangeOrientation = vectorGraphicConfig.ChangeOrientation,
                    ForceZCoordinatesToZero = vectorGraphicConfig.SetZCoordinatesToZero,
                    RemoveDrills = vectorGraphicConfig.RemoveDrills,
                    RemoveDuplicates = vectorGraphicConfig.RemoveDuplicates,
                    RemoveStraightPoints = vectorGraphicConfig.RemoveStraightPoints,
                    ReplaceStraightCurvesByLines = vectorGraphicConfig.ReplaceStraightCurvesByLines,
                    ReplaceArcsByCubicCurves = vectorGraphicConfig.ReplaceArcsByCubicCurves,
                    ConcatenateStraightLines = vectorGraphicConfig.ConcatenateStraightLines,
                    ConcatenateSimilarArcs = vectorGraphicConfig.ConcatenateSimilarArcs,
                    JoinLayers = vectorGraphicConfig.JoinLayers,
                    JoinTouchingPaths = vectorGraphicConfig.JoinTouchingPaths
                }
            };
        }

        protected override void PostImport(ImportSettings settings)
        {
            // Imports without a file path leave the recent-path history unchanged.
            if (string.IsNullOrWhiteSpace(settings.FilePath))
                return;

            var path = Path.GetDirectoryName(settings.FilePath);
            PluginConfiguration pluginConfiguration = ConfigurationManager.LoadConfiguration<PluginConfiguration>("Plugin", ConfigurationLevel.User) ?? new PluginConfiguration();

            lock (pluginConfiguration)
            {
                pluginConfiguration.LastUsedPaths.VectorGraphic = path;
                // Removing before inserting moves an already known file to the front instead of
                // duplicating it. The list then holds at most ten entries, because adding an
                // eleventh drops the entry at index 10, the oldest.
                pluginConfiguration.LastUsedPaths.VectorGraphics.Remove(settings.FilePath);
                pluginConfiguration.LastUsedPaths.VectorGraphics.Insert(0, settings.FilePath);
                if (pluginConfiguration.LastUsedPaths.VectorGraphics.Count > 10)
                    pluginConfiguration.LastUsedPaths.VectorGraphics.RemoveAt(10);
                ConfigurationManager.SaveConfiguration(pluginConfiguration, "Plugin", ConfigurationLevel.User);
            }
        }

        protected override bool DoBuildSlice(int sliceIndex, dmat4 modelMatrix)
        {
            // Single-slice builds let the filling generator use several threads; BuildAllSlices
            // passes false instead because it already parallelizes across slices.
            return DoBuildSlice(sliceIndex, modelMatrix, true);
        }

        /// <summary>
        /// Returns false when the slice was already built and true after it is built. The Contour
        /// is cloned, so it stays unchanged and can be reused for every slice.
        /// </summary>
        private bool DoBuildSlice(int sliceIndex, dmat4 modelMatrix, bool shouldMultiThreadFilling)
        {
            lock (_addLayerLock)
            {
                // Only the first caller creates SliceCount placeholders, so that later index
                // lookups into Layers succeed. They are left unmarkable until their own slice is
                // filled.
                if (VectorGraphicEngine.Layers.Count == 0) // layers may be already created by copies to thread pool
                {
                    // create slice placeholders
                    Logger?.Trace($"Create {SliceCount} layers for slice placeholders.");
                    for (var cnt = 0; cnt < SliceCount; cnt++)
                    {
                        var layer = VectorGraphicEngine.AddLayer();
                        // prevent layer from being marked in a separate operation
                        layer.VectorGraphicElementMarkerProfile.ShouldMark = false;
                    }
                }
            }

            // An already built slice is skipped, so repeated calls are cheap and do not append its
            // paths twice.
            if (_builtSlicesMap.TryGetValue(sliceIndex, out _))
                return false;

            var slice = JobElementManager.CloneLayers(new List<VectorGraphicLayer> {Contour }).First();
            // Indices from ExtrudedSliceCount upward take the chamfer branch, which replaces z
            // with a chamfer-specific height.
            bool isExtruded = sliceIndex >= ExtrudedSliceCount;
            // Plain height is index times DeltaZ, negated for TopToBottom; for example, slice 3
            // with DeltaZ 0.1 lies at 0.3, or at -0.3 top to bottom.
            var z = sliceIndex * DeltaZ * (ProcessingOrder == ProcessingOrder.TopToBottom ? -1 : 1);

            if (isExtruded)
            {
                // handle chamfers
                BuildChamfer(sliceIndex, modelMatrix, slice, ref z);
            }

            // shift start points of layers
            OffsetStartPoint(slice.Paths, sliceIndex, modelMatrix, z, true);

            // build fillings
            if (modelMatrix != dmat4.Zero)
                BuildSliceFillings(sliceIndex, z, slice, modelMatrix, shouldMultiThreadFilling);

            // The placeholder at the same index receives the paths; sliceIndex must be below
            // SliceCount or this lookup fails.
            var targetLayer = VectorGraphicEngine.Layers[sliceIndex];
            // we need to create new paths for a content layer, because it is used for creating slices multiple times
            while (slice.Paths.Count > 0)
            {
                // Moving paths one at a time drains the clone before it is disposed, so the
                // disposed clone no longer holds the paths now owned by the target layer.
                targetLayer.AppendPath(slice.Paths.First());
                slice.RemovePath(0);
            }
            slice.Dispose();
            // scaling target layer will reset paths metaprofiles - therefore mark it only after it was filled with 
            // modified slice paths
            targetLayer.VectorGraphicElementMarkerProfile.ShouldMark = true;

            // Recording happens only after the layer is complete, so HasSlice never reports a
            // half-filled slice.
            _builtSlicesMap.TryAdd(sliceIndex, true);
            return true;
        }

        /// <summary>
        /// Turns chamfer slice sliceIndex into a contour plus a shrinking number of inset rings,
        /// and overwrites z with the chamfer height.
        /// </summary>
        private void BuildChamfer(int sliceIndex, dmat4 modelMatrix, VectorGraphicLayer slice, ref double z)
        {
            // sliceOffset counts chamfer slices from zero. In TopToBottom order the first
            // TopChamfer.LayerCount chamfer slices count as top; in BottomToTop order the first
            // BottomChamfer.LayerCount do.
            var sliceOffset = sliceIndex - ExtrudedSliceCount;
            var isTopChamfer = ProcessingOrder == ProcessingOrder.TopToBottom
                ? sliceOffset < TopChamfer.LayerCount
                : sliceOffset < BottomChamfer.LayerCount;
            // Selects TopChamfer or BottomChamfer. TopChamfer is picked when it is enabled and
            // either BottomChamfer is disabled or this is a top slice in TopToBottom order, and
            // also for every non-top slice in BottomToTop order.
            var isInvertedChamfer = (TopChamfer.IsEnabled && ((isTopChamfer && ProcessingOrder == ProcessingOrder.TopToBottom) || !BottomChamfer.IsEnabled)) ||
                                    (!isTopChamfer && ProcessingOrder == ProcessingOrder.BottomToTop);
            var chamfer = isInvertedChamfer ? TopChamfer : BottomChamfer;

            // When both chamfers are enabled, the second chamfer's slices restart their offset at
            // zero by subtracting the first chamfer's layer count.
            if (!isTopChamfer && TopChamfer.IsEnabled && BottomChamfer.IsEnabled)
                sliceOffset -= isInvertedChamfer ? BottomChamfer.LayerCount : TopChamfer.LayerCount;

            // Ring count shrinks linearly with the offset. With Count 5 and LayerCount 4, offsets
            // 0, 1, 2 and 3 give round(5), round(3.75), round(2.5) and round(1.25), which is 5, 4,
            // 2 and 1 (2.5 rounds to even).
            var insets = (int)Math.Round(chamfer.Count * ((chamfer.LayerCount - sliceOffset) / (double)chamfer.LayerCount));

            // clear existing fillings in slice
            slice.FillingManager.ClearAllFillings();
            // add chamfer filling
            var fillingProfile = new InsetFillingProfile
                                     {
                                         Pitch = -chamfer.Pitch,
                                         Inbound = true,
                                         JoinType = Clipper2Lib.JoinType.Round,
                                         NumberOfInsets = insets
                                     };
            // Only this inset profile is active, because all earlier fillings on the clone were
            // just cleared.
            slice.FillingManager.AddFilling(fillingProfile);

            // calculate filling
            slice.FillingManager.GenerateFillingElements(new List<VectorGraphicLayer> { slice }, modelMatrix, 1, 0);
            // retrieve all new paths from slice
            var allFillings = slice.GetAllFillings(0, 1);
            // The generated rings are cloned and appended as ordinary paths, so later start-point
            // shifting and slice filling treat them like contour.
            var contourLayers = JobElementManager.CloneLayers(allFillings);
            foreach (var layer in contourLayers)
            {
                // create new path in a slice
                foreach (var path in layer.Paths)
                    slice.AppendPath(path);
            }
            // clear all fillings from a slice as they are no longer needed
            slice.FillingManager.ClearAllFillings();

            var topToBottom = ProcessingOrder == ProcessingOrder.TopToBottom;
            var first = ExtrudedSliceCount - 1;
            var plusOperator = topToBottom ? -1 : 1;
            var startLayer = ((isInvertedChamfer && topToBottom) || (!isInvertedChamfer && !topToBottom)) ? 0 : first;
            var invertOperator = isInvertedChamfer ? -1 : 1;

            // Example in BottomToTop order with a non-inverted chamfer: startLayer is 0 and both
            // operators are +1, so with DeltaZ 0.1, sliceOffset 2 and LayerOffset 1, z is 0.3.
            // With an inverted chamfer, startLayer becomes ExtrudedSliceCount - 1 and the offset
            // is subtracted from it.
            z = DeltaZ * ((startLayer * plusOperator) + ((sliceOffset + chamfer.LayerOffset) * invertOperator));
        }

        /// <summary>
        /// Rotates the start of each closed path by sliceIndex × StartingPointShift along the
        /// path's transformed length. When doOffset is true, it also translates every path by z.
        /// </summary>
        private void OffsetStartPoint(IEnumerable<VectorGraphicPath> paths, int sliceIndex, dmat4 modelMatrix, double z, bool doOffset)
        {
            // Slice 0 keeps its start points and gets no Z translation.
            if (sliceIndex == 0)
                return;

            void Transform(VectorGraphicPath path)
            {
                if (doOffset)
                    path.Transform(dmat4.Translate(0, 0, z));
            }

            // calculate offset
            var shift = sliceIndex * StartingPointShift;
            // A negative shift walks the commands from the end, moving the start backwards along
            // the path.
            var shiftAbs = Math.Abs(shift);
            var isBackwards = shift < 0;

            // Only closed paths can have their start rotated without changing the drawn shape;
            // open paths keep their start and are only translated in Z.
            foreach (var path in paths.Where(x => x.IsClosed))
            {
                double itemOffset = 0;
                double commandOffset = 0;
                for (var cnt = 0; cnt < path.Commands.Count; cnt++)
                {
                    // The shift wraps around the path length; for example, a shift of 250 on a
                    // path 100 long becomes 50.
                    var itemOffsetTrim = shiftAbs % path.GetTransformedLength(modelMatrix);
                    var itemIndex = isBackwards ? path.Commands.Count - 1 - cnt : cnt;
                    var metaCommand = path.Commands[itemIndex];
                    var itemLength = metaCommand.GetTransformedLength(modelMatrix) ?? 0;
                    itemOffset += itemLength;

                    // The split falls in the first command whose running length passes the wrapped
                    // shift. For lengths 10, 20 and 30 with shift 15, the second command is split
                    // 5 units in. With shift -15, the third command is split 15 from its start,
                    // which is 15 before the path's end.
                    if (itemOffset > itemOffsetTrim)
                    {
                        // if item is the last for a closed path, it should be close to start
                        // therefore, we should offset it from the end
                        var len = itemOffsetTrim - commandOffset;
                        if (isBackwards)
                            len = itemLength - len;

                        var splitCommands = metaCommand.SplitByLength(len, modelMatrix);
                        var newFirstCommand = splitCommands.Item1;
                        var newSecondCommand = splitCommands.Item2;

                        // The original command is swapped for its two halves at the same index,
                        // and the first half becomes the new start. The loop then breaks at once,
                        // because the commands list has changed.
                        path.RemoveMetafileCommand(metaCommand);
                        path.InsertMetafileCommand(itemIndex, newFirstCommand);
                        path.InsertMetafileCommand(itemIndex + 1, newSecondCommand);
                        path.SetNewStart(newFirstCommand, -1);
                        break;
                    }
                    commandOffset = itemOffset;
                }
                Transform(path);
            }

            foreach (var path in paths.Where(x => !x.IsClosed))
                Transform(path);
        }

        /// <summary>
        /// Copies the engine's filling profiles onto the slice, generates them in model space,
        /// lifts the results to the slice height, and tags every filling path with the slice's
        /// execution sequences.
        /// </summary>
        private void BuildSliceFillings(int sliceIndex, double z, VectorGraphicLayer slice, dmat4 modelMatrix, bool shouldMultiThread)
        {
            slice.FillingManager.ClearAllFillings();

            foreach (var filling in VectorGraphicEngine.FillingManager.FillingProfiles)
                 slice.FillingManager.AddFilling(filling);

            // Iteration-based profiles need a finite total of executions to offset each slice's
            // iterations, so a negative (infinite) execution count is rejected before generation.
            if (VectorGraphicEngine.GetAllFillingProfiles().Any(x => x.IsIterationBased) &&
                ExecutionSequences.Any(x => x.Executions < 0))
            {
                throw new ApplicationException("Filling with delta properties such as for angle and pitch is not supported with infinite pass.");
            }

            // cut off modelMatrix rotation for fill angle computation, so that it's consistent among the slices
            var overallFillings = ExecutionSequences.Sum(x => x.Executions);
            Utils.GetScaleAbsRotation3D(modelMatrix, out _, out dvec3 rotation);
            // The bounding box for angle computation uses the model matrix without its Z rotation
            // and translation, so every slice measures fill angles against the same frame.
            var modelMatrixForAngles = new dmat4(dmat4.RotateZ(-rotation.z) * modelMatrix) { Column3 = dvec4.UnitW };

            slice.FillingManager.GenerateFillingElements(slice.Paths.ToList(), modelMatrix, overallFillings, sliceIndex * overallFillings,
                true, GetTransformedBoundingBox(new dmat4(modelMatrixForAngles) { Column3 = dvec4.UnitW }), true, 
                shouldMultiThread: shouldMultiThread);

            // offset brim filling layers
            var modelMatInverse = modelMatrix.Inverse;
            // Adding the inverse's translation column makes t the inverse applied to the point
            // (tx, ty, z, 1). With a pure translation (tx, ty, tz) this gives (0, 0, z - tz), so
            // the fillings land at world height z.
            var zDelta = modelMatInverse * new dvec4(modelMatrix.Column3.x, modelMatrix.Column3.y, z, 0);
            dvec3 t = zDelta.xyz;
            t += modelMatInverse.Column3.xyz;
            var offsetMat = dmat4.Translate(t.xyz);
            foreach (var listOfLayers in slice.FillingManager.SequenceFillings)
            {
                foreach (var layer in listOfLayers)
                {
                    layer.Transform(offsetMat);
                    // Filling layers were already moved by offsetMat, so only their start points
                    // are rotated here, without a second Z translation.
                    OffsetStartPoint(layer.Paths, sliceIndex, modelMatrix, z, false);
                }
            }

            CopyExecutionSequences(slice.FillingManager, slice.ExecutionSequences);
        }

        /// <summary>
        /// Returns the placeholder layers in the index range clamped to 0 through SliceCount - 1,
        /// whether built or not. An inverted range or a missing layer set gives an empty list.
        /// </summary>
        public override IList<VectorGraphicLayer> GetSlices(int startIndex, int endIndex)
        {
            var slices = new List<VectorGraphicLayer>();
            if (!VectorGraphicEngine.Layers.Any())
                return slices;
            var start = Math.Max(0, startIndex);
            var end = Math.Min(SliceCount - 1, endIndex);
            for (var cnt = start; cnt <= end; cnt++)
                slices.Add(VectorGraphicEngine.Layers[cnt]);
            return slices;
        }

        public override bool HasSlice(int sliceIndex)
        {
            // A slice counts only while placeholders exist and its index was recorded after a
            // completed build.
            return VectorGraphicEngine.Layers.Count > 0 && _builtSlicesMap.ContainsKey(sliceIndex);
        }

        protected override void BuildContent()
        {
        }

        protected override void BuildFillings(dmat4 modelMatrix)
        {
            // A negative MarkedSliceIndex means no single slice is selected, so the whole stack is
            // built.
            if (MarkedSliceIndex < 0 || ShouldBuildAllSlices)
            {
                BuildAllSlices(modelMatrix);
            }
            else
            {
                BuildSlice(MarkedSliceIndex, modelMatrix);
            }
        }

        private void BuildAllSlices(dmat4 modelMatrix)
        {
            // A null or empty Contour builds nothing.
            if (Contour?.IsEmpty() != false)
                return;

            // Uses half the processor cores, at least one task; with 8 cores, task 1 builds slices
            // 1, 5, 9 and so on, so no index goes to two tasks.
            var threads = Math.Max(1, Environment.ProcessorCount / 2);
            var sliceCount = SliceCount;

            var tasks = new Task[threads];
            for (var i = 0; i < threads; i++)
            {
                // Cancellation before all tasks start leaves later array entries null, and those
                // are filtered out before waiting.
                if (CancellationToken.IsCancellationRequested)
                {
                    break;
                }

                var index = i;
                Task t = Task.Factory.StartNew(() => PerformBuild(index));
                tasks[i] = t;
            }
            Task.WaitAll(tasks.Where(x => x != null).ToArray());

            void PerformBuild(int coreIndex)
            {
                for (var sliceIndex = coreIndex; sliceIndex < sliceCount; sliceIndex+=threads)
                {
                    if (CancellationToken.IsCancellationRequested)
                        return;

                    // Filling inside a slice runs single-threaded because the slices are already
                    // built in parallel; the built event fires only for slices built by this call.
                    var isBuilt = DoBuildSlice(sliceIndex, modelMatrix, false);
                    if (isBuilt)
                        InvokeSliceBuilt(sliceIndex);
                }
            }
        }


        protected override System.Windows.Controls.Control DoShowUI(JobElementHolder jobElementHolder, string id)
        {
            var configuration = ConfigurationManager.LoadConfiguration<PluginConfiguration>("Plugin", ConfigurationLevel.User) ?? new PluginConfiguration();
            // The view opens with the element's current extrusion and chamfer values and is loaded
            // with the current import settings, the user configuration and the stored unit.
            var view = new MarkableVectorGraphicSettingView
            {
                ChildControl = new MarkableExtrudedVectorGraphicSettingView
                {
                    DeltaZ = DeltaZ, ProcessingOrder = ProcessingOrder, SliceCount = ExtrudedSliceCount,
                    StartOffset = StartingPointShift, TopChamfer = TopChamfer, BottomChamfer = BottomChamfer
                }
            };
            view.Load(ImportSettings, configuration.VectorGraphic, _unit);
            return view;
        }

        protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
        {
            // Settings from any other view type are ignored.
            if (settingsView.CustomSettingsView is not MarkableVectorGraphicSettingView settingFile)
                return;

            var scaleToSize = settingFile.Scale;

            ImportSettings.FilePath = settingFile.Path;
            ImportSettings.Center = settingFile.Center;

            ImportSettings.ScaleSize = scaleToSize ? (double?)settingFile.ScaleSize : null;
            ImportSettings.OverwritePens = settingFile.OverwritePens;
            _unit = settingFile.Unit;
            // Unit multiplies both cases here. With UnitScale 2 and Unit 1000, the result is 2000
            // without scaling and 1000 with scaling to size.
            ImportSettings.UnitScale = (scaleToSize ? 1 : settingFile.UnitScale) * settingFile.Unit;
            ImportSettings.FlipHorizontally = settingFile.FlipHorizontally;
            ImportSettings.SinglePen = settingFile.SinglePen;
            ImportSettings.FlipVertically = settingFile.FlipVertically;
            ImportSettings.ImportHiddenElements = settingFile.ImportHiddenElements;
            ImportSettings.OptimizationSettings.Sort.MinimizeJumpLength = settingFile.SortVectors;
            ImportSettings.OptimizationSettings.ClosePaths = settingFile.ClosePaths;
            ImportSettings.OptimizationSettings.CloseGaps = settingFile.CloseGaps;
            ImportSettings.OptimizationSettings.ChangeOrientation = settingFile.ChangeOrientation;
            ImportSettings.OptimizationSettings.ForceZCoordinatesToZero = settingFile.SetZCoordinatesToZero;
            ImportSettings.OptimizationSettings.RemoveDrills = settingFile.RemoveDrills;
            ImportSettings.OptimizationSettings.RemoveDuplicates = settingFile.RemoveDuplicates;
            ImportSettings.OptimizationSettings.RemoveStraightPoints = settingFile.RemoveStraightPoints;
            ImportSettings.OptimizationSettings.ReplaceStraightCurvesByLines = settingFile.ReplaceStraightCurvesByLines;
            ImportSettings.OptimizationSettings.ReplaceArcsByCubicCurves = settingFile.ReplaceArcsByCubicCurves;
            ImportSettings.OptimizationSettings.ConcatenateStraightLines = settingFile.ConcatenateStraightLines;
            ImportSettings.OptimizationSettings.ConcatenateSimilarArcs = settingFile.ConcatenateSimilarArcs;
            ImportSettings.OptimizationSettings.JoinLayers = settingFile.JoinLayers;
            ImportSettings.OptimizationSettings.JoinTouchingPaths = settingFile.JoinTouchingPaths;

            // Only the expanded state of the optimizations section is written back to the user
            // configuration.
            PluginConfiguration pluginConfiguration = ConfigurationManager.LoadConfiguration<PluginConfiguration>("Plugin", ConfigurationLevel.User) ?? new PluginConfiguration();
            pluginConfiguration.VectorGraphic.OptimizationsExpanded = settingFile.OptimizationsExpanded;
            ConfigurationManager.SaveConfiguration(pluginConfiguration, "Plugin", ConfigurationLevel.User);

            // The label is renamed after the graphic only while it still carries the plugin's
            // default name and a file path is set, so a label the user typed is kept.
            if (settingsView.SharedPluginSettingsView.ShortLabel == "Extruded vector graphic" && !string.IsNullOrWhiteSpace(ImportSettings.FilePath))
                settingsView.SharedPluginSettingsView.ShortLabel = settingFile.VectorGraphicName;

            // Optimization tolerances come from the user-level "Shared" configuration, not from
            // the settings view.
            var config = ConfigurationManager.LoadConfiguration<SharedConfiguration>("Shared", ConfigurationLevel.User) ?? new SharedConfiguration();
            var tolerances = config.Tolerances;
            ImportSettings.OptimizationSettings.TolerancesLocation = tolerances.Location;
            ImportSettings.OptimizationSettings.Sort.TolerancesSort = tolerances.Sort;
            ImportSettings.OptimizationSettings.TolerancesCollinearityDistance = tolerances.CollinearityDistance;
            ImportSettings.OptimizationSettings.TolerancesNumOfPoints = tolerances.NumOfPoints;

            // Extrusion parameters are read back from the child control created in DoShowUI.
            var control = settingFile.ChildControl as MarkableExtrudedVectorGraphicSettingView;
            DeltaZ = control.DeltaZ;
            ProcessingOrder = control.ProcessingOrder;
            ExtrudedSliceCount = control.SliceCount;
            StartingPointShift = control.StartOffset;
            TopChamfer = control.TopChamfer;
            BottomChamfer = control.BottomChamfer;

            if (settingFile.IsEmpty)
            {
                //When something goes wrong only the name will show in the GUI with a warning sign
                ((SharedMarkableJobElementSettingsView) ((SharedJobElementSettingsView) settingsView.SharedSettingsView).SharedSettingsView).Warning = ImportVectorGraphic(ImportSettings);
            }
        }

        /// <summary>
        /// Clears both command list types of the engine and the map of built slices, so later
        /// DoBuildSlice calls build those indices again instead of skipping them.
        /// </summary>
        public override void ClearSlices()
        {
            Logger?.Trace("Clear all slices");
            VectorGraphicEngine.Clear(CommandListType.DesignerAndProcessedData);
            VectorGraphicEngine.Clear(CommandListType.ProcessedData);
            _builtSlicesMap.Clear();
        }

        /// <summary>
        /// Every path of every sequence filling gets its execution sequence list replaced by the
        /// given sequences; layers without paths are left unchanged.
        /// </summary>
        internal static void CopyExecutionSequences(IFillingManager fillingManager, IList<ExecutionSequence> executionSequences)
        {
            foreach (var listOfLayers in fillingManager.SequenceFillings)
            {
                foreach (var layer in listOfLayers)
                {
                    foreach (var path in layer.Paths)
                    {
                        path.ExecutionSequences.Clear();
                        path.ExecutionSequences.AddRange(executionSequences);
                    }
                }
            }
        }
    }
}
