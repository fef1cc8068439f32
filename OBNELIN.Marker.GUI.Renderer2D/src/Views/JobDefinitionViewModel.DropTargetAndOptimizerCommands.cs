using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using GongSolutions.Wpf.DragDrop;
using Prism.Events;
using Prism.Mvvm;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.GUI.Plugin;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.UndoRedo;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.Plugin;
using MahApps.Metro.Controls.Dialogs;
using MahApps.Metro.IconPacks;
using OBNELIN.Marker.Device;
using GlmSharp;
using OBNELIN.Marker.GUI.Plugin.Services;
using OBNELIN.Marker.Profile;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Renderer2D.Services;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
    public partial class JobDefinitionViewModel : BindableBase, IDragSource, IDropTarget
    {
        #region GongSolutions.Wpf.DragDrop.IDragSource

        /// <summary>
        /// Checks whether the drop of the data in the dropInfo possible and (if so) modifies dropInfo by changing the drop target adorner and the drop effect of the operation.
        /// This method might be called 100s of times per second when the mouse moves, therefore make sure it's very lightweight.
        /// If you do not want the target to receive notification of drops, set dropInfo.NotHandled to true and return.
        /// </summary>
        /// <param name="dropInfo">Holds information about the drop, and is used to communicate information about the drop.
        /// It holds properties for the source and target of the drag and drop operation.
        /// Data context for the target (if any) is dragInfo.TargetItem (CollectionView is dragInfo.TargetCollection).
        /// Set the effects property to indicate whether drop is allowed or what kind of drop it is.</param>
        public void DragOver(IDropInfo dropInfo)
        {
            // CanAcceptData returns two flags. canAccept says whether this handler owns the drop
            // at all. canInsert says whether the current position is a real change. A drop can be
            // accepted yet still show no effect.
            var (canAccept, canInsert) = CanAcceptData(dropInfo);
            if (canAccept)
            {
                if (canInsert)
                {
                    dropInfo.Effects = System.Windows.DragDropEffects.Move;

                    if (dropInfo.Data is Metadata)
                    {
                        // A catalog item over a flow job element is highlighted, marking a drop
                        // into it. Holding Shift falls back to the insert line, which marks a drop
                        // beside it.
                        if (dropInfo.TargetItem is JobElementHolderViewModel jeVm
                            && jeVm.JobElementHolder.JobElement is BaseFlowJobElement
                            && !((dropInfo.KeyStates & System.Windows.DragDropKeyStates.ShiftKey) == System.Windows.DragDropKeyStates.ShiftKey))
                            dropInfo.DropTargetAdorner = DropTargetAdorners.Highlight;
                        else
                            dropInfo.DropTargetAdorner = DropTargetAdorners.Insert;
                    }
                    else
                    {
                        var content = (dropInfo.Data as DragInfoWrapper)?.Content;
                        switch (content)
                        {
                            case IList<Tuple<MetafileCommandViewModel, PathViewModel, int>>:
                                dropInfo.DropTargetAdorner = DropTargetAdorners.Insert;
                                break;

                            case IList<Tuple<PathViewModel, LayerViewModel, int>>:
                                // A path over a layer is highlighted because it goes into that
                                // layer. Over another path it shows an insert line at that path's
                                // position.
                                dropInfo.DropTargetAdorner = dropInfo.TargetItem is LayerViewModel
                                    ? DropTargetAdorners.Highlight
                                    : DropTargetAdorners.Insert;
                                break;

                            case IList<Tuple<LayerViewModel, JobElementHolderViewModel, int>>:
                                // A pen over a job element is highlighted because it joins that
                                // element's pens. Over another pen it is inserted at that pen's
                                // position.
                                dropInfo.DropTargetAdorner = dropInfo.TargetItem is JobElementHolderViewModel
                                    ? DropTargetAdorners.Highlight
                                    : DropTargetAdorners.Insert;
                                break;

                            case IList<Tuple<JobElementHolderViewModel, JobElementHolderViewModel, int>>:
                                // This follows the same Shift rule as catalog items. Without
                                // Shift, a flow job element target is highlighted as a container.
                                if (dropInfo.TargetItem is JobElementHolderViewModel jeVm
                                    && jeVm.JobElementHolder.JobElement is BaseFlowJobElement
                                    && !((dropInfo.KeyStates & System.Windows.DragDropKeyStates.ShiftKey) == System.Windows.DragDropKeyStates.ShiftKey))
                                    dropInfo.DropTargetAdorner = DropTargetAdorners.Highlight;
                                else
                                    dropInfo.DropTargetAdorner = DropTargetAdorners.Insert;
                                break;
                        }
                    }
                }
                else
                    dropInfo.Effects = System.Windows.DragDropEffects.None;
                // Once the data is accepted, the drop stays handled even when Effects is None.
                // This stops the library's default handler from taking the drop, which it would do
                // if NotHandled were true.
                dropInfo.NotHandled = false;
            }
            else
            {
                dropInfo.NotHandled = true;
            }
        }


        /// <summary>
        /// Is called, when a drag operation moves outside the drop target and the drop adorner should be removed.
        /// However, it is not necessary to remove the adorner manually, because a built-in function is used.
        /// </summary>
        /// <param name="dropInfo">Holds information about the drop, and is used to communicate information about the drop.</param>
        public void DragLeave(IDropInfo dropInfo)
        {
        }

        /// <summary>
        /// Checks, whether drop of the data in dropInfo is possible.
        /// </summary>
        /// <param name="dropInfo">Holds information about the drop, and is used to communicate information about the drop.</param>
        /// <returns>If the drop is allowed, true is returned. If insertion is not allowed, item "canInsert" is false.</returns>
        private (bool canAcceptData, bool canInsert) CanAcceptData(IDropInfo dropInfo)
        {
            // Without drag info from the library there is no source to compare against, so the
            // drop is refused outright.
            if (dropInfo.DragInfo == null)
                return (false, false);

            DragInfoWrapper dragInfo = dropInfo.Data as DragInfoWrapper;
            Metadata dragDataMetadata = dropInfo.Data as Metadata;

            if (dragInfo == null && dragDataMetadata == null)
                return (false, false);

            // Only metadata whose category is a job element may come from the catalog. Other
            // plugin metadata is refused.
            if (dragDataMetadata != null)
            {
                // check Metadata of job element
                if (!_markerAPI.PluginManager.VerifyMetadataCategory(dragDataMetadata, typeof(BaseJobElement)))
                    return (false, false);
            }

            var content = dragInfo?.Content;
            // Job elements may only land on job element rows. The empty area, where TargetItem is
            // null, is still accepted. Any other row is accepted but cannot be inserted.
            if (content is IList<Tuple<JobElementHolderViewModel, JobElementHolderViewModel, int>>
                && dropInfo.TargetItem != null && !(dropInfo.TargetItem is JobElementHolderViewModel))
                return (true, false);

            // Catalog items and pen lists never insert when the target item is itself one of these
            // tuple lists.
            if (dragDataMetadata != null
                    && (dropInfo.TargetItem is IList<Tuple<MetafileCommandViewModel, PathViewModel, int>>
                    || dropInfo.TargetItem is IList<Tuple<PathViewModel, LayerViewModel, int>>)
                || dropInfo.TargetItem is IList<Tuple<LayerViewModel, JobElementHolderViewModel, int>>)
                return (true, false);
            // A new job element cannot go under a drawing command, a path or a pen.
            if (dragDataMetadata != null
               && (dropInfo.TargetItem is MetafileCommandViewModel
                    || dropInfo.TargetItem is PathViewModel
                    || dropInfo.TargetItem is LayerViewModel))
                return (true, false);

            // Dropping MetafileCommand, Path or Layer on the original parent is not allowed.
            switch (content)
            {
                // A drawing command list may only be inserted onto another command in the same
                // collection it came from. Paths must target a path or a pen, and not the pen they
                // already belong to. Pens need a job element or pen target. The target job element
                // must persist its vector graphic and must not be the pen's own job element.
                case IList<Tuple<MetafileCommandViewModel, PathViewModel, int>> _
                     when !(dropInfo.TargetItem is MetafileCommandViewModel)
                        || dropInfo.TargetCollection != dropInfo.DragInfo.SourceCollection:
                case IList<Tuple<PathViewModel, LayerViewModel, int>> _
                     when !(dropInfo.TargetItem is PathViewModel)
                        && !(dropInfo.TargetItem is LayerViewModel):
                case IList<Tuple<PathViewModel, LayerViewModel, int>> paths
                     when dropInfo.TargetItem is LayerViewModel targetLayer
                        && paths.FirstOrDefault()?.Item2 == targetLayer:
                case IList<Tuple<LayerViewModel, JobElementHolderViewModel, int>> _
                     when dropInfo.TargetItem == null
                        || !(dropInfo.TargetItem is JobElementHolderViewModel) && !(dropInfo.TargetItem is LayerViewModel):
                case IList<Tuple<LayerViewModel, JobElementHolderViewModel, int>> layer
                     when dropInfo.TargetItem is JobElementHolderViewModel jobElementHolderVm
                        && (!((jobElementHolderVm.JobElementHolder.JobElement as BaseMarkableVectorGraphic)?.PersistVectorGraphic ?? false)
                            || layer.FirstOrDefault()?.Item2 == jobElementHolderVm):
                    return (true, false);
            }

            // A drop from another drag-and-drop context, such as a different tree, is accepted
            // without an insert position.
            if (!dropInfo.IsSameDragDropContextAsSource)
                return (true, false);

            // The ugly way to figure out whether a valid insert position was hit.
            if (dropInfo.VisualTargetItem == dropInfo.DragInfo.VisualSourceItem)
                return (true, false);

            // If target collection is null, then insert is not allowed.
            if (dropInfo.TargetCollection == null)
                return (true, false);

            // It's not allowed to drop a parent-item onto one of its children.
            if (dropInfo.TargetItem != null && content is IList<Tuple<JobElementHolderViewModel, JobElementHolderViewModel, int>>
                && IsDescendantOf((JobElementHolderViewModel)dropInfo.TargetItem, (JobElementHolderViewModel)dropInfo.DragInfo.SourceItem))
                return (true, false);

            // It's not allowed to drop one element right next to itself (no change).
            if (dragDataMetadata == null && dropInfo.TargetCollection == dropInfo.DragInfo.SourceCollection)
            {
                // Only a single element is checked here. Example: an element at SourceIndex 3
                // dropped at InsertIndex 4 ends up in the same place, so the drop is refused. Flow
                // job elements are left out because a drop on them can mean "into", which is a
                // real change.
                int count = (content as IList)?.Count ?? 0;
                if (count == 1
                    && dropInfo.TargetItem is JobElementHolderViewModel tjehvm
                    && tjehvm.JobElementHolder.JobElement is not BaseFlowJobElement
                    && dropInfo.InsertIndex == dropInfo.DragInfo.SourceIndex + 1)
                    return (true, false);
            }

            // Reaching this line means the drop is accepted and its position changes the tree.
            return (true, true);
        }

        /// <summary>
        /// Called when an object that can be dropped is moved into the "hot zone" at the top/bottom of the scroll region.
        /// The event is fired repeatedly (with short delays between) as long as the object stays in the hot zone.
        /// The availability of the hint text depends on whether it is "enabled" and provided by the DropHandler.
        /// </summary>
        /// <param name="dropHintInfo">Holds information, about the hint, that is used to display the drop hint content.</param>
        public void DropHint(IDropHintInfo dropHintInfo)
        {
        }
        #endregion

        #region GongSolutions.Wpf.DragDrop.IDropTarget

        /// <summary>
        /// Called, when an element is dragged over the drop target. That means, the cursor enters the element.
        /// Can be used to add extra logic when this happens.
        /// </summary>
        /// <param name="dropInfo">Holds information about the drop, and is used to communicate information about the drop.</param>
        public void DragEnter(IDropInfo dropInfo)
        {
        }

        /// <summary>
        /// Handles the actual drop of an item and is triggered on mouse up if a drop operation is active.
        /// All communication between drag and drop handlers is done via the interface IDropInfo, which as a very detailed set of properties.
        /// </summary>
        /// <param name="dropInfo">Holds information about the drop, and is used to communicate information about the drop.</param>
        public void Drop(IDropInfo dropInfo)
        {
            // Drop checks only canAccept again, not canInsert. Whatever the position, the handlers
            // below run once the data is accepted.
            bool canAccept = CanAcceptData(dropInfo).canAcceptData;
            if (!canAccept)
            {
                dropInfo.NotHandled = true;
            }
            else
            {
                var dragData = dropInfo.Data;

                // The flag is true only for a list of job element tuples. Those lists and catalog
                // metadata go to the job element handler. Every other wrapper content goes to the
                // drawing command handler.
                var metafileCommand = dragData is DragInfoWrapper dragInfo
                    && dragInfo.Content is IList<Tuple<JobElementHolderViewModel, JobElementHolderViewModel, int>>;

                var flowCommand = dragData is Metadata;

                if (metafileCommand || flowCommand)
                    HandleJobElementDrop(dropInfo);
                else
                    HandleMetafileCommandDrop(dropInfo);

                dropInfo.NotHandled = false;
            }
        }

        #endregion

        #region DropData Handler

        private void HandleMetafileCommandDrop(IDropInfo dropInfo)
        {
            // A wrapper without content leaves nothing to move. The method returns here, before
            // render suspension is published, so no suspend and resume pair is left unbalanced.
            if ((dropInfo.Data as DragInfoWrapper)?.Content == null)
                return;

            (int sourceOffset, int targetOffset, int targetIndex, int sourceIndex) order = (-1, 0, dropInfo.InsertIndex, 0);
            bool suppressRenderChanged = false;
            VectorGraphicEngine engine = null;
            // Rendering stays suspended while each item moves. It is resumed once, after all
            // moves, below.
            _eventAggregator.GetEvent<OBNELIN.Marker.GUI.Common.Events.SuspendRenderChangedEvent>().Publish(true);

            var mementos = new List<IMemento<JobDefinition>>();
            string description = string.Empty;

            switch ((dropInfo.Data as DragInfoWrapper).Content)
            {
                case IList<Tuple<MetafileCommandViewModel, PathViewModel, int>> metafileCommands:
                    // This builds the undo description. Example: 1 gives "move 1 metafile
                    // command", 3 gives "move 3 metafile commands".
                    description = $"move {metafileCommands.Count} metafile command{(metafileCommands.Count == 1 ? string.Empty : "s")}";
                    // The first item's engine is taken for the whole batch. An empty list leaves
                    // engine null and skips the update queueing.
                    engine = metafileCommands.Count > 0 ? metafileCommands[0].Item1.MarkableVectorGraphic.VectorGraphicEngine : null;
                    if (engine != null)
                    {
                        // The previous queue flag is saved and restored after the loop. This keeps
                        // an outer caller's queueing in place instead of clearing it.
                        suppressRenderChanged = engine.QueueMetafileCommandsUpdate;
                        engine.QueueMetafileCommandsUpdate = true;
                    }
                    // The loop goes from the last dragged item to the first. Moving higher source
                    // indices first keeps the stored indices of the items still waiting valid.
                    for (int i = metafileCommands.Count; --i >= 0;)
                    {
                        var (mfc, path, index) = metafileCommands[i];

                        // The tuple's third item is the item's index in its source collection at
                        // the time of the drag.
                        order.sourceIndex = index;

                        SortOrder(path, path, ref order);

                        DoMoveMetafileCommand(path, order.sourceIndex + order.sourceOffset, path, order.targetIndex + order.targetOffset, mementos);

                        // The path label is refreshed after every command move so that it shows
                        // the new command content.
                        path.RefreshLabel();
                    }
                    break;
                case IList<Tuple<PathViewModel, LayerViewModel, int>> paths:
                    description = $"move {paths.Count} path{(paths.Count == 1 ? string.Empty : "s")}";
                    engine = paths.Count > 0 ? paths[0].Item1.MarkableVectorGraphic.VectorGraphicEngine : null;
                    LayerViewModel targetLayer;
                    if (dropInfo.TargetItem is PathViewModel pVm)
                        targetLayer = (LayerViewModel)pVm.Parent;
                    else
                    {
                        targetLayer = (LayerViewModel)dropInfo.TargetItem;
                        // A drop on the pen row itself appends the paths after that pen's last
                        // path.
                        order.targetIndex = targetLayer.Paths.Count;
                    }

                    if (engine != null)
                    {
                        suppressRenderChanged = engine.QueueMetafileCommandsUpdate;
                        engine.QueueMetafileCommandsUpdate = true;
                    }
                    for (int i = paths.Count; --i >= 0;)
                    {
                        var (path, layer, index) = paths[i];

                        order.sourceIndex = index;

                        SortOrder(layer, targetLayer, ref order);

                        DoMovePath(layer, order.sourceIndex + order.sourceOffset, targetLayer, order.targetIndex + order.targetOffset, mementos);
                    }
                    break;
                case IList<Tuple<LayerViewModel, JobElementHolderViewModel, int>> layers:
                    // These tuples hold pens, so the undo text speaks of pens.
                    description = $"move {layers.Count} pen{(layers.Count == 1 ? string.Empty : "s")}";
                    engine = layers.Count > 0 ? layers[0].Item1.MarkableVectorGraphic.VectorGraphicEngine : null;

                    JobElementHolderViewModel targetJobElementHolder;
                    if (dropInfo.TargetItem is LayerViewModel lvm)
                        targetJobElementHolder = lvm.JobElementHolderViewModel;
                    else
                    {
                        targetJobElementHolder = (JobElementHolderViewModel)dropInfo.TargetItem;
                        // A drop on the job element row appends the pens after its last pen.
                        order.targetIndex = targetJobElementHolder.Layers.Count;
                    }

                    if (engine != null)
                    {
                        suppressRenderChanged = engine.QueueMetafileCommandsUpdate;
                        engine.QueueMetafileCommandsUpdate = true;
                    }
                    for (int i = layers.Count; --i >= 0;)
                    {
                        var (layer, jeh, index) = layers[i];

                        order.sourceIndex = index;

                        SortOrder(jeh, targetJobElementHolder, ref order);

                        DoMoveLayer(jeh, order.sourceIndex + order.sourceOffset, targetJobElementHolder, order.targetIndex + order.targetOffset, mementos);
                    }
                    break;
            }

            // The engine's queue flag is restored before rendering resumes, so the queued command
            // updates are applied when rendering continues.
            if (engine != null)
                engine.QueueMetafileCommandsUpdate = suppressRenderChanged;
            _eventAggregator.GetEvent<OBNELIN.Marker.GUI.Common.Events.SuspendRenderChangedEvent>().Publish(false);

            // All mementos gathered in the loops become one compound undo step, even when several
            // items moved.
            _mementoService.AddCompoundMemento(UndoRedoManager, mementos, description, null, null);
            _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish(new ValueTuple<bool, bool>(false, false));
        }

        /// <summary>
        /// Offsets for the next of the dragged items, which are moved from the last to the first:
        /// within one parent, an item behind the target is found one place further back for each
        /// item already inserted before it, and an item before the target lowers the target by
        /// one for each item already taken out before it. Between parents no offset applies.
        /// </summary>
        private static void SortOrder(object sourceParent, object targetParent, ref (int sourceOffset, int targetOffset, int targetIndex, int sourceIndex) order)
        {
            if (!ReferenceEquals(sourceParent, targetParent))
            {
                order.sourceOffset = 0;
                order.targetOffset = 0;
            }
            else if (order.sourceIndex >= order.targetIndex)
                order.sourceOffset++;
            else
            {
                order.sourceOffset = 0;
                order.targetOffset--;
            }
        }

        private void HandleJobElementDrop(IDropInfo dropInfo)
        {
            int index = dropInfo.InsertIndex;
            var targetItem = dropInfo.TargetItem as JobElementHolderViewModel;
            // Insertion into a flow job element needs the target to be one and Shift not to be held.
            bool insertIntoFlowControl = targetItem?.JobElementHolder.JobElement is BaseFlowJobElement
                && (dropInfo.KeyStates & DragDropKeyStates.ShiftKey) != DragDropKeyStates.ShiftKey;

            // The set holds the parent of the first dragged element. Every dragged element must
            // share that parent.
            var sources = new HashSet<JobElementHolderViewModel>();
            if (dropInfo.Data is DragInfoWrapper dragInfoWrapper
                && dragInfoWrapper.Content is IList<Tuple<JobElementHolderViewModel, JobElementHolderViewModel, int>> list)
            {
                foreach ((JobElementHolderViewModel _, JobElementHolderViewModel jobElementHolder, int _) in list)
                {
                    // The first parent seeds the set. Any other parent throws, so a mixed
                    // selection aborts the drop before anything has moved.
                    if (sources.Count == 0)
                        sources.Add(jobElementHolder);
                    if (!sources.Contains(jobElementHolder))
                        throw new ApplicationException("Dropped data do not have a common parent.");
                }

                // Selection handling is suppressed during the moves and is done once at the end
                // instead of after each move.
                SuppressSelectItem = true;
                _eventAggregator.GetEvent<OBNELIN.Marker.GUI.Common.Events.SuspendRenderChangedEvent>().Publish(true);
                var mementos = new List<IMemento<JobDefinition>>();
                string description = $"move {list.Count} job element{(list.Count == 1 ? string.Empty : "s")}";
                var moved = MoveJobElements(targetItem, list, index, insertIntoFlowControl, mementos);

                // Undo and redo suppress selection while they run. Afterwards they re-enable it
                // and refresh it once.
                _mementoService.AddCompoundMemento(UndoRedoManager, mementos, description, () => SuppressSelectItem = true, () =>
                {
                    SuppressSelectItem = false;
                    OnJobSelectedItemsChanged(false, false, true);
                });

                _eventAggregator.GetEvent<OBNELIN.Marker.GUI.Common.Events.SuspendRenderChangedEvent>().Publish(false);
                SuppressSelectItem = false;
                //seelcion einmalig ganz am ende ausführen statt immer bei verschieben
                DoSelectItems(new HashSet<BaseSelectedJobItem>(moved.Select(x => new SelectedJobElementHolder() { JobElementHolder = x, VectorGraphicElement = x })));

                _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish(new ValueTuple<bool, bool>(false, false));
            }
            else if (dropInfo.Data is Metadata metadata)
            {
                // determine jobElementHolder by [=> [3.03]] using Metadata to create job element, template or prototype (.e.g. from job element list, e.g. jel)
                JobElementHolder jobElementHolder = null;

                // get concrete job element type from metadata
                var targetType = System.Type.GetType(metadata.Type,
                    (name) =>
                    {
                        // The resolver only looks through assemblies already loaded and matches
                        // the simple assembly name. throwOnError is false, so targetType is null
                        // when nothing matches.
                        return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(z => z.GetName().Name == name.Name);
                    }, null, false);

                // create job element from template or prototype
                if (_markerAPI.TemplateManager.HasDefaultJobElementTemplate(targetType))
                    jobElementHolder = _markerAPI.TemplateManager.CreateFromDefaultTemplate(targetType);
                else
                {
                    var jobElement = _markerAPI.JobElementManager.Create(metadata);
                    // The creation call may return null, and then nothing is inserted or recorded.
                    if (jobElement != null)
                    {
                        if (jobElement is BaseMarkableJobElement mje)
                            mje.PenNumber = JobDefinition.PenSet.DefaultPenNumber;
                        jobElementHolder = new JobElementHolder();
                        jobElementHolder.SetJobElement(jobElement);
                    }
                }

                if (jobElementHolder != null)
                {
                    var mementos = new List<IMemento<JobDefinition>>();
                    InsertJobElement(targetItem, jobElementHolder, index, insertIntoFlowControl, mementos);
                    // A catalog drop is a single undo step labelled with the metadata's short
                    // label.
                    _mementoService.AddCompoundMemento(UndoRedoManager, mementos, $"add {metadata.ShortLabel}", null, null);
                    _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish(new ValueTuple<bool, bool>(false, false));
                }
            }

            // Focus goes back to the tree after every job element drop, including one where
            // creation failed.
            FocusTreeDelegate?.Invoke();
        }

        /// <summary>
        /// Called, when a valid data object is let loose on the drop target.
        /// </summary>
        /// <param name="dropInfo">Holds information about the drop, and is used to communicate information about the drop.</param>
        public void Dropped(IDropInfo dropInfo)
        {
        }

        #endregion

        #region Drag & Drop helper functions

        public void DragDropOperationFinished(System.Windows.DragDropEffects operationResult, IDragInfo dragInfo) { }
        public void DragCancelled() { }
        /// <summary>
        /// Returning false leaves the exception unhandled by this drop handler.
        /// </summary>
        public bool TryCatchOccurredException(Exception exception) => false;

        #endregion

        public ICommand ChangePenCommand { get; set; }
        public ICommand SinglePenCommand { get; set; }
        public ICommand SetZCoordsToZeroCommand { get; set; }
        public ICommand SplitPathCommand { get; set; }
        public ICommand SplitCommand { get; set; }
        public ICommand JoinPointsCommand { get; set; }
        public ICommand CreateCombinedVectorGraphicCommand { get; set; }
        public ICommand RemoveDrillsCommand { get; set; }
        public ICommand RemoveDuplicatesCommand { get; set; }
        public ICommand RemoveStraightPointsCommand { get; set; }
        public ICommand RemoveEmptyLayersCommand { get; set; }
        public ICommand RemoveEmptyPathsCommand { get; set; }
        public ICommand ReplaceStraightCurvesByLinesCommand { get; set; }
        public ICommand ReplaceCirclesByDrillsCommand { get; set; }
        public ICommand ReplaceDrillsByCirclesCommand { get; set; }
        public ICommand ReplaceAllByPolylinesCommand { get; set; }
        public ICommand ReplaceAllByDrillsCommand { get; set; }
        public ICommand ReplaceCommandsByPathsCommand { get; set; }
        public ICommand DoublePointsCommand { get; set; }
        public ICommand RearrangePolylinesCommand { get; set; }
        public ICommand ReplacePolylinesByArcsCommand { get; set; }
        public ICommand ReplacePolylinesByQuadraticCurvesCommand { get; set; }
        public ICommand ReplacePolylinesByCubicCurvesCommand { get; set; }
        public ICommand ReplaceCircularArcsByLinesCommand { get; set; }
        public ICommand ReplaceCircularArcsByPolyLinesCommand { get; set; }
        public ICommand ReplaceCircularArcsByEllipticalArcsCommand { get; set; }
        public ICommand ReplaceCircularArcsByQuadraticCurvesCommand { get; set; }
        public ICommand ReplaceCircularArcsByCubicCurvesCommand { get; set; }
        public ICommand ReplaceEllipticalArcsByLinesCommand { get; set; }
        public ICommand ReplaceEllipticalArcsByPolyLinesCommand { get; set; }
        public ICommand ReplaceEllipticalArcsByCircularArcsCommand { get; set; }
        public ICommand ReplaceEllipticalArcsByQuadraticCurvesCommand { get; set; }
        public ICommand ReplaceEllipticalArcsByCubicCurvesCommand { get; set; }
        public ICommand ReplaceQuadraticCurvesByLinesCommand { get; set; }
        public ICommand ReplaceQuadraticCurvesByPolyLinesCommand { get; set; }
        public ICommand ReplaceQuadraticCurvesByArcsCommand { get; set; }
        public ICommand ReplaceQuadraticCurvesByCubicCurvesCommand { get; set; }

        public ICommand ReplaceCubicCurvesByLinesCommand { get; set; }
        public ICommand ReplaceCubicCurvesByPolyLinesCommand { get; set; }
        public ICommand ReplaceCubicCurvesByCircularArcsCommand { get; set; }
        public ICommand ReplaceCubicCurvesByQuadraticCurvesCommand { get; set; }
        public ICommand JoinLayers2Command { get; set; }
        public ICommand GroupPathsByPenCommand { get; set; }
        public ICommand JoinTouchingPathsCommand { get; set; }
        public ICommand JoinPolylinesCommand { get; set; }
        public ICommand JoinStraightLinesCommand { get; set; }
        public ICommand JoinSimilarArcsCommand { get; set; }
        public ICommand RemoveLinearPointsMfCommand { get; set; }
        public ICommand ConvertToLineMfCommand { get; set; }
        public ICommand ConvertToPolylineMfCommand { get; set; }
        public ICommand ConvertToArcMfCommand { get; set; }
        public ICommand ConvertToQuadraticCurveMfCommand { get; set; }
        public ICommand ConvertToCubicCurveMfCommand { get; set; }
        public ICommand SortVectorsJumpCommand { get; set; }
        public ICommand SortVectorsDirectionCommand { get; set; }
        public ICommand SortNameCommand { get; set; }
        public ICommand ClosePathsCommand { get; set; }
        public ICommand CloseGapsCommand { get; set; }
        public ICommand ReplaceBeziersCommand { get; set; }
        public ICommand ReplacePointsCommand { get; set; }
    }
}
