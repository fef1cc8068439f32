/*
 * Wires the optimization and pen commands of the job definition view model to their handlers, and
 * provides the helpers those handlers share. Before a tree-wide operation, the position of the
 * first selected item is recorded as a stack of indices from the outermost holder down to that
 * item. After the operation, the selection is rebuilt by walking the refreshed view-model tree
 * with those indices. Changing the pen shows a pen selection dialog that is seeded from the
 * selected job element. If the chosen pen already has non-default settings, a confirmation is
 * shown before the change is applied. The remaining helpers narrow the selection to the affected
 * paths, layers and commands, and map original metafile commands to their counterparts in a cloned
 * layer by position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prism.Commands;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.JobElement.GUI;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.VectorGraphicElement;
using Prism.Services.Dialogs;
using MetafileCommand = OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using System.Windows.Markup;
using OBNELIN.Marker.VectorGraphicElement.GUI;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
    public partial class JobDefinitionViewModel
    {
        /// <summary>
        /// Assigns a new DelegateCommand to each command property. Only SortNameCommand receives a
        /// parameter, a nullable bool from the binding. A command's name and its handler's name can
        /// differ, for example ReplaceCirclesByDrillsCommand runs ReplaceArcsByDrills, so the
        /// handler is what defines the behaviour.
        /// </summary>
        private void InitializeOptimizations()
        {
            ChangePenCommand = new DelegateCommand(ChangePen);
            SinglePenCommand = new DelegateCommand(SinglePen);

            SortVectorsJumpCommand = new DelegateCommand(SortVectorsJump);
            SortVectorsDirectionCommand = new DelegateCommand(SortVectorsDirection);

            SortNameCommand = new DelegateCommand<bool?>(SortName);
            ClosePathsCommand = new DelegateCommand(ClosePaths);
            CloseGapsCommand = new DelegateCommand(CloseGaps);
            SetZCoordsToZeroCommand = new DelegateCommand(SetZCoordsToZero);
            SplitPathCommand = new DelegateCommand(SplitPaths);
            SplitCommand = new DelegateCommand(SplitIntoTwo);

            //Optimize
            RemoveDrillsCommand = new DelegateCommand(RemoveDrills);
            RemoveDuplicatesCommand = new DelegateCommand(RemoveDuplicates);
            RemoveStraightPointsCommand = new DelegateCommand(RemoveStraightPoints);
            RemoveEmptyLayersCommand = new DelegateCommand(RemoveEmptyLayers);
            RemoveEmptyPathsCommand = new DelegateCommand(RemoveEmptyPaths);
            ReplaceStraightCurvesByLinesCommand = new DelegateCommand(ReplaceStraightCurvesByLines);
            ReplaceCirclesByDrillsCommand = new DelegateCommand(ReplaceArcsByDrills);
            ReplaceDrillsByCirclesCommand = new DelegateCommand(ReplaceDrillsByCircles);
            ReplaceAllByPolylinesCommand = new DelegateCommand(ReplaceAllByPolylines);
            ReplaceAllByDrillsCommand = new DelegateCommand(ReplaceAllByDrills);
            ReplaceCommandsByPathsCommand = new DelegateCommand(ReplaceCommandsByPaths);
            DoublePointsCommand = new DelegateCommand(DoublePoints);
            RearrangePolylinesCommand = new DelegateCommand(RearrangePolylines);
            ReplacePolylinesByArcsCommand = new DelegateCommand(ReplacePolylinesByArcs);
            ReplacePolylinesByQuadraticCurvesCommand = new DelegateCommand(ReplacePolylinesByQuadraticCurves);
            ReplacePolylinesByCubicCurvesCommand = new DelegateCommand(ReplacePolylinesByCubicCurves);
            ReplaceCircularArcsByLinesCommand = new DelegateCommand(ReplaceCircularArcsByLines);
            ReplaceCircularArcsByPolyLinesCommand = new DelegateCommand(ReplaceCircularArcsByPolylines);
            ReplaceCircularArcsByEllipticalArcsCommand = new DelegateCommand(ReplaceCircularArcsByEllipticalArcs);
            ReplaceCircularArcsByQuadraticCurvesCommand = new DelegateCommand(ReplaceCircularArcsByQuadraticCurves);
            ReplaceCircularArcsByCubicCurvesCommand = new DelegateCommand(ReplaceCircularArcsByCubicCurves);
            ReplaceEllipticalArcsByLinesCommand = new DelegateCommand(ReplaceEllipticalArcsByLines);
            ReplaceEllipticalArcsByPolyLinesCommand = new DelegateCommand(ReplaceEllipticalArcsByPolylines);
            ReplaceEllipticalArcsByCircularArcsCommand = new DelegateCommand(ReplaceEllipticalArcsByCircularArcs);
            ReplaceEllipticalArcsByQuadraticCurvesCommand = new DelegateCommand(ReplaceEllipticalArcsByQuadraticCurves);
            ReplaceEllipticalArcsByCubicCurvesCommand = new DelegateCommand(ReplaceEllipticalArcsByCubicCurves);
            ReplaceQuadraticCurvesByLinesCommand = new DelegateCommand(ReplaceQuadraticCurvesByLines);
            ReplaceQuadraticCurvesByPolyLinesCommand = new DelegateCommand(ReplaceQuadraticCurvesByPolylines);
            ReplaceQuadraticCurvesByArcsCommand = new DelegateCommand(ReplaceQuadraticCurvesByArcs);
            ReplaceQuadraticCurvesByCubicCurvesCommand = new DelegateCommand(ReplaceQuadraticCurvesByCubicCurves);
            ReplaceCubicCurvesByLinesCommand = new DelegateCommand(ReplaceCubicCurvesByLines);
            ReplaceCubicCurvesByPolyLinesCommand = new DelegateCommand(ReplaceCubicCurvesByPolylines);
            ReplaceCubicCurvesByCircularArcsCommand = new DelegateCommand(ReplaceCubicCurvesByCircularArcs);
            ReplaceCubicCurvesByQuadraticCurvesCommand = new DelegateCommand(ReplaceCubicCurvesByQuadraticCurves);
            JoinPointsCommand = new DelegateCommand(JoinPoints);
            CreateCombinedVectorGraphicCommand = new DelegateCommand(CreateCombinedVectorGraphic);
            JoinLayers2Command = new DelegateCommand(JoinLayers2);
            GroupPathsByPenCommand = new DelegateCommand(GroupPathsByPen);
            JoinTouchingPathsCommand = new DelegateCommand(JoinTouchingPaths);
            JoinPolylinesCommand = new DelegateCommand(JoinPolylines);
            JoinStraightLinesCommand = new DelegateCommand(JoinStraightLines);
            JoinSimilarArcsCommand = new DelegateCommand(JoinSimilarArcs);

            RemoveLinearPointsMfCommand = new DelegateCommand(RemoveStraightPointsOnCmd);
            ConvertToLineMfCommand = new DelegateCommand(ConvertToLineOnCmd);
            ConvertToPolylineMfCommand = new DelegateCommand(ConvertToPolylineOnCmd);
            ConvertToArcMfCommand = new DelegateCommand(ConvertToCircularArcOnCmd);
            ConvertToQuadraticCurveMfCommand = new DelegateCommand(ConvertToQuadraticCurvesOnCmd);
            ConvertToCubicCurveMfCommand = new DelegateCommand(ConvertToCubicCurvesOnCmd);
        }

        /// <summary>
        /// Optimizes or changes pen, or executes commands on all hierachy
        /// levels. It executes one of the methods in this Class specified
        /// in the parameters. The method is selected by a descriptive dummy method.
        /// </summary>
        private void OptimizeOrChangePenOnAllLevels(OptimizeLayer optLayer
            = null, OptimizePath optPath = null, OptimizeCommands optCmd = null)
        {
            // Delegate == compares the target and the method, so a freshly created delegate for a
            // dummy method matches the one passed in. This is how the two pen actions are
            // identified. A null optLayer matches neither and falls through to the generic
            // optimization branch.
            if (optLayer == new OptimizeLayer(ChangePenOnLayerDummy))
                ChangePenOnAllLevels(isSinglePen: false);
            else if (optLayer == new OptimizeLayer(SinglePenOnLayerDummy))
                ChangePenOnAllLevels(isSinglePen: true);
            else
            {
                // The selection is captured as positions rather than references, so it can be
                // found again in the refreshed tree after the operation. Only the first selected
                // item is recorded.
                Stack<int> selectedIndices = PrepareRestoreSelection();
                OptimizeOnAllLevels(optLayer, optPath, optCmd);
                RestoreSelection(selectedIndices);
            }
        }

        /// <summary>
        /// Walks upward from the first selected item through GetParent and pushes the index at each
        /// level, so the outermost index ends up on top of the stack. A negative index is clamped
        /// to 0. The walk ends when the returned parent is null. With no selection, the stack is
        /// empty.
        /// </summary>
        private Stack<int> PrepareRestoreSelection()
        {
            BaseJobItemViewModel jivm = SelectedJobItems.FirstOrDefault();

            Stack<int> selectedIndices = new();
            // For example, command 3 of path 1 of layer 0 of holder 2 pushes 3, 1, 0, 2, and
            // popping later yields 2 first.
            while (jivm != null)
            {
                Tuple<BaseJobItemViewModel, int> temp = GetParent(jivm);
                selectedIndices.Push(Math.Max(0, temp.Item2));
                jivm = temp.Item1;
            }
            return selectedIndices;
        }

        /// <summary>
        /// Replays the index stack from the top level downward. If the top index is outside the
        /// root holder list, the selection is left unchanged. If a deeper index is out of range,
        /// the descent stops and the deepest item reached so far is selected.
        /// </summary>
        private void RestoreSelection(Stack<int> selectedIndices)
        {
            if (selectedIndices.Count == 0) return;

            int selectedIndex = selectedIndices.Pop();
            if (JobElementHolderViewModels.Count <= selectedIndex) return;

            BaseJobItemViewModel selectedJivm = JobElementHolderViewModels[selectedIndex];
            while (selectedIndices.Any())
            {
                selectedIndex = selectedIndices.Pop();
                // A holder with child holders descends into its children; a holder without them
                // descends into its layers.
                if (selectedJivm is JobElementHolderViewModel jehvm)
                {
                    if (jehvm.ChildJobElementHolderViewModels.Any())
                    {
                        if (jehvm.ChildJobElementHolderViewModels.Count <= selectedIndex) break;
                        selectedJivm = jehvm.ChildJobElementHolderViewModels[selectedIndex];
                    }
                    else
                    {
                        if (jehvm.Layers.Count <= selectedIndex) break;
                        selectedJivm = jehvm.Layers[selectedIndex];
                    }
                }
                else if (selectedJivm is LayerViewModel lvm)
                {
                    if (lvm.Paths.Count <= selectedIndex) break;
                    selectedJivm = lvm.Paths[selectedIndex];
                }
                else if (selectedJivm is PathViewModel pvm)
                {
                    if (pvm.MetafileCommands.Count <= selectedIndex) break;
                    selectedJivm = pvm.MetafileCommands[selectedIndex];
                }
            }

            // The selection is replaced by this single item, even if several items were selected
            // before the operation.
            OnVectorGraphicElementListSelectedItemChanged(new HashSet<BaseJobItemViewModel>() { selectedJivm });
        }

        /// <summary>
        /// Picks the job element that supplies the default pen and the pen resolution map for the
        /// dialog. The first container holder is tried first, then the first layer, path and
        /// command. With nothing selected, the map stays null and the default pen is 0.
        /// </summary>
        private void ChangePenOnAllLevels(bool isSinglePen)
        {
            var jvms = SelectedJobItems.OfType<JobElementHolderViewModel>().ToList();
            var lvms = SelectedJobItems.OfType<LayerViewModel>().ToList();
            var pvms = SelectedJobItems.OfType<PathViewModel>().ToList();
            var cvms = SelectedJobItems.OfType<MetafileCommandViewModel>().ToList();
            var selectedItems = _jobDefinitionService.SelectedItems.OfType<SelectedMetafileCommand>().ToList();

            var hasSelection_jvm = SelectedJobItems.OfType<JobElementHolderViewModel>().Any();
            var hasSelection_lvm = SelectedJobItems.OfType<LayerViewModel>().Any();
            var hasSelection_pvm = SelectedJobItems.OfType<PathViewModel>().Any();
            var hasSelection_cvm = SelectedJobItems.OfType<MetafileCommandViewModel>().Any();

            IDictionary<int, (JobElementHolder jeh, bool isDefault, MarkerPen penSet)> pens = null;
            int defaultPenNumber = 0;
            JobElementHolder jobElement = null;
            // Loop-flow holders are replaced by the non-loop holders nested inside them, so the
            // pen context comes from a markable element.
            jvms = GetContainerElements(jvms);
            if (hasSelection_jvm && jvms.Count > 0) jobElement = jvms[0].Item.JobElementHolder;
            else if (hasSelection_lvm) jobElement = lvms[0].Item.JobElementHolder;
            else if (hasSelection_pvm) jobElement = pvms[0].Item.JobElementHolder;
            else if (hasSelection_cvm) jobElement = cvms[0].Item.JobElementHolder;
            if (jobElement != null)
            {
                defaultPenNumber = ((BaseMarkableJobElement)jobElement.JobElement).PenNumber;
                pens = _penResolutionService.GeneratePenNumberResolutionMap(JobDefinition, jobElement);
            }

            try
            {
                // The resolution map is reduced to the isDefault flag and the pen set per pen
                // number, dropping the holder. The dialog starts on the element's own pen number.
                MetafilePenSelector picpp = new() { PenNumberResolutionMap = pens?.ToDictionary(x => x.Key, x => (x.Value.isDefault, x.Value.penSet)), IsNullable = false, DefaultPenNumber = defaultPenNumber, PenNumber = defaultPenNumber };
                DialogParameters dialogParameters = new()
                {
                    { "InternalTitle", GUI.Common.Properties.GUIResources.SelectPen },
                    { "Content", picpp }
                };
                // The callback runs when the dialog closes, and the pen change is applied only for
                // the Ok action. A null PenNumber falls back to pen 1. The selection is captured
                // inside the callback, so it reflects the state at confirmation time.
                DialogService.Show("ShowChangePenRequest", dialogParameters, x =>
                {
                    if (x.Parameters.TryGetValue("SelectedActionIndex", out int actionIndex) && actionIndex == (int)ConfirmationType.Ok)
                    {
                        int newPen = picpp.PenNumber ?? 1;

                        Stack<int> selectedIndices = PrepareRestoreSelection();
                        ChangePen(newPen, isSinglePen);
                        RestoreSelection(selectedIndices);
                    }
                });
            }
            catch (XamlParseException) // SKRYPT-76738
            {
                // NO UI during Tests
                ChangePen(2, isSinglePen);
            }
        }

        /// <summary>
        /// This method indentifies all non container elements, collects
        /// them and returns them in a list.
        /// </summary>
        private List<JobElementHolderViewModel> GetContainerElements(List<JobElementHolderViewModel> jvms)
        {
            // Flattens loop flows recursively and keeps every other holder in its original
            // depth-first order. For example, [A, Loop{B, Loop{C}}] becomes [A, B, C]. The second
            // loop keeps only non-loop holders.
            var tmp = new List<JobElementHolderViewModel>();
            var output = new List<JobElementHolderViewModel>();
            foreach (var jehvm in jvms)
            {
                if (jehvm.JobElementHolder.JobElement is BaseLoopFlow)
                {
                    var helper = jehvm.ChildJobElementHolderViewModels;
                    var helpList = new List<JobElementHolderViewModel>(helper);
                    var output_tmp = GetContainerElements(helpList);
                    tmp.AddRange(output_tmp);
                }
                else tmp.Add(jehvm);
            }
            foreach (var jehvm in tmp)
                if (!(jehvm.JobElementHolder.JobElement is BaseLoopFlow)) output.Add(jehvm);
            return output;
        }

        /// <summary>
        /// Collects the selection lists immediately. The deferred confirmation callback therefore
        /// applies the change to the items that were selected when this method was called, not to
        /// those selected when the user answers.
        /// </summary>
        private void ChangePen(int newPen, bool isSinglePen)
        {
            var jvms = SelectedJobItems.OfType<JobElementHolderViewModel>().ToList();
            var lvms = SelectedJobItems.OfType<LayerViewModel>().ToList();
            var pvms = SelectedJobItems.OfType<PathViewModel>().ToList();
            var cvms = SelectedJobItems.OfType<MetafileCommandViewModel>().ToList();
            var selectedItems = _jobDefinitionService.SelectedItems.OfType<SelectedMetafileCommand>().ToList();
            var undoText = isSinglePen ? "single pen" : "change pen";

            jvms = GetContainerElements(jvms);

            var jobElementHolders = new List<JobElementHolder>();
            // For each selected item, looks up the target pen in its holder's marker profile pen
            // set. One pen that is not all default is enough to require confirmation. The list is
            // only tested with Any, so adding the same holder more than once has no effect.
            foreach (var x in SelectedJobItems)
            {
                var jehvm = x.JobElementHolderViewModel;
                var jeh = jehvm.JobElementHolder;
                PenSet penSet = jeh.MarkableConfiguration.MarkerProfile.PenSet;
                var currentPen = penSet[newPen];
                var penIsDefault = currentPen.IsAllDefault();
                if (!penIsDefault) jobElementHolders.Add(jeh);
            }
            if (jobElementHolders.Any())
            {
                var msg = string.Format(GUI.Common.Properties.GUIResources.OverWriteExistingPenWarning, newPen);
                // ShowChangePenDialog runs only when the user confirms with Ok.
                DialogService.ShowSimpleDialog("GeneralDialog", GUI.Common.Properties.GUIResources.Confirmation,
                        msg, r =>
                        {
                            if (r.Parameters.TryGetValue("SelectedActionIndex", out int actionIndex) && actionIndex == (int)ConfirmationType.Ok)
                                ShowChangePenDialog();
                        }, ConfirmationType.OkCancel);
            }
            else
            {
                ShowChangePenDialog();
            }

            // Forwards everything to the ChangePen overload that takes the collected lists. Both
            // the confirmed branch and the no-conflict branch reach that overload through this
            // local function.
            void ShowChangePenDialog() => ChangePen(cvms, pvms, selectedItems, lvms, jvms, newPen, isSinglePen, undoText);
        }

        /// <summary>
        /// Returns each path of the layer that contains a selected polyline command, in order of
        /// first match and without duplicates. Selections of other command types are ignored. The
        /// search stops at the first path that contains the command.
        /// </summary>
        private List<PathViewModel> GetAffectedOrgPathViewModels(
            List<SelectedMetafileCommand> selItems, LayerViewModel lvm)
        {
            List<PathViewModel> paths = new();
            foreach (var item in selItems)
            {
                var cmd = item.VectorGraphicElement;
                if (cmd is MetafileCommand.PolyLineMetafileCommand)
                {
                    foreach (var pvm in lvm.Paths)
                    {
                        var helpVgPath = pvm.Item.VectorGraphicElement;
                        if (helpVgPath.Commands.Contains(cmd)
                            && !paths.Contains(pvm))
                        {
                            paths.Add(pvm);
                            break;
                        }
                    }
                }
            }
            return paths;
        }

        /// <summary>
        /// Returns the distinct parent layers of the given paths, in order of first appearance.
        /// Each path's parent must be a LayerViewModel for the cast to succeed.
        /// </summary>
        private List<LayerViewModel> GetAffectedOrgLayerViewModels(List<PathViewModel> pvms)
        {
            List<LayerViewModel> layers = new();
            foreach (var path in pvms)
            {
                var layer = (LayerViewModel)path.Parent;
                if (!layers.Contains(layer)) layers.Add(layer);
            }
            return layers;
        }

        /// <summary>
        /// Keeps the selected items whose command appears, compared with ==, in any path of the
        /// given layer. An item is added once for each match, so a command found in two paths
        /// yields the item twice.
        /// </summary>
        private List<SelectedMetafileCommand> GetSelectedItemsInLayer(
            List<SelectedMetafileCommand> selectedItems, VectorGraphicLayer layer)
        {
            List<SelectedMetafileCommand> selectedItemsInLayer = new();
            foreach (var selectedItem in selectedItems)
            {
                var selectedOrgCmd = selectedItem.VectorGraphicElement;
                foreach (var path in layer.Paths)
                {
                    foreach (var orgCmd in path.Commands)
                        if (selectedOrgCmd == orgCmd)
                            selectedItemsInLayer.Add(selectedItem);
                }
            }
            return selectedItemsInLayer;
        }

        /// <summary>
        /// Returns the distinct parent paths of the command view models. Commands without a parent
        /// path are skipped. With a null usedLvm, paths from every layer are kept; otherwise only
        /// paths whose parent layer is usedLvm are kept.
        /// </summary>
        private List<PathViewModel> GetAffectedOrgPathViewModels(
            List<MetafileCommandViewModel> cvms, LayerViewModel usedLvm)
        {
            List<PathViewModel> paths = new();
            foreach (var cvm in cvms)
            {
                var path = (PathViewModel)cvm.Parent;
                if (path == null) continue;
                var lvm = (LayerViewModel)path.Parent;
                if (usedLvm == null)
                {
                    if (!paths.Contains(path)) paths.Add(path);
                }
                else
                {
                    if (!paths.Contains(path) && lvm == usedLvm)
                        paths.Add(path);
                }
            }
            return paths;
        }

        /// <summary>
        /// Filters the paths to those whose parent layer is usedLvm and removes duplicates, keeping
        /// the input order.
        /// </summary>
        private List<PathViewModel> GetAffectedOrgPathViewModelsInLayer(
            List<PathViewModel> pvms, LayerViewModel usedLvm)
        {
            List<PathViewModel> paths = new();
            foreach (var pvm in pvms)
            {
                var lvm = (LayerViewModel)pvm.Parent;
                if (lvm == usedLvm && !paths.Contains(pvm)) paths.Add(pvm);
            }
            return paths;
        }

        /// <summary>
        /// Returns each polyline that has a selected point, meaning PointIndex is greater than -1,
        /// listed once. A null selection yields an empty list.
        /// </summary>
        private List<MetafileCommand.PolyLineMetafileCommand>
                     CheckOnSelectedPolylinePoints(List<SelectedMetafileCommand> selectedItems)
        {
            var polylines = new List<MetafileCommand.PolyLineMetafileCommand>();
            if (selectedItems == null) return polylines;
            foreach (var item in selectedItems)
            {
                var mfCmd = item.VectorGraphicElement;
                if (mfCmd is MetafileCommand.PolyLineMetafileCommand && item.PointIndex > -1
                    && !polylines.Contains(mfCmd))
                    polylines.Add((MetafileCommand.PolyLineMetafileCommand)mfCmd);
            }
            return polylines;
        }

        /// <summary>
        /// Returns the distinct commands behind the selection, in order of first appearance.
        /// Several selected points of one polyline collapse into a single entry.
        /// </summary>
        private List<MetafileCommand.BaseMetafileCommand> GetCmdsFromSelection
                                            (List<SelectedMetafileCommand> selItems)
        {
            var orgCmds = new List<MetafileCommand.BaseMetafileCommand>();
            foreach (var item in selItems)
            {
                var mfc = item.VectorGraphicElement;
                if (!orgCmds.Contains(mfc)) orgCmds.Add(mfc);
            }
            return orgCmds;
        }

        /// <summary>
        /// Pairs each original command with the command at the same path index and command index in
        /// the cloned layer. The clone must therefore have at least the same path and command
        /// layout. Dictionary.Add throws if the same command instance occurs twice in the original
        /// layer.
        /// </summary>
        private Dictionary<MetafileCommand.BaseMetafileCommand, MetafileCommand.BaseMetafileCommand>
                 CreateCmdDictionary(LayerViewModel orgLvm, VectorGraphicLayer clonedLayer)
        {
            Dictionary<MetafileCommand.BaseMetafileCommand, MetafileCommand.BaseMetafileCommand> cmdDic = new();
            VectorGraphicLayer orgLayer = orgLvm.Item.VectorGraphicElement;
            for (int i = 0; i < orgLayer.Paths.Count; i++)
            {
                VectorGraphicPath orgPath = orgLayer.Paths[i];
                VectorGraphicPath clonedPath = clonedLayer.Paths[i];
                for (int j = 0; j < orgPath.Commands.Count; j++)
                {
                    var orgCmd = orgPath.Commands[j];
                    var clonedCmd = clonedPath.Commands[j];
                    cmdDic.Add(orgCmd, clonedCmd);
                }
            }
            return cmdDic;
        }

        /// <summary>
        /// Translates the original commands to their clones, keeping their order. Each command must
        /// be a key in cmdDic, or the indexer throws KeyNotFoundException. In practice this means
        /// the commands must come from the layer the map was built from.
        /// </summary>
        private List<MetafileCommand.BaseMetafileCommand> GetClonedCmdsFromSelection(
            Dictionary<MetafileCommand.BaseMetafileCommand, MetafileCommand.BaseMetafileCommand> cmdDic,
            List<MetafileCommand.BaseMetafileCommand> selectedOrgCmdsInLayer)
        {
            List<MetafileCommand.BaseMetafileCommand> clonedCmdsInLayer = new();
            foreach (var cmd in selectedOrgCmdsInLayer)
            {
                var clonedCmd = cmdDic[cmd];
                clonedCmdsInLayer.Add(clonedCmd);
            }
            return clonedCmdsInLayer;
        }

        /// <summary>
        /// Removes from the passed list, in place, the clone of each polyline that has already been
        /// handled. Each polyline must be a key in cmdDic. List.Remove removes only the first
        /// occurrence of each clone.
        /// </summary>
        private void RemoveHandledPolylinesFromClonedCmds(
                         List<MetafileCommand.PolyLineMetafileCommand> orgCmdsToRemove,
                         Dictionary<MetafileCommand.BaseMetafileCommand, MetafileCommand.BaseMetafileCommand> cmdDic,
                         List<MetafileCommand.BaseMetafileCommand> selectedClonedCmdsInLayer)
        {
            foreach (var pl in orgCmdsToRemove)
            {
                var clonedCmd = cmdDic[pl];
                selectedClonedCmdsInLayer.Remove(clonedCmd);
            }
        }
    }
}
