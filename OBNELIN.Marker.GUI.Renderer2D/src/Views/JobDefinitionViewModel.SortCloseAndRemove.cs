/*
 * Implements the sort, close, split and remove editing actions of the job definition view model on
 * vector graphic layers and paths. Each action builds delegates for the layer, path and command
 * levels and passes them to OptimizeOrChangePenOnAllLevels. Every layer or path delegate here
 * follows three steps: a Part1 helper clones the model element, suspends rendering and starts a
 * memento list; the optimizer edits only the clone; and a Part2 helper swaps the clone in at the
 * original's index. The swap records a before/after memento pair as one compound undo step, marks
 * the graphic dirty and resumes rendering unless refreshWorkspace is false, so Part1 must always
 * be followed by Part2. Sorting layers by name instead moves existing layers within each selected
 * element and records every move as one undo step.
 */
using Prism.Events;
using Prism.Mvvm;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.GUI.Common.Events;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Plugin.Services;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.UndoRedo;
using OBNELIN.Marker.VectorGraphicElement;
using System;
using System.Collections.Generic;
using System.Linq;
using GongSolutions.Wpf.DragDrop;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
    public partial class JobDefinitionViewModel : BindableBase, IDragSource, IDropTarget
    {
        /// <summary>
        /// Sorts the vectors of each layer by direction at SortAngle, using a snap grid scaled to
        /// the smallest scan field; only a layer delegate is given, and the path and command
        /// delegates are null.
        /// </summary>
        private void SortVectorsDirection()
        {
            // Enumerable.Min throws InvalidOperationException if the job has no scan controllers.
            double minFieldSize = JobDefinition.GetScanControllers().Min(x => x.FieldSize.x);
            // Example: a smallest field size of 100 gives a snap size of 5, so coordinates are
            // snapped to multiples of 5 units.
            double snapSize = minFieldSize / 20; // field size / 20 bits should be precise enough so we round the numbers to reduce diffs in the snap map
            // Read once, so every layer handled by the delegate below uses the same angle.
            double angle = SortAngle;

            var optimize = new OptimizeLayer((layerViewModel) =>
            {
                var layerDrilldown = PrepareLayerUndoPart1(layerViewModel);
                var layerIndex = layerDrilldown.layerIndex;
                var mementos = layerDrilldown.mementos;
                var clonedLayer = layerDrilldown.clonedLayer;

                var optimizer = layerViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
                // Only the clone is sorted, with the holder's ModelMatrix, angle and snap size;
                // the original layer stays in place until PrepareLayerUndoPart2 swaps it out.
                optimizer.SortVectorsByDirection(clonedLayer, layerViewModel.JobElementHolderViewModel.JobElementHolder.MarkableConfiguration.ModelMatrix, angle, snapSize);
                PrepareLayerUndoPart2(layerViewModel, layerIndex, clonedLayer, mementos, "sort");
            });

            OptimizeOrChangePenOnAllLevels(optimize, null, null);
        }
        
        /// <summary>
        /// A null or true argument sorts ascending; only false sorts descending.
        /// </summary>
        private void SortName(bool? ascending)
        {

            // Selected items that are not JobElementHolderViewModel are ignored.
            List<JobElementHolderViewModel> jobViewModels = SelectedJobItems.OfType<JobElementHolderViewModel>().ToList();

            // A single list is shared by all selected holders, so the whole sort is undone in one
            // step.
            IList<IMemento<JobDefinition>> mementos = new List<IMemento<JobDefinition>>();

            foreach (var jobEe in jobViewModels)
            {
                // Elements that are not BaseMarkableVectorGraphic yield null here and are skipped.
                var ve = (jobEe.JobElementHolder.JobElement as BaseMarkableVectorGraphic)?.VectorGraphicEngine;

                if (ve == null) continue;
                // LINQ ordering is stable, so layers with equal labels keep their current relative
                // order.
                var sortedLayerList = (ascending == false) ? ve.Layers.OrderByDescending(p => p.Label).ToList() : ve.Layers.OrderBy(p => p.Label).ToList();

                // Each pass looks up the current position of the layer that belongs at i and moves
                // it there. Example: labels [C, A, B] ascending: A moves 1→0 giving [A, C, B],
                // then B moves 2→1 giving [A, B, C], then C is already at 2.
                for (int i = 0; i < ve.Layers.Count; i++)
                {
                    // The live Layers list is copied again on every pass because DoMoveLayer
                    // changes its order.
                    var internalIndex = ve.Layers.ToList().IndexOf(sortedLayerList[i]);
                    DoMoveLayer(jobEe, internalIndex, jobEe, i, mementos);
                }
            }

            // The shared list is registered once as a compound memento after all holders are
            // processed.
            _mementoService.AddCompoundMemento(UndoRedoManager, mementos, "sort layers by name");
        }
        
        /// <summary>
        /// Handled on the layer and path levels only; no command delegate is given.
        /// </summary>
        private void ClosePaths()
        {
            var optimizeLayer = new OptimizeLayer(ClosePathsOnLayer);
            var optimizePath = new OptimizePath(ClosePathOnPath);

            OptimizeOrChangePenOnAllLevels(optimizeLayer, optimizePath, null);
        }

        /// <summary>
        /// Closes every path of a clone of the layer, then swaps the clone in as one undo step.
        /// </summary>
        private void ClosePathsOnLayer(LayerViewModel layerViewModel)
        {
            var layerDrilldown = PrepareLayerUndoPart1(layerViewModel);
            var layerIndex = layerDrilldown.layerIndex;
            var mementos = layerDrilldown.mementos;
            var clonedLayer = layerDrilldown.clonedLayer;

            var optimizer = layerViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
            optimizer.ClosePaths(clonedLayer);

            PrepareLayerUndoPart2(layerViewModel, layerIndex, clonedLayer, mementos, "close paths");
        }

        /// <summary>
        /// Closes a single path by calling ClosePath on its clone directly rather than through the
        /// optimizer.
        /// </summary>
        private void ClosePathOnPath(PathViewModel pathViewModel)
        {
            var pathDrilldown = PreparePathUndoPart1(pathViewModel);
            var pathIndex = pathDrilldown.pathIndex;
            var mementos = pathDrilldown.mementos;
            var layerViewModel = pathDrilldown.layerViewModel;
            var clonedPath = pathDrilldown.clonedPath!;

            clonedPath.ClosePath();

            PreparePathUndoPart2(layerViewModel, pathViewModel, pathIndex, clonedPath, mementos, "close path");

        }

        /// <summary>
        /// Gap closing is done only at layer level.
        /// </summary>
        private void CloseGaps()
        {
            var optimizeLayer = new OptimizeLayer(CloseGapsOnLayer);

            OptimizeOrChangePenOnAllLevels(optimizeLayer, null, null);
        }

        private void CloseGapsOnLayer(LayerViewModel layerViewModel)
        {
            var layerDrilldown = PrepareLayerUndoPart1(layerViewModel);
            var layerIndex = layerDrilldown.layerIndex;
            var mementos = layerDrilldown.mementos;
            var clonedLayer = layerDrilldown.clonedLayer;

            var optimizer = layerViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
            // _tolerances.Location sets how far apart points may be for a gap to be closed.
            optimizer.CloseGaps(clonedLayer, _tolerances.Location);

            PrepareLayerUndoPart2(layerViewModel, layerIndex, clonedLayer, mementos, "close paths");
        }

        /// <summary>
        /// Flattens Z on the layer, path and command levels.
        /// </summary>
        private void SetZCoordsToZero()
        {
            var optimizeLayer = new OptimizeLayer(SetZCoordsToZeroOnLayer);
            var optimizePath = new OptimizePath(SetZCoordsToZeroOnPath);
            var optimizeCmd = new OptimizeCommands(SetZCoordinatesToZeroOnCmd);

            OptimizeOrChangePenOnAllLevels(optimizeLayer, optimizePath, optimizeCmd);
        }

        /// <summary>
        /// Sets all Z coordinates of a cloned layer to zero and swaps it in.
        /// </summary>
        private void SetZCoordsToZeroOnLayer(LayerViewModel layerViewModel)
        {
            var layerDrilldown = PrepareLayerUndoPart1(layerViewModel);
            var layerIndex = layerDrilldown.layerIndex;
            var mementos = layerDrilldown.mementos;
            var clonedLayer = layerDrilldown.clonedLayer;

            var optimizer = layerViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
            optimizer.SetZCoordsToZero(clonedLayer);

            PrepareLayerUndoPart2(layerViewModel, layerIndex, clonedLayer, mementos, "remove drills");
        }

        /// <summary>
        /// First half of a layer edit: returns the layer's index in its holder, a fresh memento
        /// list and a deep copy to edit. IndexOf yields -1 if the view model is not in the holder's
        /// Layers.
        /// </summary>
        private (int layerIndex, IList<IMemento<JobDefinition>> mementos, VectorGraphicLayer clonedLayer) PrepareLayerUndoPart1(LayerViewModel lvm)
        {
            var layer = lvm.Item.VectorGraphicElement; //layer in model
            var jobElementHolderViewModel = lvm.JobElementHolderViewModel;
            var layerIndex = jobElementHolderViewModel.Layers.IndexOf(lvm);
            // CloneLayers works on a list, so the single layer is wrapped and the one result taken
            // with First.
            var clonedLayer = _markerAPI.JobElementManager.CloneLayers(new List<VectorGraphicLayer>() { layer }).First();

            // Rendering stays suspended until PrepareLayerUndoPart2 publishes false.
            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(true);

            IList<IMemento<JobDefinition>> mementos = new List<IMemento<JobDefinition>>();
            return (layerIndex, mementos, clonedLayer);
        }

        /// <summary>
        /// Like PrepareLayerUndoPart1 but publishes no suspend event and creates no memento list,
        /// so a caller editing several layers must supply both itself.
        /// </summary>
        private (int layerIndex, VectorGraphicLayer clonedLayer) PrepareLayerUndoForLoopPart1(LayerViewModel lvm)
        {
            var layer = lvm.Item.VectorGraphicElement; //layer in model
            var jobElementHolderViewModel = lvm.JobElementHolderViewModel;
            var layerIndex = jobElementHolderViewModel.Layers.IndexOf(lvm);
            var clonedLayer = _markerAPI.JobElementManager.CloneLayers(new List<VectorGraphicLayer>() { layer }).First();

            return (layerIndex, clonedLayer);
        }

        /// <summary>
        /// Second half of a layer edit: replaces the layer at layerIndex with clonedLayer and
        /// records the change. removedPathsIndices and addedPathsIndices, when given, remap the
        /// expanded-path indices kept from the old layer.
        /// </summary>
        private void PrepareLayerUndoPart2(LayerViewModel layerViewModel, int layerIndex, VectorGraphicLayer clonedLayer, IList<IMemento<JobDefinition>> mementos, string undoText,
            bool refreshWorkspace = true, List<int> removedPathsIndices = null, List<int> addedPathsIndices = null)
        {
            // The memento for the original is created before the delete, while that layer view
            // model is still in the tree.
            mementos.Add(CreateAddLayerMemento(layerViewModel, layerIndex, false));

            // DoDeleteLayer returns the expanded-path indices of the removed layer so they can be
            // reapplied on insert.
            var expandedPathsIndices = DoDeleteLayer(layerViewModel.JobElementHolderViewModel, layerIndex);
            if (removedPathsIndices != null || addedPathsIndices != null)
                AdjustExpandedPathsIndices(expandedPathsIndices, removedPathsIndices, addedPathsIndices);
            // The clone goes in at the same index, so the layer order is unchanged.
            var newLayerViewModel = DoInsertLayer(layerViewModel.JobElementHolderViewModel, layerIndex, clonedLayer, expandedPathsIndices);

            // The second memento describes the new layer view model created by the insert; the
            // pair is registered below as one step.
            mementos.Add(CreateAddLayerMemento(newLayerViewModel, layerIndex, true));

            ((BaseMarkableVectorGraphic)layerViewModel.JobElementHolderViewModel.JobElementHolder.JobElement).IsDirty = true;

            // Registered after the element is marked dirty, so the undo entry covers a state
            // already flagged as changed.
            _mementoService.AddCompoundMemento(UndoRedoManager, mementos, undoText);
        
            // With refreshWorkspace false rendering stays suspended; the caller must publish
            // SuspendRenderChangedEvent(false) and refresh.
            if (refreshWorkspace)
            {
                _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(false);
                _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
            }
        }

        /* Paths / commands / elements get added / removed while optimizing, so we have to adjust the indices */
        private void AdjustExpandedPathsIndices(List<int> expandedPathsIndices, List<int> removedPathsIndices, List<int> addedPathsIndices)
        {
            // Removals are applied first, so added indices are compared against the list already
            // reduced by removals.
            if (removedPathsIndices != null)
                AdjustExpandedPathsIndicesBecauseOfRemovedPaths(expandedPathsIndices, removedPathsIndices);
            if (addedPathsIndices != null)
                AdjustExpandedPathsIndicesBecauseOfAddedPaths(expandedPathsIndices, addedPathsIndices);
        }

        /// <summary>
        /// Remaps expanded indices after paths are removed; both lists are read in ascending order
        /// in the old numbering. Example: expanded [e0, 2, 5, 7], removed [2, 6]: removing 2 gives
        /// [e0, -1, 4, 6] and removed becomes [2, 5]; removing 5 gives [e0, -1, 4, 5]; the final
        /// cleanup leaves [e0, 4, 5].
        /// </summary>
        private void AdjustExpandedPathsIndicesBecauseOfRemovedPaths(List<int> expandedPathsIndices, List<int> removedPathsIndices)
        {
            for (int k = 0; k < removedPathsIndices.Count; k++)
            {
                int removed_index = removedPathsIndices[k];

                // Starts at 1, so element 0 is never compared, shifted or marked.
                for (int i = 1; i < expandedPathsIndices.Count; i++)
                {
                    int expanded_index = expandedPathsIndices[i];
                    if (expanded_index >= removed_index)
                    {
                        // Every expanded entry from i on moves down one, and the later removed
                        // indices move down one to match the new numbering.
                        ShiftLeft(expandedPathsIndices, i);
                        ShiftLeft(removedPathsIndices, k + 1);

                        // Uses the value read before the shift: an expanded entry equal to the
                        // removed index belonged to the removed path and is marked -1.
                        if (expanded_index == removed_index) expandedPathsIndices[i] = -1;
                        break;
                    }
                }
            }
            // Marked entries are dropped only after all removals, so positions stay stable during
            // the loop.
            expandedPathsIndices.RemoveAll(x => x == -1);
        }

        /// <summary>
        /// Decrements every entry from start to the end.
        /// </summary>
        private static void ShiftLeft(List<int> indices, int start)
        {
            for (int i = start; i < indices.Count; i++)
                indices[i]--;
        }

        /// <summary>
        /// Increments every entry from start to the end.
        /// </summary>
        private static void ShiftRight(List<int> indices, int start)
        {
            for (int i = start; i < indices.Count; i++)
                indices[i]++;
        }

        /// <summary>
        /// For each added index, finds the first expanded entry (from element 1) that is not below
        /// it, keeps that entry, inserts added+1 before it and moves the later entries up one.
        /// Example: expanded [e0, 3, 5], added [3] gives [e0, 4, 3, 6]. An added index with no
        /// entry at or above it changes nothing.
        /// </summary>
        private void AdjustExpandedPathsIndicesBecauseOfAddedPaths(List<int> expandedPathsIndices, List<int> addedPathsIndices)
        {
            for (int k = 0; k < addedPathsIndices.Count; k++)
            {
                int added_index = addedPathsIndices[k];

                for (int i = 1; i < expandedPathsIndices.Count; i++)
                {
                    int expanded_index = expandedPathsIndices[i];
                    if (expanded_index >= added_index)
                    {
                        ShiftRight(expandedPathsIndices, i + 1);
                        // Later added indices move up one to account for the path just inserted.
                        ShiftRight(addedPathsIndices, k + 1);

                        expandedPathsIndices.Insert(i, added_index + 1);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Sets Z to zero on a single cloned path and swaps it in.
        /// </summary>
        private void SetZCoordsToZeroOnPath(PathViewModel pathViewModel)
        {
            var pathDrilldown = PreparePathUndoPart1(pathViewModel);
            var pathIndex = pathDrilldown.pathIndex;
            var mementos = pathDrilldown.mementos;
            var layerViewModel = pathDrilldown.layerViewModel;
            var clonedPath = pathDrilldown.clonedPath;

            var optimizer = pathViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
            optimizer.SetZCoordsToZero(clonedPath);

            PreparePathUndoPart2(layerViewModel, pathViewModel, pathIndex, clonedPath, mementos, "remove drills");

        }

        /// <summary>
        /// First half of a path edit: returns the path's index in its parent layer, a fresh memento
        /// list, that layer's view model and a copy of the path.
        /// </summary>
        private (int pathIndex, IList<IMemento<JobDefinition>> mementos, LayerViewModel layerViewModel, VectorGraphicPath clonedPath) PreparePathUndoPart1(PathViewModel pvm)
        {
            var path = pvm.Item.VectorGraphicElement; //vector path in model
            var clonedPath = _markerAPI.JobElementManager.ClonePaths(new List<VectorGraphicPath>() { path }).First();
            // A direct cast, so a parent that is not a LayerViewModel throws InvalidCastException.
            var layerViewModel = (LayerViewModel)pvm.Parent;
            var pathIndex = layerViewModel.Paths.IndexOf(pvm);

            // Rendering stays suspended until PreparePathUndoPart2 resumes it.
            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(true);

            IList<IMemento<JobDefinition>> mementos = new List<IMemento<JobDefinition>>();
            return (pathIndex, mementos, layerViewModel, clonedPath);
        }

        /// <summary>
        /// Second half of a path edit: replaces the path at pathIndex with the clone. Unlike the
        /// layer version it always resumes rendering and refreshes.
        /// </summary>
        private void PreparePathUndoPart2(LayerViewModel lvm, PathViewModel pvm, int pathIndex, VectorGraphicPath clonedPath, IList<IMemento<JobDefinition>> mementos, string undoText)
        {
            mementos.Add(CreateAddPathMemento(pvm, pathIndex, false));

            // Delete comes before insert at the same index, so the clone takes the original's
            // place.
            DoDeletePath(lvm, pathIndex);
            var newPathViewModel = DoInsertPath(lvm, pathIndex, clonedPath);

            mementos.Add(CreateAddPathMemento(newPathViewModel, pathIndex, true));
            ((BaseMarkableVectorGraphic)pvm.JobElementHolderViewModel.JobElementHolder.JobElement).IsDirty = true;

            _mementoService.AddCompoundMemento(UndoRedoManager, mementos, undoText);

            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(false);
            _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));

        }

        /// <summary>
        /// Splits on the layer, path and command levels.
        /// </summary>
        private void SplitIntoTwo()
        {
            var optimizeLayer = new OptimizeLayer(SplitIntoTwoOnLayer);
            var optimizePath = new OptimizePath(SplitIntoTwoOnPath);
            var optimizeCmd = new OptimizeCommands(SplitIntoTwoOnCmd);

            OptimizeOrChangePenOnAllLevels(optimizeLayer, optimizePath, optimizeCmd);
        }

        private void SplitIntoTwoOnLayer(LayerViewModel layerViewModel)
        {
            var layerDrilldown = PrepareLayerUndoPart1(layerViewModel);
            var layerIndex = layerDrilldown.layerIndex;
            var mementos = layerDrilldown.mementos;
            var clonedLayer = layerDrilldown.clonedLayer;

            var optimizer = layerViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
            optimizer.SplitIntoTwo(clonedLayer);
            // Splitting can leave paths with nothing in them; they are removed from the clone
            // before the swap.
            optimizer.RemoveEmptyPaths(clonedLayer);

            PrepareLayerUndoPart2(layerViewModel, layerIndex, clonedLayer, mementos, "split into two commands");
        }

        /// <summary>
        /// The path-level split does not remove empty paths afterwards.
        /// </summary>
        private void SplitIntoTwoOnPath(PathViewModel pathViewModel)
        {
            var pathDrilldown = PreparePathUndoPart1(pathViewModel);
            var pathIndex = pathDrilldown.pathIndex;
            var mementos = pathDrilldown.mementos;
            var layerViewModel = pathDrilldown.layerViewModel;
            var clonedPath = pathDrilldown.clonedPath!;

            var optimizer = pathViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
            optimizer.SplitIntoTwo(clonedPath);

            PreparePathUndoPart2(layerViewModel, pathViewModel, pathIndex, clonedPath, mementos, "split into two commands");
        }

        /// <summary>
        /// Drill removal is handled on the layer and path levels; no command delegate is given.
        /// </summary>
        private void RemoveDrills()
        {
            var optimizeLayer = new OptimizeLayer(RemoveDrillsOnLayer);
            var optimizePath = new OptimizePath(RemoveDrillsOnPath);

            OptimizeOrChangePenOnAllLevels(optimizeLayer, optimizePath, null);
        }

        private void RemoveDrillsOnLayer(LayerViewModel layerViewModel)
        {
            var layerDrilldown = PrepareLayerUndoPart1(layerViewModel);
            var layerIndex = layerDrilldown.layerIndex;
            var mementos = layerDrilldown.mementos;
            var clonedLayer = layerDrilldown.clonedLayer;

            var optimizer = layerViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
            optimizer.RemoveDrills(clonedLayer);
            // Paths emptied by drill removal are removed from the clone before it replaces the
            // original.
            optimizer.RemoveEmptyPaths(clonedLayer);

            PrepareLayerUndoPart2(layerViewModel, layerIndex, clonedLayer, mementos, "remove drills");
        }

        /// <summary>
        /// Removes drills from a single cloned path; empty paths are not removed here.
        /// </summary>
        private void RemoveDrillsOnPath(PathViewModel pathViewModel)
        {
            var pathDrilldown = PreparePathUndoPart1(pathViewModel);
            var pathIndex = pathDrilldown.pathIndex;
            var mementos = pathDrilldown.mementos;
            var layerViewModel = pathDrilldown.layerViewModel;
            var clonedPath = pathDrilldown.clonedPath!;

            var optimizer = pathViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
            optimizer.RemoveDrills(clonedPath);

            PreparePathUndoPart2(layerViewModel, pathViewModel, pathIndex, clonedPath, mementos, "remove drills");
        }

        /// <summary>
        /// Duplicate removal is run on the layer, path and command levels.
        /// </summary>
        private void RemoveDuplicates()
        {
            var optimizeLayer = new OptimizeLayer(RemoveDuplicatesOnLayer);
            var optimizePath = new OptimizePath(RemoveDuplicatesOnPath);
            var optimizeCmd = new OptimizeCommands(RemoveDuplicatesOnCmd);

            OptimizeOrChangePenOnAllLevels(optimizeLayer, optimizePath, optimizeCmd);
        }

        private void RemoveDuplicatesOnLayer(LayerViewModel layerViewModel)
        {
            var layerDrilldown = PrepareLayerUndoPart1(layerViewModel);
            var layerIndex = layerDrilldown.layerIndex;
            var mementos = layerDrilldown.mementos;
            var clonedLayer = layerDrilldown.clonedLayer;

            var optimizer = layerViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
            // _tolerances.Location is the distance used to decide when elements count as
            // duplicates.
            optimizer.RemoveDuplicates(clonedLayer, _tolerances.Location);

            PrepareLayerUndoPart2(layerViewModel, layerIndex, clonedLayer, mementos, "remove duplicates");
        }

        private void RemoveDuplicatesOnPath(PathViewModel pathViewModel)
        {

            var pathDrilldown = PreparePathUndoPart1(pathViewModel);
            var pathIndex = pathDrilldown.pathIndex;
            var mementos = pathDrilldown.mementos;
            var layerViewModel = pathDrilldown.layerViewModel;
            var clonedPath = pathDrilldown.clonedPath!;

            var optimizer = pathViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
            // Uses the same Location tolerance as the layer-level variant.
            optimizer.RemoveDuplicates(clonedPath, _tolerances.Location);

            PreparePathUndoPart2(layerViewModel, pathViewModel, pathIndex, clonedPath, mementos, "remove duplicates");
        }

        /// <summary>
        /// Removes straight-line points on the layer, path and command levels.
        /// </summary>
        private void RemoveStraightPoints()
        {
            var optimizeLayer = new OptimizeLayer(RemoveStraightPointsOnLayer);
            var optimizePath = new OptimizePath(RemoveStraightPointsOnPath);
            var optimizeCmd = new OptimizeCommands(RemoveStraightPointsOnCmd);

            OptimizeOrChangePenOnAllLevels(optimizeLayer, optimizePath, optimizeCmd);
        }

        private void RemoveStraightPointsOnLayer(LayerViewModel layerViewModel)
        {
            var layerDrilldown = PrepareLayerUndoPart1(layerViewModel);
            var layerIndex = layerDrilldown.layerIndex;
            var mementos = layerDrilldown.mementos;
            var clonedLayer = layerDrilldown.clonedLayer;

            var optimizer = layerViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
            // _tolerances.CollinearityDistance is the distance used to decide whether a point lies
            // on a straight line.
            optimizer.RemoveStraightPoints(clonedLayer, _tolerances.CollinearityDistance);

            PrepareLayerUndoPart2(layerViewModel, layerIndex, clonedLayer, mementos, "remove linear points");
        }
    }
}
