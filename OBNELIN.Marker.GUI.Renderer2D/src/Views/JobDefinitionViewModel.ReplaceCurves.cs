/*
 * Converts curve segments in the job into other segment kinds, and splits selected commands out
 * into paths, recording each change for undo. Each curve conversion has an entry point that pairs
 * a layer-level, a path-level and a command-level delegate, stores the command type to act on in
 * _typeFilter, and hands all of it to OptimizeOrChangePenOnAllLevels. The layer and path workers
 * each place one VectorGraphicOptimizer call between a Part1 and a Part2 undo helper.
 * ReplaceCommandsByPaths expands the selection from job holders down to single commands, collects
 * command indices per layer and path, and then has the optimizer rebuild each layer while
 * rendering and item selection are suspended.
 */
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Linq;
using GongSolutions.Wpf.DragDrop;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using Prism.Events;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Events;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.UndoRedo;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;

namespace OBNELIN.Marker.GUI.Renderer2D.Views;

public partial class JobDefinitionViewModel : BindableBase, IDragSource, IDropTarget
{
    #region Optimize Quadratic Curves
    /// <summary>
    /// Path-level worker. Part 1 returns the path's index, the memento list, the owning layer and
    /// vp, and the optimizer is then run on vp. The optimizer's return value is not read; Part 2
    /// gets the same vp, index, layer and mementos plus the text naming the step. Every path worker
    /// below follows this order: Part 1, then the optimizer, then Part 2.
    /// </summary>
    private void ReplaceQuadraticCurvesByLinesOnPath(PathViewModel pathViewModel)
    {
        var (idx, mementos, layer, vp) = PreparePathUndoPart1(pathViewModel);
        VectorGraphicOptimizer optimizer = pathViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
        // This conversion takes no tolerance values, unlike the polyline and arc variants, which
        // pass NumOfPoints and CollinearityDistance from _tolerances.
        optimizer.ReplaceQuadraticCurvesByLines(vp);
        PreparePathUndoPart2(layer, pathViewModel, idx, vp, mementos, "replace quadratic curves by single lines");
    }

    /// <summary>
    /// Entry point for the quadratic-to-polyline conversion. The three delegates give
    /// OptimizeOrChangePenOnAllLevels one worker for layers, one for paths and one for single
    /// commands.
    /// </summary>
    private void ReplaceQuadraticCurvesByPolylines()
    {
        OptimizeLayer layerOptimizer = ReplaceQuadraticCurvesByPolyLinesOnLayer;
        OptimizePath pathOptimizer = ReplaceQuadraticCurvesByPolyLinesOnPath;
        OptimizeCommands cmdsOptimizer = ConvertToPolylineOnCmd;

        // _typeFilter is instance state that holds the command type only while
        // OptimizeOrChangePenOnAllLevels runs, and it is reset to null right after. It must
        // therefore be set before that call, not after it.
        _typeFilter = typeof(QuadraticCurveToMetafileCommand);
        OptimizeOrChangePenOnAllLevels(layerOptimizer, pathOptimizer, cmdsOptimizer);
        _typeFilter = null;
    }

    /// <summary>
    /// Layer-level worker. It follows the same pattern as the path workers but works on the whole
    /// layer returned by PrepareLayerUndoPart1, and there is no vp.
    /// </summary>
    private void ReplaceQuadraticCurvesByPolyLinesOnLayer(LayerViewModel layerViewModel)
    {
        var (idx, mementos, layer) = PrepareLayerUndoPart1(layerViewModel);
        VectorGraphicOptimizer optimizer = layerViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
        // Both tolerance values are passed through unchanged from _tolerances, so changing
        // _tolerances affects both the polyline and the arc conversions.
        optimizer.ReplaceQuadraticCurvesByPolylines(layer, _tolerances.NumOfPoints, _tolerances.CollinearityDistance);
        // Part 2 gets the same layer object after the optimizer call, along with its index, the
        // mementos from Part 1 and the text that labels this undo step.
        PrepareLayerUndoPart2(layerViewModel, idx, layer, mementos, "replace quadratic curves by polylines");
    }

    private void ReplaceQuadraticCurvesByPolyLinesOnPath(PathViewModel pathViewModel)
    {
        var (idx, mementos, layer, vp) = PreparePathUndoPart1(pathViewModel);

        VectorGraphicOptimizer optimizer = pathViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
        optimizer.ReplaceQuadraticCurvesByPolylines(vp, _tolerances.NumOfPoints, _tolerances.CollinearityDistance);
        PreparePathUndoPart2(layer, pathViewModel, idx, vp, mementos, "replace quadratic curves by polylines");
    }

