/*
 * Converts curve segments in the job's vector graphics into other segment kinds as undoable edits.
 * It handles circular arcs, elliptical arcs and quadratic curves, turning them into lines,
 * polylines, other arc kinds or quadratic and cubic curves. Each entry method wraps a layer
 * handler, a path handler and a per-command converter in delegates. It then sets the shared
 * _typeFilter field to the metafile command type being replaced, passes everything to
 * OptimizeOrChangePenOnAllLevels, and clears the filter. Every layer or path handler calls a Part1
 * undo helper, runs the view model's vector graphic optimizer on the layer or path, then calls the
 * matching Part2 helper with the Part1 data and a text naming the edit.
 */
using Prism.Mvvm;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using GongSolutions.Wpf.DragDrop;
using OBNELIN.Marker.VectorGraphicElement;
using System.Windows;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.UndoRedo;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.Configuration;
using JobDefinition = OBNELIN.Marker.Job.JobDefinition;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
    public partial class JobDefinitionViewModel : BindableBase, IDragSource, IDropTarget
    {
		#region optimizer functions
		/// <summary>
		/// Layer-level handler for turning circular arcs into lines, following the same three steps
		/// as every other handler here: undo preparation, the optimizer call, then undo completion.
		/// </summary>
		private void ReplaceCircularArcsByLinesOnLayer(LayerViewModel layerViewModel)
        {
            #region preparation
            // Part1 returns a three-item tuple: the element location, the undo parameters and the
            // layer model. All three go to PrepareLayerUndoPart2 below. Other layer handlers name
            // Item2 a memento; it sits in the same slot.
            var prepareData = PrepareLayerUndoPart1(layerViewModel);
            var iel = prepareData.Item1;
            var parameters = prepareData.Item2;
            var layer = prepareData.Item3;
            #endregion

            //actual function
            var vecOpt = layerViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
            // The optimizer is called between the two undo helpers, so Part1 runs before the layer
            // is touched and Part2 after. No tolerance values are passed here, unlike the polyline
            // variants.
            vecOpt.ReplaceCircularArcsByLines(layer);

            #region undo stuff & viewmodel update
            // The argument order differs from the tuple order. Part2 takes the layer view model,
            // the location, the layer, the undo parameters and the text that names this edit.
            PrepareLayerUndoPart2(layerViewModel, iel, layer, parameters, "replace arcs by lines");
			#endregion
		}

        /// <summary>
        /// Path-level counterpart of the layer handler. The path tuple has four items instead of
        /// three because it also carries the layer view model that owns the path.
        /// </summary>
        private void ReplaceCircularArcsByLinesOnPath(PathViewModel pathViewModel)
        {
			#region preparation
            // Item1 is the element position, Item2 the undo memento, Item3 the owning layer view
            // model, and Item4 the path model that the optimizer works on.
            var prepareData = PreparePathUndoPart1(pathViewModel);
            var elementPos = prepareData.Item1;
            var memento = prepareData.Item2;
            var lvm = prepareData.Item3;
            var path = prepareData.Item4;
			#endregion

			//actual function
			var vecOpt = pathViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
            // The optimizer is reached through the path view model's own MarkableVectorGraphic,
            // not through the owning layer view model.
            vecOpt.ReplaceCircularArcsByLines(path);

			#region undo stuff & viewmodel update
			// Part2 takes the layer view model first and the path view model second, then
			// position, path and memento. The description matches the layer variant, so both
			// levels record the same wording for this edit.
			PreparePathUndoPart2(lvm, pathViewModel, elementPos, path, memento, "replace arcs by lines");
			#endregion
		}

        /// <summary>
        /// Entry point for the circular-arc-to-polyline conversion. The three delegates let
        /// OptimizeOrChangePenOnAllLevels act on a layer, a path or individual commands with the
        /// same conversion.
        /// </summary>
        private void ReplaceCircularArcsByPolylines()
        {
            var layerOpt = new OptimizeLayer(ReplaceCircularArcsByPolyLinesOnLayer);
            var pathOpt = new OptimizePath(ReplaceCircularArcsByPolyLinesOnPath);
            // ConvertToPolylineOnCmd is also used by the elliptical-arc polyline entry. At command
            // level, the only difference between the two is the type stored in _typeFilter just
            // below.
            var cmdOpt = new OptimizeCommands(ConvertToPolylineOnCmd);
            // _typeFilter is shared instance state. It is set right before the call and holds
            // ArcToMetafileCommand only for the duration of OptimizeOrChangePenOnAllLevels.
            _typeFilter = typeof(ArcToMetafileCommand);
            OptimizeOrChangePenOnAllLevels(layerOpt, pathOpt, cmdOpt);
            // Cleared afterwards so the filter does not carry over into a later operation on this
            // view model.
            _typeFilter = null;
        }

        /// <summary>
        /// Layer handler for circular arcs to polylines. The tuple variable holds the same three
        /// items as in the arc-to-line layer handler.
        /// </summary>
        private void ReplaceCircularArcsByPolyLinesOnLayer(LayerViewModel layerViewModel)
        {
            #region preparation
            var tueple = PrepareLayerUndoPart1(layerViewModel);
            var elemLocInLayer = tueple.Item1;
            var layerUndoMemento = tueple.Item2;
            var layer = tueple.Item3;
            #endregion

            //actual function
            var vecOpt = layerViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
            // NumOfPoints and CollinearityDistance are read from the shared _tolerances field at
            // call time. Layer and path handlers therefore use whatever values _tolerances holds
            // when the conversion runs.
            vecOpt.ReplaceCircularArcsByPolylines(layer, _tolerances.NumOfPoints, _tolerances.CollinearityDistance);

            #region undo stuff & viewmodel update
            // The undo memento captured before the optimizer ran is passed back here together with
            // the location and layer, labelled "replace arcs by polylines".
            PrepareLayerUndoPart2(layerViewModel, elemLocInLayer, layer, layerUndoMemento, "replace arcs by polylines");
			#endregion
		}

        /// <summary>
        /// Path handler for circular arcs to polylines, with the same four-item preparation as the
        /// other path handlers.
        /// </summary>
        private void ReplaceCircularArcsByPolyLinesOnPath(PathViewModel pathViewModel)
        {
			#region preparation
            var prepareData = PreparePathUndoPart1(pathViewModel);
            var elementPos = prepareData.Item1;
            var memento = prepareData.Item2;
            var lvm = prepareData.Item3;
            var path = prepareData.Item4;
			#endregion

			//actual function
			var vecOpt = pathViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
            // Passes the same two tolerance values as the layer variant, so a path converted alone
            // and a path converted as part of its layer receive identical parameters.
            vecOpt.ReplaceCircularArcsByPolylines(path, _tolerances.NumOfPoints, _tolerances.CollinearityDistance);

			#region undo stuff & viewmodel update
			PreparePathUndoPart2(lvm, pathViewModel, elementPos, path, memento, "replace arcs by polylines");
			#endregion
		}

        /// <summary>
        /// Entry point for circular arcs to elliptical arcs. Same flow as the polyline entry, with
        /// ConvertToEllipticalArcOnCmd at command level and ArcToMetafileCommand as the filter.
        /// </summary>
        private void ReplaceCircularArcsByEllipticalArcs()
        {
            var layerOpt = new OptimizeLayer(ReplaceCircularArcsByEllipticalArcsOnLayer);
            var pathOpt = new OptimizePath(ReplaceCircularArcsByEllipticalArcsOnPath);
            var cmdOpt = new OptimizeCommands(ConvertToEllipticalArcOnCmd);
            // The filter names the type being replaced (circular arcs), not the target type.
            _typeFilter = typeof(ArcToMetafileCommand);
            OptimizeOrChangePenOnAllLevels(layerOpt, pathOpt, cmdOpt);
            _typeFilter = null;
        }

        private void ReplaceCircularArcsByEllipticalArcsOnLayer(LayerViewModel layerViewModel)
        {
            #region preparation
            var tueple = PrepareLayerUndoPart1(layerViewModel);
            var elemLocInLayer = tueple.Item1;
            var layerUndoMemento = tueple.Item2;
            var layer = tueple.Item3;
            #endregion

            //actual function
            var vecOpt = layerViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
            // This conversion takes only the layer; no tolerance values are involved.
            vecOpt.ReplaceCircularArcsByEllipticalArcs(layer);

            #region undo stuff & viewmodel update
            // The description string is shared with the path variant below, so undo entries read
            // the same at both levels.
            PrepareLayerUndoPart2(layerViewModel, elemLocInLayer, layer, layerUndoMemento, "replace arcs by elliptical arcs");
			#endregion
		}

        private void ReplaceCircularArcsByEllipticalArcsOnPath(PathViewModel pathViewModel)
        {
			#region preparation
            var prepareData = PreparePathUndoPart1(pathViewModel);
            var elementPos = prepareData.Item1;
            var memento = prepareData.Item2;
            var lvm = prepareData.Item3;
            var path = prepareData.Item4;
			#endregion

			//actual function
			var vecOpt = pathViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
            // Same optimizer call as the layer handler, applied to the path model taken from
            // Item4.
            vecOpt.ReplaceCircularArcsByEllipticalArcs(path);

			#region undo stuff & viewmodel update
			PreparePathUndoPart2(lvm, pathViewModel, elementPos, path, memento, "replace arcs by elliptical arcs");
			#endregion
		}

        /// <summary>
        /// Entry point for circular arcs to quadratic curves, built the same way as the other entry
        /// methods.
        /// </summary>
        private void ReplaceCircularArcsByQuadraticCurves()
        {
            var layerOpt = new OptimizeLayer(ReplaceCircularArcsByQuadraticCurvesOnLayer);
            var pathOpt = new OptimizePath(ReplaceCircularArcsByQuadraticCurvesOnPath);
            // ConvertToQuadraticCurvesOnCmd is reused by the elliptical-to-quadratic entry. There,
            // the filter is EllipseToMetafileCommand instead of ArcToMetafileCommand.
            var cmdOpt = new OptimizeCommands(ConvertToQuadraticCurvesOnCmd);
            _typeFilter = typeof(ArcToMetafileCommand);
            OptimizeOrChangePenOnAllLevels(layerOpt, pathOpt, cmdOpt);
            _typeFilter = null;
        }

        private void ReplaceCircularArcsByQuadraticCurvesOnLayer(LayerViewModel layerViewModel)
        {
            #region preparation
            var tueple = PrepareLayerUndoPart1(layerViewModel);
            var elemLocInLayer = tueple.Item1;
            var layerUndoMemento = tueple.Item2;
            var layer = tueple.Item3;
            #endregion

            //actual function
            var vecOpt = layerViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
            // Takes no tolerance values, unlike the polyline conversions.
            vecOpt.ReplaceCircularArcsByQuadraticCurves(layer);

            #region undo stuff & viewmodel update
            // The description spells out "circular arcs", unlike the shorter wording of the line
            // and polyline handlers; the path variant repeats it.
            PrepareLayerUndoPart2(layerViewModel, elemLocInLayer, layer, layerUndoMemento, "replace circular arcs by quadratic curves");
			#endregion
		}

        private void ReplaceCircularArcsByQuadraticCurvesOnPath(PathViewModel pathViewModel)
        {
			#region preparation
            var prepareData = PreparePathUndoPart1(pathViewModel);
            var elementPos = prepareData.Item1;
            var memento = prepareData.Item2;
            var lvm = prepareData.Item3;
            var path = prepareData.Item4;
			#endregion

			//actual function
			var vecOpt = pathViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
            // Runs on the path from the tuple, between the two undo helper calls.
            vecOpt.ReplaceCircularArcsByQuadraticCurves(path);

			#region undo stuff & viewmodel update
			PreparePathUndoPart2(lvm, pathViewModel, elementPos, path, memento, "replace circular arcs by quadratic curves");
			#endregion
		}

        /// <summary>
        /// Entry point for circular arcs to cubic curves, with ConvertToCubicCurvesOnCmd shared
        /// with the elliptical-to-cubic entry.
        /// </summary>
        private void ReplaceCircularArcsByCubicCurves()
        {
            var layerOpt = new OptimizeLayer(ReplaceCircularArcsByCubicCurvesOnLayer);
            var pathOpt = new OptimizePath(ReplaceCircularArcsByCubicCurvesOnPath);
            var cmdOpt = new OptimizeCommands(ConvertToCubicCurvesOnCmd);
            // ArcToMetafileCommand again, so command-level conversion here targets the same source
            // type as the other circular-arc entries.
            _typeFilter = typeof(ArcToMetafileCommand);
            OptimizeOrChangePenOnAllLevels(layerOpt, pathOpt, cmdOpt);
            _typeFilter = null;
        }

        private void ReplaceCircularArcsByCubicCurvesOnLayer(LayerViewModel layerViewModel)
        {
            #region preparation
            var tueple = PrepareLayerUndoPart1(layerViewModel);
            var elemLocInLayer = tueple.Item1;
            var layerUndoMemento = tueple.Item2;
            var layer = tueple.Item3;
            #endregion

            //actual function
            var vecOpt = layerViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
            // No tolerance values are passed; the layer is the only argument.
            vecOpt.ReplaceCircularArcsByCubicCurves(layer);

            #region undo stuff & viewmodel update
            PrepareLayerUndoPart2(layerViewModel, elemLocInLayer, layer, layerUndoMemento, "replace circular arcs by cubic curves");
			#endregion
		}

        private void ReplaceCircularArcsByCubicCurvesOnPath(PathViewModel pathViewModel)
        {
			#region preparation
            var prepareData = PreparePathUndoPart1(pathViewModel);
            var elementPos = prepareData.Item1;
            var memento = prepareData.Item2;
            var lvm = prepareData.Item3;
            var path = prepareData.Item4;
			#endregion

			//actual function
			var vecOpt = pathViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
            // Same conversion as the layer handler, applied only to the path taken from the tuple.
            vecOpt.ReplaceCircularArcsByCubicCurves(path);

			#region undo stuff & viewmodel update
			PreparePathUndoPart2(lvm, pathViewModel, elementPos, path, memento, "replace circular arcs by cubic curves");
			#endregion
        }

        /// <summary>
        /// First of the elliptical-arc entries. From here on, _typeFilter is
        /// EllipseToMetafileCommand; the converter delegates are the same ones used for circular
        /// arcs or quadratic curves.
        /// </summary>
        private void ReplaceEllipticalArcsByLines()
        {
            var layerOpt = new OptimizeLayer(ReplaceEllipticalArcsByLinesOnLayer);
            var pathOpt = new OptimizePath(ReplaceEllipticalArcsByLinesOnPath);
            // ConvertToLineOnCmd is shared with the quadratic-curve-to-line entry. The filter set
            // next determines which source commands it is meant for.
            var cmdOpt = new OptimizeCommands(ConvertToLineOnCmd);
            // Holds EllipseToMetafileCommand only while OptimizeOrChangePenOnAllLevels runs, then
            // is cleared just below.
            _typeFilter = typeof(EllipseToMetafileCommand);
            OptimizeOrChangePenOnAllLevels(layerOpt, pathOpt, cmdOpt);
            _typeFilter = null;
        }

        private void ReplaceEllipticalArcsByLinesOnLayer(LayerViewModel layerViewModel)
        {
            #region preparation
            var tueple = PrepareLayerUndoPart1(layerViewModel);
            var elemLocInLayer = tueple.Item1;
            var layerUndoMemento = tueple.Item2;
            var layer = tueple.Item3;
            #endregion

            //actual function
            var vecOpt = layerViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
            // The optimizer call takes no tolerance values, unlike the elliptical polyline handler
            // further down.
            vecOpt.ReplaceEllipticalArcsByLines(layer);

            #region undo stuff & viewmodel update
            // The description wording ("a single line") sets this edit apart from the polyline
            // variant in the undo history.
            PrepareLayerUndoPart2(layerViewModel, elemLocInLayer, layer, layerUndoMemento, "replace elliptic arcs by a single line");
			#endregion
		}

        private void ReplaceEllipticalArcsByLinesOnPath(PathViewModel pathViewModel)
        {
			#region preparation
            var prepareData = PreparePathUndoPart1(pathViewModel);
            var elementPos = prepareData.Item1;
            var memento = prepareData.Item2;
            var lvm = prepareData.Item3;
            var path = prepareData.Item4;
			#endregion

			//actual function
			var vecOpt = pathViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
            // Runs on the path from Item4; the layer view model in Item3 is used only for the
            // Part2 call.
            vecOpt.ReplaceEllipticalArcsByLines(path);

			#region undo stuff & viewmodel update
			PreparePathUndoPart2(lvm, pathViewModel, elementPos, path, memento, "replace elliptic arcs by a single line");
			#endregion
		}

        /// <summary>
        /// Entry point for elliptical arcs to polylines. It reuses ConvertToPolylineOnCmd, and only
        /// the filter distinguishes it from the circular polyline entry.
        /// </summary>
        private void ReplaceEllipticalArcsByPolylines()
        {
            var layerOpt = new OptimizeLayer(ReplaceEllipticalArcsByPolyLinesOnLayer);
            var pathOpt = new OptimizePath(ReplaceEllipticalArcsByPolyLinesOnPath);
            var cmdOpt = new OptimizeCommands(ConvertToPolylineOnCmd);
            // EllipseToMetafileCommand replaces the ArcToMetafileCommand used by the circular
            // polyline entry; nothing else in the setup differs.
            _typeFilter = typeof(EllipseToMetafileCommand);
            OptimizeOrChangePenOnAllLevels(layerOpt, pathOpt, cmdOpt);
            _typeFilter = null;
        }

        private void ReplaceEllipticalArcsByPolyLinesOnLayer(LayerViewModel layerViewModel)
        {
            #region preparation
            var tueple = PrepareLayerUndoPart1(layerViewModel);
            var elemLocInLayer = tueple.Item1;
            var layerUndoMemento = tueple.Item2;
            var layer = tueple.Item3;
            #endregion

            //actual function
            var vecOpt = layerViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
            // Uses the same two _tolerances values as the circular polyline handler: point count
            // first, collinearity distance second.
            vecOpt.ReplaceEllipticalArcsByPolylines(layer, _tolerances.NumOfPoints, _tolerances.CollinearityDistance);

            #region undo stuff & viewmodel update
            // Described as "ellipses" rather than "elliptical arcs"; the path variant uses the
            // same text.
            PrepareLayerUndoPart2(layerViewModel, elemLocInLayer, layer, layerUndoMemento, "replace ellipses by polylines");
			#endregion
		}

        private void ReplaceEllipticalArcsByPolyLinesOnPath(PathViewModel pathViewModel)
        {
			#region preparation
            var prepareData = PreparePathUndoPart1(pathViewModel);
            var elementPos = prepareData.Item1;
            var memento = prepareData.Item2;
            var lvm = prepareData.Item3;
            var path = prepareData.Item4;
			#endregion

			//actual function
			var vecOpt = pathViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
            // Same tolerance arguments as the layer handler, read from _tolerances when the call
            // runs.
            vecOpt.ReplaceEllipticalArcsByPolylines(path, _tolerances.NumOfPoints, _tolerances.CollinearityDistance);

			#region undo stuff & viewmodel update
			PreparePathUndoPart2(lvm, pathViewModel, elementPos, path, memento, "replace ellipses by polylines");
			#endregion
		}

        /// <summary>
        /// Entry point for elliptical arcs to circular arcs, with ConvertToCircularArcOnCmd at
        /// command level. This is the reverse direction of the circular-to-elliptical entry.
        /// </summary>
        private void ReplaceEllipticalArcsByCircularArcs()
        {
            var layerOpt = new OptimizeLayer(ReplaceEllipticalArcsByCircularArcsOnLayer);
            var pathOpt = new OptimizePath(ReplaceEllipticalArcsByCircularArcsOnPath);
            var cmdOpt = new OptimizeCommands(ConvertToCircularArcOnCmd);
            // Filter for the elliptical source type, cleared after the call in the same way as in
            // the other entries.
            _typeFilter = typeof(EllipseToMetafileCommand);
            OptimizeOrChangePenOnAllLevels(layerOpt, pathOpt, cmdOpt);
            _typeFilter = null;
        }

        private void ReplaceEllipticalArcsByCircularArcsOnLayer(LayerViewModel layerViewModel)
        {
            #region preparation
            var tueple = PrepareLayerUndoPart1(layerViewModel);
            var elemLocInLayer = tueple.Item1;
            var layerUndoMemento = tueple.Item2;
            var layer = tueple.Item3;
            #endregion

            //actual function
            var vecOpt = layerViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
            // Only the layer is passed; no tolerance values are involved.
            vecOpt.ReplaceEllipticalArcsByCircularArcs(layer);

            #region undo stuff & viewmodel update
            PrepareLayerUndoPart2(layerViewModel, elemLocInLayer, layer, layerUndoMemento, "replace elliptical arcs by circular arcs");
			#endregion
		}

        private void ReplaceEllipticalArcsByCircularArcsOnPath(PathViewModel pathViewModel)
        {
			#region preparation
            var prepareData = PreparePathUndoPart1(pathViewModel);
            var elementPos = prepareData.Item1;
            var memento = prepareData.Item2;
            var lvm = prepareData.Item3;
            var path = prepareData.Item4;
			#endregion

			//actual function
			var vecOpt = pathViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
            // Path-level call between the Part1 and Part2 undo helpers, matching the layer
            // handler.
            vecOpt.ReplaceEllipticalArcsByCircularArcs(path);

			#region undo stuff & viewmodel update
			PreparePathUndoPart2(lvm, pathViewModel, elementPos, path, memento, "replace elliptical arcs by circular arcs");
			#endregion
		}

        /// <summary>
        /// Entry point for elliptical arcs to quadratic curves. It shares
        /// ConvertToQuadraticCurvesOnCmd with the circular variant but filters on
        /// EllipseToMetafileCommand.
        /// </summary>
        private void ReplaceEllipticalArcsByQuadraticCurves()
        {
            var layerOpt = new OptimizeLayer(ReplaceEllipticalArcsByQuadraticCurvesOnLayer);
            var pathOpt = new OptimizePath(ReplaceEllipticalArcsByQuadraticCurvesOnPath);
            var cmdOpt = new OptimizeCommands(ConvertToQuadraticCurvesOnCmd);
            _typeFilter = typeof(EllipseToMetafileCommand);
            OptimizeOrChangePenOnAllLevels(layerOpt, pathOpt, cmdOpt);
            _typeFilter = null;
        }

        private void ReplaceEllipticalArcsByQuadraticCurvesOnLayer(LayerViewModel layerViewModel)
        {
            #region preparation
            var tueple = PrepareLayerUndoPart1(layerViewModel);
            var elemLocInLayer = tueple.Item1;
            var layerUndoMemento = tueple.Item2;
            var layer = tueple.Item3;
            #endregion

            //actual function
            var vecOpt = layerViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
            // Takes no tolerance values; the layer is the only argument.
            vecOpt.ReplaceEllipticalArcsByQuadraticCurves(layer);

            #region undo stuff & viewmodel update
            PrepareLayerUndoPart2(layerViewModel, elemLocInLayer, layer, layerUndoMemento, "replace ellipses by quadratic curves");
			#endregion
		}

        private void ReplaceEllipticalArcsByQuadraticCurvesOnPath(PathViewModel pathViewModel)
        {
			#region preparation
            var prepareData = PreparePathUndoPart1(pathViewModel);
            var elementPos = prepareData.Item1;
            var memento = prepareData.Item2;
            var lvm = prepareData.Item3;
            var path = prepareData.Item4;
			#endregion

			//actual function
			var vecOpt = pathViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
            // Same conversion as the layer handler, applied only to the path taken from the tuple.
            vecOpt.ReplaceEllipticalArcsByQuadraticCurves(path);

			#region undo stuff & viewmodel update
			PreparePathUndoPart2(lvm, pathViewModel, elementPos, path, memento, "replace ellipses by quadratic curves");
			#endregion
		}

        /// <summary>
        /// Entry point for elliptical arcs to cubic curves. It shares ConvertToCubicCurvesOnCmd
        /// with the circular variant and differs only in the filter type.
        /// </summary>
        private void ReplaceEllipticalArcsByCubicCurves()
        {
            var layerOpt = new OptimizeLayer(ReplaceEllipticalArcsByCubicCurvesOnLayer);
            var pathOpt = new OptimizePath(ReplaceEllipticalArcsByCubicCurvesOnPath);
            var cmdOpt = new OptimizeCommands(ConvertToCubicCurvesOnCmd);
            _typeFilter = typeof(EllipseToMetafileCommand);
            OptimizeOrChangePenOnAllLevels(layerOpt, pathOpt, cmdOpt);
            _typeFilter = null;
        }

        private void ReplaceEllipticalArcsByCubicCurvesOnLayer(LayerViewModel layerViewModel)
        {
            #region preparation
            var tueple = PrepareLayerUndoPart1(layerViewModel);
            var elemLocInLayer = tueple.Item1;
            var layerUndoMemento = tueple.Item2;
            var layer = tueple.Item3;
            #endregion

            //actual function
            var vecOpt = layerViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
            // The layer is the only argument to this optimizer call.
            vecOpt.ReplaceEllipticalArcsByCubicCurves(layer);

            #region undo stuff & viewmodel update
            PrepareLayerUndoPart2(layerViewModel, elemLocInLayer, layer, layerUndoMemento, "replace ellipses by cubic curves");
			#endregion
		}

        private void ReplaceEllipticalArcsByCubicCurvesOnPath(PathViewModel pathViewModel)
        {
			#region preparation
            var prepareData = PreparePathUndoPart1(pathViewModel);
            var elementPos = prepareData.Item1;
            var memento = prepareData.Item2;
            var lvm = prepareData.Item3;
            var path = prepareData.Item4;
			#endregion

			//actual function
			var vecOpt = pathViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
            // Runs on the path from Item4; the description passed to Part2 below matches the layer
            // variant.
            vecOpt.ReplaceEllipticalArcsByCubicCurves(path);

			#region undo stuff & viewmodel update
			PreparePathUndoPart2(lvm, pathViewModel, elementPos, path, memento, "replace ellipses by cubic curves");
			#endregion
        }

        /// <summary>
        /// Entry point for quadratic curves to lines. Its filter is
        /// QuadraticCurveToMetafileCommand, the only entry here not aimed at an arc type.
        /// </summary>
        private void ReplaceQuadraticCurvesByLines()
        {
            var layerOpt = new OptimizeLayer(ReplaceQuadraticCurvesByLinesOnLayer);
            var pathOpt = new OptimizePath(ReplaceQuadraticCurvesByLinesOnPath);
            var cmdOpt = new OptimizeCommands(ConvertToLineOnCmd);
            // Set only for the duration of OptimizeOrChangePenOnAllLevels. ConvertToLineOnCmd
            // relies on it to tell this case apart from the elliptical-to-line entry.
            _typeFilter = typeof(QuadraticCurveToMetafileCommand);
            OptimizeOrChangePenOnAllLevels(layerOpt, pathOpt, cmdOpt);
            _typeFilter = null;
        }

        private void ReplaceQuadraticCurvesByLinesOnLayer(LayerViewModel layerViewModel)
        {
            #region preparation
            var tueple = PrepareLayerUndoPart1(layerViewModel);
            var elemLocInLayer = tueple.Item1;
            var layerUndoMemento = tueple.Item2;
            var layer = tueple.Item3;
            #endregion

            //actual function
            var vecOpt = layerViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
            // No tolerance values are passed, matching the other line conversions.
            vecOpt.ReplaceQuadraticCurvesByLines(layer);

            #region undo stuff & viewmodel update
            // Completes the undo record; the "single lines" wording matches the elliptical-to-line
            // handlers.
            PrepareLayerUndoPart2(layerViewModel, elemLocInLayer, layer, layerUndoMemento, "replace quadratic curves by single lines");
			#endregion
		}
		#endregion
	}
}
