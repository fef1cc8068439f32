/*
 * Keeps the job tree's selection in step in three places: the view models' IsSelected flags, the
 * job definition service's SelectedItems list of model items, and listeners reached through
 * delegates and the event aggregator. DoSelectItems starts from model items and finds their view
 * models in the holder map. OnJobSelectedItemsChanged starts from view models and rebuilds the
 * model list, turning a metafile command into one entry per point index. Both end in
 * DoPostSelectItems, which refreshes the selection properties, pen set and shown UI and publishes
 * the change. SelectNextPoint walks the tree one step forward or back and passes the result to
 * DoSelectItems.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using GongSolutions.Wpf.DragDrop;
using Prism.Events;
using Prism.Mvvm;

using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Plugin;
using OBNELIN.Marker.GUI.Renderer2D.Services;
using OBNELIN.Marker.JobElement;
using OBNELIN.Shared;

namespace OBNELIN.Marker.GUI.Renderer2D.Views;

public partial class
    JobDefinitionViewModel : BindableBase,
    IDragSource,
    IDropTarget
{
    /// <summary>
    /// Selects the given model items. Each holder map entry is matched against every selected item
    /// with TreeItemComparer, so the cost is map size times selection size. Matched view models are
    /// marked selected and revealed in the tree, and all others are cleared.
    /// </summary>
    public void DoSelectItems(ISet<BaseSelectedJobItem> selectedItems)
    {
        // SuppressSelectItem is a reentrancy guard: while it is set, nested calls to this method
        // or to DoPostSelectItems return at once, so the loop below finishes writing IsSelected
        // before any post-selection work runs.
        if (SuppressSelectItem)
            return;
        SuppressSelectItem = true;
        _jobDefinitionService.SelectedItems.Clear();
        _jobDefinitionService.SelectedItems.AddRange(selectedItems);
        // The map is walked rather than the selection, so every view model gets its flag
        // rewritten, including those being deselected.
        foreach (var pair in _jobItemHolderService.JobItemHolderMap)
        {
            var isSelected = false;
            foreach (var selectedItem in selectedItems)
            {
                if (!JobItemHolderService.TreeItemComparer.Equals(pair.Key, selectedItem)) continue;
                isSelected = true;
                // Reveals the matched item by expanding its ancestors; this is done only for
                // selected entries, so deselecting never collapses the tree.
                UpdateSelectedJobItem(pair.Key);
                break;
            }

            pair.Value.IsSelected = isSelected;
        }

        // Cleared before DoPostSelectItems, whose own guard would otherwise make that call do
        // nothing; an empty set passes false, which makes it select the root.
        SuppressSelectItem = false;
        DoPostSelectItems(selectedItems.Count > 0, false, false);
        SetSelectedItemsDelegate?.Invoke(false);
        // The last item in the set's enumeration order is looked up with the indexer, so it must
        // have an entry in the holder map; an empty set passes null instead.
        SetLastSelectedItemsDelegate?.Invoke(selectedItems.Count == 0
                                                 ? null
                                                 : _jobItemHolderService.JobItemHolderMap[selectedItems.Last()]);
    }

    /// <summary>
    /// Common tail of every selection change. Unless SuppressSelectItem is set, it refreshes
    /// HasTemplate and the selection properties bound by the view. It then either selects the root
    /// (nothing selected) or refreshes the selection's pen set, optionally updates the shown UI,
    /// and finally publishes the new cut/copy/paste state and a selection-changed event.
    /// </summary>
    private void DoPostSelectItems(bool hasSelectedItem, bool suppressShowUI, bool forceRefreshPenSet)
    {
        if (SuppressSelectItem)
            return;
        UpdateHasTemplate();
        RaisePropertyChanged(nameof(HasSingleSelection));
        RaisePropertyChanged(nameof(HasMultipleCommonSelection));
        RaisePropertyChanged(nameof(HasMultipleCommonLaserOnMetafileSelection));
        RaisePropertyChanged(nameof(HasRootSelection));
        RaisePropertyChanged(nameof(HasMultipleJobElementHolderSelection));
        RaisePropertyChanged(nameof(HasOnlyJobElementHolderSelection));
        RaisePropertyChanged(nameof(HasCommonResolvedPenSet));
        RaisePropertyChanged(nameof(GroupMenuItemVisibility));
        // With no selection the root becomes the selection instead; forceRefreshPenSet is passed
        // on in either branch.
        if (!hasSelectedItem)
            DoSelectRoot(forceRefreshPenSet);
        else
            RefreshJobElementPenSet(forceRefreshPenSet);
        // suppressShowUI skips only UpdateShownUI; the properties and events around it are still
        // raised.
        if (!suppressShowUI)
            UpdateShownUI();
        RaisePropertyChanged(nameof(CanPaste));
        // Publishes the three flags as one tuple, after CanPaste has been raised.
        _eventAggregator.GetEvent<JobItemCutCopyPasteChangedEvent>().Publish((CanCut, CanCopy, CanPaste));
        _eventAggregator.GetEvent<SelectedJobItemChangedEvent>().Publish();
    }

    /// <summary>
    /// Selects one view model, doing nothing if it is already a selected value of the holder map.
    /// </summary>
    public void SelectViewModel(BaseJobItemViewModel viewModel)
    {
        if (_jobItemHolderService.JobItemHolderMap.Values.Any(x => x == viewModel && x.IsSelected))
            return;
        // Replaces the whole selection with this single item, with -1 as its only point index,
        // workspaceChanged false and onlyUpdateSelection true.
        OnJobSelectedItemsChanged(
                                  new List<(BaseJobItemViewModel, HashSet<int>)>
                                      { (viewModel, new HashSet<int> { -1 }) }, false, false, false, true);
    }

    /// <summary>
    /// Re-applies the current SelectedJobItems through the public overload, giving each item the
    /// single point index -1 and workspaceChanged false. OnCurrentSharedPenSetRefreshing uses it to
    /// force a pen set refresh without changing what is selected.
    /// </summary>
    private void OnJobSelectedItemsChanged(bool suppressShowUI, bool forcePenSetRefresh,
                                           bool onlyUpdateSelection = true)
    {
        // ToList takes a snapshot before the overload clears the service list and rewrites
        // IsSelected, so those writes cannot change what is re-applied.
        OnJobSelectedItemsChanged(SelectedJobItems.Select(x => (x, new HashSet<int> { -1 })).ToList(), suppressShowUI,
                                  forcePenSetRefresh, false, onlyUpdateSelection);
    }

    /// <summary>
    /// Replaces the selection with the given view models. Each tuple pairs a view model with point
    /// indices, and the indices are used only for metafile commands.
    /// </summary>
    public void OnJobSelectedItemsChanged(IList<(BaseJobItemViewModel, HashSet<int>)> selectedJobItems,
                                             bool suppressShowUI, bool forcePenSetRefresh,
                                             bool workspaceChanged, 
                                             bool onlyUpdateSelection)
    {
        // The service list is rebuilt from scratch, so model items not in selectedJobItems drop
        // out.
        _jobDefinitionService.SelectedItems.Clear();
        var selectedCount = 0;
        // A view model is selected when any tuple holds it; this is a linear scan of the tuples
        // for each map entry.
        foreach (var jobItem in _jobItemHolderService.JobItemHolderMap.Values)
            jobItem.IsSelected = selectedJobItems.Any(x => x.Item1 == jobItem);

        foreach (var (item, pointIndices) in selectedJobItems)
        {
            // Counts tuples, not added model items, so a metafile command with an empty index set,
            // or a view model of an unlisted type, still counts as a selection.
            selectedCount++;
            // View models of types not listed here are marked selected above but add nothing to
            // the service list.
            switch (item)
            {
                case JobElementHolderViewModel jobElementHolderViewModel:
                    _jobDefinitionService.SelectedItems.Add(jobElementHolderViewModel.Item);
                    break;
                case LayerViewModel layerViewModel:
                    _jobDefinitionService.SelectedItems.Add(layerViewModel.Item);
                    break;
                case PathViewModel pathViewModel:
                    _jobDefinitionService.SelectedItems.Add(pathViewModel.Item);
                    break;
                case MetafileCommandViewModel
                {
                    Item: SelectedMetafileCommand selectedMetafileCommand
                }:
                {
                    // Each point index becomes its own SelectedMetafileCommand sharing the holder
                    // and element, so a command with indices {0, 3} adds two entries.
                    foreach (var pointIndex in pointIndices)
                    {
                        _jobDefinitionService.SelectedItems.Add(new SelectedMetafileCommand
                                                               {
                                                                   JobElementHolder =
                                                                       selectedMetafileCommand.JobElementHolder,
                                                                   VectorGraphicElement =
                                                                       selectedMetafileCommand.VectorGraphicElement,
                                                                   PointIndex = pointIndex
                                                               });
                    }

                    break;
                }
            }
        }

        // Runs only after the model list and IsSelected flags are final.
        DoPostSelectItems(selectedCount > 0, suppressShowUI, forcePenSetRefresh);
        SetSelectedItemsDelegate?.Invoke(workspaceChanged);
        // Asks the workspace to refresh, passing onlyUpdateSelection through as the second tuple
        // value.
        _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, onlyUpdateSelection));
    }

    /// <summary>
    /// Finds the type shared by all items, or null when the list is empty or the items differ. The
    /// first item's runtime type is the candidate, so the result depends on order: with a base-type
    /// item B and a derived-type item D, [B, D] gives B's type while [D, B] gives null.
    /// </summary>
    private Type GetListItemCommonType(IEnumerable<object> items, bool checkDeeper)
    {
        var itemList = items.ToList();
        if (!itemList.Any())
            return null;
        var itemType = itemList.First().GetType();
        // In deep mode, a first item derived from the open generic
        // BaseVectorGraphicElementViewModel<> widens the candidate to that open type, so view
        // models with different type arguments still share it. A single item outside it makes the
        // result null.
        if (checkDeeper &&
            itemType.InheritsFrom(typeof(BaseVectorGraphicElementViewModel<>)).Item1)
        {
            itemType = typeof(BaseVectorGraphicElementViewModel<>);
            return itemList.All(x => x.GetType().InheritsFrom(typeof(BaseVectorGraphicElementViewModel<>)).Item1)
                       ? itemType
                       : null;
        }

        return itemList.All(x => itemType.IsInstanceOfType(x)) ? itemType : null;
    }

    /// <summary>
    /// HasTemplate is true only for a single selected holder view model whose JobElement is set and
    /// for which the template manager reports a template; every other path falls through to false.
    /// The change is raised on both paths.
    /// </summary>
    private void UpdateHasTemplate()
    {
        if (HasSingleSelection)
            if (SelectedJobItems.First() is JobElementHolderViewModel jobElementHolderViewModel)
                if (jobElementHolderViewModel.JobElementHolder.JobElement != null)
                {
                    HasTemplate = _markerAPI.TemplateManager.HasJobElementTemplate(jobElementHolderViewModel
                                                                                       .JobElementHolder);
                    RaisePropertyChanged(nameof(HasTemplate));
                    return;
                }

        HasTemplate = false;
        RaisePropertyChanged(nameof(HasTemplate));
    }

    /// <summary>
    /// Moves the selection one step in a depth-first walk over holders, layers, paths, metafile
    /// commands and the points of each command; next chooses forward or back. The walk starts from
    /// the last of SelectedJobItems. When it finds nothing, as at either end of the workspace, the
    /// selection is left unchanged.
    /// </summary>
    private void SelectNextPoint(bool next = true)
    {
        var selectedJobItem = SelectedJobItems.LastOrDefault();
        BaseSelectedJobItem newSelectedJobItem = null;
        // offset is +1 or -1 and is passed to ModifyMetafileCommandPointIndex to step between a
        // command's points.
        var offset = next ? 1 : -1;
        // With nothing selected, the walk starts at the first job element going forward or the
        // last one going back; an empty job definition leaves the selection as it is.
        if (selectedJobItem == null)
        {
            if (JobDefinition.JobElements.Any())
            {
                var jobElement = next ? JobDefinition.JobElements.First() : JobDefinition.JobElements.Last();
                newSelectedJobItem = new SelectedJobElementHolder
                {
                    JobElementHolder      = jobElement,
                    VectorGraphicElement = jobElement
                };
            }
        }
        else
        {
            switch (selectedJobItem)
            {
                case JobElementHolderViewModel jobElementHolderViewModel:
                {
                    // Only markable persistent vector graphics have layers to descend into; other
                    // holders step straight to the neighbouring holder in workspace order.
                    if (jobElementHolderViewModel.JobElementHolder.JobElement is BaseMarkablePersistentVectorGraphic)
                    {
                        if (next)
                        {
                            // Going forward, a holder with layers steps into its first layer,
                            // otherwise to the next holder.
                            if (jobElementHolderViewModel.Layers.Any())
                                newSelectedJobItem = jobElementHolderViewModel.Layers.First().Item;
                            else
                                newSelectedJobItem = GetNextJobElementHolderViewModelInWorkspace(jobElementHolderViewModel)
                                    ?.Item;
                        }
                        else
                        {
                            // Going back, the walk moves to the deepest last item of the preceding
                            // holder; without a preceding holder nothing changes.
                            var previousViewModel = GetPreviousJobElementHolderViewModelInWorkspace(jobElementHolderViewModel);
                            if (previousViewModel == null)
                                return;
                            // The preceding holder itself is chosen when it is not markable or its
                            // engine has no layers; otherwise the walk descends through its layer
                            // view models.
                            if (previousViewModel.JobElementHolder.JobElement is not BaseMarkablePersistentVectorGraphic
                                    markableVectorGraphic || 
                                !markableVectorGraphic.VectorGraphicEngine.Layers.Any())
                                newSelectedJobItem = previousViewModel.Item;
                            else
                            {
                                // Each step takes the last child and stops at the deepest level
                                // that exists: a command, else a path, else a layer. If the view
                                // model has no layers, nothing is selected.
                                var lastLayer = previousViewModel
                                    .Layers
                                    .LastOrDefault();
                                var lastPath = lastLayer?
                                    .Paths
                                    .LastOrDefault();
                                var lastCommand = lastPath?
                                    .MetafileCommands
                                    .LastOrDefault();
                                if (lastCommand != null)
                                {
                                    // A null index makes ModifyMetafileCommandPointIndex return 0
                                    // when the command has points, and GetValueOrDefault turns a
                                    // null into 0 otherwise, so a command is entered at point 0
                                    // from either direction.
                                    newSelectedJobItem = new SelectedMetafileCommand
                                    {
                                        JobElementHolder      = lastCommand.Item.JobElementHolder,
                                        VectorGraphicElement = lastCommand.Item.VectorGraphicElement,
                                        PointIndex = ModifyMetafileCommandPointIndex(
                                            default, lastCommand.Item.VectorGraphicElement, ref offset)
                                                         .GetValueOrDefault()
                                    };
                                }
                                else if(lastPath != null)
                                    newSelectedJobItem = lastPath.Item;
                                else if(lastLayer != null)
                                    newSelectedJobItem = lastLayer.Item;
                            }
                        }
                    }
                    else
                    {
                        newSelectedJobItem = next
                                                 ? GetNextJobElementHolderViewModelInWorkspace(jobElementHolderViewModel)?.Item
                                                 : GetPreviousJobElementHolderViewModelInWorkspace(jobElementHolderViewModel)?.Item;
                    }

                    break;
                }
                // Forward from a layer goes to its first path, else the next layer, else the next
                // holder. The null-forgiving operator does not stop a null result, which leaves
                // the selection unchanged.
                case LayerViewModel layerViewModel:
                {
                    var layerViewModelCollection = layerViewModel.JobElementHolderViewModel.Layers;
                    var layerIndex               = layerViewModelCollection.IndexOf(layerViewModel);
                    if (next)
                    {
                        if (layerViewModel.Paths.Any())
                            newSelectedJobItem = layerViewModel.Paths.First().Item;
                        else
                            newSelectedJobItem = (layerIndex != layerViewModelCollection.Count - 1
                                                      ? layerViewModelCollection[layerIndex + 1].Item
                                                      : GetNextJobElementHolderViewModelInWorkspace(
                                                          layerViewModel.JobElementHolderViewModel)
                                                      ?.Item)!;
                    }
                    else
                    {
                        // Back from the first layer goes up to the owning holder, cast from
                        // Parent.
                        if (layerIndex == 0)
                        {
                            newSelectedJobItem = ((JobElementHolderViewModel)layerViewModel.Parent).Item;
                        }
                        else
                        {
                            // Back from a later layer goes to the previous layer's last command at
                            // point 0, or its last path, or the layer itself when it has no paths.
                            var previousLayer = layerViewModelCollection[layerIndex - 1];
                            var lastPath = previousLayer
                                .Paths
                                .LastOrDefault();
                            var lastCommand = lastPath?
                                .MetafileCommands
                                .LastOrDefault();
                            if (lastCommand != null)
                            {
                                newSelectedJobItem = new SelectedMetafileCommand
                                {
                                    JobElementHolder = lastCommand.Item.JobElementHolder,
                                    VectorGraphicElement = lastCommand.Item.VectorGraphicElement,
                                    PointIndex = ModifyMetafileCommandPointIndex(
                                        default, lastCommand.Item.VectorGraphicElement, ref offset)
                                                     .GetValueOrDefault()
                                };
                            }
                            else
                                newSelectedJobItem = (BaseSelectedJobItem)lastPath?.Item ?? previousLayer.Item;
                        }
                    }

                    break;
                }
                // Neighbours are located with IndexOf on snapshots of the sibling paths and
                // layers.
                case PathViewModel pathViewModel:
                {
                    var layerViewModel              = (LayerViewModel)pathViewModel.Parent;
                    var layerViewModelCollection = layerViewModel.JobElementHolderViewModel.Layers;
                    var layerIndex               = layerViewModelCollection.IndexOf(layerViewModel);
                    var pathViewModelCollection  = layerViewModel.Paths.ToList();
                    var pathIndex                = pathViewModelCollection.IndexOf(pathViewModel);
                    if (next)
                    {
                        // Forward from a path enters its first command at point 0 directly,
                        // without checking that command's PointCount.
                        if (pathViewModel.MetafileCommands.Any())
                        {
                            var metafileCommandViewModel = pathViewModel.MetafileCommands.First();
                            newSelectedJobItem = new SelectedMetafileCommand
                            {
                                JobElementHolder = metafileCommandViewModel.Item.JobElementHolder,
                                VectorGraphicElement = metafileCommandViewModel.Item.VectorGraphicElement,
                                PointIndex = 0
                            };
                        }
                        else
                        {
                            // From a path with no commands, forward goes to the next path, or past
                            // the last path to the next layer, or past the last layer to the next
                            // holder.
                            if (pathIndex == pathViewModelCollection.Count - 1)
                                newSelectedJobItem = (layerIndex != layerViewModelCollection.Count - 1
                                                          ? layerViewModelCollection[layerIndex + 1].Item
                                                          : GetNextJobElementHolderViewModelInWorkspace(
                                                                pathViewModel.JobElementHolderViewModel)?.Item)!;
                            else
                                newSelectedJobItem = pathViewModelCollection[pathIndex + 1].Item;
                        }
                    }
                    else
                    {
                        // Back from the first path goes to its layer; otherwise to the previous
                        // path's last command at point 0, or to the previous path when it has no
                        // commands.
                        if (pathIndex == 0)
                            newSelectedJobItem = layerViewModel.Item;
                        else
                        {
                            var previousPath = pathViewModelCollection[pathIndex - 1];
                            var lastCommand = previousPath
                                .MetafileCommands
                                .LastOrDefault();
                            if (lastCommand != null)
                            {
                                newSelectedJobItem = new SelectedMetafileCommand
                                {
                                    JobElementHolder = lastCommand.Item.JobElementHolder,
                                    VectorGraphicElement = lastCommand.Item.VectorGraphicElement,
                                    PointIndex = ModifyMetafileCommandPointIndex(
                                        default, lastCommand.Item.VectorGraphicElement, ref offset)
                                                     .GetValueOrDefault()
                                };
                            }
                            else
                                newSelectedJobItem = previousPath.Item;
                        }
                    }

                    break;
                }
                // Matches only a command whose Parent is a path and whose Item is a
                // SelectedMetafileCommand; the path's Parent is then cast to LayerViewModel.
                case MetafileCommandViewModel
                {
                    Parent: PathViewModel pathViewModel,
                    Item: SelectedMetafileCommand selectedMetafileCommand
                } metafileCommandViewModel:
                {
                    var pathViewModelCollection  = ((LayerViewModel)pathViewModel.Parent).Paths.ToList();
                    var pathIndex                = pathViewModelCollection.IndexOf(pathViewModel);
                    var layerViewModel              = (LayerViewModel)pathViewModel.Parent;
                    var layerViewModelCollection = layerViewModel.JobElementHolderViewModel.Layers;
                    var layerIndex               = layerViewModelCollection.IndexOf(layerViewModel);
                    var metafileCommandViewModelCollection = pathViewModel.MetafileCommands.ToList();
                    var metafileCommandIndex               = metafileCommandViewModelCollection.IndexOf(metafileCommandViewModel);
                    // The current point comes from the last entry of the service list, which must
                    // be a SelectedMetafileCommand. Example: after SelectViewModel the index is
                    // -1, so +1 gives 0 and lands on the first point, while -1 gives -2 and leaves
                    // the command.
                    var currentMetafileCommandIndex =
                        ((SelectedMetafileCommand)_jobDefinitionService.SelectedItems.Last()).PointIndex;
                    var nextMetafileCommandIndex = ModifyMetafileCommandPointIndex(currentMetafileCommandIndex,
                                                   selectedMetafileCommand.VectorGraphicElement,
                                                   ref offset);
                    // The walk stays on the same command while the stepped index is within its
                    // PointCount. Only when it leaves that range does the walk move to a sibling
                    // command, path, layer or holder.
                    if (nextMetafileCommandIndex != null)
                        newSelectedJobItem = new SelectedMetafileCommand
                        {
                            JobElementHolder = selectedMetafileCommand.JobElementHolder,
                            VectorGraphicElement = selectedMetafileCommand.VectorGraphicElement,
                            PointIndex = nextMetafileCommandIndex.Value
                        };
                    else
                    {
                        // Forward past the last point goes to the next command at point 0, or,
                        // from the last command, to the next path, layer or holder in that order.
                        // Back from the first point goes to the previous command at point 0 or,
                        // from the first command, to the path.
                        if (next)
                        {
                            if (metafileCommandIndex == metafileCommandViewModelCollection.Count - 1)
                            {
                                if (pathIndex == pathViewModelCollection.Count - 1)
                                    newSelectedJobItem =
                                        (layerIndex != layerViewModelCollection.Count - 1
                                             ? layerViewModelCollection[layerIndex + 1].Item
                                             : GetNextJobElementHolderViewModelInWorkspace(metafileCommandViewModel
                                                       .JobElementHolderViewModel)?.Item)!;
                                else
                                    newSelectedJobItem = pathViewModelCollection[pathIndex + 1].Item;
                            }
                            else
                            {
                                var nextMetafileCommand = metafileCommandViewModelCollection[metafileCommandIndex + 1];
                                newSelectedJobItem = new SelectedMetafileCommand
                                {
                                    JobElementHolder =
                                        nextMetafileCommand.Item.JobElementHolder,
                                    VectorGraphicElement= 
                                        nextMetafileCommand.Item.VectorGraphicElement,
                                    PointIndex = ModifyMetafileCommandPointIndex(
                                        default(int?), nextMetafileCommand.Item.VectorGraphicElement, ref offset)
                                                     .GetValueOrDefault()
                                };
                            }
                        }
                        else
                        {
                            if (metafileCommandIndex == 0)
                                newSelectedJobItem = pathViewModel.Item;
                            else
                            {
                                var previousMetafileCommand = metafileCommandViewModelCollection[metafileCommandIndex - 1];
                                newSelectedJobItem = new SelectedMetafileCommand
                                {
                                    JobElementHolder =
                                        previousMetafileCommand.Item.JobElementHolder,
                                    VectorGraphicElement = 
                                        previousMetafileCommand.Item.VectorGraphicElement,
                                    PointIndex = ModifyMetafileCommandPointIndex(
                                        default(int?), previousMetafileCommand.Item.VectorGraphicElement,
                                        ref offset).GetValueOrDefault()
                                };
                            }
                        }
                    }

                    break;
                }
            }
        }

        // A null result, reached at either end of the workspace or when a tree level is empty,
        // leaves the selection unchanged.
        if (newSelectedJobItem == null)
            return;
        // The result goes through DoSelectItems, which also reveals it in the tree; the workspace
        // refresh afterwards passes true for onlyUpdateSelection.
        DoSelectItems(new HashSet<BaseSelectedJobItem> { newSelectedJobItem });
        _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, true));

        // Maps a point index to the neighbouring one inside the element's command range, or null
        // when it leaves the range. A null input always yields 0, whatever the offset, so entering
        // a command from either side starts at point 0. Example: 5 points, index 4, offset +1
        // gives 5, which is out of range, so the result is null; index 2, offset -1 gives 1. The
        // offset is passed by ref but is never changed here.
        int? ModifyMetafileCommandPointIndex(
            int?                   pointIndex, BaseMetafileCommand metafileCommand,
            ref                    int offset)
        {
            var newPointIndex = pointIndex == null ? 0 : pointIndex.Value + offset;
            if (newPointIndex >= 0 &&
                newPointIndex < metafileCommand.PointCount)
                return newPointIndex;

            return null;
        }
    }

    /// <summary>
    /// Expands the tree down to the view model of a newly selected item, so it can be seen.
    /// </summary>
    private void UpdateSelectedJobItem(BaseSelectedJobItem selectedJobItem)
    {
        // Items without a view model in the holder map are skipped.
        if (!_jobItemHolderService.JobItemHolderMap.TryGetValue(selectedJobItem, out var viewModel))
            return;
        // For a holder only its ancestors are expanded, so the holder keeps its own expanded
        // state.
        if (viewModel is JobElementHolderViewModel jobElementHolderViewModel)
            for (var parent = jobElementHolderViewModel.Parent; parent != null; parent = parent.Parent)
                parent.IsExpanded = true;
        else
        {
            // Layers, paths and commands first call Show on themselves; then the owning holder and
            // all its ancestors are expanded, so the item's branch is open.
            switch (viewModel)
            {
                case LayerViewModel layerViewModel: layerViewModel.Show(); break;
                case PathViewModel pathViewModel: pathViewModel.Show(); break;
                case MetafileCommandViewModel metafileCommandViewModel: metafileCommandViewModel.Show(); break;
            }
            for (var parent = viewModel.JobElementHolderViewModel; parent != null; parent = parent.Parent)
                parent.IsExpanded = true;
        }
    }

    /// <summary>
    /// The holders in the order the workspace runs them: each holder, then the holders inside it.
    /// </summary>
    private IEnumerable<JobElementHolderViewModel> GetJobElementHolderViewModelsInWorkspace()
    {
        // Flattens depth-first in pre-order and lazily: holders A (with children A1, A2) and B
        // give A, A1, A2, B. The sequence is rebuilt on every call, and recursion depth follows
        // nesting depth.
        IEnumerable<JobElementHolderViewModel> Flatten(IEnumerable<JobElementHolderViewModel> viewModels)
            => viewModels.SelectMany(x => new[] { x }.Concat(Flatten(x.ChildJobElementHolderViewModels)));
        return Flatten(JobElementHolderViewModels);
    }

    /// <summary>
    /// Returns the holder after the given one in that order, or null when it is last. When it is
    /// absent, SkipWhile consumes everything, which also gives null.
    /// </summary>
    private JobElementHolderViewModel GetNextJobElementHolderViewModelInWorkspace(JobElementHolderViewModel jobElementHolderViewModel)
        => GetJobElementHolderViewModelsInWorkspace().SkipWhile(x => x != jobElementHolderViewModel).Skip(1).FirstOrDefault();

    /// <summary>
    /// Returns the holder before the given one, or null when it is first. When the given holder is
    /// absent, TakeWhile keeps every holder and the last one in the workspace is returned.
    /// </summary>
    private JobElementHolderViewModel GetPreviousJobElementHolderViewModelInWorkspace(JobElementHolderViewModel jobElementHolderViewModel)
        => GetJobElementHolderViewModelsInWorkspace().TakeWhile(x => x != jobElementHolderViewModel).LastOrDefault();

    /// <summary>
    /// Re-applies the current selection so the pen set is recomputed with a forced refresh. A
    /// selected root goes through DoSelectRoot; otherwise the selected view models are re-applied
    /// with the UI shown and onlyUpdateSelection true.
    /// </summary>
    private void OnCurrentSharedPenSetRefreshing()
    {
        if (IsRootSelected)
            DoSelectRoot(true);
        else
            OnJobSelectedItemsChanged(false, true, true);
    }
}
