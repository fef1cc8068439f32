/*
 * Groups, ungroups, optimizes, applies filling templates and reverses drawing order for selected
 * items in the job tree. Most edits record mementos into one list, registered afterwards as a
 * single compound undo step through _mementoService. Structural edits wrap their changes in
 * SuspendRenderChangedEvent true/false, and every public path ends with RefreshWorkspaceEvent.
 * Reversal nests: a vector graphic can reverse its layers first, a layer can reverse its paths
 * first, and a path reversal rebuilds its MetafileCommands view models from
 * _jobItemHolderService.JobItemHolderMap.
 */
using Prism.Events;
using Prism.Mvvm;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Events;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Common.Mementos;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Plugin.Mementos;
using OBNELIN.Marker.GUI.Plugin.Services;
using OBNELIN.Marker.GUI.Renderer2D.Services;
using OBNELIN.Marker.InternalPlugin.JobElements;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.UndoRedo;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Unity;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
    public partial class JobDefinitionViewModel : BindableBase, GongSolutions.Wpf.DragDrop.IDragSource, GongSolutions.Wpf.DragDrop.IDropTarget
    {
        /// <summary>
        /// With doGroup true, wraps the selected holders into a new MarkableGroup; with false,
        /// dissolves each selected MarkableGroup into its parent. Afterwards the selection is
        /// rebuilt from the tracked set of model holders.
        /// </summary>
        private void OnJobItemGrouping(bool doGroup)
        {
            // Leaves unless GetListItemCommonType reports JobElementHolderViewModel for the whole
            // selection.
            if (GetListItemCommonType(SelectedJobItems, false) != typeof(JobElementHolderViewModel))
                return;

            // Holds the model holders to select at the end: grouping swaps the moved children for
            // the new group, and ungrouping drops each dissolved group.
            var selectedJobElementHolders1 =
                new HashSet<JobElementHolder>(SelectedJobItems.Select(x => ((JobElementHolderViewModel)x).JobElementHolder));
            var selectedJobElementHolders = SelectedJobItems
                .Where(x => x is JobElementHolderViewModel)
                .Cast<JobElementHolderViewModel>()
                .ToList();
            // selecting potential children to be removed from selection
            var selectedChildJobElementHolders = selectedJobElementHolders
                .Where(x => x.Parent != null)
                .Select(x => x)
                .ToList();

            // Empty selections leave here. Grouping is refused if any selected holder has a
            // Parent. These returns come before render suspension, so no suspend is left open.
            if (selectedJobElementHolders.Count == 0 || (doGroup && selectedChildJobElementHolders.Count != 0))
                return;

            // Rendering stays suspended until the matching Publish(false) after both branches.
            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(true);

            // collect mementos for compound undo/redo
            IList<IMemento<JobDefinition>> mementos = new List<IMemento<JobDefinition>>();
            // Counts every selected holder, not only groups. Selecting 3 and grouping gives
            // "grouping 3 jobElements"; 1 and ungrouping gives "ungrouping 1 jobElement".
            var description = $@"{(doGroup ? @"grouping" : @"ungrouping")} {selectedJobElementHolders.Count} jobElement{(selectedJobElementHolders.Count == 1 ? string.Empty : @"s")}";

            if (doGroup)
            {
                // create the MarkableGroup instance
                var group = _markerAPI.JobElementManager.Create<MarkableGroup>();
                // The MarkableGroup element is wrapped in its own holder so it can be inserted
                // into the tree like any other element.
                var groupHolder = new JobElementHolder();
                groupHolder.SetJobElement(group);

                // Stays null until the first loop pass inserts the group.
                JobElementHolderViewModel newGroup = null;

                // inserting group after last selected item in list
                var selectedOrderedByIndex = selectedJobElementHolders
                    .Select(x =>
                    {
                        // ToList runs every GetParent call before the loop changes the tree, so
                        // the indices are read from the original layout.
                        var (parent, index) = GetParent(x);
                        return (child: x, parent: parent as JobElementHolderViewModel, index);
                    })
                    .ToList()
                    .OrderBy(x => x.index);

                // Sorted ascending by index, so the first pass, which creates the group, uses the
                // lowest index. With items at indices 2 and 5, the group is inserted with index 2.
                foreach (var selection in selectedOrderedByIndex)
                {
                    var selectedJobElementHolder = selection.child;
                    var selectedParent = selection.parent;
                    var selectedParentChildIndex = selection.index;

                    // create new group the first time
                    newGroup ??= InsertJobElement(selectedParent, groupHolder, selectedParentChildIndex, false, mementos);

                    // Passing the current child count appends each child at the end, so the
                    // children keep their sorted order inside the group.
                    DoAddChildJobElement(newGroup, selectedJobElementHolder.JobElementHolder, newGroup.JobElementHolder.Children.Count);
                    DoSelectItems(new HashSet<BaseSelectedJobItem> { selectedJobElementHolder.Item });
                    // The child's view model is removed from its former place, and the removal is
                    // recorded in the same memento list.
                    DeleteJobElement(new List<BaseJobItemViewModel> { selectedJobElementHolder }, mementos);

                    // The moved child is no longer selected on its own; the group takes its place
                    // below.
                    selectedJobElementHolders1.Remove(selectedJobElementHolder.JobElementHolder);
                }

                // Adds the group so it becomes the selection afterwards.
                if (newGroup != null)
                    selectedJobElementHolders1.Add(newGroup.JobElementHolder);
            }
            else
            {
                // A lookup set of model holders for the ancestor walk below.
                var selectedJobElementHolders2 = new HashSet<JobElementHolder>(selectedJobElementHolders.Select(x => x.JobElementHolder));
                var selectedJobElementHoldersFiltered = new List<JobElementHolderViewModel>();

                // Keeps only holders with no selected ancestor. If group A holds group B and both
                // are selected, only A is dissolved; B moves up into A's parent and stays a group.
                foreach (var selectedJobElementHolder in selectedJobElementHolders)
                {
                    JobElementHolder parent = selectedJobElementHolder.JobElementHolder.Parent;

                    // Walks up the model Parent chain. The loop ends with parent null only when no
                    // ancestor is in the selected set.
                    while (parent is not null)
                    {
                        //break if one of the parents was found in selected list
                        if (selectedJobElementHolders2.Contains(parent))
                            break;

                        parent = parent.Parent;
                    }

                    // parent is null here only when the walk reached the top without finding a
                    // selected ancestor.
                    if (parent is null)
                        selectedJobElementHoldersFiltered.Add(selectedJobElementHolder);
                }

                // This counts the children moved so far from the current group, so each child goes
                // to the next slot after the group's index.
                var elementCount = 0;

                // Non-group holders that passed the filter are skipped below.
                foreach (var jobElementHolder in selectedJobElementHoldersFiltered)
                {
                    // The group's parent and index are taken before its children move. Children
                    // then go to idx, idx+1 and so on, in their order inside the group. A group at
                    // 4 with three children uses 4, 5 and 6.
                    var (parent, idx) = GetParent(jobElementHolder);
                    elementCount = 0;
                    var selectedJobElementHolder = jobElementHolder;

                    if (jobElementHolder.JobElementHolder.JobElement is not MarkableGroup)
                        continue;

                    // handling dissolve of markable group
                    foreach (JobElementHolder childHolder in jobElementHolder.JobElementHolder.Children)
                    {
                        // create movememento
                        ModelMatrixMemento memento = _container.Resolve<ModelMatrixMemento>();
                        // The memento is added to the list before the matrix multiplication below,
                        // so it comes ahead of that change in the compound step.
                        memento.JobElementHolder = childHolder;
                        memento.Description = $@"transform ({childHolder.JobElement.PluginMetadata.ShortLabel})";
                        mementos.Add(memento);

                        // apply parent model matrix like move
                        childHolder.MarkableConfiguration.ModelMatrix = jobElementHolder.JobElementHolder.MarkableConfiguration.ModelMatrix * childHolder.MarkableConfiguration.ModelMatrix;

                        // attach (unparent) job element to group parent
                        InsertJobElement(parent as JobElementHolderViewModel, childHolder, idx + elementCount++, false, mementos);
                    }
                    // select markable group for removal
                    DoSelectItems(new HashSet<BaseSelectedJobItem> { jobElementHolder.Item });

                    // delete markable group
                    DeleteJobElement(new List<BaseJobItemViewModel> { jobElementHolder }, mementos);

                    // Only the dissolved group leaves the tracked set; its children are not added,
                    // so they are not part of the final selection.
                    selectedJobElementHolders1.Remove(selectedJobElementHolder.JobElementHolder);
                }
            }

            // Rendering resumes before the compound memento is registered and the selection is
            // rebuilt.
            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(false);

            // Every insert, delete and matrix memento from either branch becomes one undo step.
            _mementoService.AddCompoundMemento(UndoRedoManager, mementos, description);

            // New selection entries are built from the model holders, with each holder also set as
            // its own VectorGraphicElement.
            DoSelectItems(
            new HashSet<BaseSelectedJobItem>(selectedJobElementHolders1
                .Select(x => new SelectedJobElementHolder
                {
                    JobElementHolder = x,
                    VectorGraphicElement = x
                })));

            // One refresh covers the whole operation.
            _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
        }

        /// <summary>
        /// Optimizes the vectors of each selected persistent vector graphic in place. No memento is
        /// recorded and rendering is not suspended here.
        /// </summary>
        private void OnJobItemVectorOptimizing(OptimizationSettings optimizationSettings)
        {
            // Other selected item types are filtered out, so a mixed selection still processes its
            // persistent vector graphics.
            var selectedJobElementHolders = SelectedJobItems
                .Where(x => x is JobElementHolderViewModel jobElementHolderViewModel && jobElementHolderViewModel.JobElementHolder.JobElement is BaseMarkablePersistentVectorGraphic)
                .Cast<JobElementHolderViewModel>()
                .ToList();

            if (selectedJobElementHolders.Count == 0)
                return;

            foreach (var selectedJobElementHolder in selectedJobElementHolders)
            {
                var markablePersistentVectorGraphic = (BaseMarkablePersistentVectorGraphic)selectedJobElementHolder.JobElementHolder.JobElement;

                // Passes the element's own model matrix and the engine's default pen number to the
                // optimizer.
                markablePersistentVectorGraphic.VectorGraphicEngine.OptimizeVectors(
                    optimizationSettings, markablePersistentVectorGraphic.MarkableConfiguration.ModelMatrix,
                    markablePersistentVectorGraphic.VectorGraphicEngine.DefaultPenNumber);

                // trigger isDirty flag for the UI
                markablePersistentVectorGraphic.IsDirty = true;

                // refresh model property because width and height has been changed
                selectedJobElementHolder.RefreshCommands();
            }

            // Sent once after all elements are optimized.
            _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
        }


        /// <summary>
        /// Applies a filling template file to each selected vector graphic holder, layer or path.
        /// Each change is recorded as one memento in a single compound step.
        /// </summary>
        private void OnFillingTemplateApplying((string path, bool overwriteSettings) properties)
        {
            // Takes vector-graphic holders, layers and paths.
            var selectedItems = SelectedJobItems
                .Where(x => (x is JobElementHolderViewModel jobElementHolderViewModel && jobElementHolderViewModel.JobElementHolder.JobElement is BaseMarkableVectorGraphic)
                             || x is LayerViewModel || x is PathViewModel)
                .ToList();

            // collect mementos for compound undo/redo
            IList<IMemento<JobDefinition>> mementos = new List<IMemento<JobDefinition>>();

            // Items of other kinds were already filtered out, so each pass matches one case of the
            // switch.
            foreach (var selectedItem in selectedItems)
            {
                BaseVectorGraphicElement vectorGraphicElement = null;
                IMemento<JobDefinition> memento = null;

                // Each case picks the vector graphic element to fill and a memento of the matching
                // kind: holder, layer or path.
                switch (selectedItem)
                {
                    case JobElementHolderViewModel jobElementHolderViewModel:
                        vectorGraphicElement = ((BaseMarkableVectorGraphic)jobElementHolderViewModel.JobElementHolder.JobElement).VectorGraphicEngine;
                        // The holder memento is built from the Item of the item's
                        // JobElementHolderViewModel.
                        memento = CreateJobElementFillingMemento(selectedItem.JobElementHolderViewModel.Item);
                        break;

                    case LayerViewModel layerViewModel:
                        vectorGraphicElement = layerViewModel.Item.VectorGraphicElement;
                        memento = CreateLayerFillingMemento(layerViewModel.Item);
                        break;

                    case PathViewModel pathViewModel:
                        vectorGraphicElement = pathViewModel.Item.VectorGraphicElement;
                        memento = CreatePathFillingMemento(pathViewModel.Item);
                        break;
                }

                // Items where either value is still null are skipped, and no memento is added for
                // them.
                if (vectorGraphicElement is not null && memento is not null)
                {
                    // The memento is added before ApplyFillingTemplate changes the element. For
                    // layers and paths, the dirty flag below is set on the owning holder's vector
                    // graphic.
                    mementos.Add(memento);

                    _markerAPI.TemplateManager.ApplyFillingTemplate(properties.path, vectorGraphicElement, properties.overwriteSettings);

                    // trigger isDirty flag for the UI
                    ((BaseMarkableVectorGraphic)selectedItem.JobElementHolderViewModel.JobElementHolder.JobElement).IsDirty = true;
                }
            }

            // Registered under a fixed description, whatever the number of items changed.
            _mementoService.AddCompoundMemento(UndoRedoManager, mementos, "apply filling from template");

            _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
        }

        /// <summary>
        /// Reverses the vector graphic order of each selected holder. With recursively true, it
        /// first reverses every layer and that layer's paths. Nothing is reversed unless every
        /// selected item is a JobElementHolderViewModel.
        /// </summary>
        private void ReverseVectorGraphicOrder(bool? recursively)
        {
            if (!SelectedJobItems.Any())
                return;

            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(true);

            // collect mementos for compound undo/redo
            IList<IMemento<JobDefinition>> mementos = new List<IMemento<JobDefinition>>();

            const string description = "reverse vector graphic order";

            // reverse all selected jobElementHolders
            if (SelectedJobItems.All(x => x is JobElementHolderViewModel))
            {
                // ToList takes a snapshot, so changes to the selection during reversal do not
                // affect the loop.
                foreach (var selectedJobElementHolder in SelectedJobItems.ToList().OfType<JobElementHolderViewModel>())
                {
                    // reverse all layers including children
                    if (recursively == true)
                    {
                        foreach (var selectedLayer in selectedJobElementHolder.Layers.ToList())
                        {
                            // true makes DoReverseLayerOrder also reverse each path's commands
                            // inside the layer.
                            DoReverseLayerOrder(true, selectedLayer, mementos);
                        }
                    }

                    // The memento is created before DoReverseVectorGraphicOrder changes the order.
                    mementos.Add(CreateReverseLayerOrderMemento(selectedJobElementHolder));
                    DoReverseVectorGraphicOrder(selectedJobElementHolder);
                }
            }

            // With a mixed selection the list is empty, but a compound memento is still passed to
            // _mementoService.
            _mementoService.AddCompoundMemento(UndoRedoManager, mementos, description);

            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(false);

            _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
        }

        /// <summary>
        /// Reverses the holder's vector graphic engine with pen number 1 and false as the second
        /// argument. The holder's commands are then refreshed.
        /// </summary>
        private static void DoReverseVectorGraphicOrder(JobElementHolderViewModel jobElementHolderViewModel)
        {
            var vectorGraphicElement = ((BaseMarkableVectorGraphic)jobElementHolderViewModel.Item.JobElementHolder.JobElement).VectorGraphicEngine;
            vectorGraphicElement.ReverseOrder(1, false);

            jobElementHolderViewModel.RefreshCommands();
        }

        /// <summary>
        /// Reverses the order of each selected layer, and with recursively true also each path's
        /// commands. Nothing is reversed unless every selected item is a LayerViewModel.
        /// </summary>
        private void ReverseLayerOrder(bool? recursively)
        {
            if (!SelectedJobItems.Any())
                return;

            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(true);

            // collect mementos for compound undo/redo
            IList<IMemento<JobDefinition>> mementos = new List<IMemento<JobDefinition>>();

            const string description = "reverse layer order";

            // reverse all selected layers
            if (SelectedJobItems.All(x => x is LayerViewModel))
            {
                foreach (var selectedLayer in SelectedJobItems.ToList().OfType<LayerViewModel>())
                {
                    DoReverseLayerOrder(recursively, selectedLayer, mementos);
                }
            }

            _mementoService.AddCompoundMemento(UndoRedoManager, mementos, description);

            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(false);

            _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
        }

        /// <summary>
        /// Path mementos are created before each path is reversed. The layer memento is created
        /// after the layer has been reversed.
        /// </summary>
        private void DoReverseLayerOrder(bool? recursively, LayerViewModel layerViewModel, IList<IMemento<JobDefinition>> mementos)
        {
            // reverse all paths including children
            if (recursively == true)
            {
                // ToList snapshots the paths, so the loop is unaffected by refreshes of the
                // collection.
                foreach (var selectedLayerPath in layerViewModel.Paths.ToList())
                {
                    // paths memento
                    mementos.Add(CreateReverseCommandOrderMemento(selectedLayerPath));
                    DoReverseCommandOrder(selectedLayerPath);
                }
            }

            // layer memento - sets reverse path property
            DoReverseLayerOrder(layerViewModel);
            mementos.Add(CreateReversePathOrderMemento(layerViewModel));
        }

        /// <summary>
        /// Works out a pen number from the layer's first path, then reverses the layer with it.
        /// Fallback chain: the parent layer's PenNumber, else the owning job element's PenNumber,
        /// else 1. A layer with no paths always uses pen number 1.
        /// </summary>
        private static void DoReverseLayerOrder(LayerViewModel layerViewModel)
        {
            var path = layerViewModel.Paths.FirstOrDefault();
            var parentLayer = (BaseJobItemViewModel<SelectedLayer>)path?.Parent;
            var layerPenNumber = parentLayer?.Item.VectorGraphicElement.PenNumber ?? ((BaseMarkableJobElement)path?.Parent?.JobElementHolderViewModel.JobElementHolder.JobElement)?.PenNumber ?? 1;
            var penNumber = path?.Item.VectorGraphicElement.GetPenNumbers(new List<int> { layerPenNumber }).penNumber ?? 1;

            // pen number of path
            layerViewModel.Item.VectorGraphicElement.ReverseOrder(penNumber, false);

            // Blocks via WaitWithPumping until RefreshCommands has finished, so callers see the
            // refreshed commands.
            layerViewModel.RefreshCommands().WaitWithPumping();
        }

        /// <summary>
        /// Reverses the command order of each selected path. Nothing is reversed unless every
        /// selected item is a PathViewModel.
        /// </summary>
        private void ReverseCommandOrder()
        {
            if (!SelectedJobItems.Any())
                return;

            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(true);

            // collect mementos for compound undo/redo
            IList<IMemento<JobDefinition>> mementos = new List<IMemento<JobDefinition>>();

            const string description = "reverse command order";

            // reverse all selected paths
            if (SelectedJobItems.All(x => x is PathViewModel))
            {
                foreach (var selectedPath in SelectedJobItems.ToList().OfType<PathViewModel>())
                {
                    // add paths memento
                    mementos.Add(CreateReverseCommandOrderMemento(selectedPath));
                    DoReverseCommandOrder(selectedPath);
                }
            }

            _mementoService.AddCompoundMemento(UndoRedoManager, mementos, description);

            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(false);

            _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
        }

        /// <summary>
        /// Reverses a path's commands, then rebuilds its MetafileCommands collection in the new
        /// order from the view models stored in JobItemHolderMap.
        /// </summary>
        private void DoReverseCommandOrder(PathViewModel pathViewModel)
        {
            var vectorGraphicaPath = pathViewModel.Item.VectorGraphicElement;
            // Uses the parent layer's PenNumber, else the holder element's PenNumber. Unlike
            // DoReverseLayerOrder, there is no fallback to 1 and no null check on Parent.
            var layerPenNumber = ((BaseJobItemViewModel<SelectedLayer>)pathViewModel.Parent).Item.VectorGraphicElement.PenNumber ?? ((BaseMarkableJobElement)pathViewModel.Parent.JobElementHolderViewModel.JobElementHolder.JobElement).PenNumber;
            var penNumber = vectorGraphicaPath.GetPenNumbers(new List<int> { layerPenNumber }).penNumber;

            // commands before reversing
            var cmdCountPre = vectorGraphicaPath.Commands.Count;

            // does all the commands reversal
            vectorGraphicaPath.ReverseOrder(penNumber, true);

            // commands after reversing
            var cmdCountPost = vectorGraphicaPath.Commands.Count;

            pathViewModel.MarkableVectorGraphic.IsDirty = true;

            // a set pen command added by the reversal needs its own view model
            pathViewModel.MetafileCommands.Clear();
            // A growth of exactly one command is treated as a newly added set-pen command. The
            // last SetPenMetafileCommand is registered as its view model, so the lookup loop below
            // can find it.
            if (cmdCountPost - cmdCountPre == 1)
            {
                // create new metafile command based on resolved command type
                var metafileCommandViewModel = _container.Resolve<MetafileCommandViewModel>();
                metafileCommandViewModel.Item = new SelectedMetafileCommand
                {
                    JobElementHolder = pathViewModel.Item.JobElementHolder,
                    VectorGraphicElement = vectorGraphicaPath.Commands.OfType<SetPenMetafileCommand>().Last()
                };
                metafileCommandViewModel.JobElementHolderViewModel = pathViewModel.JobElementHolderViewModel;
                metafileCommandViewModel.Parent = pathViewModel;
                // The new view model goes into the shared map that the lookup below reads.
                var added = _jobItemHolderService.JobItemHolderMap.TryAdd(metafileCommandViewModel.Item, metafileCommandViewModel);

                if (!added)
                    throw new ApplicationException($"Item {metafileCommandViewModel.Item} already exists in the tree.");
            }

            // Every command is looked up in the map by a freshly built SelectedMetafileCommand, so
            // a match depends on how the map compares these keys.
            foreach (var metafileCommand in vectorGraphicaPath.Commands)
            {
                var metafileCommandItem = new SelectedMetafileCommand
                {
                    JobElementHolder = pathViewModel.Item.JobElementHolder,
                    VectorGraphicElement = metafileCommand
                };
                var selectedMetafileCommand = metafileCommandItem;
                var metafileCommandViewModel = (MetafileCommandViewModel)_jobItemHolderService.JobItemHolderMap[selectedMetafileCommand];
                // Added in reversed order, so the tree shows the new sequence.
                pathViewModel.MetafileCommands.Add(metafileCommandViewModel);
            }
        }
    }
}
