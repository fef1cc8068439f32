/*
 * Implements the split and join edit commands of the job definition view model, plus combining
 * selected elements into one vector graphic. Most join commands hand layer, path and command
 * callbacks to OptimizeOrChangePenOnAllLevels. Each callback wraps one optimizer call between a
 * PrepareLayerUndo or PreparePathUndo Part1/Part2 pair, so the change lands in undo history.
 * SplitPaths and CreateCombinedVectorGraphic run their own flow instead. They suspend rendering,
 * apply every change, then resume rendering and publish RefreshWorkspaceEvent.
 */
using GlmSharp;
using GongSolutions.Wpf.DragDrop;
using Prism.Events;
using Prism.Mvvm;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Events;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Renderer2D.Views;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using OBNELIN.Shared;
using Telerik.Windows.Controls;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.UndoRedo;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Profile;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Job.Executor;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
    public partial class JobDefinitionViewModel : BindableBase, IDragSource, IDropTarget
    {
        /// <summary>
        /// Splits each path at one selected command. GetSingleCommandsPerLayers groups the selected
        /// commands per layer as path index to command indices, and only the first entry of each
        /// path's list reaches the optimizer. For example, path 3 with commands [5, 8] becomes {3:
        /// 5}.
        /// </summary>
        private void SplitPaths()
        {
            var metafileCommands = SelectedJobItems.OfType<MetafileCommandViewModel>().ToList();
            Dictionary<LayerViewModel, SortedDictionary<int, List<int>>> commands = new();
            GetSingleCommandsPerLayers(metafileCommands, commands);
            // Rendering stays suspended while the layers are edited one by one and is resumed only
            // after the selection has been refreshed.
            _eventAggregator!.GetEvent<SuspendRenderChangedEvent>().Publish(true);
            // One memento list is shared by all layers, so the edits of every layer are collected
            // into the same list.
            IList<IMemento<JobDefinition>> mementoCollection = new List<IMemento<JobDefinition>>();
            foreach (var jobItemCommands in commands)
            {
                var layerViewModel = jobItemCommands.Key;
                var pathAndCmds = jobItemCommands.Value;
                SortedDictionary<int, int> pathAndCmdList = new();
                foreach (var pathCmds in pathAndCmds)
                {
                    int path = pathCmds.Key;
                    var cmdList = pathCmds.Value;
                    pathAndCmdList[path] = cmdList[0];
                }
                // Unlike PrepareLayerUndoPart1, this variant returns no memento list of its own;
                // the shared list created above is passed to Part2 instead.
                var (layerIndex, layer) = PrepareLayerUndoForLoopPart1(layerViewModel);
                var vectorGraphicOptimizer = layerViewModel.MarkableVectorGraphic!.VectorGraphicEngine!.VectorGraphicOptimizer!;
                // The indices returned by the optimizer are passed on to the undo step together
                // with the edited layer.
                var newSenderIndices = vectorGraphicOptimizer.SplitPaths(layer, pathAndCmdList);
                PrepareLayerUndoPart2(layerViewModel, layerIndex, layer, mementoCollection!, "split paths", false, null, newSenderIndices);
            }
            // SuppressSelectItem is cleared before the selection-changed handler runs for the new
            // paths.
            SuppressSelectItem = false;
            OnJobSelectedItemsChanged(false, false, true);
            _eventAggregator!.GetEvent<SuspendRenderChangedEvent>().Publish(false);
            _eventAggregator!.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
        }


        /// <summary>
        /// No layer callback is given, so only the path and command levels act; both end up in
        /// JoinPointsOnPathOrCmd, which works from the whole selection.
        /// </summary>
        private void JoinPoints()
        {
            OptimizePath optimizeSinglePathFunction = JoinPointsOnPath;
            OptimizeCommands optimizeCommandFunction = JoinPointsOnPathOrCmd;
            OptimizeOrChangePenOnAllLevels(null, optimizeSinglePathFunction, optimizeCommandFunction);
        }

        /// <summary>
        /// Matches the OptimizePath signature only; the argument is ignored because the selection
        /// as a whole decides which points are joined.
        /// </summary>
        private void JoinPointsOnPath(PathViewModel dummy)
        {
            JoinPointsOnPathOrCmd();
        }

        /// <summary>
        /// Builds one polyline through the locations of the selected paths and the selected command
        /// points, and adds it to a single layer as a new path. If no layer can be found, it
        /// returns before any undo data is prepared. With fewer than two points, the undo step is
        /// still recorded but no path is added.
        /// </summary>
        private void JoinPointsOnPathOrCmd()
        {
            var pathViewModels = SelectedJobItems.OfType<PathViewModel>().ToList();
            var cmdViewModels = SelectedJobItems.OfType<MetafileCommandViewModel>().ToList();
            var selectedItems = _jobDefinitionService.SelectedItems.OfType<SelectedMetafileCommand>().ToList();
            var layerViewModel = GetLayerViewModel(pathViewModels, cmdViewModels, selectedItems);

            if (layerViewModel == null)
                return;

            var (layerIndex, mementoCollection, layer) = PrepareLayerUndoPart1(layerViewModel);
            var pair = GetPolylineFromSelectedPoints(pathViewModels, selectedItems);
            if (pair != null)
            {
                // The new path starts at the polyline's first point, and the polyline becomes its
                // first command.
                var newPath = layer.AddPath(pair.SegmentEndPointPair.Item1, false, false);
                newPath.InsertMetafileCommand(0, pair);
            }
            PrepareLayerUndoPart2(layerViewModel, layerIndex, layer, mementoCollection!, "join points", true);
        }

        /// <summary>
        /// Picks the layer from the first selected path, else from the first selected command's
        /// path, else from the first selected point. Only the first item of each list is looked at,
        /// so items in other layers do not change the result. The first two cases cast directly, so
        /// their parents must be of the cast types.
        /// </summary>
        private LayerViewModel? GetLayerViewModel(List<PathViewModel> pathViewModels, List<MetafileCommandViewModel> cmdViewModels, List<SelectedMetafileCommand> selectedItems)
        {
            LayerViewModel? layerViewModel = null;

            if (pathViewModels.Count > 0)
                layerViewModel = (LayerViewModel)pathViewModels.First().Parent;

            if (layerViewModel == null && cmdViewModels.Count > 0)
            {
                var cmdViewModel = cmdViewModels.First();
                var pathViewModel = (PathViewModel)cmdViewModel.Parent;
                layerViewModel = (LayerViewModel)pathViewModel!.Parent;
            }

            if (layerViewModel == null && selectedItems.Count > 0)
            {
                var selectedItem = selectedItems.First().VectorGraphicElement;
                // A selected point only carries its vector graphic command, so the owning command
                // view model is looked up among all registered job items to reach its path and
                // layer; null-conditional access yields null when none matches.
                var cmdViewModel = PolylinePointsConverter.GetCommandViewModel(_jobItemHolderService.JobItemHolderMap.Values.OfType<MetafileCommandViewModel>().ToList(), selectedItem);
                var pathViewModel = (PathViewModel?)cmdViewModel?.Parent;
                layerViewModel = (LayerViewModel?)pathViewModel?.Parent;
            }

            return layerViewModel;
        }

        /// <summary>
        /// Collects points in order: first each selected path's location, then one point per
        /// selected command point. With paths at A and B and a polyline point C, points is [A, B,
        /// C]. The result has segment ends (A, C) and Points [B, C], so the last point is both the
        /// segment end and the last entry of Points.
        /// </summary>
        private PolyLineMetafileCommand? GetPolylineFromSelectedPoints(List<PathViewModel> pathViewModels, List<SelectedMetafileCommand> selectedItems)
        {
            PolyLineMetafileCommand? newCommand = null;
            // point keeps its value between iterations, so a command that matches no branch below
            // (such as a polyline with PointIndex -1) adds the previous point again, or zero if
            // none was set yet.
            dvec3 point = dvec3.Zero;
            List<dvec3> points = new();

            if (pathViewModels.Count > 0)
            {
                foreach (PathViewModel pathVm in pathViewModels)
                {
                    point = pathVm.Item.VectorGraphicElement!.Location;
                    points.Add(point);
                }
            }

            foreach (SelectedMetafileCommand selectedItem in selectedItems)
            {
                var cmd = selectedItem.VectorGraphicElement;
                var pointIndex = selectedItem.PointIndex;
                // For polylines, the index selects directly from Points. For arcs, ellipses and
                // quadratic curves, index 0 means the center or control point and any other index
                // the segment end. For cubic curves, 0 and 1 are the control points and anything
                // else the end point.
                if (cmd is PolyLineMetafileCommand polylineCommand && pointIndex > -1)
                    point = polylineCommand.Points![pointIndex];
                else if (cmd is ArcToMetafileCommand arcCommand)
                {
                    if (pointIndex == 0)
                        point = arcCommand.CenterPoint;
                    else
                        point = arcCommand.SegmentEndPointPair.Item2;
                }
                else if (cmd is EllipseToMetafileCommand ellipseCommand)
                {
                    if (pointIndex == 0)
                        point = ellipseCommand.CenterPoint;
                    else
                        point = ellipseCommand.SegmentEndPointPair.Item2;
                }
                else if (cmd is QuadraticCurveToMetafileCommand quadraticCurveCommand)
                {
                    if (pointIndex == 0)
                        point = quadraticCurveCommand.ControlPoint;
                    else
                        point = quadraticCurveCommand.SegmentEndPointPair.Item2;
                }
                else if (cmd is CubicCurveToMetafileCommand bezierCurveCommand)
                {
                    point = pointIndex switch
                    {
                        0 => bezierCurveCommand.FirstControlPoint,
                        1 => bezierCurveCommand.SecondControlPoint,
                        _ => bezierCurveCommand.EndPoint,
                    };
                }
                points.Add(point);
            }

            // A polyline needs at least two points. The first point is used only as the segment
            // start, and Points holds the rest.
            if (points.Count >= 2)
            {
                newCommand = new PolyLineMetafileCommand();
                // The result of CreateEmptyPolyline replaces the instance created just before, and
                // only that result is filled in.
                newCommand = newCommand.CreateEmptyPolyline();
                newCommand.SegmentEndPointPair = (points[0], points[points.Count - 1]);
                for (int i = 1; i < points.Count; i++)
                    newCommand.Points.Add(points[i]);
            }

            return newCommand;
        }


        /// <summary>
        /// The only callback given is a layer callback that does nothing, and the path and command
        /// callbacks are null, so this method adds no geometry change of its own.
        /// </summary>
        private void JoinLayers2()
        {
            OptimizeLayer optimizeSingleLayerFunction = JoinLayersDummyName;
            OptimizeOrChangePenOnAllLevels(optimizeSingleLayerFunction, null, null);
        }

        private void JoinLayersDummyName(LayerViewModel dummy)
        {
        }


        /// <summary>
        /// Acts on whole layers or on the selected paths; there is no command-level callback.
        /// </summary>
        private void JoinTouchingPaths()
        {
            OptimizeLayer optimizeSingleLayerFunction = JoinTouchingPathsOnLayer;
            OptimizePath optimizeSinglePathFunction = JoinTouchingPathsOnPath;
            OptimizeOrChangePenOnAllLevels(optimizeSingleLayerFunction, optimizeSinglePathFunction, null);
        }
        private void JoinTouchingPathsOnLayer(LayerViewModel layerViewModel)
        {
            var (layerIndex, mementoCollection, layer) = PrepareLayerUndoPart1(layerViewModel);
            var vectorGraphicOptimizer = layerViewModel.MarkableVectorGraphic!.VectorGraphicEngine!.VectorGraphicOptimizer!;
            // Paths whose ends lie within the location tolerance are joined. The pen falls back
            // from the layer's own pen to the engine's pen to the graphic's pen.
            vectorGraphicOptimizer.JoinTouchingPaths(layer, locationDistance: _tolerances.Location, defaultPenNumber: layer.PenNumber ?? layerViewModel.MarkableVectorGraphic!.VectorGraphicEngine!.PenNumber ?? layerViewModel!.MarkableVectorGraphic.PenNumber);
            PrepareLayerUndoPart2(layerViewModel, layerIndex, layer, mementoCollection!, "join touching paths", true);
        }
        /// <summary>
        /// The argument is used only to reach the optimizer. The work covers every layer holding a
        /// selected path, with the same tolerance and pen fallback as the layer level, and each
        /// layer gets its own undo step.
        /// </summary>
        private void JoinTouchingPathsOnPath(PathViewModel pathViewModel)
        {
            var pathViewModels = SelectedJobItems.OfType<PathViewModel>().ToList();
            var affectedPathsPerLayer = GetAffectedPathsAndLayers(pathViewModels);
            var vectorGraphicOptimizer = pathViewModel.MarkableVectorGraphic!.VectorGraphicEngine!.VectorGraphicOptimizer!;
            foreach (var affectedPath in affectedPathsPerLayer)
            {
                var layerViewModel = affectedPath.Key;
                var (layerIndex, mementoCollection, layer) = PrepareLayerUndoPart1(layerViewModel);
                vectorGraphicOptimizer.JoinTouchingPaths(layer, locationDistance: _tolerances.Location, defaultPenNumber: layer.PenNumber ?? layerViewModel!.MarkableVectorGraphic.VectorGraphicEngine!.PenNumber ?? layerViewModel!.MarkableVectorGraphic.PenNumber);
                PrepareLayerUndoPart2(layerViewModel, layerIndex, layer, mementoCollection!, "join touching paths", true);
            }
        }


        /// <summary>
        /// Groups the selected paths by their parent layer, keeping each path's index within that
        /// layer in selection order. Paths p0 and p2 in layer L and p1 in layer M give {L: [0, 2],
        /// M: [1]}.
        /// </summary>
        private Dictionary<LayerViewModel, List<int>> GetAffectedPathsAndLayers(List<PathViewModel> pvms)
        {
            Dictionary<LayerViewModel, List<int>> layerDict = new();
            List<int> pathIdxs;
            foreach (var pvm in pvms)
            {
                var layerViewModel = (LayerViewModel) pvm.Parent!;
                var layer = layerViewModel.Item.VectorGraphicElement!;
                var path = pvm.Item.VectorGraphicElement!;
                var pathIdx = layer.GetPathIndex(path);
                if (layerDict.ContainsKey(layerViewModel))
                {
                    pathIdxs = layerDict[layerViewModel];
                }
                else
                {
                    pathIdxs = new();
                    layerDict[layerViewModel] = pathIdxs;
                }
                pathIdxs.Add(pathIdx);
            }
            return layerDict;
        }

        private void JoinPolylines()
        {
            OptimizeLayer optimizeSingleLayerFunction = JoinPolylinesOnLayer;
            OptimizePath optimizeSinglePathFunction = JoinPolylinesOnPath;
            OptimizeOrChangePenOnAllLevels(optimizeSingleLayerFunction, optimizeSinglePathFunction, null);
        }
        /// <summary>
        /// Joins polylines across the whole layer and records the layer for undo.
        /// </summary>
        private void JoinPolylinesOnLayer(LayerViewModel layerViewModel)
        {
            var (layerIndex, mementoCollection, layer) = PrepareLayerUndoPart1(layerViewModel);
            var vectorGraphicOptimizer = layerViewModel.MarkableVectorGraphic!.VectorGraphicEngine!.VectorGraphicOptimizer!;
            vectorGraphicOptimizer.JoinPolylines(layer);
            PrepareLayerUndoPart2(layerViewModel, layerIndex, layer, mementoCollection!, "join polylines", true);
        }
        /// <summary>
        /// Path-level variant, recorded through the path undo helpers, so only this path's state is
        /// captured.
        /// </summary>
        private void JoinPolylinesOnPath(PathViewModel pathViewModel)
        {
            var (pathIndex, mementoCollection, layerViewModel, path) = PreparePathUndoPart1(pathViewModel);
            var vectorGraphicOptimizer = pathViewModel.MarkableVectorGraphic!.VectorGraphicEngine!.VectorGraphicOptimizer!;
            vectorGraphicOptimizer.JoinPolylines(path);
            PreparePathUndoPart2(layerViewModel, pathViewModel, pathIndex, path, mementoCollection!, "join polylines");
        }

        /// <summary>
        /// Runs a dry run of the job to learn how each selected holder is processed, then builds
        /// one new vector graphic from that data. The new graphic replaces the selected holders in
        /// a single undo step. The new holder copies its configuration from the first selected
        /// holder, and the copied model matrix is then overwritten with identity.
        /// </summary>
        private void CreateCombinedVectorGraphic()
        {
            var selectedJobItems = SelectedJobItems.ToList();
            var selectedJobElementHolders = selectedJobItems.OfType<JobElementHolderViewModel>().ToList();
            List<JobElementHolder> jobElementHolders = selectedJobElementHolders.Select(x => x.JobElementHolder).ToList();
            List<JobElementHolderAndProcessData> processedJobElementHolders = new();
            // The dry run runs on a pool task and this method blocks until it ends, so
            // processedJobElementHolders is complete before the graphic is built.
            var backgroundThread = Task.Factory.StartNew(() => ProcessJobElementHoldersPenerationAtBackground());
            backgroundThread.Wait();
            JobElementHolder? jobElementHolder = jobElementHolders.FirstOrDefault();
            BaseMarkableVectorGraphic baseMarkableVectorGraphic = CopyToBaseMarkableVectorGraphic(jobElementHolders);
            JobElementHolder newJobElementHolder = new();
            newJobElementHolder.SetJobElement(baseMarkableVectorGraphic);
            newJobElementHolder.CopyConfigurationFrom(jobElementHolder!);
            newJobElementHolder.MarkableConfiguration.ModelMatrix = dmat4.Identity;
            newJobElementHolder.JobElement.PluginMetadata.ShortLabel = "Combined vector graphic";
            // Without a WPF application object, the replacement runs on the current thread;
            // otherwise it runs synchronously on the dispatcher thread.
            if (Application.Current == null)
                ReplaceJobElementHolders();
            else Application.Current?.Dispatcher.Invoke(ReplaceJobElementHolders);

            // A dry run of the job reports every markable element once per iteration tag after it
            // was processed, with the model matrix it was processed with.
            void ProcessJobElementHoldersPenerationAtBackground()
            {
                // Keeps only the AfterProcessing stage of markable elements. The first report per
                // holder and iteration tag wins, so a holder reported twice with tag 1 and once
                // with tag 2 yields two entries.
                void onProcessingStageFinished(object sender, ProcessingStageFinishedEventArgs e)
                {
                    if (e.WaitType != JobElementExecutor.WaitType.AfterProcessing || e.JobElement.JobElementHolder.JobElement is not BaseMarkableJobElement)
                        return;
                    var tag = e.JobElement.IterationTag;
                    if (processedJobElementHolders.Any(x => x.JobElementHolder == e.JobElement.JobElementHolder && x.Tag == tag))
                        return;
                    processedJobElementHolders.Add(new JobElementHolderAndProcessData(e.JobElement.JobElementHolder, e.ProcessMarkableConfiguration, tag));
                }

                // Waiting on the returned task keeps this background work going until every
                // processing stage has been reported.
                _markerAPI.JobManager.DryRunAsync(JobDefinition, false, null, onProcessingStageFinished).Wait();
            }

            // Reads processedJobElementHolders, so it must be called only after the dry run has
            // finished.
            BaseMarkableVectorGraphic CopyToBaseMarkableVectorGraphic(List<JobElementHolder> holders)
                => CreateNewVectorGraphicFromProcessedJobElementHolders(processedJobElementHolders, holders);

            // The combined graphic takes the place of the selected elements in one undo step.
            void ReplaceJobElementHolders()
            {
                // The insertion of the new holder and the deletion of the selected ones are
                // collected into one memento list, so a single undo restores the originals.
                _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(true);
                var mementos = new List<IMemento<JobDefinition>>();
                SmartInsertJobElement(newJobElementHolder, true, true, mementos);
                DeleteJobElement(selectedJobElementHolders.Cast<BaseJobItemViewModel>().ToList(), mementos);
                _mementoService.AddCompoundMemento(UndoRedoManager, mementos, "combine into new vector graphic");
                _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(false);
                _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
            }
        }

        private void JoinStraightLines()
        {
            OptimizeLayer optimizeSingleLayerFunction = JoinStraightLinesOnLayer;
            OptimizePath optimizeSinglePathFunction = JoinStraightLinesOnPath;
            OptimizeCommands optimizeCommandFunction = JoinStraightLinesOnCmd;
            OptimizeOrChangePenOnAllLevels(optimizeSingleLayerFunction, optimizeSinglePathFunction, optimizeCommandFunction);
        }
        private void JoinStraightLinesOnLayer(LayerViewModel layerViewModel)
        {
            var (layerIndex, mementoCollection, layer) = PrepareLayerUndoPart1(layerViewModel);
            var vectorGraphicOptimizer = layerViewModel.MarkableVectorGraphic!.VectorGraphicEngine!.VectorGraphicOptimizer!;
            // Consecutive straight segments within the collinearity tolerance of one line are
            // merged across the whole layer.
            vectorGraphicOptimizer.JoinStraightLines(layer, _tolerances.CollinearityDistance);
            PrepareLayerUndoPart2(layerViewModel, layerIndex, layer, mementoCollection!, "join straight lines", true);
        }
        private void JoinStraightLinesOnPath(PathViewModel pathViewModel)
        {
            var (pathIndex, mementoCollection, layerViewModel, path) = PreparePathUndoPart1(pathViewModel);
            var vectorGraphicOptimizer = pathViewModel.MarkableVectorGraphic!.VectorGraphicEngine!.VectorGraphicOptimizer!;
            // Same merge limited to one path, recorded through the path undo helpers.
            vectorGraphicOptimizer.JoinStraightLines(path, _tolerances.CollinearityDistance);
            PreparePathUndoPart2(layerViewModel, pathViewModel, pathIndex, path, mementoCollection!, "join straight lines");
        }

        private void JoinSimilarArcs()
        {
            OptimizeLayer optimizeSingleLayerFunction = JoinSimilarArcsOnLayer;
            OptimizePath optimizeSinglePathFunction = JoinSimilarArcsOnPath;
            OptimizeCommands optimizeCommandFunction = JoinSimilarArcsOnCmd;
            // The type filter limits the traversal to arc commands while it runs and is reset
            // afterwards, so later commands see no filter.
            _typeFilter = typeof(ArcToMetafileCommand);
            OptimizeOrChangePenOnAllLevels(optimizeSingleLayerFunction, optimizeSinglePathFunction, optimizeCommandFunction);
            _typeFilter = null;
        }
        private void JoinSimilarArcsOnLayer(LayerViewModel layerViewModel)
        {
            var (layerIndex, mementoCollection, layer) = PrepareLayerUndoPart1(layerViewModel);
            var vectorGraphicOptimizer = layerViewModel.MarkableVectorGraphic!.VectorGraphicEngine!.VectorGraphicOptimizer!;
            // Arcs are joined when they lie within the location tolerance of each other.
            vectorGraphicOptimizer.JoinSimilarArcs(layer, locationDistance: _tolerances.Location);
            PrepareLayerUndoPart2(layerViewModel, layerIndex, layer, mementoCollection!, "join similar arcs", true);
        }
        private void JoinSimilarArcsOnPath(PathViewModel pathViewModel)
        {
            var (pathIndex, mementoCollection, layerViewModel, path) = PreparePathUndoPart1(pathViewModel);
            var vectorGraphicOptimizer = pathViewModel.MarkableVectorGraphic!.VectorGraphicEngine!.VectorGraphicOptimizer!;
            // Path-level variant with the same location tolerance, recorded per path for undo.
            vectorGraphicOptimizer.JoinSimilarArcs(path, locationDistance: _tolerances.Location);
            PreparePathUndoPart2(layerViewModel, pathViewModel, pathIndex, path, mementoCollection!, "join similar arcs");
        }

    }
}
