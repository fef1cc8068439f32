/*
 * Editing tools for the selected path commands and layers of a job, plus the job settings and
 * bitmap manager dialogs. Command-level edits delete each selected command and insert its
 * replacements at the same index, recording one memento per removal and per insertion, then push
 * them all as a single compound undo step and select the new items. Layer-level edits clone the
 * affected layer with PrepareLayerUndoPart1, change the clone, and pass it to
 * PrepareLayerUndoPart2 with an undo label. Several edits wrap their work in
 * SuspendRenderChangedEvent true/false and then publish RefreshWorkspaceEvent. Dialog callbacks
 * compare a per-request Guid, so only the most recent request's result is acted on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using GlmSharp;
using GongSolutions.Wpf.DragDrop;
using Prism.Commands;
using Prism.Common;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Events;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Common.Properties;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Plugin.Services;
using OBNELIN.Marker.GUI.Plugin.Views;
using OBNELIN.Marker.GUI.Renderer2D.Services;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.UndoRedo;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
    public partial class JobDefinitionViewModel : BindableBase, IDragSource, IDropTarget
    {
        /// <summary>
        /// Replaces every selected command that can be split into quadratic curves with those
        /// curves, keeping the path order. A command whose CreateQuadraticCurves returns null is
        /// skipped and only flagged. The others are still converted, so a mixed selection is partly
        /// converted.
        /// </summary>
        private void ConvertToQuadraticCurvesOnCmd()
        {
            var selectedMetafileCommandViewModels = SelectedJobItems.OfType<MetafileCommandViewModel>().ToList();
            var isAnyCmdUnconvertable = false;
            var newSelection = new HashSet<BaseSelectedJobItem>();
            var orgSelection = _jobDefinitionService.SelectedItems.OfType<SelectedMetafileCommand>().ToList();
            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(true);
            IList<IMemento<JobDefinition>> mementos = new List<IMemento<JobDefinition>>();
            var label = "convert to quadratic curve";
            foreach (var cmd in selectedMetafileCommandViewModels)
            {
                // The cast assumes each selected command view model sits directly under a
                // PathViewModel.
                var pathViewModel = (PathViewModel)cmd.Parent;
                var cbmfCmd = cmd.Item.VectorGraphicElement;

                var cubicCmds = cbmfCmd.CreateQuadraticCurves();
                if (cubicCmds == null)
                {
                    isAnyCmdUnconvertable = true;
                    continue;
                }
                var cmdIndex = pathViewModel.MetafileCommands.IndexOf(cmd);
                // The memento for the original command is built before it is deleted, so it still
                // holds the command at its old index. It is marked false, while each inserted
                // command below is marked true.
                mementos.Add(CreateAddMetafileCommandMemento(cmd, cmdIndex, false));
                DoDeleteMetafileCommand(pathViewModel, cmdIndex);
                // cmdIndex advances after each insert, so the curves keep their order where the
                // original stood. For example, a command at index 3 that yields two curves becomes
                // entries 3 and 4, and later commands shift down by one.
                foreach (QuadraticCurveToMetafileCommand cubicCmd in cubicCmds)
                {
                    var item = DoInsertMetafileCommand(pathViewModel, cmdIndex, cubicCmd, false);
                    mementos.Add(CreateAddMetafileCommandMemento(item, cmdIndex++, true));
                    newSelection.Add(item.Item);
                    item.JobElementHolderViewModel.JobElementHolder.JobElement.IsDirty = true;
                }
            }

            // All mementos from every selected command form one undo step, so a single undo
            // restores the whole conversion.
            _mementoService.AddCompoundMemento(UndoRedoManager, mementos, label);
            DoSelectItems(newSelection);
            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(false);
            _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));

            // The exception is raised only after the undo entry, the new selection and rendering
            // have been restored, so the converted commands stay in place when it propagates.
            if (isAnyCmdUnconvertable) throw new NotSupportedException();
        }

        /// <summary>
        /// Same flow as the quadratic conversion. It uses CreateCubicCurves and inserts
        /// CubicCurveToMetafileCommand items, with the same null handling, index advance and
        /// deferred exception.
        /// </summary>
        private void ConvertToCubicCurvesOnCmd()
        {
            var selectedMetafileCommandViewModels = SelectedJobItems.OfType<MetafileCommandViewModel>().ToList();
            var isAnyCmdUnconvertable = false;
            var newSelection = new HashSet<BaseSelectedJobItem>();
            var orgSelection = _jobDefinitionService.SelectedItems.OfType<SelectedMetafileCommand>().ToList();
            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(true);
            IList<IMemento<JobDefinition>> mementos = new List<IMemento<JobDefinition>>();
            string label = "convert to cubic curve";
            foreach (var cmd in selectedMetafileCommandViewModels)
            {
                var pathViewModel = (PathViewModel)cmd.Parent;
                var cbmfCmd = cmd.Item.VectorGraphicElement;

                var cubicCmds = cbmfCmd.CreateCubicCurves();
                if (cubicCmds == null)
                {
                    isAnyCmdUnconvertable = true;
                    continue;
                }
                var cmdIndex = pathViewModel.MetafileCommands.IndexOf(cmd);
                mementos.Add(CreateAddMetafileCommandMemento(cmd, cmdIndex, false));
                DoDeleteMetafileCommand(pathViewModel, cmdIndex);
                foreach (CubicCurveToMetafileCommand cubicCmd in cubicCmds)
                {
                    var item = DoInsertMetafileCommand(pathViewModel, cmdIndex, cubicCmd, false);
                    mementos.Add(CreateAddMetafileCommandMemento(item, cmdIndex++, true));
                    newSelection.Add(item.Item);
                    item.JobElementHolderViewModel.JobElementHolder.JobElement.IsDirty = true;
                }
            }

            _mementoService.AddCompoundMemento(UndoRedoManager, mementos, label);
            DoSelectItems(newSelection);
            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(false);
            _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));

            if (isAnyCmdUnconvertable) throw new NotSupportedException();
        }

        private void RearrangePolylineDummy()
        {

        }

        /// <summary>
        /// Changes the type of the selected polyline points. Nothing happens when no command view
        /// model is selected. The selected items are first distributed into converters, and the
        /// layers to change are taken from those converters.
        /// </summary>
        private void ConvertPolylinePointsToOtherTypes(System.Type type, List<SelectedMetafileCommand> selectedItems, int newPen = 0, VectorGraphicLayer extClonedLayer = null)
        {
            var selectedPathViewModels = SelectedJobItems.OfType<PathViewModel>().ToList();

            var selectedMetafileViewModels = SelectedJobItems.OfType<MetafileCommandViewModel>().ToList();
            if (selectedMetafileViewModels.Count == 0) return;

            var converter = new List<PolylinePointsConverter>();

            PolylinePointsConverter.CheckIfPolylineStartPointShouldBeSelected(selectedMetafileViewModels, selectedItems);

            foreach (var selectedItem in selectedItems) PolylinePointsConverter.PutPointIndexIntoResponsibleConverter(selectedPathViewModels, selectedMetafileViewModels, selectedItem, newPen, converter);
            var affectedLayers = PolylinePointsConverter.GetAffectedLayerViewModels(converter);

            foreach (var affectedLayer in affectedLayers)
            {
                if (affectedLayer == null) continue;
                var layer = affectedLayer.Item.VectorGraphicElement;

                // Without extClonedLayer, each layer gets its own clone, conversion and undo
                // entry. With extClonedLayer, every affected layer writes into the caller's clone
                // and no undo entry is made here, so the caller owns the undo step.
                if (extClonedLayer == null)
                {
                    var (layerIndex, mementos, clonedLayer) = PrepareLayerUndoPart1(affectedLayer);
                    // The original layer is passed next to its clone, and the conversion uses the
                    // location tolerance.
                    PolylinePointsConverter.ConvertSelectedPointsToOtherType(selectedItems, layer, clonedLayer, converter, type, _tolerances.Location);
                    PrepareLayerUndoPart2(affectedLayer, layerIndex, clonedLayer, mementos, "convert polyline points to other types");
                }
                else
                {
                    PolylinePointsConverter.ConvertSelectedPointsToOtherType(selectedItems, layer, extClonedLayer, converter, type, _tolerances.Location);
                }
            }
        }

        #region Commands

        /// <summary>
        /// Rebuilds each selected polyline with doubled points and skips any other command type.
        /// The result replaces the original one-for-one at the same index, so cmdIndex is not
        /// advanced.
        /// </summary>
        private void DoublePointsInPolylinesOnCmd()
        {
            var selectedMetafileCommandViewModels = SelectedJobItems.OfType<MetafileCommandViewModel>().ToList();
            var newSelection = new HashSet<BaseSelectedJobItem>();
            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(true);
            IList<IMemento<JobDefinition>> mementos = new List<IMemento<JobDefinition>>();
            var label = "remove linear points";
            foreach (var cmd in selectedMetafileCommandViewModels)
            {
                var pathViewModel = (PathViewModel)cmd.Parent;
                var mfCmd = cmd.Item.VectorGraphicElement;
                if (!(mfCmd is PolyLineMetafileCommand polyLineCmd)) continue;
                // The points are copied into a fresh command that keeps the original
                // SegmentEndPointPair, and DoublePoints runs on that copy. The original command
                // object is not changed and is what the removal memento holds.
                PolyLineMetafileCommand newPath = new PolyLineMetafileCommand() { SegmentEndPointPair = polyLineCmd.SegmentEndPointPair };
                foreach (var pt in polyLineCmd.Points) newPath.AddPoint(pt);
                newPath.DoublePoints();

                var cmdIndex = pathViewModel.MetafileCommands.IndexOf(cmd);
                mementos.Add(CreateAddMetafileCommandMemento(cmd, cmdIndex, false));
                DoDeleteMetafileCommand(pathViewModel, cmdIndex);

                var item = DoInsertMetafileCommand(pathViewModel, cmdIndex, newPath, false);
                mementos.Add(CreateAddMetafileCommandMemento(item, cmdIndex, true));
                newSelection.Add(item.Item);
                item.JobElementHolderViewModel.JobElementHolder.JobElement.IsDirty = true;
            }

            _mementoService.AddCompoundMemento(UndoRedoManager, mementos, label);
            DoSelectItems(newSelection);
            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(false);
            _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
        }

        /// <summary>
        /// Joins straight segments in the selected polylines. Commands are first grouped by layer
        /// and then by path, so each layer is cloned and recorded for undo only once, however many
        /// of its commands are selected.
        /// </summary>
        private void JoinStraightLinesOnCmd()
        {
            var selectedMetafileCommandViewModels = SelectedJobItems.OfType<MetafileCommandViewModel>().ToList();
            Dictionary<LayerViewModel, Dictionary<PathViewModel, List<BaseMetafileCommand>>> groupedCommands = new Dictionary<LayerViewModel, Dictionary<PathViewModel, List<BaseMetafileCommand>>>();

            foreach (var cmd in selectedMetafileCommandViewModels)
            {
                var cbmfCmd = cmd.Item.VectorGraphicElement;
                // Non-polyline commands are ignored, so a layer with no selected polylines is
                // neither cloned nor given an undo entry.
                if (!(cbmfCmd is PolyLineMetafileCommand polyLineCmd)) continue;

                var pathViewModel = (PathViewModel)cmd.Parent;
                var layerViewModel = (LayerViewModel)pathViewModel.Parent;

                Dictionary<PathViewModel, List<BaseMetafileCommand>> layerDict;
                if (groupedCommands.ContainsKey(layerViewModel))
                {
                    layerDict = groupedCommands[layerViewModel];
                }
                else
                {
                    layerDict = new Dictionary<PathViewModel, List<BaseMetafileCommand>>();
                    groupedCommands[layerViewModel] = layerDict;
                }

                if (!layerDict.ContainsKey(pathViewModel))
                {
                    layerDict[pathViewModel] = new List<BaseMetafileCommand>();
                }

                layerDict[pathViewModel].Add(polyLineCmd);
            }

            foreach (var outerKvp in groupedCommands)
            {
                var layerViewModel = outerKvp.Key;
                var orgLayer = layerViewModel.Item.VectorGraphicElement;
                // All joining for this layer happens on the clone, and PrepareLayerUndoPart2 then
                // receives that clone with the undo label.
                var (layerIndex, mementos, clonedLayer) = PrepareLayerUndoPart1(layerViewModel);

                var innerDict = outerKvp.Value;
                foreach (var innerKvp in innerDict)
                {
                    var pathViewModel = innerKvp.Key;
                    var orgPath = pathViewModel.Item.VectorGraphicElement;
                    // Originals are mapped to the clone by position: the path's index in the
                    // original layer selects the path in the clone, and each command's index does
                    // the same inside the path.
                    var clonedPath = GetClonedPath(orgLayer, clonedLayer, orgPath);
                    var clonedCmds = GetClonedCmdsFromSelection(orgPath, clonedPath, innerKvp.Value);
                    var optimizer = pathViewModel.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
                    // The optimizer belongs to the path's own vector graphic engine. It works on
                    // the cloned path and commands, using the collinearity distance tolerance.
                    optimizer.JoinStraightLines(clonedPath, clonedCmds, _tolerances.CollinearityDistance);
                }

                PrepareLayerUndoPart2(layerViewModel, layerIndex, clonedLayer, mementos, "join straight lines");
            }
        }

        /// <summary>
        /// Returns the path at the same index in the cloned layer, or null when orgPath is not
        /// found in orgLayer. This relies on the clone keeping the original path order.
        /// </summary>
        private VectorGraphicPath GetClonedPath(VectorGraphicLayer orgLayer, VectorGraphicLayer clonedLayer, VectorGraphicPath orgPath)
        {
            VectorGraphicPath clonedPath = null;
            var pathIndex = orgLayer.GetPathIndex(orgPath);
            if (pathIndex >= 0)
            {
                clonedPath = clonedLayer.Paths[pathIndex];
            }

            return clonedPath;
        }
        
        /// <summary>
        /// Maps each original command to the command at the same index in the cloned path, keeping
        /// the order of orgCmds. It assumes every command in orgCmds belongs to orgPath.
        /// </summary>
        private List<BaseMetafileCommand> GetClonedCmdsFromSelection(VectorGraphicPath orgPath, VectorGraphicPath clonedPath, List<BaseMetafileCommand> orgCmds)
        {
            var clonedCmds = new List<BaseMetafileCommand>();
            foreach (var cmd in orgCmds)
            {
                var cmdIndex = orgPath.GetCommandIndex(cmd);
                clonedCmds.Add(clonedPath.Commands[cmdIndex]);
            }

            return clonedCmds;
        }

        /// <summary>
        /// Moves a path's start to the selected command and point index. A command that has no view
        /// model in the holder map is ignored before rendering is suspended, so an early return
        /// leaves rendering untouched.
        /// </summary>
        private void OnPathStartChanged(SelectedMetafileCommand selectedMetafileCommand)
        {
            if (!_jobItemHolderService.JobItemHolderMap.ContainsKey(selectedMetafileCommand)) return;
            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(true);
            var cmdViewModel = (MetafileCommandViewModel)_jobItemHolderService.JobItemHolderMap[selectedMetafileCommand];
            var pathViewModel = (PathViewModel)cmdViewModel.Parent;
            var item = pathViewModel.Item.VectorGraphicElement;
            // The path memento is recorded before SetNewStart changes the path, so undo can return
            // to the previous start.
            _mementoService.AddMemento(UndoRedoManager, CreatePathPropertyMemento(pathViewModel.Item, true));

            item.SetNewStart(selectedMetafileCommand.VectorGraphicElement, selectedMetafileCommand.PointIndex);
            // The path's command view models are refreshed after the change.
            pathViewModel.RefreshCommands();
            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(false);
            _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
        }

        /// <summary>
        /// Regroups the paths of each selected vector graphic job element by pen. Holders whose job
        /// element is not a BaseMarkablePersistentVectorGraphic are filtered out.
        /// </summary>
        private void GroupPathsByPen()
        {
            var jeHolders = SelectedJobItems.OfType<JobElementHolderViewModel>().Where(x => x.JobElementHolder.JobElement is BaseMarkablePersistentVectorGraphic);
            IList<IMemento<JobDefinition>> mementos = new List<IMemento<JobDefinition>>();
            foreach (var jeHolder in jeHolders)
            {
                BaseMarkablePersistentVectorGraphic markableVecGraphic = (BaseMarkablePersistentVectorGraphic)jeHolder.JobElementHolder.JobElement;
                // Each element's property memento is taken before its paths are regrouped, and all
                // of them form a single undo step.
                mementos.Add(CreateJobElementPropertyMemento(jeHolder.Item));
                markableVecGraphic.VectorGraphicEngine.GroupPathsByPen();
                
                jeHolder.RefreshCommands();
            }
            _mementoService.AddCompoundMemento(UndoRedoManager, mementos, "group layers by pen");
        }

        public ICommand ShowUICommand { get; }
        public ICommand ShowCommonUICommand { get; }
        public ICommand ShowCommonLaserOnMetafileUICommand { get; }
        public ICommand ShowJobSettingsCommand { get; }
        public ICommand MassUpdatePensCommand { get; }

        /// <summary>
        /// Opens the job settings dialog without blocking. A new Guid is stored per request, so a
        /// callback from an earlier, superseded dialog is ignored.
        /// </summary>
        private void ConfigureJob()
        {
            _lastJobSettingsUIRequestID = Guid.NewGuid();
            _isShowingJobSettingsUI = true;
            // OK and Apply are enabled only when the user has permission to edit jobs. Cancel is
            // always enabled.
            List<ConfirmationAction> confirmationActions = new List<ConfirmationAction>(3)
            {
                new ConfirmationAction() { Title = GUIResources.Dashok, IsInteractionEnd = true, IsDefaultHandler = true, IsEnabled = HasUserEditJobsPermission },
                new ConfirmationAction() { Title = GUIResources.Dashcancel, IsInteractionEnd = true, IsCancelHandler = true },
                new ConfirmationAction() { Title = GUIResources.Dashapply, IsInteractionEnd = false, IsCancelHandler = false, IsEnabled = HasUserEditJobsPermission },
            };

            // The active tab index goes in, together with a callback that writes changes back to
            // _jobSettingsTabIndex, so the next opening starts on the tab last viewed.
            var dialogParams = new DialogParameters()
            {
                { "InternalTitle", string.Format(GUIResources.Jobholder0settings, JobDefinition.Label) },
                { "ID", _lastJobSettingsUIRequestID },
                { "ConfirmationType", ConfirmationType.ObrotorDialogWindow },
                { "Actions", confirmationActions },
                { "Job", JobDefinition },
                { "ActiveTabIndex", _jobSettingsTabIndex },
                { "ActiveTabIndexChanged", new Action<int>(x => _jobSettingsTabIndex = x) }
            };
            DialogService.Show(
                "ConfigureJobRequest",
                dialogParams,
                x =>
                {
                    // The showing flag is cleared only for the current request's ID.
                    bool found = x.Parameters.TryGetValue<Guid>("ID", out var ID);
                    if (!found || ID != _lastJobSettingsUIRequestID) return;
                    _isShowingJobSettingsUI = false;
                    found = x.Parameters.TryGetValue<int>("SelectedActionIndex", out int actionIndex);
                    // Only action index 0, the first action in the list (OK), saves the device
                    // configuration and publishes JobSettingsUpdatedEvent. Cancel and Apply end
                    // here without either.
                    if (!found || actionIndex != 0) return;
                    _deviceControllerService.SaveDeviceConfiguration();

                    _eventAggregator.GetEvent<JobSettingsUpdatedEvent>().Publish();
                });
        }

        /// <summary>
        /// Opens the bitmap manager with selection turned off and a fresh request ID. The callback
        /// clears the showing flag only when the returned ID matches the latest request.
        /// </summary>
        private void ShowBitmapManager()
        {
            _isShowingBitmapManagerUI = true;
            _lastBitmapManagerID = Guid.NewGuid();
            _bitmapManagerViewModel.ShowSelect = false;
            DialogParameters dialogParams = new DialogParameters
            {
                { "InternalTitle", string.Format(GUIResources.Bitmapsforjobholder0, JobDefinition.Label) },
                { "ID", _lastBitmapManagerID }
            };
            DialogService.Show(
                "ShowBitmapManagerRequest",
                dialogParams,
                x =>
                {
                    bool found = x.Parameters.TryGetValue<Guid>("ID", out var ID);
                    if (!found || ID != _lastBitmapManagerID) return;
                    _isShowingBitmapManagerUI = false;
                });
        }
        #endregion
    }
}