    private void ReplaceQuadraticCurvesByArcs()
    {
        OptimizeLayer layerOptimizer = ReplaceQuadraticCurvesByArcsOnLayer;
        OptimizePath pathOptimizer = ReplaceQuadraticCurvesByArcsOnPath;
        // ConvertToCircularArcOnCmd is also used by ReplaceCubicCurvesByCircularArcs. Only the
        // type stored in _typeFilter differs between the two entry points.
        OptimizeCommands cmdsOptimizer = ConvertToCircularArcOnCmd;

        _typeFilter = typeof(QuadraticCurveToMetafileCommand);
        OptimizeOrChangePenOnAllLevels(layerOptimizer, pathOptimizer, cmdsOptimizer);
        _typeFilter = null;
    }

    private void ReplaceQuadraticCurvesByArcsOnLayer(LayerViewModel layerViewModel)
    {
        var (idx, mementos, layer) = PrepareLayerUndoPart1(layerViewModel);
        VectorGraphicOptimizer optimizer = layerViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
        optimizer.ReplaceQuadraticCurvesByArcs(layer, _tolerances.NumOfPoints, _tolerances.CollinearityDistance);
        PrepareLayerUndoPart2(layerViewModel, idx, layer, mementos, "replace quadratic curves by arcs");
    }

    private void ReplaceQuadraticCurvesByArcsOnPath(PathViewModel pathViewModel)
    {
        var (idx, mementos, layer, vp) = PreparePathUndoPart1(pathViewModel);

        VectorGraphicOptimizer optimizer = pathViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
        optimizer.ReplaceQuadraticCurvesByArcs(vp, _tolerances.NumOfPoints, _tolerances.CollinearityDistance);
        PreparePathUndoPart2(layer, pathViewModel, idx, vp, mementos, "replace quadratic curves by arcs");
    }

    /// <summary>
    /// Entry point for the quadratic-to-cubic conversion. It is wired like the other entry points,
    /// with ConvertToCubicCurvesOnCmd as the command-level delegate.
    /// </summary>
    private void ReplaceQuadraticCurvesByCubicCurves()
    {
        OptimizeLayer layerOptimizer = ReplaceQuadraticCurvesByCubicCurvesOnLayer;
        OptimizePath pathOptimizer = ReplaceQuadraticCurvesByCubicCurvesOnPath;
        OptimizeCommands cmdsOptimizer = ConvertToCubicCurvesOnCmd;

        _typeFilter = typeof(QuadraticCurveToMetafileCommand);
        OptimizeOrChangePenOnAllLevels(layerOptimizer, pathOptimizer, cmdsOptimizer);
        _typeFilter = null;
    }
    private void ReplaceQuadraticCurvesByCubicCurvesOnLayer(LayerViewModel layerViewModel)
    {
        var (idx, mementos, layer) = PrepareLayerUndoPart1(layerViewModel);
        VectorGraphicOptimizer optimizer = layerViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
        // Like the single-line conversion, the cubic conversion passes no tolerances to the
        // optimizer.
        optimizer.ReplaceQuadraticCurvesByCubicCurves(layer);
        PrepareLayerUndoPart2(layerViewModel, idx, layer, mementos, "replace quadratic curves by cubic curves");
    }

    private void ReplaceQuadraticCurvesByCubicCurvesOnPath(PathViewModel pathViewModel)
    {
        var (idx, mementos, layer, vp) = PreparePathUndoPart1(pathViewModel);

        VectorGraphicOptimizer optimizer = pathViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
        optimizer.ReplaceQuadraticCurvesByCubicCurves(vp);
        PreparePathUndoPart2(layer, pathViewModel, idx, vp, mementos, "replace quadratic by cubic curves");
    }
    #endregion
    #region Optimize Cubic Curves
    /// <summary>
    /// Entry point for the cubic-to-line conversion. It targets CubicCurveToMetafileCommand and
    /// uses ConvertToLineOnCmd at command level.
    /// </summary>
    private void ReplaceCubicCurvesByLines()
    {
        OptimizeLayer layerOptimizer = ReplaceCubicCurvesByLinesOnLayer;
        OptimizePath pathOptimizer = ReplaceCubicCurvesByLinesOnPath;
        OptimizeCommands cmdsOptimizer = ConvertToLineOnCmd;

        _typeFilter = typeof(CubicCurveToMetafileCommand);
        OptimizeOrChangePenOnAllLevels(layerOptimizer, pathOptimizer, cmdsOptimizer);
        _typeFilter = null;
    }

