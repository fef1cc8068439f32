/*
 * Builds undo mementos for property, filling and ordering changes and holds recursive helpers for
 * lock, visibility and pen highlighting across the job tree. Each memento is resolved from the
 * Unity container and given the affected item, a Callback and a Description. The callbacks find
 * the matching view model in the job item holder map, refresh its labels or commands, call
 * UpdateShownUI and sometimes publish RefreshWorkspaceEvent. Other helpers give job elements fresh
 * IDs, create default job elements by type, and compute indexes for stepping between holders or
 * through a metafile command's points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GongSolutions.Wpf.DragDrop;
using Prism.Events;
using Prism.Mvvm;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Plugin.Mementos;
using OBNELIN.Marker.GUI.Renderer2D.Mementos;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using OBNELIN.Shared;
using Unity;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
    public partial class JobDefinitionViewModel : BindableBase, IDragSource, IDropTarget
    {
        #region Creation of Mementos

        /// <summary>
        /// The callback does not capture the view model. It finds it by comparing map keys with
        /// memento.JobItem when it runs, and First throws if no entry matches. It refreshes the
        /// short label for every element, but rebuilds commands only for persistent vector
        /// graphics, then refreshes the shown UI.
        /// </summary>
        private JobElementPropertyMemento CreateJobElementPropertyMemento(
            SelectedJobElementHolder selectedJobElementHolder)
        {
            var memento = _container.Resolve<JobElementPropertyMemento>();
            memento.JobItem = selectedJobElementHolder;
            memento.Callback = () =>
            {
                var selectedJobElementHolderViewModel = _jobItemHolderService.JobItemHolderMap
                    .First(x => x.Key == memento.JobItem).Value as JobElementHolderViewModel;
                selectedJobElementHolderViewModel!.RefreshShortLabel();
                if (memento.JobItem.VectorGraphicElement.JobElement is BaseMarkablePersistentVectorGraphic)
                {
                    selectedJobElementHolderViewModel.RefreshCommands();
                }

                UpdateShownUI();
            };
            memento.Description = selectedJobElementHolder.JobElementHolder.JobElement.PluginMetadata.ShortLabel +
                                  " property change";

            return memento;
        }

        /// <summary>
        /// Layers have no label refresh here. The callback only refreshes the shown UI and
        /// publishes RefreshWorkspaceEvent with (false, false).
        /// </summary>
        private LayerPropertyMemento CreateLayerPropertyMemento(SelectedLayer selectedLayer)
        {
            var memento = _container.Resolve<LayerPropertyMemento>();
            memento.JobItem = selectedLayer;
            memento.Callback = () =>
            {
                UpdateShownUI();

                _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
            };
            memento.Description = "layer property change";

            return memento;
        }

        /// <summary>
        /// includeMetafileCommands is stored on the memento, and both the callback and the
        /// Description read it from there. The callback refreshes the parent layer's labels, the
        /// shown UI and the workspace, and rebuilds the path's commands only when that flag is set.
        /// </summary>
        private PathPropertyMemento CreatePathPropertyMemento(SelectedPath selectedPath,
            bool includeMetafileCommands)
        {
            var memento = _container.Resolve<PathPropertyMemento>();
            memento.IncludeMetafileCommands = includeMetafileCommands;
            memento.JobItem = selectedPath;
            memento.Callback = () =>
            {
                var pathViewModel = _jobItemHolderService.JobItemHolderMap
                    .First(jobItem => jobItem.Key == memento.JobItem).Value as PathViewModel;
                var layerViewModel = pathViewModel!.Parent as LayerViewModel;
                layerViewModel!.RefreshLabels();

                UpdateShownUI();

                _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
                
                if (memento.IncludeMetafileCommands)
                    pathViewModel.RefreshCommands();
            };
            memento.Description = memento.IncludeMetafileCommands ? "path commands change" : "path property change";

            return memento;
        }

        /// <summary>
        /// The callback refreshes labels from the bottom up: first the command's own label from
        /// DoGetLabel, then its parent path's label, then the grandparent layer's labels. After
        /// that it refreshes the UI and publishes the workspace event.
        /// </summary>
        private MetafileCommandPropertyMemento CreateMetafileCommandPropertyMemento(
            SelectedMetafileCommand selectedMetafileCommand)
        {
            var memento = _container.Resolve<MetafileCommandPropertyMemento>();
            memento.JobItem = selectedMetafileCommand;
            memento.Callback = () =>
            {
                var metafileCommandViewModel = _jobItemHolderService.JobItemHolderMap
                    .First(jobItem => jobItem.Key == memento.JobItem).Value as MetafileCommandViewModel;
                metafileCommandViewModel!.Label = metafileCommandViewModel.DoGetLabel();
                var pathViewModel = metafileCommandViewModel.Parent as PathViewModel;
                pathViewModel!.RefreshLabel();
                var layerViewModel = pathViewModel.Parent as LayerViewModel;
                layerViewModel!.RefreshLabels();

                UpdateShownUI();

                _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
            };
            memento.Description = selectedMetafileCommand.VectorGraphicElement.Label + " property change";

            return memento;
        }

        /// <summary>
        /// Stores the path's vector graphic element rather than the selected item. The callback
        /// matches any map key that is a SelectedPath holding that same element. It marks the
        /// markable graphic dirty before calling DoReverseCommandOrder.
        /// </summary>
        private ReverseCommandOrderMemento CreateReverseCommandOrderMemento(PathViewModel pathViewModel)
        {
            var memento = _container.Resolve<ReverseCommandOrderMemento>();
            memento.Path = pathViewModel.Item.VectorGraphicElement;
            memento.Callback = () =>
            {
                var vm = _jobItemHolderService.JobItemHolderMap
                    .First(jobItem => jobItem.Key is SelectedPath path &&
                                      path.VectorGraphicElement == memento.Path).Value as PathViewModel;
                var markable = vm!.MarkableVectorGraphic;
                markable.IsDirty = true;
                DoReverseCommandOrder(vm);
            };
            memento.Description = "reverse command orders";

            return memento;
        }

        /// <summary>
        /// Same pattern as the path version, but it matches on a SelectedLayer key whose vector
        /// graphic element equals memento.Path, then runs DoReverseLayerOrder on the found layer
        /// view model.
        /// </summary>
        private ReversePathOrderMemento CreateReversePathOrderMemento(LayerViewModel layerViewModel)
        {
            var memento = _container.Resolve<ReversePathOrderMemento>();
            memento.Path = layerViewModel.Item.VectorGraphicElement;
            memento.Callback = () =>
            {
                var vm = _jobItemHolderService.JobItemHolderMap
                    .First(jobItem => jobItem.Key is SelectedLayer path &&
                                      path.VectorGraphicElement == memento.Path).Value as LayerViewModel;
                var markable = vm!.MarkableVectorGraphic;
                markable.IsDirty = true;
                DoReverseLayerOrder(vm);
            };
            memento.Description = "reverse command orders";

            return memento;
        }

        /// <summary>
        /// Path is the job element's VectorGraphicEngine, or null when the element is not a
        /// BaseMarkableVectorGraphic. The callback matches holders by comparing that engine, then
        /// casts the element to BaseMarkableJobElement to set IsDirty before reversing.
        /// </summary>
        private ReverseLayerOrderMemento CreateReverseLayerOrderMemento(JobElementHolderViewModel jobElementHolderViewModel)
        {
            var memento = _container.Resolve<ReverseLayerOrderMemento>();
            memento.Path = (jobElementHolderViewModel.JobElementHolder.JobElement as BaseMarkableVectorGraphic)?.VectorGraphicEngine;
            memento.Callback = () =>
            {
                var vm = _jobItemHolderService.JobItemHolderMap
                    .First(jobItem => jobItem.Key is SelectedJobElementHolder jobElementHolder &&
                                      (jobElementHolder.VectorGraphicElement.JobElement as BaseMarkableVectorGraphic)?.VectorGraphicEngine == memento.Path).Value as JobElementHolderViewModel;
                var markable = vm!.JobElementHolder.JobElement as BaseMarkableJobElement;
                markable!.IsDirty = true;
                DoReverseVectorGraphicOrder(vm);
            };
            memento.Description = "reverse command orders";

            return memento;
        }

        /// <summary>
        /// Filling mementos need no view model lookup. The callback is just UpdateShownUI passed as
        /// a method group, and the same holds for the layer and path filling factories below.
        /// </summary>
        private JobElementFillingMemento CreateJobElementFillingMemento(
            SelectedJobElementHolder selectedJobElementHolder)
        {
            var memento = _container.Resolve<JobElementFillingMemento>();
            memento.JobItem = selectedJobElementHolder;
            memento.Callback = UpdateShownUI;
            memento.Description = selectedJobElementHolder.JobElementHolder.JobElement.PluginMetadata.ShortLabel +
                                  " filling change";

            return memento;
        }

        private LayerFillingMemento CreateLayerFillingMemento(SelectedLayer selectedLayer)
        {
            var memento = _container.Resolve<LayerFillingMemento>();
            memento.JobItem = selectedLayer;
            memento.Callback = UpdateShownUI;
            memento.Description = "layer filling change";
            return memento;
        }

        private PathFillingMemento CreatePathFillingMemento(SelectedPath selectedPath)
        {
            var memento = _container.Resolve<PathFillingMemento>();
            memento.JobItem = selectedPath;
            memento.Callback = UpdateShownUI;
            memento.Description = "path filling change";
            return memento;
        }

        #endregion

        #region jobElementHolder spliting

        /// <summary>
        /// Gives the holder's element and every descendant's element, depth first, a new Guid, so
        /// no element in the subtree keeps its previous JobElementID.
        /// </summary>
        internal static void RenewJobElementID(JobElementHolder jobElementHolder)
        {
            jobElementHolder.JobElement.JobElementID = Guid.NewGuid();
            foreach (var holder in jobElementHolder.Children)
            {
                RenewJobElementID(holder);
            }
        }

        /// <summary>
        /// Delegates to the JobElementManager. The cast throws if the created object is not a
        /// BaseMarkableJobElement.
        /// </summary>
        private  BaseMarkableJobElement CreateDefaultNewInstanceFromeType(
            Type splitType)
        {
            return (BaseMarkableJobElement)_markerAPI.JobElementManager.Create(splitType)!;
        }

        #endregion

        #region Modification algorithms

        /// <summary>
        /// Only doLock is read, and the text member is ignored. The tuple is passed by ref through
        /// the recursion, so the holder and all its descendant holder view models get the same
        /// IsLocked value.
        /// </summary>
        private static void DisableEnableAllChildren(JobElementHolderViewModel vm, ref (bool doLock, string text) a)
        {
            vm.IsLocked = a.doLock;
            foreach (var childVM in vm.ChildJobElementHolderViewModels)
            {
                DisableEnableAllChildren(childVM, ref a);
            }
        }

        /// <summary>
        /// Applies a.view as IsVisible to this holder view model and, recursively, to all its child
        /// holder view models. The text member is not read.
        /// </summary>
        private static void MakeVisibleInvisibleAllChildren(JobElementHolderViewModel vm,
            ref (bool view, string text) a)
        {
            vm.IsVisible = a.view;
            foreach (var childVM in vm.ChildJobElementHolderViewModels)
            {
                MakeVisibleInvisibleAllChildren(childVM, ref a);
            }
        }

        /// <summary>
        /// Walks the tree and sets IsHighlighted on each visited view model. Children are visited
        /// before their parent's own flag is set. Flow elements descend into child holders,
        /// persistent vector graphics into layers, layers into paths and paths into metafile
        /// commands. Other elements are not descended. The ref tuple carries the selected pen set,
        /// its pen numbers, and for each pen the holder that defines it.
        /// </summary>
        private static void FindPensInUse(IEnumerable<BaseSelectableViewModel> selectableViewModels,
            ref (object penSet, ISet<int> penNumbers, Dictionary<int, JobElementHolder> ancestorPenSetMap) a)
        {
            foreach (var vm in selectableViewModels)
            {
                switch (vm)
                {
                    case JobElementHolderViewModel jobElementHolderViewModel:
                    {
                        if (jobElementHolderViewModel!.JobElementHolder.JobElement is BaseFlowJobElement)
                        {
                            FindPensInUse(jobElementHolderViewModel.ChildJobElementHolderViewModels, ref a);
                        }
                        else
                        {
                            if (jobElementHolderViewModel.JobElementHolder.JobElement is BaseMarkablePersistentVectorGraphic)
                            {
                                FindPensInUse(
                                    jobElementHolderViewModel.Layers.Cast<BaseSelectableViewModel>().ToList(),
                                    ref a);
                            }
                        }

                        break;
                    }
                    case LayerViewModel layerViewModel:
                        FindPensInUse(layerViewModel.Paths.Cast<BaseSelectableViewModel>().ToList(), ref a);
                        break;
                    case PathViewModel pathViewModel:
                        FindPensInUse(pathViewModel.MetafileCommands.Cast<BaseSelectableViewModel>().ToList(), ref a);
                        break;
                }

                // With no pen set selected, every visited view model has its highlight cleared to
                // null rather than false.
                if (a.penSet == null)
                {
                    vm.IsHighlighted = null;
                    continue;
                }

                // When a pen set is given, view models that are not BaseJobItemViewModel keep
                // whatever IsHighlighted value they had.
                if (vm is not BaseJobItemViewModel jobItemViewModel) continue;

                // Pens used for display and pens used for marking are merged into one set before
                // being compared with the selected pen numbers.
                var (penNumbersWithDisplayFlag, penNumbersWithUseFlag) = jobItemViewModel.FindPensInUse();
                var allPenNumbers = new HashSet<int>();
                allPenNumbers.AddRange(penNumbersWithDisplayFlag);
                allPenNumbers.AddRange(penNumbersWithUseFlag);

                #region PenSet fixed

                // does this VM has a pen that is contained in the given set?
                allPenNumbers.IntersectWith(a.penNumbers);

                if (!allPenNumbers.Any())
                {
                    vm.IsHighlighted = false;
                    continue;
                }

                // For example, suppose the selected pens are {1, 3} and the item uses {2, 3},
                // leaving {3}. The lookup climbs from holder H, whose pen 3 is all default, to
                // parent P, whose pen 3 is set. The item is highlighted only if
                // ancestorPenSetMap[3] is P.
                bool jobItemViewModelHasPen = false;
                foreach (var penNumber in allPenNumbers)
                {
                    var ancestorPenSet = jobItemViewModel.JobElementHolderViewModel.JobElementHolder;

                    // The comparison with true stops the climb both at the first holder whose
                    // setting for this pen is not all default and when the parent chain runs out
                    // (null).
                    while (ancestorPenSet?.MarkableConfiguration.MarkerProfile.PenSet[penNumber].IsAllDefault() == true)
                    {
                        ancestorPenSet = ancestorPenSet.Parent;
                    }

                    #region Flow

                    /*
                     * In flows this does not work if the path does not have a setting for the pen
                     * since the setting of the flow wont be updated to show that it includes
                     * some paths that use the pen. The following code catches this special situation and
                     * highlights the path (or layer...) even if the pen could not be found in the list of
                     * pen informations of the job element.
                     */
                    if (ancestorPenSet == null && !a.ancestorPenSetMap.ContainsKey(penNumber) &&
                        jobItemViewModel.JobElementHolderViewModel.JobElementHolder.JobElement is not BaseFlowJobElement)
                    {
                        vm.IsHighlighted = true;
                        jobItemViewModelHasPen = true;
                        break;
                    }

                    #endregion

                    // is this VM affected by the provided pen of the pen set?
                    if (ancestorPenSet == null || !a.ancestorPenSetMap.ContainsKey(penNumber) ||
                        ancestorPenSet != a.ancestorPenSetMap[penNumber]) continue;

                    #region Highlight color setting

                    // Highlighting on the first matching pen is enough, so the loop stops early.
                    vm.IsHighlighted = true;
                    jobItemViewModelHasPen = true;
                    break;

                    #endregion
                }

                // Skipping here keeps the true value set above from being overwritten by the false
                // below.
                if (jobItemViewModelHasPen)
                {
                    continue;
                }

                #endregion

                // Reached when the item shares a selected pen number but no ancestor lookup
                // matches the holder recorded for that pen.
                vm.IsHighlighted = false;
            }
        }

        /// <summary>
        /// Only layer, path and metafile command view models are shown. Any other view model type
        /// found in the map is left unchanged.
        /// </summary>
        private void ShowJobElementViewModel(BaseSelectedJobItem jobItem)
        {
            var viewModel = _jobItemHolderService.JobItemHolderMap[jobItem];
            switch (viewModel)
            {
                case LayerViewModel layerViewModel:
                    layerViewModel.Show();
                    break;
                case PathViewModel pathViewModel:
                    pathViewModel.Show();
                    break;
                case MetafileCommandViewModel metafileCommandViewModel:
                    metafileCommandViewModel.Show();
                    break;
            }
        }

        /// <summary>
        /// a.next is not read here, only a.offset. For example, at index 2 an offset of -1 gives
        /// index 1, while at index 0 the same offset gives -1 and so returns null.
        /// </summary>
        private JobElementHolderViewModel? FindJobElementHolderViewModel(JobElementHolderViewModel jobElementHolderViewModel,
            ref (bool next, int offset) a)
        {
            var index = JobElementHolderViewModels.IndexOf(jobElementHolderViewModel);
            var nextIndex = index + a.offset;

            if (nextIndex < JobElementHolderViewModels.Count &&
                nextIndex >= 0)
                return JobElementHolderViewModels[nextIndex];

            return null;
        }

        /// <summary>
        /// Without a current index, the starting index comes from the command type. Otherwise the
        /// index moves by offset and is kept only for polylines and only within [0, PointCount).
        /// For example, with 4 points, index 3 plus 1 gives 4 and returns null.
        /// </summary>
        private int? FindMetafileCommandIndex(int? currentIndex, BaseMetafileCommand command,
            ref (bool next, int offset) a)
        {
            if (!currentIndex.HasValue) return FindMetafileCommandIndex(command, ref a);

            currentIndex += a.offset;
            if (command is PolyLineMetafileCommand && currentIndex < command.PointCount &&
                currentIndex >= 0)
                return currentIndex;

            return null;
        }

        /// <summary>
        /// Maps each command type to its starting index. For polylines the direction decides:
        /// forward starts at point 0, backward at the last point, so a polyline with PointCount 5
        /// starts at 4. Command types not listed start at 0.
        /// </summary>
        private int FindMetafileCommandIndex(BaseMetafileCommand command, ref (bool next, int offset) a)
        {
            return command switch
            {
                SetPenMetafileCommand => -1,
                QuadraticCurveToMetafileCommand or ArcToMetafileCommand or EllipseToMetafileCommand => 1,
                CubicCurveToMetafileCommand => 2,
                PolyLineMetafileCommand polyLineMetafileCommand => a.next
                    ? 0
                    : polyLineMetafileCommand.PointCount - 1,
                _ => 0
            };
        }

        #endregion
    }
}
