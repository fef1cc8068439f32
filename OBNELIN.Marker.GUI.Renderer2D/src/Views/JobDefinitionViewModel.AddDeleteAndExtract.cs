/*
 * Adds, deletes, splits and extracts items in the job tree, keeping the model (job definition,
 * element holders, vector graphic layers, paths and commands) and the tree of view models aligned
 * by index. Each structural change touches both sides at the same position: the model list and the
 * matching view-model collection, with removed holder view models disposed first. User actions
 * collect mementos into one list and register them as a single compound undo step, so a multi-item
 * delete, split or extract undoes as one action. Split and extract suspend rendering while they
 * move layers, paths or commands, then resume it and publish a workspace refresh.
 */
using OBNELIN.Marker.GUI.Common.Events;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.InternalPlugin.JobElements;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.Filling;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using OBNELIN.Marker.UndoRedo;
using Prism.Events;
using Prism.Mvvm;
using MahApps.Metro.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using GongSolutions.Wpf.DragDrop;
using Unity;

namespace OBNELIN.Marker.GUI.Renderer2D.Views {
    public partial class JobDefinitionViewModel : BindableBase, IDragSource, IDropTarget {

        /// <summary>
        /// Inserts an element into a flow element at index and builds the view model for it. The
        /// parent's element must be a BaseFlowJobElement, or the cast throws. Because the holder at
        /// Children[index] is read back after the insert, the model creates a fresh holder rather
        /// than reusing the passed one. The passed holder only supplies the state to copy, and the
        /// new view model goes into the parent's child collection at the same index.
        /// </summary>
        private JobElementHolderViewModel DoAddChildJobElement(JobElementHolderViewModel parentJobElementHolderViewModel, JobElementHolder jobElementHolder, int index){
            BaseFlowJobElement baseFlowJobElement = (BaseFlowJobElement)parentJobElementHolderViewModel.JobElementHolder.JobElement;
            baseFlowJobElement.InsertJobElement(jobElementHolder.JobElement, index);
            JobElementHolder newJobElementHolder = parentJobElementHolderViewModel.JobElementHolder.Children[index];
            // Copies configuration from the old holder tree onto the freshly created one, so a
            // re-added element keeps its settings.
            TakeOverJobElementHolderState(newJobElementHolder, jobElementHolder);
            JobElementHolderViewModel newJobElementHolderViewModel = InsertJobElementHolder(parentJobElementHolderViewModel.ChildJobElementHolderViewModels, newJobElementHolder, index);
            newJobElementHolderViewModel.Parent = parentJobElementHolderViewModel;
            // Expands the parent so the inserted child is visible in the tree.
            parentJobElementHolderViewModel.IsExpanded = true;
            return newJobElementHolderViewModel;
        }
        /// <summary>
        /// The new holder of an element takes over the configuration and condition of the holder
        /// it had before, and so do the holders of the elements inside it.
        /// </summary>
        private static void TakeOverJobElementHolderState(JobElementHolder newJobElementHolder, JobElementHolder jobElementHolder)
        {
            // Children are paired by position only, up to the shorter of the two lists. For
            // example, with 3 new and 2 old children, only the first 2 pairs are copied and the
            // third new child keeps its defaults.
            newJobElementHolder.CopyConfigurationFrom(jobElementHolder);
            for (var i = 0; i < Math.Min(newJobElementHolder.Children.Count, jobElementHolder.Children.Count); i++)
                TakeOverJobElementHolderState(newJobElementHolder.Children[i], jobElementHolder.Children[i]);
        }