    private void ReplaceCubicCurvesByLinesOnLayer(LayerViewModel layerViewModel)
    {
        var (idx, mementos, layer) = PrepareLayerUndoPart1(layerViewModel);
        VectorGraphicOptimizer optimizer = layerViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
        optimizer.ReplaceCubicCurvesByLines(layer);
        PrepareLayerUndoPart2(layerViewModel, idx, layer, mementos, "replace cubic curves by single lines");
    }

    private void ReplaceCubicCurvesByLinesOnPath(PathViewModel pathViewModel)
    {
        var (idx, mementos, layer, vp) = PreparePathUndoPart1(pathViewModel);

        VectorGraphicOptimizer optimizer = pathViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
        optimizer.ReplaceCubicCurvesByLines(vp);
        PreparePathUndoPart2(layer, pathViewModel, idx, vp, mementos, "replace cubic curves by single lines");
    }

    private void ReplaceCubicCurvesByPolylines()
    {
        OptimizeLayer layerOptimizer = ReplaceCubicCurvesByPolyLinesOnLayer;
        OptimizePath pathOptimizer = ReplaceCubicCurvesByPolyLinesOnPath;
        // ConvertToPolylineOnCmd is the same command delegate that
        // ReplaceQuadraticCurvesByPolylines uses. Here _typeFilter names the cubic command type
        // instead.
        OptimizeCommands cmdsOptimizer = ConvertToPolylineOnCmd;

        _typeFilter = typeof(CubicCurveToMetafileCommand);
        OptimizeOrChangePenOnAllLevels(layerOptimizer, pathOptimizer, cmdsOptimizer);
        _typeFilter = null;
    }

    private void ReplaceCubicCurvesByPolyLinesOnLayer(LayerViewModel layerViewModel)
    {
        var (idx, mementos, layer) = PrepareLayerUndoPart1(layerViewModel);
        VectorGraphicOptimizer optimizer = layerViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
        optimizer.ReplaceCubicCurvesByPolylines(layer, _tolerances.NumOfPoints, _tolerances.CollinearityDistance);
        PrepareLayerUndoPart2(layerViewModel, idx, layer, mementos, "replace cubic curves by polylines");
    }

    private void ReplaceCubicCurvesByPolyLinesOnPath(PathViewModel pathViewModel)
    {
        var (idx, mementos, layer, vp) = PreparePathUndoPart1(pathViewModel);

        VectorGraphicOptimizer optimizer = pathViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
        optimizer.ReplaceCubicCurvesByPolylines(vp, _tolerances.NumOfPoints, _tolerances.CollinearityDistance);
        PreparePathUndoPart2(layer, pathViewModel, idx, vp, mementos, "replace cubic curves by polylines");
    }

    private void ReplaceCubicCurvesByCircularArcs()
    {
        OptimizeLayer layerOptimizer = ReplaceCubicCurvesByCircularArcsOnLayer;
        OptimizePath pathOptimizer = ReplaceCubicCurvesByCircularArcsOnPath;
        OptimizeCommands cmdsOptimizer = ConvertToCircularArcOnCmd;

        _typeFilter = typeof(CubicCurveToMetafileCommand);
        OptimizeOrChangePenOnAllLevels(layerOptimizer, pathOptimizer, cmdsOptimizer);
        _typeFilter = null;
    }

    private void ReplaceCubicCurvesByCircularArcsOnLayer(LayerViewModel layerViewModel)
    {
        var (idx, mementos, layer) = PrepareLayerUndoPart1(layerViewModel);
        VectorGraphicOptimizer optimizer = layerViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
        optimizer.ReplaceCubicCurvesByArcs(layer, _tolerances.NumOfPoints, _tolerances.CollinearityDistance);
        PrepareLayerUndoPart2(layerViewModel, idx, layer, mementos, "replace cubic curves by arcs");
    }

    private void ReplaceCubicCurvesByCircularArcsOnPath(PathViewModel pathViewModel)
    {
        var (idx, mementos, layer, vp) = PreparePathUndoPart1(pathViewModel);
        VectorGraphicOptimizer optimizer = pathViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
        optimizer.ReplaceCubicCurvesByArcs(vp, _tolerances.NumOfPoints, _tolerances.CollinearityDistance);
        PreparePathUndoPart2(layer, pathViewModel, idx, vp, mementos, "replace cubic curves by arcs");
    }

