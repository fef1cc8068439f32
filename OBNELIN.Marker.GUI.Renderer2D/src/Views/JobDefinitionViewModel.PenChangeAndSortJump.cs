/*
 * Applies pen changes and vector optimizations to the selected items of the job tree. Pen edits
 * work on cloned layers and paths. A selected range of commands is wrapped in set-pen commands,
 * and set-pen commands that become redundant are stripped out. OptimizeOnAllLevels reads the
 * current selection and sends the chosen layer, path or command delegate to job elements, layers,
 * paths or commands. Operations on a whole object clone its job element holder, change the clone,
 * and swap it in through ExchangeJobElement, which records the delete and re-add as one compound
 * undo step while rendering is suspended.
 */
using GlmSharp;
using GongSolutions.Wpf.DragDrop;
using GongSolutions.Wpf.DragDrop.Utilities;
using MahApps.Metro.IconPacks;
using Newtonsoft.Json.Linq;
using Prism.Events;
using Prism.Mvvm;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.GUI.Common.Events;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Plugin.Mementos;
using OBNELIN.Marker.GUI.Plugin.Services;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.UndoRedo;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using OBNELIN.Shared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using SimpleValidator;
using Path = System.Windows.Shapes.Path;
using Point = System.Drawing.Point;
using Unity;
using System.Collections.Concurrent;
using static OBNELIN.Marker.GUI.Common.Services.JobDefinitionService;
using MahApps.Metro.IconPacks.Converter;
using System.Windows.Media.Media3D;
using System.Drawing;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using QuickConverter;
using System.Windows.Media.TextFormatting;
using System.Windows.Documents;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
    public partial class JobDefinitionViewModel : BindableBase, IDragSource, IDropTarget
    {
        #region MetaActions

        #region pen 
        /// <summary>
        /// Returns the pen a path draws with before any edit, by walking up the ownership chain;
        /// the path's parent must be a LayerViewModel, or the cast throws.
        /// </summary>
        private int GetOldPenOfPath(PathViewModel orgPvm)
        {
            LayerViewModel layerViewModel = (LayerViewModel)orgPvm.Parent;
            VectorGraphicPath orgPath = orgPvm.Item.VectorGraphicElement;
            VectorGraphicLayer orgLayer = layerViewModel.Item.VectorGraphicElement;
            // The path's own pen wins, then the layer's pen, then the pen of the job element that
            // owns the layer. The job element's pen is a non-nullable value and ends the chain.
            return orgPath.PenNumber ??
                orgLayer.PenNumber ??
                ((BaseMarkableJobElement)layerViewModel.JobElementHolderViewModel.JobElementHolder.JobElement).PenNumber;
        }

        /// <summary>
        /// Finds the position of the view model in its layer's Paths by reference equality; returns
        /// -1 when it is not there.
        /// </summary>
        private int GetPathViewModelIdx(PathViewModel pvm)
        {
            var layerViewModel = (LayerViewModel)pvm.Parent;
            for (int i = 0; i < layerViewModel.Paths.Count; i++)
            {
                if (pvm == layerViewModel.Paths[i])
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Keeps only those selected cloned commands that belong to the given path, in their
        /// original selection order.
        /// </summary>
        private List<BaseMetafileCommand> GetSelectedClonedCommandsInPath(List<BaseMetafileCommand> selectedClonedCmdsInLayer, VectorGraphicPath path)
        {
            List<BaseMetafileCommand> ret = new List<BaseMetafileCommand>();
            foreach (var selectedClonedCmd in selectedClonedCmdsInLayer)
            {
                int? cmdIndex = path.GetCommandIndex(selectedClonedCmd);
                // A null index compares as false against 0, so commands the path does not hold are
                // dropped.
                if (cmdIndex >= 0)
                {
                    ret.Add(selectedClonedCmd);
                }
            }
            return ret;
        }


        /// <summary>
        /// Rebuilds clonedPath so that each run of consecutive selected commands is drawn with
        /// newPen. For commands [A,B,C,D] with B and C selected, the result is [A, Pen(new), B, C,
        /// Pen(old), D]. oldPen is the pen in force before the path starts, and it is replaced by
        /// any set-pen command met along the way.
        /// </summary>
        private void SurroundCommandsWithPen(List<BaseMetafileCommand> selectedClonedCmdsInPath, int oldPen, int newPen,
            VectorGraphicPath clonedPath)
        {
            List<int> indicesToChangePen = new List<int>();
            int startIdx = 0, endIdx = 0;

            int nextI = 0;
            List<BaseMetafileCommand> vectors = new List<BaseMetafileCommand>();
            // Takes a snapshot of the commands first, because the path is cleared below and then
            // refilled from this list.
            foreach (var command in clonedPath.Commands)
            {
                vectors.Add(command);
            }

            foreach (var selectedClonedCmd in selectedClonedCmdsInPath)
            {
                // Indices are taken before the path is cleared, while the selected commands can
                // still be found in it.
                int? cmdIndex = clonedPath.GetCommandIndex(selectedClonedCmd);
                if (cmdIndex >= 0)
                {
                    indicesToChangePen.Add(cmdIndex.Value);
                }
            }

            // Removes commands from the end, so that each removal leaves the indices still to be
            // visited unchanged.
            for (int roi = clonedPath.Commands.Count - 1; roi >= 0; roi--)
            {
                clonedPath.RemoveMetafileCommandAt(roi);
            }

            // GetStartEndIdx expects ascending indices to find runs of consecutive positions.
            indicesToChangePen.Sort();

            // Loads the first run. With no selection, start and end both become -2 and the loop
            // below only copies the commands back.
            GetStartEndIdx(indicesToChangePen, ref nextI, ref startIdx, ref endIdx);


            for (int i = 0; i < vectors.Count; i++)
            {
                BaseMetafileCommand command = vectors[i];
                // A selected command counts as inside the selection only if it is itself a set-pen
                // command; such commands are replaced rather than copied.
                bool isInsideSelection = command is SetPenMetafileCommand && indicesToChangePen.Contains(i);
                if (vectors[i] is SetPenMetafileCommand spmc)
                {
                    // Tracks the last pen set in the original sequence, so the restore command
                    // after a run brings back the correct pen.
                    oldPen = spmc.PenNumber;
                }

                // Opens a run with a set-pen command for the new pen. This is skipped when a run
                // ends on a selected set-pen command at its start, because the branch below
                // already emits the new pen there.
                if (i == startIdx && (!isInsideSelection || i != endIdx))
                {
                    SetPenMetafileCommand newSPMC = new SetPenMetafileCommand()
                    {
                        PenNumber = newPen,
                    };
                    clonedPath.InsertMetafileCommand(clonedPath.Commands.Count, newSPMC);
                }

                if (isInsideSelection)
                {
                    // Selected set-pen commands inside a run are dropped. Only at the run's last
                    // index is a new-pen command written in their place.
                    if (i == endIdx)
                    {
                        SetPenMetafileCommand newSPMC = new SetPenMetafileCommand()
                        {
                            PenNumber = newPen,
                        };
                        clonedPath.InsertMetafileCommand(clonedPath.Commands.Count, newSPMC);

                    }
                }
                else
                {
                    clonedPath.InsertMetafileCommand(clonedPath.Commands.Count, command);
                }
                // After the last ordinary command of a run, the earlier pen is restored and the
                // next run of indices is loaded.
                if (i == endIdx && !isInsideSelection)
                {
                    SetPenMetafileCommand oldSPMC = new SetPenMetafileCommand()
                    {
                        PenNumber = oldPen,
                    };
                    clonedPath.InsertMetafileCommand(clonedPath.Commands.Count, oldSPMC);
                    GetStartEndIdx(indicesToChangePen, ref nextI, ref startIdx, ref endIdx);
                }

            }

        }

        /// <summary>
        /// Reads the next run of consecutive values from the sorted list, starting at nextI. For
        /// [1,2,3,7,8] the first call gives start 1, end 3 and nextI 3. The second gives start 7,
        /// end 8 and nextI 5. The third gives -2 for both.
        /// </summary>
        private void GetStartEndIdx(List<int> indicesToChangePen, ref int nextI, ref int startIdx, ref int endIdx)
        {
            if (nextI >= indicesToChangePen.Count)
            {
                // -2 never equals a loop index in SurroundCommandsWithPen, so once the list is
                // used up no more pens are inserted.
                startIdx = endIdx = -2;
            }
            else
            {
                int firstIdx = indicesToChangePen[nextI];
                int oldIdx = firstIdx;
                int curIdx = oldIdx;

                startIdx = indicesToChangePen[nextI];
                int changeI;
                for (changeI = nextI + 1; changeI < indicesToChangePen.Count; changeI++)
                {
                    int currentIdx = indicesToChangePen[changeI];
                    // A gap larger than one ends the run. A repeated index is not larger than
                    // curIdx + 1, so it stays in the same run.
                    if (currentIdx > (curIdx + 1) || changeI >= indicesToChangePen.Count)
                    {
                        endIdx = indicesToChangePen[changeI - 1];
                        break;
                    }
                    curIdx = currentIdx;
                }
                // When the loop reaches the end of the list without a gap, the run extends to the
                // last index.
                if (changeI >= indicesToChangePen.Count)
                {
                    endIdx = indicesToChangePen[indicesToChangePen.Count - 1];
                }
                // The next call starts at the first index after the gap, or past the end of the
                // list.
                nextI = changeI;
            }
        }

        /// <summary>
        /// Strips every set-pen command from the path, leaving its drawing commands in their order.
        /// </summary>
        private void RemoveSetPenCommands(VectorGraphicPath path)
        {
            for (int i = 0; i < path.Commands.Count; i++)
            {
                BaseMetafileCommand command = path.Commands[i];
                if (command is SetPenMetafileCommand)
                {
                    path.RemoveMetafileCommandAt(i);
                    // Steps back so the command that moved into slot i after the removal is
                    // checked too.
                    i--;
                }
            }
        }

        /// <summary>
        /// Cleans up set-pen commands in three passes. For [Pen1, Pen2, X, Pen2, Y, Pen3], the
        /// first pass drops Pen1, the second drops the repeated Pen2, and the third drops the
        /// trailing Pen3, leaving [Pen2, X, Y].
        /// </summary>
        private void RemoveDoubleSetPenCommands(VectorGraphicPath path)
        {

            // In a pair of adjacent set-pen commands only the later one takes effect, so the
            // earlier one is removed. Stepping back after the removal lets a chain of three or
            // more collapse to its last command.
            for (int i = 1; i < path.Commands.Count; i++)
            {
                BaseMetafileCommand command1 = path.Commands[i - 1];

                if (command1 is SetPenMetafileCommand)
                {
                    BaseMetafileCommand command2 = path.Commands[i];
                    if (command2 is SetPenMetafileCommand)
                    {
                        path.RemoveMetafileCommandAt(i - 1);
                        i--;
                    }
                }
            }

            // The starting value 0 means a leading set-pen command for pen 0 is also removed as
            // unchanged.
            int oldPen = 0;
            for (int i = 0; i < path.Commands.Count; i++)
            {
                BaseMetafileCommand command = path.Commands[i];
                if (command is SetPenMetafileCommand spmc)
                {
                    int newPen = spmc.PenNumber;
                    if (newPen == oldPen)
                    {
                        path.RemoveMetafileCommandAt(i);
                        i--;
                    }
                    else
                    {
                        oldPen = newPen;
                    }
                }
            }

            // A set-pen command at the very end affects nothing, so it is removed. Only one such
            // command can remain after the first pass.
            int trailingIdx = path.Commands.Count;
            if (trailingIdx > 0)
            {
                BaseMetafileCommand trailingCommand = path.Commands[trailingIdx - 1];
                if (trailingCommand is SetPenMetafileCommand)
                    path.RemoveMetafileCommandAt(trailingIdx - 1);
            }
        }

        /// <summary>
        /// Changes each layer on a clone obtained from PrepareLayerUndoPart1; PrepareLayerUndoPart2
        /// then commits the clone with undoText.
        /// </summary>
        private void ChangePenOnLayers(List<LayerViewModel> layerViewModels, int penNumber, bool isSinglePen, string undoText)
        {
            foreach (var layerViewModel in layerViewModels)
            {
                var (index, oldMementos, clonedLayer) = PrepareLayerUndoPart1(layerViewModel);
                clonedLayer.PenNumber = penNumber;
                // In single-pen mode the layer pen must govern everything, so path pens and inline
                // set-pen commands are cleared on the clone.
                if (isSinglePen)
                {
                    SetChildObjectsToSinglePen(clonedLayer);
                }
                PrepareLayerUndoPart2(layerViewModel, index, clonedLayer, oldMementos, undoText);
            }
        }

        private void SetChildObjectsToSinglePen(VectorGraphicLayer layer)
        {
            foreach (var path in layer.Paths)
            {
                // A null path pen makes the path fall back to its layer's pen, as GetOldPenOfPath
                // shows.
                path.PenNumber = null;
                RemoveSetPenCommands(path);
            }
        }

        /// <summary>
        /// Sets the pen of each selected markable job element and records the change as one
        /// compound undo step per element.
        /// </summary>
        private void ChangePenOnJobElements(List<JobElementHolderViewModel> jvms, int penNumber, bool isSinglePen, string undoText)
        {
            foreach (var jvm in jvms)
            {
                // Holders whose element is not a BaseMarkableJobElement carry no pen and are
                // skipped.
                if (jvm.Item.JobElementHolder.JobElement is not BaseMarkableJobElement markableJobElement)
                {
                    continue;
                }

                // Both mementos are created before any change, ahead of the layer edits and the
                // pen assignment below.
                var addedJobElementMemento = CreateJobElementPropertyMemento(jvm.Item);
                var mLayerMemento = CreateJobElementFillingMemento(jvm.Item);

                // In single-pen mode the layers are reset first, through ChangePenOnLayers, which
                // records its own per-layer steps.
                if (isSinglePen)
                {
                    ChangePenOnLayers(jvm.Layers.ToList(), penNumber, isSinglePen, undoText);
                }

                markableJobElement.PenNumber = penNumber;

                List<IMemento<JobDefinition>> mementos = new List<IMemento<JobDefinition>>() { addedJobElementMemento };
                mementos.Add(mLayerMemento);
                _mementoService.AddCompoundMemento(UndoRedoManager, mementos, undoText);
                // Only vector graphics that persist their geometry get their command view models
                // refreshed.
                if (markableJobElement is BaseMarkableVectorGraphic bmjeLayer)
                {
                    if (bmjeLayer.PersistVectorGraphic)
                    {
                        jvm.RefreshCommands();
                    }
                }
                jvm.RefreshShortLabel();
                // Runs once per element inside the loop, after the element's label is refreshed.
                OnJobSelectedItemsChanged(true, false, true);
            }
        }

        /// <summary>
        /// Sends one optimization to the right level of the selection. Certain delegates are
        /// matched by identity and turned into dedicated operations rather than being invoked.
        /// </summary>
        private void OptimizeOnAllLevels(OptimizeLayer optLayer, OptimizePath optPath, OptimizeCommands optCmd)
        {
            List<JobElementHolderViewModel> jvms = SelectedJobItems.OfType<JobElementHolderViewModel>().ToList();
            List<LayerViewModel> lvms = SelectedJobItems.OfType<LayerViewModel>().ToList();
            List<PathViewModel> pvms = SelectedJobItems.OfType<PathViewModel>().ToList();
            List<MetafileCommandViewModel> cmds = SelectedJobItems.OfType<MetafileCommandViewModel>().ToList();
            List<SelectedMetafileCommand> sMFCmds = _jobDefinitionService.SelectedItems.OfType<SelectedMetafileCommand>().ToList();

            // Conversions of selected polyline points apply only when such points are selected and
            // _typeFilter is null.
            bool joinPoints = CheckOnSelectedPolylinePoints(sMFCmds).Count > 0;
            bool convertCommonOperation = optCmd == ConvertToCircularArcOnCmd
                || optCmd == ConvertToEllipticalArcOnCmd
                || optCmd == ConvertToQuadraticCurvesOnCmd
                || optCmd == ConvertToCubicCurvesOnCmd
                || optCmd == RearrangePolylineDummy;

            convertCommonOperation = convertCommonOperation && _typeFilter == null;

            if (joinPoints && convertCommonOperation)
            {
                if (optCmd == RearrangePolylineDummy)
                {
                    ConvertPolylinePointsToOtherTypes(typeof(PolyLineMetafileCommand), sMFCmds);
                }
                else if (optCmd == ConvertToCircularArcOnCmd)
                {
                    ConvertPolylinePointsToOtherTypes(typeof(ArcToMetafileCommand), sMFCmds);
                }
                else if (optCmd == ConvertToEllipticalArcOnCmd)
                {
                    ConvertPolylinePointsToOtherTypes(typeof(EllipseToMetafileCommand), sMFCmds);
                }
                else if (optCmd == ConvertToQuadraticCurvesOnCmd)
                {
                    ConvertPolylinePointsToOtherTypes(typeof(QuadraticCurveToMetafileCommand), sMFCmds);
                }
                else if (optCmd == ConvertToCubicCurvesOnCmd)
                {
                    ConvertPolylinePointsToOtherTypes(typeof(CubicCurveToMetafileCommand), sMFCmds);
                }
            }
            else if (optPath == JoinPointsOnPath)
            {
                // This path operation is invoked once with null instead of once per selected path.
                optPath(null);
            }
            else if (optCmd == JoinPointsOnPathOrCmd)
            {
                optCmd();
            }
            else
            {
                // When job elements are selected they take precedence, and each one is optimized
                // across all of its layers.
                if (jvms.Count > 0)
                {
                    foreach (var jvm in jvms)
                    {
                        // The selected layers are replaced by the layers of the current element,
                        // so layer selections are not used in this branch.
                        lvms = jvm.Layers.ToList();
                        // These delegates act as selectors: a match runs the whole-object
                        // operation instead of calling the delegate on each layer.
                        if (optLayer == RemoveEmptyLayersDummyName)
                        {
                            RemoveEmptyLayersOnObject(jvm);
                        }
                        else if (optLayer == JoinLayersDummyName)
                        {
                            JoinLayersOnObject(jvm);
                        }
                        else if (optLayer == JoinTouchingPathsOnLayer)
                        {
                            JoinTouchingPathsOnObject(jvm);
                        }
                        else
                        {
                            foreach (var layer in lvms)
                            {
                                optLayer(layer);
                            }
                        }
                    }
                }
                else
                {
                    // Without selected job elements, each non-null delegate runs on its own level:
                    // layers, then paths, then commands.
                    if (optLayer != null)
                    {
                        foreach (var layer in lvms)
                        {
                            optLayer(layer);
                        }
                    }
                    if (optPath != null)
                    {
                        foreach (var path in pvms)
                        {
                            optPath(path);
                        }
                    }
                    // The command delegate takes no argument and runs once, only when at least one
                    // command view model is selected.
                    if (optCmd != null)
                    {
                        if (cmds.Count > 0)
                            optCmd();
                    }

                }
            }
        }

        /// <summary>
        /// Removes every layer of a cloned vector graphic whose paths all have no commands; a layer
        /// with no paths also counts as empty. It then swaps the clone in.
        /// </summary>
        private void RemoveEmptyLayersOnObject(JobElementHolderViewModel jehvm)
        {
            JobElementHolder clonedJEH = _markerAPI.JobElementManager.Clone(jehvm.JobElementHolder);
            // The cast requires the holder to contain a BaseMarkableVectorGraphic; any other
            // element throws InvalidCastException.
            BaseMarkableVectorGraphic clonedBMVG = (BaseMarkableVectorGraphic)clonedJEH.JobElement;
            for (int i = 0; i < clonedBMVG.VectorGraphicEngine.Layers.Count; i++)
            {
                VectorGraphicLayer layer = clonedBMVG.VectorGraphicEngine.Layers[i];
                bool isEmpty = true;
                for (int j = 0; j < layer.Paths.Count; j++)
                {
                    VectorGraphicPath path = layer.Paths[j];
                    if (path.Commands.Count > 0)
                    {
                        isEmpty = false;
                        break;
                    }
                }
                if (isEmpty)
                {
                    clonedBMVG.VectorGraphicEngine.RemoveLayer(i, true);
                    // Steps back so the layer that moves into slot i is checked as well.
                    i--;
                }
            }
            ExchangeJobElement(jehvm, clonedJEH, "remove empty layers");
        }

        private void JoinLayersOnObject(JobElementHolderViewModel jehvm)
        {
            JobElementHolder clonedJEH = _markerAPI.JobElementManager.Clone(jehvm.JobElementHolder);
            BaseMarkableVectorGraphic clonedBMVG = (BaseMarkableVectorGraphic)clonedJEH.JobElement;
            // The join runs on the clone, so the original stays untouched until ExchangeJobElement
            // replaces it.
            clonedBMVG.VectorGraphicEngine.JoinLayers(false);
            ExchangeJobElement(jehvm, clonedJEH, "join layers");
        }

        private void JoinTouchingPathsOnObject(JobElementHolderViewModel jehvm)
        {
            JobElementHolder clonedJEH = _markerAPI.JobElementManager.Clone(jehvm.JobElementHolder);

            BaseMarkableVectorGraphic clonedBMVG = (BaseMarkableVectorGraphic)clonedJEH.JobElement;
            VectorGraphicOptimizer optimizer = clonedBMVG.VectorGraphicEngine.VectorGraphicOptimizer;
            for (int i = 0; i < clonedBMVG.VectorGraphicEngine.Layers.Count; i++)
            {
                VectorGraphicLayer layer = clonedBMVG.VectorGraphicEngine.Layers[i];
                // Each layer is joined with the location tolerance. Its pen falls back from the
                // layer to the engine to the element.
                optimizer.JoinTouchingPaths(layer, null, _tolerances.Location,
                    layer.PenNumber ?? clonedBMVG.VectorGraphicEngine.PenNumber ?? clonedBMVG.PenNumber);
            }

            ExchangeJobElement(jehvm, clonedJEH, "join touching paths");
        }

        /// <summary>
        /// Replaces the holder behind jehvm with clonedJeh at the same position, either among the
        /// root elements or among its parent's children. The removal and insertion are recorded as
        /// a single undo step.
        /// </summary>
        private void ExchangeJobElement(JobElementHolderViewModel jehvm, JobElementHolder clonedJeh, string undoText)
        {
            List<JobElementHolder> oldJehs = _jobDefinitionService.ActiveJobDefinition.JobElements.ToList();
            // The match is by reference. A holder that is not in the root list is treated as a
            // child of jehvm.Parent.
            int thisJobElementIdx = oldJehs.FindIndex((JobElementHolder jeh) => jeh == jehvm.JobElementHolder);
            if (thisJobElementIdx < 0)
            {
                JobElementHolderViewModel parent = jehvm.Parent;
                // The loop does not stop at the first match, so the index is that of the last
                // matching child.
                for (int i = 0; i < parent.ChildJobElementHolderViewModels.Count; i++)
                {
                    JobElementHolderViewModel childJehvm = parent.ChildJobElementHolderViewModels[i];
                    if (jehvm == childJehvm)
                    {
                        thisJobElementIdx = i;
                    }
                }

                // Rendering is suspended while the element is deleted and re-added, then resumed
                // before the workspace refresh.
                _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(true);

                // The memento for the old element is built before it is deleted. The memento for
                // the new one is built after DoAddChildJobElement has created its view model.
                List<IMemento<JobDefinition>> mementos = new List<IMemento<JobDefinition>>()
                {
                    CreateAddChildJobElementMemento(jehvm, thisJobElementIdx, false)
                };
                DoDeleteChildJobElement(parent, thisJobElementIdx);
                JobElementHolderViewModel newChildJehvm = DoAddChildJobElement(parent, clonedJeh, thisJobElementIdx);
                mementos.Add(CreateAddChildJobElementMemento(newChildJehvm, thisJobElementIdx, true));

                _mementoService.AddCompoundMemento(UndoRedoManager, mementos, undoText);
                _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(false);
                _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
            }
            else
            {
                // The root branch follows the same order as the child branch, using the root-level
                // delete, add and memento methods.
                _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(true);

                List<IMemento<JobDefinition>> mementos = new List<IMemento<JobDefinition>>()
                {
                    CreateAddRootJobElementMemento(jehvm, thisJobElementIdx, false)
                };
                DoDeleteRootJobElement(thisJobElementIdx);
                JobElementHolderViewModel newJehvm = DoAddRootJobElement(clonedJeh, thisJobElementIdx);
                mementos.Add(CreateAddRootJobElementMemento(newJehvm, thisJobElementIdx, true));

                _mementoService.AddCompoundMemento(UndoRedoManager, mementos, undoText);
                _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(false);
                _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
            }
        }
        #endregion

        #region assign pens

        #region change pens
        private void ChangePen()
        {
            ChangePen(false);
        }
        private void SinglePen()
        {
            ChangePen(true);
        }
        /// <summary>
        /// Chooses one of two empty layer methods and passes it to OptimizeOrChangePenOnAllLevels.
        /// The two differ only in identity as delegate values.
        /// </summary>
        private void ChangePen(bool isSinglePen)
        {
            OptimizeLayer optLayer = (isSinglePen) ? SinglePenOnLayerDummy : ChangePenOnLayerDummy;
            OptimizeOrChangePenOnAllLevels(optLayer);
        }
        /// <summary>
        /// The body is empty, so calling it changes nothing.
        /// </summary>
        private void ChangePenOnLayerDummy(LayerViewModel layerViewModel)
        {

        }
        private void SinglePenOnLayerDummy(LayerViewModel layerViewModel)
        {

        }
        #endregion

        #region Sort

        /// <summary>
        /// Sorts the paths of each selected layer to minimize jumps. Each layer is sorted on a
        /// clone and committed through the two-part layer undo helpers.
        /// </summary>
        private void SortVectorsJump()
        {
            OptimizeLayer sortJump = layerViewModel =>
            {
                var (index, oldMementos, clonedLayer) = PrepareLayerUndoPart1(layerViewModel);
                // The optimizer comes from the original graphic's engine but sorts the cloned
                // layer. Its pen falls back from the layer to the engine to the element.
                layerViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer.SortVectorsMinJump(clonedLayer,
                    _tolerances.Sort, layerViewModel.Item.VectorGraphicElement.PenNumber ??
                    layerViewModel.MarkableVectorGraphic.VectorGraphicEngine.PenNumber ??
                    layerViewModel.MarkableVectorGraphic.PenNumber);
                PrepareLayerUndoPart2(layerViewModel, index, clonedLayer, oldMementos, "sort", false);
            };
            OptimizeOrChangePenOnAllLevels(sortJump);
            // After all layers are sorted, rendering is re-enabled and a workspace refresh is
            // published.
            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(false);
            _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
        }


        #endregion


        #endregion // pen assignment



        #endregion
    }
}
