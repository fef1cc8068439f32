/*
 * Applies geometry rewrites to the job's vector graphic: removing straight points, empty paths and
 * empty layers, swapping curves, arcs, drills and polylines for one another, and inserting points
 * into polylines. Each command builds up to three delegates (layer, path and command level) and
 * hands them to OptimizeOrChangePenOnAllLevels. Commands that limit work to one metafile command
 * type set the shared _typeFilter field just before that call and set it back to null right after.
 * Each handler that edits geometry keeps one order: PrepareLayerUndoPart1 or PreparePathUndoPart1
 * returns an index, undo mementos and a clone; the VectorGraphicOptimizer edits the clone using
 * values from _tolerances; the matching Part2 then receives the clone, index, mementos and a label
 * for the step.
 */
using System.Windows;
using System.Windows.Input;
using GongSolutions.Wpf.DragDrop;
using GlmSharp;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using OBNELIN.Marker;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Profile;
using SharpVectors.Converters;
using OBNELIN.Marker.UndoRedo;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
    public partial class JobDefinitionViewModel : BindableBase, IDragSource, IDropTarget
    {
        private void RemoveStraightPointsOnPath(PathViewModel pathViewModel)
        {
            // PreparePathUndoPart1 returns the path's index, the undo mementos, the parent layer
            // view model and a cloned path. The optimizer edits only this clone, and the clone is
            // what Part2 receives, so the snapshot in the mementos is taken before any change.
            var p1 = PreparePathUndoPart1(pathViewModel);
            var modifyIndex = p1.pathIndex;
            var undoStep = p1.mementos;
            var parentLayerViewModel = p1.layerViewModel;
            var vectorGraphicPath = p1.clonedPath;

            var vgo = pathViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;

            // CollinearityDistance is also passed by the straight-curve, polyline-section and
            // polyline replacements below, so changing this one tolerance changes all of them.
            vgo.RemoveStraightPoints(vectorGraphicPath, _tolerances.CollinearityDistance);

            // The index, mementos and parent layer must be the ones Part1 returned for this same
            // path, because they describe the state before the edit; the last argument is the
            // label for this undo step.
            PreparePathUndoPart2(parentLayerViewModel, pathViewModel, modifyIndex, vectorGraphicPath, undoStep,
                "remove linear points");
        }

        private void RemoveEmptyLayers()
        {
            // Only a layer-level delegate is supplied, with no path or command handler and no type
            // filter.
            var layerOptimizer = new OptimizeLayer(RemoveEmptyLayersDummyName);
            OptimizeOrChangePenOnAllLevels(layerOptimizer);
        }

        /// <summary>
        ///     This function is just a dummy, since the removal of empty layers happens in
        ///     OptimizeOrChangePenOnAllLevels itself. The code becomes complicated else.
        /// </summary>
        private void RemoveEmptyLayersDummyName(LayerViewModel dummy)
        {
        }

        private void RemoveEmptyPaths()
        {
            var pathOptimizer = new OptimizeLayer(RemoveEmptyPathsOnLayer);
            OptimizeOrChangePenOnAllLevels(pathOptimizer);
        }

        private void RemoveEmptyPathsOnLayer(LayerViewModel layerViewModel)
        {
            // The layer variant of Part1 returns the layer index, the mementos and a cloned layer;
            // unlike the path variant there is no parent view model to carry along.
            var p1 = PrepareLayerUndoPart1(layerViewModel);
            var modifyIndex = p1.layerIndex;
            var undoStep = p1.mementos;
            var vectorGraphicLayer = p1.clonedLayer;

            var vgo = layerViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;

            // The return value is kept because this is the only handler here that passes extra
            // arguments to PrepareLayerUndoPart2: the flag true and this result.
            var removedPaths = vgo.RemoveEmptyPaths(vectorGraphicLayer);

            PrepareLayerUndoPart2(layerViewModel, modifyIndex, vectorGraphicLayer, undoStep,
                "remove empty paths", true, removedPaths);
        }

        /// <summary>
        ///     Due to the design of the undo mechanism, curves are deep copied. Not quite elegant, because always all
        ///     curves are replaced, regardless if in this function one of them is replaced. Could be improved later perhaps by
        ///     granularity of the undo in order to save some memory. But for the initial version, that should be ok.
        /// </summary>
        private void ReplaceStraightCurvesByLines()
        {
            // Only layer and path delegates are passed here; there is no command-level handler for
            // this operation.
            var layerOptimizer = new OptimizeLayer(ReplaceStraightCurvesByLinesOnLayer);
            var pathOptimizer = new OptimizePath(ReplaceStraightCurvesByLinesOnPath);
            // Just optimize on cmds level with CubicCurveToMetafileCommand class
            _typeFilter = typeof(CubicCurveToMetafileCommand);
            // _typeFilter is an instance field, not a parameter, so the filter set above is in
            // effect only until the reset to null on the next line.
            OptimizeOrChangePenOnAllLevels(layerOptimizer, pathOptimizer);
            _typeFilter = null;
        }

        private void ReplaceStraightCurvesByLinesOnLayer(LayerViewModel layerViewModel)
        {
            var p1 = PrepareLayerUndoPart1(layerViewModel);
            var modifyIndex = p1.layerIndex;
            var undoStep = p1.mementos;
            var vectorGraphicLayer = p1.clonedLayer;

            var vgo = layerViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;

            // The whole cloned layer goes to the optimizer here, while the path variant below
            // hands over one cloned path.
            vgo.ReplaceStraightCurvesByLines(vectorGraphicLayer, _tolerances.CollinearityDistance);

            PrepareLayerUndoPart2(layerViewModel, modifyIndex, vectorGraphicLayer, undoStep,
                "replace straight curves by lines");
        }

        private void ReplaceStraightCurvesByLinesOnPath(PathViewModel pathViewModel)
        {
            var p1 = PreparePathUndoPart1(pathViewModel);
            var modifyIndex = p1.pathIndex;
            var undoStep = p1.mementos;
            var parentLayerViewModel = p1.layerViewModel;
            var vectorGraphicPath = p1.clonedPath;

            var vgo = pathViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;

            vgo.ReplaceStraightCurvesByLines(vectorGraphicPath, _tolerances.CollinearityDistance);

            PreparePathUndoPart2(parentLayerViewModel, pathViewModel, modifyIndex, vectorGraphicPath, undoStep,
                "replace straight curves by lines");
        }

        private void ReplaceArcsByDrills()
        {
            var layerOptimizer = new OptimizeLayer(ReplaceArcsByDrillsOnLayer);
            var pathOptimizer = new OptimizePath(ReplaceArcsByDrillsOnPath);
            // Just optimize on cmds level with LaserOnMetafileCommand class
            _typeFilter = typeof(LaserOnMetafileCommand);
            OptimizeOrChangePenOnAllLevels(layerOptimizer, pathOptimizer);
            _typeFilter = null;
        }

        private void ReplaceArcsByDrillsOnLayer(LayerViewModel layerViewModel)
        {
            var p1 = PrepareLayerUndoPart1(layerViewModel);
            var modifyIndex = p1.layerIndex;
            var undoStep = p1.mementos;
            var vectorGraphicLayer = p1.clonedLayer;

            var vgo = layerViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;

            // The mode is chosen from UsePulses: true gives LaserOnMode.Pulse, false gives
            // LaserOnMode.Time. Both the pulse count and the time are passed in either mode.
            // CircleToDrillRadius is the same tolerance the drill-to-circle conversion uses, so
            // both directions share one radius setting.
            vgo.ReplaceArcsByDrills(vectorGraphicLayer, _tolerances.CircleToDrillRadius,
                _tolerances.ReplaceByDrill.UsePulses ? LaserOnMode.Pulse : LaserOnMode.Time,
                _tolerances.ReplaceByDrill.Pulses, _tolerances.ReplaceByDrill.Time);

            PrepareLayerUndoPart2(layerViewModel, modifyIndex, vectorGraphicLayer, undoStep,
                "replace arcs by drills");
        }

        private void ReplaceArcsByDrillsOnPath(PathViewModel pathViewModel)
        {
            var p1 = PreparePathUndoPart1(pathViewModel);
            var modifyIndex = p1.pathIndex;
            var undoStep = p1.mementos;
            var parentLayerViewModel = p1.layerViewModel;
            var vectorGraphicPath = p1.clonedPath;

            // The path variant calls the singular ReplaceArcByDrill on one cloned path, whereas
            // the layer variant calls ReplaceArcsByDrills on a whole layer.
            var vgo = pathViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;

            // Like the layer variant, the path variant takes mode, pulse count and time from the
            // ReplaceByDrill tolerances.
            vgo.ReplaceArcByDrill(vectorGraphicPath, _tolerances.CircleToDrillRadius,
                _tolerances.ReplaceByDrill.UsePulses ? LaserOnMode.Pulse : LaserOnMode.Time,
                _tolerances.ReplaceByDrill.Pulses, _tolerances.ReplaceByDrill.Time);

            PreparePathUndoPart2(parentLayerViewModel, pathViewModel, modifyIndex, vectorGraphicPath,
                undoStep, "replace arcs by drills");
        }

        private void ReplaceDrillsByCircles()
        {
            var layerOptimizer = new OptimizeLayer(ReplaceDrillsByCirclesOnLayer);
            var pathOptimizer = new OptimizePath(ReplaceDrillsByCirclesOnPath);
            // Just optimize on cmds level with LaserOnMetafileCommand class
            _typeFilter = typeof(LaserOnMetafileCommand);
            OptimizeOrChangePenOnAllLevels(layerOptimizer, pathOptimizer);
            _typeFilter = null;
        }

        private void ReplaceDrillsByCirclesOnLayer(LayerViewModel layerViewModel)
        {
            var p1 = PrepareLayerUndoPart1(layerViewModel);
            var modifyIndex = p1.layerIndex;
            var undoStep = p1.mementos;
            var vectorGraphicLayer = p1.clonedLayer;

            var vgo = layerViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;

            // Only the radius is passed; unlike the opposite conversion there is no laser mode,
            // pulse count or time.
            vgo.ReplaceDrillsByCircles(vectorGraphicLayer, _tolerances.CircleToDrillRadius);

            PrepareLayerUndoPart2(layerViewModel, modifyIndex, vectorGraphicLayer, undoStep,
                "replace drills by circles");
        }

        private void ReplaceDrillsByCirclesOnPath(PathViewModel pathViewModel)
        {
            var p1 = PreparePathUndoPart1(pathViewModel);
            var modifyIndex = p1.pathIndex;
            var undoStep = p1.mementos;
            var parentLayerViewModel = p1.layerViewModel;
            var vectorGraphicPath = p1.clonedPath;

            var vgo = pathViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;

            vgo.ReplaceDrillByCircle(vectorGraphicPath, _tolerances.CircleToDrillRadius);

            PreparePathUndoPart2(parentLayerViewModel, pathViewModel, modifyIndex, vectorGraphicPath,
                undoStep, "replace drills by circles");
        }

        /// <summary>
        /// No type filter is set, so this operation leaves _typeFilter untouched.
        /// </summary>
        private void ReplaceAllByPolylines()
        {
            // Assigning a method group to a delegate variable is the same as calling new
            // OptimizeLayer with that method.
            OptimizeLayer layerOptimizer = ReplaceAllByPolylinesOnLayer;
            OptimizePath pathOptimizer = ReplaceAllByPolylinesOnPath;
            OptimizeOrChangePenOnAllLevels(layerOptimizer, pathOptimizer);
        }

        private void ReplaceAllByPolylinesOnLayer(LayerViewModel layerViewModel)
        {
            var p1 = PrepareLayerUndoPart1(layerViewModel);
            var modifyIndex = p1.layerIndex;
            var undoStep = p1.mementos;
            var vectorGraphicLayer = p1.clonedLayer;

            var vgo = layerViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;

            // NumOfPoints and CollinearityDistance are passed together; the path variant below
            // passes the same pair, so layer and path results use identical settings.
            vgo.ReplaceAllCommandsByPolylines(vectorGraphicLayer,
                _tolerances.NumOfPoints,
                _tolerances.CollinearityDistance);

            PrepareLayerUndoPart2(layerViewModel, modifyIndex, vectorGraphicLayer, undoStep,
                "replace all by polylines");
        }

        private void ReplaceAllByPolylinesOnPath(PathViewModel pathViewModel)
        {
            var p1 = PreparePathUndoPart1(pathViewModel);
            var modifyIndex = p1.pathIndex;
            var undoStep = p1.mementos;
            var parentLayerViewModel = p1.layerViewModel;
            var vectorGraphicPath = p1.clonedPath;

            var vgo = pathViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;

            vgo.ReplaceAllCommandsByPolylines(vectorGraphicPath,
                _tolerances.NumOfPoints,
                _tolerances.CollinearityDistance);

            PreparePathUndoPart2(parentLayerViewModel, pathViewModel, modifyIndex, vectorGraphicPath,
                undoStep, "replace all by polylines");
        }

        private void ReplaceAllByDrills()
        {
            // The layer handler is written inline and captures this instance, so it reads
            // _tolerances when it runs, not when it is created. No path or command handler is
            // supplied.
            var layerOptimizer = new OptimizeLayer(layerViewModel =>
            {
                var p1 = PrepareLayerUndoPart1(layerViewModel);
                var modifyIndex = p1.layerIndex;
                var undoStep = p1.mementos;
                var vectorGraphicLayer = p1.clonedLayer;

                var vgo = layerViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;

                // This is the only handler here that passes the layer's ModelMatrix from its
                // MarkableConfiguration, along with Spacing and ForceCorners. The laser mode
                // follows the same UsePulses choice as the arc-to-drill conversion.
                vgo.ReplaceAllByDrills(vectorGraphicLayer, layerViewModel.MarkableVectorGraphic.MarkableConfiguration.ModelMatrix,
                    _tolerances.ReplaceByDrill.Spacing, _tolerances.ReplaceByDrill.ForceCorners,
                    _tolerances.ReplaceByDrill.UsePulses ? LaserOnMode.Pulse : LaserOnMode.Time,
                    _tolerances.ReplaceByDrill.Pulses, _tolerances.ReplaceByDrill.Time);

                PrepareLayerUndoPart2(layerViewModel, modifyIndex, vectorGraphicLayer, undoStep,
                    "replace all by drills");
            }
            );

            OptimizeOrChangePenOnAllLevels(layerOptimizer);
        }

        private void DoublePoints()
        {
            // Handlers for all three levels are supplied. The layer handler's name ends in
            // "Polyliness"; the reference must match it exactly.
            var layerOptimizer = new OptimizeLayer(DoublePointsInPolylinessOnLayer);
            var pathOptimizer = new OptimizePath(DoublePointsInPolylinesOnPath);
            var cmdOptimizer = new OptimizeCommands(DoublePointsInPolylinesOnCmd);
            OptimizeOrChangePenOnAllLevels(layerOptimizer, pathOptimizer, cmdOptimizer);
        }

        private void RearrangePolylines()
        {
            var cmdsOptimizer = new OptimizeCommands(RearrangePolylineDummy);
            // The named argument optCmd skips the layer and path parameters, so those take their
            // default values and only the command-level delegate is given.
            OptimizeOrChangePenOnAllLevels(optCmd: cmdsOptimizer);
        }

        private void ReplacePolylinesByArcs()
        {
            // Keyboard.IsKeyDown reads the key state at the moment this runs, so holding left
            // shift when the command fires selects the section-wise variant; right shift is not
            // checked.
            var leftShiftDown = Keyboard.IsKeyDown(Key.LeftShift);
            if (leftShiftDown)
            {
                // The section variant passes CollinearityDistance and supplies no command-level
                // delegate, which is set to null explicitly.
                OptimizeLayer layerOptimizer = ReplacePolylineSectionsByArcsOnLayer;
                OptimizePath pathOptimizer = ReplacePolylineSectionsByArcsOnPath;
                OptimizeCommands cmdsOptimizer = null;
                OptimizeOrChangePenOnAllLevels(layerOptimizer, pathOptimizer, cmdsOptimizer);
            }
            else
            {
                // The whole-polyline variant passes no tolerance and adds
                // ConvertToCircularArcOnCmd as the command-level handler.
                OptimizeLayer layerOptimizer = ReplacePolylinesByArcsOnLayer;
                OptimizePath pathOptimizer = ReplacePolylinesByArcsOnPath;
                OptimizeCommands cmdsOptimizer = ConvertToCircularArcOnCmd;
                OptimizeOrChangePenOnAllLevels(layerOptimizer, pathOptimizer, cmdsOptimizer);
            }
        }

        private void ReplacePolylinesByArcsOnLayer(LayerViewModel layerViewModel)
        {
            var p1 = PrepareLayerUndoPart1(layerViewModel);
            var modifyIndex = p1.layerIndex;
            var undoStep = p1.mementos;
            var vectorGraphicLayer = p1.clonedLayer;

            var vgo = layerViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;

            // Unlike the section variant, no tolerance is passed here.
            vgo.ReplacePolylinesByArcs(vectorGraphicLayer);

            PrepareLayerUndoPart2(layerViewModel, modifyIndex, vectorGraphicLayer, undoStep,
                "replace polylines by arcs");
        }

        private void ReplacePolylinesByArcsOnPath(PathViewModel pathViewModel)
        {
            var p1 = PreparePathUndoPart1(pathViewModel);
            var modifyIndex = p1.pathIndex;
            var undoStep = p1.mementos;
            var parentLayerViewModel = p1.layerViewModel;
            var vectorGraphicPath = p1.clonedPath;

            var vgo = pathViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;

            vgo.ReplacePolylinesByArcs(vectorGraphicPath);

            PreparePathUndoPart2(parentLayerViewModel, pathViewModel, modifyIndex, vectorGraphicPath,
                undoStep, "replace polylines by arcs");
        }

        private void ReplacePolylineSectionsByArcsOnLayer(LayerViewModel layerViewModel)
        {
            var p1 = PrepareLayerUndoPart1(layerViewModel);
            var modifyIndex = p1.layerIndex;
            var undoStep = p1.mementos;
            var vectorGraphicLayer = p1.clonedLayer;

            var vgo = layerViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;

            // The section variant passes CollinearityDistance, so it shares that tolerance with
            // the straight-point and straight-curve operations.
            vgo.ReplacePolylineSectionsByArcs(vectorGraphicLayer, _tolerances.CollinearityDistance);

            PrepareLayerUndoPart2(layerViewModel, modifyIndex, vectorGraphicLayer, undoStep,
                "replace polyline sections by arcs");
        }

        private void ReplacePolylineSectionsByArcsOnPath(PathViewModel pathViewModel)
        {
            var p1 = PreparePathUndoPart1(pathViewModel);
            var modifyIndex = p1.pathIndex;
            var undoStep = p1.mementos;
            var parentLayerViewModel = p1.layerViewModel;
            var vectorGraphicPath = p1.clonedPath;

            var vgo = pathViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;

            vgo.ReplacePolylineSectionsByArcs(vectorGraphicPath, _tolerances.CollinearityDistance);

            PreparePathUndoPart2(parentLayerViewModel, pathViewModel, modifyIndex, vectorGraphicPath,
                undoStep, "replace polyline sections by arcs");
        }

        private void ReplacePolylinesByQuadraticCurves()
        {
            // No type filter is set, so the layer, path and command handlers run with _typeFilter
            // as null.
            OptimizeLayer layerOptimizer = ReplacePolylinesByQuadraticCurvesOnLayer;
            OptimizePath pathOptimizer = ReplacePolylinesByQuadraticCurvesOnPath;
            OptimizeCommands cmdsOptimizer = ConvertToQuadraticCurvesOnCmd;
            OptimizeOrChangePenOnAllLevels(layerOptimizer, pathOptimizer, cmdsOptimizer);
        }

        private void ReplacePolylinesByQuadraticCurvesOnLayer(LayerViewModel layerViewModel)
        {
            var p1 = PrepareLayerUndoPart1(layerViewModel);
            var modifyIndex = p1.layerIndex;
            var undoStep = p1.mementos;
            var vectorGraphicLayer = p1.clonedLayer;

            var vgo = layerViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;

            // No tolerance is passed, matching the path variant below.
            vgo.ReplacePolylinesByQuadraticCurves(vectorGraphicLayer);

            PrepareLayerUndoPart2(layerViewModel, modifyIndex, vectorGraphicLayer, undoStep,
                "replace polylines by quadratic curves");
        }

        private void ReplacePolylinesByQuadraticCurvesOnPath(PathViewModel pathViewModel)
        {
            var p1 = PreparePathUndoPart1(pathViewModel);
            var modifyIndex = p1.pathIndex;
            var undoStep = p1.mementos;
            var parentLayerViewModel = p1.layerViewModel;
            var vectorGraphicPath = p1.clonedPath;

            var vgo = pathViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;

            vgo.ReplacePolylinesByQuadraticCurves(vectorGraphicPath);

            PreparePathUndoPart2(parentLayerViewModel, pathViewModel, modifyIndex, vectorGraphicPath,
                undoStep, "replace polylines by quadratic curves");
        }

        private void ReplacePolylinesByCubicCurves()
        {
            // Same three-level layout as the quadratic replacement, with the cubic handlers in its
            // place.
            OptimizeLayer layerOptimizer = ReplacePolylinesByCubicCurvesOnLayer;
            OptimizePath pathOptimizer = ReplacePolylinesByCubicCurvesOnPath;
            OptimizeCommands cmdsOptimizer = ConvertToCubicCurvesOnCmd;
            OptimizeOrChangePenOnAllLevels(layerOptimizer, pathOptimizer, cmdsOptimizer);
        }

        private void ReplacePolylinesByCubicCurvesOnLayer(LayerViewModel layerViewModel)
        {
            var p1 = PrepareLayerUndoPart1(layerViewModel);
            var modifyIndex = p1.layerIndex;
            var undoStep = p1.mementos;
            var vectorGraphicLayer = p1.clonedLayer;

            var vgo = layerViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;

            // No tolerance is passed; the layer and path variants call the same optimizer method.
            vgo.ReplacePolylinesByCubicCurves(vectorGraphicLayer);

            PrepareLayerUndoPart2(layerViewModel, modifyIndex, vectorGraphicLayer, undoStep,
                "replace polylines by cubic curves");
        }

        private void ReplacePolylinesByCubicCurvesOnPath(PathViewModel pathViewModel)
        {
            var p1 = PreparePathUndoPart1(pathViewModel);
            var modifyIndex = p1.pathIndex;
            var undoStep = p1.mementos;
            var parentLayerViewModel = p1.layerViewModel;
            var vectorGraphicPath = p1.clonedPath;

            var vgo = pathViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;

            vgo.ReplacePolylinesByCubicCurves(vectorGraphicPath);

            PreparePathUndoPart2(parentLayerViewModel, pathViewModel, modifyIndex, vectorGraphicPath,
                undoStep, "replace polylines by cubic curves");
        }


        private void DoublePointsInPolylinessOnLayer(LayerViewModel layerViewModel)
        {
            // The undo label below is "insert points", not the method name.
            var p1 = PrepareLayerUndoPart1(layerViewModel);
            var modifyIndex = p1.layerIndex;
            var undoStep = p1.mementos;
            var vectorGraphicLayer = p1.clonedLayer;

            var vgo = layerViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;

            // No tolerance is passed; the layer and path variants call the same optimizer method.
            vgo.DoublePointsInPolylines(vectorGraphicLayer);

            PrepareLayerUndoPart2(layerViewModel, modifyIndex, vectorGraphicLayer, undoStep,
                "insert points");
        }

        private void DoublePointsInPolylinesOnPath(PathViewModel pathViewModel)
        {
            var p1 = PreparePathUndoPart1(pathViewModel);
            var modifyIndex = p1.pathIndex;
            var undoStep = p1.mementos;
            var parentLayerViewModel = p1.layerViewModel;
            var vectorGraphicPath = p1.clonedPath;

            var vgo = pathViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;

            // The label "insert points" matches the layer variant so both levels name the step the
            // same way.
            vgo.DoublePointsInPolylines(vectorGraphicPath);

            PreparePathUndoPart2(parentLayerViewModel, pathViewModel, modifyIndex, vectorGraphicPath,
                undoStep, "insert points");
        }

        private void ReplaceCircularArcsByLines()
        {
            // Layer, path and command handlers are all supplied, with ConvertToLineOnCmd at
            // command level.
            var layerOptimizer = new OptimizeLayer(ReplaceCircularArcsByLinesOnLayer);
            var pathOptimizer = new OptimizePath(ReplaceCircularArcsByLinesOnPath);
            var cmdOptimizer = new OptimizeCommands(ConvertToLineOnCmd);
            // The filter is set to ArcToMetafileCommand only for the call below and cleared right
            // after it.
            _typeFilter = typeof(ArcToMetafileCommand);
            OptimizeOrChangePenOnAllLevels(layerOptimizer, pathOptimizer, cmdOptimizer);
            _typeFilter = null;
        }
    }
}