    /// <summary>
    /// This entry point does not set or reset _typeFilter, so OptimizeOrChangePenOnAllLevels runs
    /// with whatever value the field already holds.
    /// </summary>
    private void ReplaceCubicCurvesByQuadraticCurves()
    {
        OptimizeLayer layerOptimizer = ReplaceCubicCurvesByQuadraticCurvesOnLayer;
        OptimizePath pathOptimizer = ReplaceCubicCurvesByQuadraticCurvesOnPath;
        OptimizeCommands cmdsOptimizer = ConvertToQuadraticCurvesOnCmd;

        OptimizeOrChangePenOnAllLevels(layerOptimizer, pathOptimizer, cmdsOptimizer);
    }
    private void ReplaceCubicCurvesByQuadraticCurvesOnLayer(LayerViewModel layerViewModel)
    {
        var (idx, mementos, layer) = PrepareLayerUndoPart1(layerViewModel);
        VectorGraphicOptimizer optimizer = layerViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
        optimizer.ReplaceCubicCurvesByQuadraticCurves(layer);
        PrepareLayerUndoPart2(layerViewModel, idx, layer, mementos, "replace cubic curves by quadratic curves");
    }
    private void ReplaceCubicCurvesByQuadraticCurvesOnPath(PathViewModel pathViewModel)
    {
        var (idx, mementos, layer, vp) = PreparePathUndoPart1(pathViewModel);

        VectorGraphicOptimizer optimizer = pathViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
        optimizer.ReplaceCubicCurvesByQuadraticCurves(vp);
        PreparePathUndoPart2(layer, pathViewModel, idx, vp, mementos, "replace cubic curves by quadratic curves");
    }
    #endregion
    #region Optimize Commands
    /// <summary>
    /// Turns the selected commands into paths of their own, layer by layer. The whole selection is
    /// first reduced to one index map, and then each affected layer is rebuilt exactly once.
    /// </summary>
    private void ReplaceCommandsByPaths()
    {
        // SuppressSelectItem stays true until every layer has been rebuilt. It is then cleared
        // just before OnJobSelectedItemsChanged runs once for the whole batch.
        SuppressSelectItem = true;

        // prepare list of commands per layer
        var selectedJvms = SelectedJobItems.OfType<JobElementHolderViewModel>().ToList();
        // The selection can mix job holders, layers, paths and single commands, so each kind is
        // collected separately with OfType.
        var selectedLayerViewModels = SelectedJobItems.OfType<LayerViewModel>().ToList();
        var selectedPathViewModels = SelectedJobItems.OfType<PathViewModel>().ToList();
        var selectedCommandViewModels = SelectedJobItems.OfType<MetafileCommandViewModel>().ToList();

        // Map of layer to (path index to command indices). The SortedDictionary keeps path indices
        // in ascending order, while each command list keeps the order in which indices were first
        // added.
        Dictionary<LayerViewModel, SortedDictionary<int, List<int>>> layerDic = new();

        // Single commands are collected first, then paths, layers and job holders. Each coarser
        // level expands down to commands and reuses GetSingleCommandsPerLayers, so overlapping
        // selections collapse. For example, if command 2 of path 0 and the whole path 0 (three
        // commands) are both selected, the list for path 0 ends up as [2, 0, 1].
        GetSingleCommandsPerLayers(selectedCommandViewModels, layerDic);
        GetPathCommandsPerLayers(selectedPathViewModels, layerDic);
        GetLayerCommandsPerLayers(selectedLayerViewModels, layerDic);
        GetJobCommandsPerLayers(selectedJvms, layerDic);

        // Rendering is suspended for the whole loop. It is resumed only after selection has been
        // updated, and a workspace refresh follows.
        _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(true);
        // A single memento list is created here and passed to every layer's Part 2, so the entries
        // from all layers end up in the same list.
        IList<IMemento<JobDefinition>> mementos = new List<IMemento<JobDefinition>>();

        foreach (var kvp in layerDic)
        {
            LayerViewModel layerViewModel = kvp.Key;
            SortedDictionary<int, List<int>> sortedPathDic = kvp.Value;

            // The loop form of Part 1 returns only the index and the layer, because the memento
            // list is owned by this method and not by each layer.
            var (idx, layer) = PrepareLayerUndoForLoopPart1(layerViewModel);

            VectorGraphicOptimizer optimizer = layerViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
            // replace mode
            var newItemsIndex = optimizer.ReplaceCommandsByPaths(layer, sortedPathDic);
            PrepareLayerUndoPart2(layerViewModel, idx, layer, mementos,
                                  "replace commands by paths", false, newItemsIndex);
        }

        SuppressSelectItem = false;
        OnJobSelectedItemsChanged(false, false, true);

        _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(false);
        _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
    }