        /// <summary>
        /// Creates a holder view model through the container and inserts it into the given
        /// collection at index. It also registers the view model under its Item in the shared
        /// holder map, which other code uses to find a view model from a selected item. Finally it
        /// replaces the selection with just the new item.
        /// </summary>
        private JobElementHolderViewModel InsertJobElementHolder(IList<JobElementHolderViewModel> parentJobElementHolderViewModels, JobElementHolder jobElementHolder, int index){
            JobElementHolderViewModel jobElementHolderViewModel = _container.Resolve<JobElementHolderViewModel>();
            jobElementHolderViewModel.JobElementHolder = jobElementHolder;
            _jobItemHolderService.JobItemHolderMap[jobElementHolderViewModel.Item] = jobElementHolderViewModel;
            parentJobElementHolderViewModels.Insert(index, jobElementHolderViewModel);
            DoSelectItems(new HashSet<BaseSelectedJobItem>(){ jobElementHolderViewModel.Item });
            return jobElementHolderViewModel;
        }
        /// <summary>
        /// Deletes the selected job items as one undo step. With the default noConfirmation = true
        /// the dialog is skipped; only a false argument asks the user first. Nothing happens
        /// without edit permission.
        /// </summary>
        private void DeleteControl(bool noConfirmation = true){
            if (!HasUserEditJobsPermission) return;
            RegroupSelectedJobItemsAndPerformOperation(SelectedJobItems.ToList(), (orderedJobItemTuples) => {
                // The short-circuit means MessageWindow.Show is only called when confirmation is
                // requested; any answer other than Yes leaves the items untouched.
                if (noConfirmation || MessageWindow.Show(Application.Current.MainWindow as MetroWindow,
                    OBNELIN.Marker.GUI.Renderer2D.Properties.Resources.AreYouSure,
                    OBNELIN.Marker.GUI.Renderer2D.Properties.Resources.AreYouSureYouWantToDeleteTheSelectedJobItems,
                    MessageWindow.MessageBoxButton.YesNo) == MessageWindow.MessageBoxResult.Yes) {
                    IList<IMemento<JobDefinition>> mementos = new List<IMemento<JobDefinition>>();
                    DeleteJobElement(orderedJobItemTuples.Select(x => x.Item1).ToList(), mementos);
                    // All per-item mementos are recorded as one compound entry, so a single undo
                    // restores every deleted element.
                    _mementoService.AddCompoundMemento(UndoRedoManager, mementos, "delete job element", null);
                }
            });
        }
        /// <summary>
        /// Groups the given items and deletes them, appending mementos to the caller's list instead
        /// of recording them. This lets callers such as ExtractLayersAsNew fold the delete into
        /// their own compound undo step.
        /// </summary>
        private void DeleteJobElement(IList<BaseJobItemViewModel> jobElementHolderViewModels, IList<IMemento<JobDefinition>> mementos) {
            RegroupSelectedJobItemsAndPerformOperation(jobElementHolderViewModels.ToList(), (orderedJobItemTuples) => {
                DoDeleteJobElement(orderedJobItemTuples, mementos);
            });
        }
        /// <summary>
        /// Each tuple is (item, parent view model or null for a root element, index in the parent).
        /// Only holder view models are accepted; anything else throws before any deletion starts.
        /// </summary>
        private void DoDeleteJobElement(IList<(BaseJobItemViewModel?, BaseJobItemViewModel?, int)> jobElementHolderViewModels, IList<IMemento<JobDefinition>> mementos) {
            if (jobElementHolderViewModels.Any(x => x.Item1 is not JobElementHolderViewModel)) throw new ApplicationException("Invalid selected job items to delete.");
            // Processed from last to first, so when the tuples arrive in ascending index order
            // each removal leaves the indices of the tuples still to process valid. For example,
            // deleting indices 1 and 3 removes 3 first, then 1.
            var orderedJobItemTuples = jobElementHolderViewModels.Reverse().ToList();
            foreach ((BaseJobItemViewModel? jobItemViewModel, BaseJobItemViewModel? parent, int index) in orderedJobItemTuples) {
                if (parent is { }) {
                    JobElementHolderViewModel deleteChildJobElementHolderViewModel = ((JobElementHolderViewModel)parent).ChildJobElementHolderViewModels[index];
                    // The memento is captured before the removal, while the view model still sits
                    // at index and can be described.
                    mementos.Add(CreateAddChildJobElementMemento(deleteChildJobElementHolderViewModel, index, false));
                    DoDeleteChildJobElement((JobElementHolderViewModel)parent, index);
                }
                else {
                    JobElementHolderViewModel deleteJobElementHolderViewModel = JobElementHolderViewModels[index];
                    mementos.Add(CreateAddRootJobElementMemento(deleteJobElementHolderViewModel, index, false));
                    DoDeleteRootJobElement(index);
                }
            }
        }
        /// <summary>
        /// Disposes the view model, removes the element from the job definition, then removes the
        /// view model at the same index, keeping both root lists aligned.
        /// </summary>
        private void DoDeleteRootJobElement(int index) {
            JobElementHolderViewModels[index].Dispose();
            JobDefinition.RemoveJobElement(index);
            JobElementHolderViewModels.RemoveAt(index);
        }
        /// <summary>
        /// Same three steps as the root case, applied to a flow element's children and its child
        /// view-model collection.
        /// </summary>
        private void DoDeleteChildJobElement(JobElementHolderViewModel parentJobElementHolderViewModel, int index) {
            parentJobElementHolderViewModel.ChildJobElementHolderViewModels[index].Dispose();
            ((BaseFlowJobElement)parentJobElementHolderViewModel.JobElementHolder.JobElement).RemoveJobElement(index);
            parentJobElementHolderViewModel.ChildJobElementHolderViewModels.RemoveAt(index);
        }
        /// <summary>
        /// Deletes layers, paths or metafile commands, choosing the kind from the exact runtime
        /// type of the parent (subclasses do not match). A null parent matches no case and the item
        /// is skipped. The position is looked up live with IndexOf rather than taken from the
        /// tuple, so earlier removals in the loop cannot make it stale.
        /// </summary>
        private void DoDeleteVectorGraphicElement(IList<(BaseJobItemViewModel jobItemViewModel, BaseJobItemViewModel parent, int index)> vectorGraphicElementHolderViewModels, IList<IMemento<JobDefinition>> mementos) {
            var orderedJobItemTuples = vectorGraphicElementHolderViewModels.Reverse().ToList();
            foreach ((BaseJobItemViewModel jobItemViewModel, BaseJobItemViewModel parent, int index) in orderedJobItemTuples) {
                switch (parent?.GetType()) {
                    case Type parentType when parentType == typeof(JobElementHolderViewModel): {
                        LayerViewModel deleteLayerViewModel = (LayerViewModel)jobItemViewModel;
                        int index2 = deleteLayerViewModel.JobElementHolderViewModel.Layers.IndexOf(deleteLayerViewModel);
                        mementos.Add(CreateAddLayerMemento(deleteLayerViewModel, index2, false));
                        DoDeleteLayer(deleteLayerViewModel.JobElementHolderViewModel, index2);
                    }
                    break;
                    case Type parentType when parentType == typeof(LayerViewModel): {
                        PathViewModel deletePathViewModel = (PathViewModel)jobItemViewModel;
                        int index2 = ((LayerViewModel)deletePathViewModel.Parent).Paths.IndexOf(deletePathViewModel);
                        mementos.Add(CreateAddPathMemento(deletePathViewModel, index2, false));
                        DoDeletePath((LayerViewModel)deletePathViewModel.Parent, index2);
                    }
                    break;
                    case Type parentType when parentType == typeof(PathViewModel): {
                        MetafileCommandViewModel deleteMetafileCommandViewModel = (MetafileCommandViewModel)jobItemViewModel;
                        int index2 = ((PathViewModel)deleteMetafileCommandViewModel.Parent).MetafileCommands.IndexOf(deleteMetafileCommandViewModel);
                        mementos.Add(CreateAddMetafileCommandMemento(deleteMetafileCommandViewModel, index2, false));
                        DoDeleteMetafileCommand((PathViewModel)deleteMetafileCommandViewModel.Parent, index2);
                        ((PathViewModel)parent).RefreshLabel();
                    }
                    break;
                }
            }
        }
        /// <summary>
        /// Splits a path at a metafile command without closing it. A new path is inserted right
        /// after the original, the command is removed, and every command that followed it moves, in
        /// order, to the new path. The new path is created with the command's
        /// SegmentEndPointPair.Item2.
        /// </summary>
        private void DeleteCommand(MetafileCommandViewModel metafileCommandViewModel) {
            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(true);
            IList<IMemento<JobDefinition>> mementos = new List<IMemento<JobDefinition>>();
            PathViewModel parentPathViewModel = (PathViewModel)metafileCommandViewModel.Parent;
            LayerViewModel parentLayerViewModel = (LayerViewModel)parentPathViewModel.Parent;
            // The new path goes directly after its source; for a source path at index 2,
            // insertIndex is 3.
            int insertIndex = parentLayerViewModel.Paths.IndexOf(parentPathViewModel) + 1;
            PathViewModel newPathViewModel = DoAddPath(parentLayerViewModel, insertIndex, metafileCommandViewModel.Item.VectorGraphicElement.SegmentEndPointPair.Item2);
            mementos.Add(CreateAddPathMemento(newPathViewModel, insertIndex, true));
            int index = parentPathViewModel.MetafileCommands.IndexOf(metafileCommandViewModel);
            mementos.Add(CreateAddMetafileCommandMemento(metafileCommandViewModel, index, false));
            DoDeleteMetafileCommand(parentPathViewModel, index);
            // Computed after the delete, so it counts only the commands that followed the removed
            // one. Example: 5 commands, delete index 2, 4 remain, count is 2. Old commands 3 and 4
            // each shift to index 2 before moving and land at positions 0 and 1 of the new path.
            int count = parentPathViewModel.MetafileCommands.Count - index;
            for (int i = 0; i < count; i++) {
                DoMoveMetafileCommand(parentPathViewModel, index, newPathViewModel, i, mementos);
            }
            metafileCommandViewModel.MarkableVectorGraphic.IsDirty = true;
            // The new path, the removed command and every move are undone together.
            _mementoService.AddCompoundMemento(UndoRedoManager, mementos, "split without closing", null);
            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(false);
            _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
        }
        /// <summary>
        /// Moves selected layers or paths into a new element of the same type, inserted after the
        /// source element. With split, the selected item and everything after it in its container
        /// move; without it, only the item moves. extractIntoMultipleTargets creates one new
        /// element per item; otherwise all items share the element created for the first one.
        /// </summary>
        private void ExtractSplitLayerOrPath(bool split, bool extractIntoMultipleTargets) {
            IList<IMemento<JobDefinition>> mementos = new List<IMemento<JobDefinition>>();
            string actionLabel = split ? "split" : "extract";
            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(true);
            List<BaseJobItemViewModel> selectedJobItems = new();
            // Layers are ordered by descending position within their holder, so later layers are
            // moved before earlier ones.
            IOrderedEnumerable<LayerViewModel> layers = SelectedJobItems.OfType<LayerViewModel>().OrderByDescending(x => ((JobElementHolderViewModel)x.Parent).Layers.IndexOf(x));
            // Paths inside a selected layer are dropped, since they move with their layer. The
            // rest are ordered by descending layer position, then descending path position, and
            // are handled before any layer.
            selectedJobItems.AddRange(SelectedJobItems.OfType<PathViewModel>().Where(x => !layers.Contains(x.Parent)).OrderByDescending(x => ((JobElementHolderViewModel)((LayerViewModel)x.Parent).Parent).Layers.IndexOf((LayerViewModel)x.Parent)).ThenByDescending(x => ((LayerViewModel)x.Parent).Paths.IndexOf(x)));
            selectedJobItems.AddRange(layers);
            BaseMarkableVectorGraphic? newBaseMarkableVectorGraphic = null;
            JobElementHolderViewModel? newJobElementHolderViewModel = null;
            foreach (BaseJobItemViewModel? selectedJobItem in selectedJobItems) {
                JobElementHolderViewModel jobElementHolderViewModel = selectedJobItem.JobElementHolderViewModel;
                BaseMarkableVectorGraphic baseMarkableVectorGraphic = (BaseMarkableVectorGraphic)jobElementHolderViewModel.JobElementHolder.JobElement;
                // The new element copies the source's label, condition, executions, filling
                // profiles, pen number and markable configuration, but starts with no layers.
                if (newBaseMarkableVectorGraphic == null || extractIntoMultipleTargets) {
                    newBaseMarkableVectorGraphic = (BaseMarkableVectorGraphic)_markerAPI.JobElementManager.Create(baseMarkableVectorGraphic.GetType());
                    newBaseMarkableVectorGraphic.PluginMetadata.ShortLabel = baseMarkableVectorGraphic.PluginMetadata.ShortLabel;
                    newBaseMarkableVectorGraphic.Condition.CopyFrom(baseMarkableVectorGraphic.Condition);
                    newBaseMarkableVectorGraphic.Executions = baseMarkableVectorGraphic.Executions;
                    foreach (var fillingProfile in baseMarkableVectorGraphic.VectorGraphicEngine.GetAllFillingProfiles())
                        newBaseMarkableVectorGraphic.AddFilling(fillingProfile);
                    newBaseMarkableVectorGraphic.PenNumber = baseMarkableVectorGraphic.PenNumber;
                    newBaseMarkableVectorGraphic.MarkableConfiguration.CopyFrom(baseMarkableVectorGraphic.MarkableConfiguration);
                    JobElementHolder newJobElementHolder = new();
                    newJobElementHolder.SetJobElement(newBaseMarkableVectorGraphic);
                    newJobElementHolder.CopyConfigurationFrom(jobElementHolderViewModel.JobElementHolder);
                    // The parent view model is found in the holder map with a key whose
                    // JobElementHolder and VectorGraphicElement are both the parent holder. A root
                    // element has no parent, and the job definition's element list is used
                    // instead.
                    JobElementHolderViewModel? parentJobElementHolderViewModel = jobElementHolderViewModel.JobElementHolder.Parent is { } parent ? (JobElementHolderViewModel)_jobItemHolderService.JobItemHolderMap[new SelectedJobElementHolder { JobElementHolder = parent, VectorGraphicElement = parent }] : null;
                    List<JobElementHolder> jobElementHolders = parentJobElementHolderViewModel is { } ? parentJobElementHolderViewModel.JobElementHolder.Children.ToList() : JobDefinition.JobElements.ToList();
                    // The new element is placed right after the source element in its sibling
                    // list.
                    int index = jobElementHolders.IndexOf(jobElementHolderViewModel.JobElementHolder) + 1;
                    newJobElementHolderViewModel = InsertJobElement(jobElementHolderViewModel, newJobElementHolder, index, false, mementos);
                }
                switch (selectedJobItem) {
                    case LayerViewModel layerViewModel: {
                        int layerIndex = jobElementHolderViewModel.Layers.IndexOf(layerViewModel);
                        // With split, this layer and every later one move; example: 5 layers,
                        // layerIndex 2, count 3.
                        int count = split ? jobElementHolderViewModel.Layers.Count - layerIndex : 1;
                        // Moving from last to first, each to index 0 of the target, keeps the
                        // original order. In the example, layers 4, 3, 2 are inserted at 0 in
                        // turn, ending as 2, 3, 4.
                        for (int i = count - 1; i >= 0; i--) {
                            DoMoveLayer(layerViewModel.Parent.JobElementHolderViewModel, layerIndex + i, newJobElementHolderViewModel!, 0, mementos);
                        }
                        break;
                    }
                    case PathViewModel deletePathViewModel: {
                        LayerViewModel parentLayerViewModel = (LayerViewModel)deletePathViewModel.Parent;
                        int pathIndex = parentLayerViewModel.Paths.IndexOf(deletePathViewModel);
                        // With split, this path and every later path in its layer move; example: 4
                        // paths, pathIndex 1, count 3.
                        int count = split ? parentLayerViewModel.Paths.Count - pathIndex : 1;

                        int layerIndex = jobElementHolderViewModel.Layers.IndexOf((LayerViewModel)deletePathViewModel.Parent);
                        // With split, every layer after the path's layer also moves; example: 3
                        // layers with the path in layer 0 gives layerCount 2.
                        int layerCount = split ? jobElementHolderViewModel.Layers.Count - layerIndex - 1 : 0;
                        VectorGraphicLayer vectorGraphicElement = parentLayerViewModel.Item.VectorGraphicElement;
                        LayerViewModel newLayerViewModel;
                        // Reuses the target's last layer if it already has one, as when several
                        // paths share one target. Otherwise it creates a layer copying the source
                        // layer's pen number and label.
                        if (newBaseMarkableVectorGraphic.VectorGraphicEngine.Layers.Any()) {
                            newLayerViewModel = newJobElementHolderViewModel!.Layers.Last();
                        } else {
                            VectorGraphicLayer newVectorGraphicLayer = newBaseMarkableVectorGraphic.VectorGraphicEngine.AddLayer();
                            newVectorGraphicLayer.PenNumber = vectorGraphicElement.PenNumber;
                            newVectorGraphicLayer.Label = vectorGraphicElement.Label;
                            newLayerViewModel = DoDoInsertLayer(newJobElementHolderViewModel!, 0, newVectorGraphicLayer, null);
                        }
                        // Same reverse-to-index-0 pattern as for layers, so the moved paths keep
                        // their order.
                        for (int i = count - 1; i >= 0; i--) {
                            DoMovePath(parentLayerViewModel, pathIndex + i, newLayerViewModel, 0, mementos);
                        }
                        for (int i = layerCount - 1; i >= 0; i--) {
                            // The following layers are inserted from index 1 in reverse, placing
                            // them after the layer that received the paths, in their original
                            // order.
                            DoMoveLayer(parentLayerViewModel.Parent.JobElementHolderViewModel, layerIndex + 1 + i, newJobElementHolderViewModel!, 1, mementos);
                        }
                        break;
                    }
                }
            }
            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(false);
            _mementoService.AddCompoundMemento(UndoRedoManager, mementos, actionLabel, null);
            _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
        }
        /// <summary>
        /// Replaces each selected persistent vector graphic with a group holding one element per
        /// layer. The source is cloned so the new elements can take the clone's layers, while the
        /// original stays intact until it is deleted.
        /// </summary>
        private void ExtractLayersAsNew() {
            List<JobElementHolderViewModel> jobElementHolderViewModels = SelectedJobItems.Where(x => x is JobElementHolderViewModel {JobElementHolder.JobElement: BaseMarkablePersistentVectorGraphic}).Cast<JobElementHolderViewModel>().ToList();
            IList<IMemento<JobDefinition>> mementos = new List<IMemento<JobDefinition>>();
            HashSet<BaseSelectedJobItem> newSelectedJobItems = new();
            foreach (JobElementHolderViewModel jobElementHolderViewModel in jobElementHolderViewModels) {
                JobElementHolder selectedJobElementHolder = jobElementHolderViewModel.Item.JobElementHolder;
                JobElementHolder clonedJobElementHolder = _markerAPI.JobElementManager.Clone(selectedJobElementHolder);
                BaseMarkablePersistentVectorGraphic markablePersistentVectorGraphic = (BaseMarkablePersistentVectorGraphic)clonedJobElementHolder.JobElement;
                MarkableGroup markableGroup = _markerAPI.JobElementManager.Create<MarkableGroup>();
                // The group's label is the source label prefixed with "Group - ", and its
                // Iterations take the source's Executions.
                markableGroup.PluginMetadata.ShortLabel = $"Group - {markablePersistentVectorGraphic.PluginMetadata.ShortLabel}";
                markableGroup.Condition.CopyFrom(markablePersistentVectorGraphic.Condition);
                markableGroup.Iterations = markablePersistentVectorGraphic.Executions;
                markableGroup.MarkableConfiguration.CopyFrom(markablePersistentVectorGraphic.MarkableConfiguration);
                foreach (VectorGraphicLayer layer in markablePersistentVectorGraphic.VectorGraphicEngine.Layers) {
                    BaseMarkablePersistentVectorGraphic newMarkablePersistentVectorGraphic = (BaseMarkablePersistentVectorGraphic)_markerAPI.JobElementManager.Create(markablePersistentVectorGraphic.GetType());
                    // Each per-layer element is labelled with the source label followed by the
                    // layer label.
                    newMarkablePersistentVectorGraphic.PluginMetadata.ShortLabel = $"{markablePersistentVectorGraphic.PluginMetadata.ShortLabel} {layer.Label}";
                    // Uses the layer's own pen number when it has one, else the source element's
                    // pen number.
                    newMarkablePersistentVectorGraphic.PenNumber = layer.PenNumber ?? markablePersistentVectorGraphic.PenNumber;
                    foreach (var fillingProfile in layer.FillingManager.FillingProfiles)
                        newMarkablePersistentVectorGraphic.AddFilling(fillingProfile);
                    // Appends the cloned layer as the element's last layer, so each new element
                    // holds exactly one layer.
                    newMarkablePersistentVectorGraphic.VectorGraphicEngine.InsertLayer(newMarkablePersistentVectorGraphic.VectorGraphicEngine.Layers.Count, layer);
                    markableGroup.AddJobElement(newMarkablePersistentVectorGraphic);
                }
                JobElementHolder jobElementHolder = new();
                jobElementHolder.SetJobElement(markableGroup);
                jobElementHolder.CopyConfigurationFrom(clonedJobElementHolder);
                JobElementHolderViewModel? parentJobElementHolderViewModel = selectedJobElementHolder.Parent is { } parent ? (JobElementHolderViewModel)_jobItemHolderService.JobItemHolderMap[new SelectedJobElementHolder { JobElementHolder = parent, VectorGraphicElement = parent }] : null;
                List<JobElementHolder> jobElementHolders = parentJobElementHolderViewModel is { } ? parentJobElementHolderViewModel.JobElementHolder.Children.ToList() : JobDefinition.JobElements.ToList();
                // The group goes directly after the original element among its siblings, or among
                // root elements when it has no parent.
                int index = jobElementHolders.IndexOf(selectedJobElementHolder) + 1;
                JobElementHolderViewModel newJobElementHolderViewModel = InsertJobElement(parentJobElementHolderViewModel, jobElementHolder, index, false, mementos);
                // The original is made the sole selection right before it is deleted.
                DoSelectItems(new HashSet<BaseSelectedJobItem>() { jobElementHolderViewModel.Item });
                // Deletes the original and appends its mementos to the same list, so insertion and
                // deletion undo together.
                DeleteJobElement(new List<BaseJobItemViewModel>() { jobElementHolderViewModel }, mementos);
                newSelectedJobItems.Add(newJobElementHolderViewModel.Item);
            }
            _mementoService.AddCompoundMemento(UndoRedoManager, mementos, "extract layer as new", null);
            // After all sources are replaced, the new groups become the selection.
            DoSelectItems(newSelectedJobItems);
            _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
        }
        /// <summary>
        /// Both commands delegate to the same conversion; the flag is false here and true for
        /// ToExtrusion.
        /// </summary>
        private void ToVectorGraphic() => DoConvertVecotorGraphic(false);
        private void ToExtrusion() => DoConvertVecotorGraphic(true);
    }
}