    /// <summary>
    /// Expands each selected job holder into its layers. The layers are copied into a List because
    /// that is the type the layer helper takes.
    /// </summary>
    private void GetJobCommandsPerLayers(List<JobElementHolderViewModel> selectedJvms, 
                                         Dictionary<LayerViewModel, SortedDictionary<int, List<int>>> layerDic)
    {
        foreach (var item in selectedJvms)
        {
            List<LayerViewModel> lvms = new();
            foreach (var itemLayer in item.Layers) lvms.Add(itemLayer);

            GetLayerCommandsPerLayers(lvms, layerDic);
        }
    }

    /// <summary>
    /// Expands each selected layer into its paths and passes them on to the path helper.
    /// </summary>
    private void GetLayerCommandsPerLayers(List<LayerViewModel> selectedLayerViewModels, 
                                           Dictionary<LayerViewModel, SortedDictionary<int, List<int>>> layerDic)
    {
        foreach (var item in selectedLayerViewModels)
        {
            List<PathViewModel> pvms = new();
            foreach (var itemPaths in item.Paths) pvms.Add(itemPaths);

            GetPathCommandsPerLayers(pvms, layerDic);
        }
    }

    /// <summary>
    /// Expands each selected path into its commands, so that every route into layerDic ends in
    /// GetSingleCommandsPerLayers.
    /// </summary>
    private void GetPathCommandsPerLayers(List<PathViewModel> selectedPathViewModels, 
                                          Dictionary<LayerViewModel, SortedDictionary<int, List<int>>> layerDic)
    {
        foreach (var item in selectedPathViewModels)
        {
            List<MetafileCommandViewModel> mcvms = new();
            foreach (var itemCmds in item.MetafileCommands) mcvms.Add(itemCmds);

            GetSingleCommandsPerLayers(mcvms, layerDic);
        }
    }

    /// <summary>
    /// Adds one entry per command to layerDic, keyed by its owning layer and path.
    /// </summary>
    private void GetSingleCommandsPerLayers(List<MetafileCommandViewModel> selectedCommandViewModels, 
                                            Dictionary<LayerViewModel, SortedDictionary<int, List<int>>> layerDic)
    {
        foreach (var item in selectedCommandViewModels)
        {
            // Each command's parent must be a PathViewModel, and that path's parent must be a
            // LayerViewModel; otherwise the casts throw InvalidCastException. A null path parent
            // leads to a NullReferenceException on the next line.
            PathViewModel pvmParent = (PathViewModel)item.Parent;
            LayerViewModel lvmParent = (LayerViewModel)pvmParent.Parent;
            // cmdIdx is the command's position inside its path, and pathIdx is the path's Index.
            // Both are read before any layer is changed, so they describe the state before the
            // rebuild.
            int cmdIdx = pvmParent.GetCommandIndex(item);
            int pathIdx = pvmParent.Index;

            // Three cases: the layer is new, the layer is known but the path is new, or the path
            // is already known. In the last case the command index is appended only if it is not
            // already present.
            if (layerDic.ContainsKey(lvmParent))
            {
                var sortedPathDic = layerDic[lvmParent];

                if (sortedPathDic.ContainsKey(pathIdx))
                {
                    // Contains is a linear scan over the path's list. It keeps an index from being
                    // added twice when the same command is reached through several selected
                    // levels.
                    if (!sortedPathDic[pathIdx].Contains(cmdIdx))
                        sortedPathDic[pathIdx].Add(cmdIdx);
                }
                else
                {
                    List<int> cmdIndexList = new List<int>(1) { cmdIdx };
                    sortedPathDic[pathIdx] = cmdIndexList;
                }
            }
            else
            {
                // This is the first entry for this layer, so a map with a single path holding a
                // single command index is created for it.
                SortedDictionary<int, List<int>> dic = new()
                                                       {
                                                           [pathIdx] = new List<int>(1){cmdIdx}
                                                       };
                layerDic[lvmParent] = dic;
            }
        }
    }
    #endregion
}
