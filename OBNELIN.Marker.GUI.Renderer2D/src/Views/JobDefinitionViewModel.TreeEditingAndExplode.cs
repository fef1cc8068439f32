/*
 * Keeps the editing tree of job element holders, layers, paths and metafile commands in step with
 * the vector graphic model underneath it. It also turns a flow job element into the separate
 * elements it would produce, and answers requests from external plugins with JSON. Moves add undo
 * mementos to a list the caller supplies, and explode hands each element's list to the memento
 * service as one compound step. View models are found through the shared
 * `_jobItemHolderService.JobItemHolderMap`, keyed by selection items, so inserts must register
 * there and lookups rebuild the same kind of key. Explode runs the active job once through a quick
 * executor and clones each child as its processing stage finishes.
 */
using GlmSharp;
using GongSolutions.Wpf.DragDrop;
using Newtonsoft.Json;
using Prism.Events;
using Prism.Mvvm;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Events;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Plugin.Services;
using OBNELIN.Marker.GUI.Plugin.Views;
using OBNELIN.Marker.GUI.Renderer2D.Services;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.Job.Executor;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Marker.UndoRedo;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using SharpVectors.Converters;
using SharpVectors.Renderers.Wpf;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Unity;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
    public partial class JobDefinitionViewModel : BindableBase, IDragSource, IDropTarget
    {
        #region Path

        /// <summary>
        /// Disposes the path view model, removes the path at the same index from the layer's vector
        /// graphic, then from the view collection. View and model indices must therefore agree
        /// before the call.
        /// </summary>
        private void DoDeletePath(LayerViewModel parentLayerViewModel, int index)
        {
            parentLayerViewModel.Paths[index].Dispose();
#pragma warning disable CS8597 // Thrown value may be null.
            parentLayerViewModel.Item.VectorGraphicElement!.RemovePath(index);
#pragma warning restore CS8597 // Thrown value may be null.
            parentLayerViewModel.Paths.RemoveAt(index);
            // Later paths shift down by one, so the layer renumbers its path labels.
            parentLayerViewModel.RefreshLabels();
        }

        /// <summary>
        /// Moves within one layer reorder in place and record one move memento. Moves across layers
        /// become a delete and an insert, recorded as two add mementos: false for the source
        /// position and true for the target position.
        /// </summary>
        private void DoMovePath(LayerViewModel sourceParentLayerViewModel, int sourceIndex,
            LayerViewModel targetParentLayerViewModel, int targetIndex, IList<IMemento<JobDefinition>> mementos)
        {
            PathViewModel movedPathViewModel = sourceParentLayerViewModel.Paths[sourceIndex];

            if (sourceParentLayerViewModel != targetParentLayerViewModel)
            {
                // Recorded before `DoDeletePath` disposes the source view model, while it still
                // sits at `sourceIndex`.
                mementos.Add(CreateAddPathMemento(movedPathViewModel, sourceIndex, false));

#pragma warning disable CS8597 // Thrown value may be null.
                // The model path is kept before the delete so the same object can be reinserted
                // into the target layer. `DoInsertPath` returns the new view model for it.
                VectorGraphicPath vectorGraphicPath = movedPathViewModel.Item.VectorGraphicElement!;

                DoDeletePath(sourceParentLayerViewModel, sourceIndex);
                PathViewModel insertedPathViewModel = DoInsertPath(targetParentLayerViewModel, targetIndex, vectorGraphicPath);
#pragma warning restore CS8597 // Thrown value may be null.

                mementos.Add(CreateAddPathMemento(insertedPathViewModel, targetIndex, true));
            }
            else
            {
                mementos.Add(CreateMovePathMemento(movedPathViewModel, sourceIndex, targetIndex));

#pragma warning disable CS8597 // Thrown value may be null.
                // The view collection and the model path list are moved with the same two indices,
                // so they stay aligned.
                sourceParentLayerViewModel.Paths.Move(sourceIndex, targetIndex);
                sourceParentLayerViewModel.Item.VectorGraphicElement!.MovePath(sourceIndex, targetIndex);
#pragma warning restore CS8597 // Thrown value may be null.
            }

            // In the cross-layer case `DoDeletePath` already refreshed the source layer; this
            // refresh matters mainly for the same-layer move.
            sourceParentLayerViewModel.RefreshLabels();
        }
        #endregion

        #region Metafile Command

        /// <summary>
        /// With `onlyViewModel` set to true, the model is left untouched and only the tree node is
        /// built, for a command the path already holds. The new view model is resolved from the
        /// container and registered in the shared map under a key of holder plus command. It is
        /// then linked to its parent path, inserted at `index`, and made the only selection.
        /// </summary>
        private MetafileCommandViewModel DoInsertMetafileCommand(PathViewModel parentPathViewModel,
            int index, BaseMetafileCommand command, bool onlyViewModel = false)
        {
            if (!onlyViewModel)
                parentPathViewModel.Item.VectorGraphicElement!.InsertMetafileCommand(index, command);

            MetafileCommandViewModel metafileCommandViewModel = _container.Resolve<MetafileCommandViewModel>();

            ConcurrentDictionary<BaseSelectedJobItem, BaseJobItemViewModel> jobItemHolderMap =
                _jobItemHolderService.JobItemHolderMap;

            // When the map already holds an equal key, `TryAdd` returns false and the method
            // throws. With `onlyViewModel` false, the model insert above has already happened by
            // then.
            bool added = jobItemHolderMap.TryAdd(new SelectedMetafileCommand
            {
                JobElementHolder = parentPathViewModel.JobElementHolderViewModel.JobElementHolder,
                VectorGraphicElement = command
            }, metafileCommandViewModel);

            if (!added)
                throw new ApplicationException(string.Format("Command {0} already exists in the tree.", metafileCommandViewModel.Item));

            metafileCommandViewModel.JobElementHolderViewModel = parentPathViewModel.JobElementHolderViewModel;
            // `Item` is built from the same holder and command as the map key, so a lookup by this
            // item reaches this view model.
            metafileCommandViewModel.Item = new SelectedMetafileCommand
            {
                JobElementHolder = parentPathViewModel.JobElementHolderViewModel.JobElementHolder,
                VectorGraphicElement = command
            };
            metafileCommandViewModel.Parent = parentPathViewModel;
            parentPathViewModel.MetafileCommands.Insert(index, metafileCommandViewModel);
            parentPathViewModel.RefreshLabel();
            // The parent path is expanded so the inserted command is visible in the tree.
            parentPathViewModel.IsExpanded = true;

            DoSelectItems(new HashSet<BaseSelectedJobItem> { metafileCommandViewModel.Item });

            return metafileCommandViewModel;
        }

        /// <summary>
        /// The command to remove is read from the model path's `Commands` at the same index as the
        /// view model. A false result from `RemoveMetafileCommand` throws before the view
        /// collection is changed.
        /// </summary>
        private void DoDeleteMetafileCommand(PathViewModel parentPathViewModel, int index)
        {
            parentPathViewModel.MetafileCommands[index].Dispose();
#pragma warning disable CS8597 // Thrown value may be null.
            VectorGraphicPath vectorGraphicPath = parentPathViewModel.Item.VectorGraphicElement!;
#pragma warning restore CS8597 // Thrown value may be null.
            if (!vectorGraphicPath.RemoveMetafileCommand(vectorGraphicPath.Commands[index]))
                throw new ApplicationException("Metafile command not found");

            parentPathViewModel.MetafileCommands.RemoveAt(index);
            parentPathViewModel.RefreshLabel();
        }

        /// <summary>
        /// Follows the same two cases as `DoMovePath`, with metafile commands inside paths. A
        /// cross-path move deletes the command and reinserts it through `DoInsertMetafileCommand`,
        /// which also selects it.
        /// </summary>
        private void DoMoveMetafileCommand(PathViewModel sourceParentPathViewModel, int sourceIndex,
            PathViewModel targetParentPathViewModel, int targetIndex, IList<IMemento<JobDefinition>> mementos)
        {
            MetafileCommandViewModel movedMetafileCommandViewModel
                = sourceParentPathViewModel.MetafileCommands[sourceIndex];

            if (sourceParentPathViewModel != targetParentPathViewModel)
            {
#pragma warning disable CS8597 // Thrown value may be null.
                // The command object is taken before the delete disposes its view model, and that
                // same object is inserted into the target path.
                BaseMetafileCommand baseMetafileCommand =
                    movedMetafileCommandViewModel.Item.VectorGraphicElement!;
#pragma warning restore CS8597 // Thrown value may be null.

                mementos.Add(CreateAddMetafileCommandMemento(movedMetafileCommandViewModel, sourceIndex, false));

                DoDeleteMetafileCommand(sourceParentPathViewModel, sourceIndex);
                MetafileCommandViewModel insertedMetafileCommandViewModel
                    = DoInsertMetafileCommand(targetParentPathViewModel, targetIndex, baseMetafileCommand);

                mementos.Add(CreateAddMetafileCommandMemento(insertedMetafileCommandViewModel, targetIndex, true));
            }
            else
            {
                // A same-path move records one move memento with both indices before reordering
                // the view collection and the model the same way.
                mementos.Add(CreateMoveMetafileCommandMemento(movedMetafileCommandViewModel, sourceIndex, targetIndex));

                sourceParentPathViewModel.MetafileCommands.Move(sourceIndex, targetIndex);
                sourceParentPathViewModel.Item.VectorGraphicElement!.MoveMetafileCommand(sourceIndex, targetIndex);
            }

            // Refreshes the source path's label; in the cross-path case `DoDeleteMetafileCommand`
            // has already done this.
            sourceParentPathViewModel.RefreshLabel();
        }
        #endregion

        /// <summary>
        /// Ignores device updates while the UI is hidden; otherwise `ShowUI(false)` is called
        /// again.
        /// </summary>
        private void OnDeviceUpdated(DeviceControllerViewModel deviceControllerViewModel)
        {
            if (_isShowingUI)
                ShowUI(false);
        }

        /// <summary>
        /// Gets the parent of a job item using GUI data structures. This method considers job and sub-job boundaries for jobs and path.
        /// </summary>
        /// <returns>Parent and the index of the job item</returns>
        private Tuple<BaseJobItemViewModel?, int> GetParent(BaseJobItemViewModel item)
        {
            // Each case returns the parent view model and the item's index among that parent's
            // children. A holder whose parent holder is missing or not in the map gets a null
            // parent and its index in the root `JobElementHolderViewModels`. `IndexOf` yields -1
            // when the item is not found, and unknown item types return (null, -1).
            switch (item)
            {
                case JobElementHolderViewModel jobElementHolderViewModel:
                    {
                        var parentJobElementHolder = jobElementHolderViewModel.Parent?.JobElementHolder;
                        var parentViewModel = parentJobElementHolder != null
                            && _jobItemHolderService.JobItemHolderMap.ContainsKey
                                (new SelectedJobElementHolder { JobElementHolder = parentJobElementHolder, VectorGraphicElement = parentJobElementHolder })
                            ? (JobElementHolderViewModel)_jobItemHolderService.JobItemHolderMap[
                                new SelectedJobElementHolder
                                {
                                    JobElementHolder = parentJobElementHolder,
                                    VectorGraphicElement = parentJobElementHolder
                                }]
                            : null;

                        return Tuple.Create<BaseJobItemViewModel?, int>(
                            parentViewModel,
                            parentViewModel?.ChildJobElementHolderViewModels.IndexOf(jobElementHolderViewModel)
                                ?? JobElementHolderViewModels.IndexOf(jobElementHolderViewModel));
                    }
                case LayerViewModel layerViewModel:
                    // The parent returned is the layer's owning holder view model, and the index
                    // comes from that holder's `Layers`.
                    return Tuple.Create<BaseJobItemViewModel?, int>(
                        layerViewModel.JobElementHolderViewModel,
                        ((JobElementHolderViewModel)layerViewModel.Parent).Layers.IndexOf(layerViewModel));
                case PathViewModel pathViewModel:
                    return Tuple.Create<BaseJobItemViewModel?, int>(
                        pathViewModel.Parent,
                        ((LayerViewModel)pathViewModel.Parent).Paths.IndexOf(pathViewModel));
                case MetafileCommandViewModel metafileCommandViewModel:
                    return Tuple.Create<BaseJobItemViewModel?, int>(
                        metafileCommandViewModel.Parent,
                        ((PathViewModel)metafileCommandViewModel.Parent).MetafileCommands.IndexOf(metafileCommandViewModel));
            }

            return Tuple.Create<BaseJobItemViewModel?, int>(null, -1);
        }

        /// <summary>
        /// Gets the parent of a job item. This method only considers the parent in JobDefinition data structure.
        /// </summary>
        /// <returns>Parent</returns>
        private BaseJobElement? GetParentJobElement(BaseJobItemViewModel item)
        {
            // Unlike `GetParent`, this follows only the model. A holder gives its parent holder's
            // element, or null at the top level. A layer, path or command gives the element of the
            // holder that owns it.
            switch (item)
            {
                case JobElementHolderViewModel jobElementHolderViewModel:
                    return jobElementHolderViewModel.JobElementHolder.Parent?.JobElement;
                default:
                    return item.JobElementHolderViewModel.JobElementHolder.JobElement;
            }
        }

        /// <summary>
        /// The walk starts at the child's parent, so a holder is never its own descendant. For
        /// example, with chain C → B → A, `IsDescendantOf(C, A)` is true and `IsDescendantOf(A, A)`
        /// is false.
        /// </summary>
        private bool IsDescendantOf(JobElementHolderViewModel child, JobElementHolderViewModel targetParent)
        {
            JobElementHolder? current = child.JobElementHolder.Parent;
            JobElementHolder? parent = targetParent.JobElementHolder;

            while (current != null)
            {
                if (current == parent)
                    return true;

                current = current.Parent;
            }

            return false;
        }

        /// <summary>
        /// Applies to every registered view model marked expandable; passing false collapses them
        /// all.
        /// </summary>
        private void ExpandAll(bool expand = true)
        {
            foreach (BaseJobItemViewModel? jobItemViewModel in _jobItemHolderService.JobItemHolderMap.Values)
            {
                if (jobItemViewModel?.IsExpandable == true)
                    jobItemViewModel.IsExpanded = expand;
            }
        }

        #region Operations

        /// <summary>
        /// Drops each selected item that has a selected ancestor, because the ancestor's operation
        /// already covers it. For the rest, it builds the chain of indices from the root down and
        /// sorts items by that chain. The operation then gets each item with its immediate parent
        /// and its own index.
        /// </summary>
        private void RegroupSelectedJobItemsAndPerformOperation(IList<BaseJobItemViewModel> jobItemViewModels,
            Action<IList<(BaseJobItemViewModel, BaseJobItemViewModel?, int)>> operation)
        {
            Dictionary<BaseJobItemViewModel, (BaseJobItemViewModel?, IList<int>)> ancestorsMap = new();
            foreach (BaseJobItemViewModel jobItemViewModel in jobItemViewModels)
            {
                // Item1 stays null for a top-level item. Item2 collects indices from the outermost
                // ancestor down to the item itself.
                ancestorsMap.Add(jobItemViewModel, (null, new List<int>()));

                BaseJobItemViewModel? anchestor = jobItemViewModel;
                do
                {
                    (anchestor, int index) = GetParent(anchestor);
                    if (!jobItemViewModels.Contains(anchestor!))
                    {
                        // Only the first unselected ancestor, the immediate parent, is stored.
                        // Higher ancestors only add indices.
                        if (ancestorsMap[jobItemViewModel].Item1 == null)
                            ancestorsMap[jobItemViewModel] = (anchestor!, new List<int>());

                        // Inserting at the front builds the root-first order. For example, a layer
                        // at index 0 of a holder at root index 1 ends with [1, 0].
                        ancestorsMap[jobItemViewModel].Item2.Insert(0, index);
                    }
                    else
                    {
                        if (ancestorsMap.ContainsKey(jobItemViewModel))
                        {
                            // A selected ancestor means the item is carried by that ancestor, so
                            // it leaves the map and the walk stops.
                            ancestorsMap.Remove(jobItemViewModel);
                            break;
                        }
                    }
                } while (anchestor != null);
            }

            var orderedKeys = ancestorsMap.Keys.ToList();
            // Compares index chains element by element, like words in a dictionary. For example,
            // [1, 0] sorts before [2], so a layer inside root holder 1 comes before root holder 2.
            orderedKeys.Sort((a, b) =>
            {
                var aIndices = ancestorsMap[a].Item2;
                var bIndices = ancestorsMap[b].Item2;

                int min = Math.Min(aIndices.Count, bIndices.Count);
                for (int i = 0; i < min; i++)
                {
                    int cmp = aIndices[i].CompareTo(bIndices[i]);
                    if (cmp != 0) return cmp;
                }

                return 0;
            });

            var orderedJobItemTuples = new List<(BaseJobItemViewModel, BaseJobItemViewModel?, int)>();
            foreach (var jobItemViewModel in orderedKeys)
            {
                var ancestor = ancestorsMap[jobItemViewModel].Item1;
                // The last chain entry is the item's index within its immediate parent.
                var lastIndex = ancestorsMap[jobItemViewModel].Item2.Last();

                orderedJobItemTuples.Add((jobItemViewModel, ancestor, lastIndex));
            }

            operation.Invoke(orderedJobItemTuples);
        }

        /// <summary>
        /// Finds the nearest holder that is an ancestor of every given holder's parent, then maps
        /// it to its registered view model. Null is returned when the list is empty, when there is
        /// no shared ancestor, or when the ancestor is not in the map.
        /// </summary>
        private JobElementHolderViewModel? GetLca(IList<JobElementHolderViewModel> jobElementHolderViewModels)
        {
            JobElementHolder? lca;
            switch (jobElementHolderViewModels.Count)
            {
                case 0:
                    return null;
                case 1:
                    // With a single holder, the answer is simply its parent, which is null at the
                    // top level.
                    lca = jobElementHolderViewModels.First().JobElementHolder?.Parent;
                    break;
                default:
                    JobElementHolder? parentJobElementHolder = jobElementHolderViewModels.First().JobElementHolder?.Parent;

                    // Ancestors of the first holder, nearest first, starting from its parent.
                    List<JobElementHolder> ancestors = new();
                    while (parentJobElementHolder != null)
                    {
                        ancestors.Add(parentJobElementHolder);
                        parentJobElementHolder = parentJobElementHolder.Parent;
                    }

                    if (ancestors.Count == 0)
                        lca = null;
                    else
                    {
                        for (int i = 1; i < jobElementHolderViewModels.Count; i++)
                        {
                            JobElementHolderViewModel jobElementHolderViewModel = jobElementHolderViewModels[i];

                            parentJobElementHolder = jobElementHolderViewModel.JobElementHolder?.Parent;
                            while (parentJobElementHolder != null)
                            {
                                // The first ancestor of this holder that is also in the chain is
                                // the common point so far. Skipping to it drops the deeper
                                // entries. For example, chain [P, G, R] becomes [G, R] when
                                // another holder's parent is G.
                                int index = ancestors.FindIndex(x => x == parentJobElementHolder);
                                if (index >= 0)
                                {
                                    ancestors = ancestors.Skip(index).ToList();
                                    break;
                                }

                                parentJobElementHolder = parentJobElementHolder.Parent;
                            }

                            // Reaching the root without a match means the holders share no
                            // ancestor, so the result is null.
                            if (parentJobElementHolder == null)
                            {
                                ancestors.Clear();
                                break;
                            }
                        }

                        lca = ancestors.Count == 0 ? null : ancestors.First();
                    }

                    break;
            }

            return lca != null && _jobItemHolderService.JobItemHolderMap.ContainsKey
                (new SelectedJobElementHolder { JobElementHolder = lca, VectorGraphicElement = lca })
                ? (JobElementHolderViewModel)_jobItemHolderService.JobItemHolderMap[
                    new SelectedJobElementHolder
                    {
                        JobElementHolder = lca,
                        VectorGraphicElement = lca
                    }]
                : null;
        }

        #region Explode

        /// <summary>
        /// Explodes each regrouped selection whose owning holder's element is a flow job element.
        /// Its clones are inserted after its position, the original is deleted, and all of it is
        /// recorded as one compound undo step per element. Afterwards the selection is cleared and
        /// a workspace refresh event is published.
        /// </summary>
        private void ExplodeFlowJobElement(bool isRecursive)
        {
            RegroupSelectedJobItemsAndPerformOperation(SelectedJobItems.ToList(),
                orderedJobItemTuples =>
                {
                    foreach ((BaseJobItemViewModel jobItemViewModel, _, int index) in orderedJobItemTuples)
                    {
                        // Layers, paths and commands qualify through their owning holder, so
                        // selecting any part of a flow element explodes the whole element.
                        if (jobItemViewModel.JobElementHolderViewModel.JobElementHolder.JobElement is not BaseFlowJobElement)
                            continue;

                        JobElementHolderViewModel jobElementHolderViewModel = jobItemViewModel.JobElementHolderViewModel;
                        JobElementHolder? flowElementHolder = jobElementHolderViewModel?.JobElementHolder;
                        (BaseJobItemViewModel? parentViewModel, int parentViewModelIndex) = GetParent(jobItemViewModel);

                        if (flowElementHolder?.JobElement is not BaseFlowJobElement flowElement)
                            throw new ApplicationException("Invalid selection to explode.");

                        IList<IMemento<JobDefinition>> mementos = new List<IMemento<JobDefinition>>();
                        IList<JobElementHolder> explodedJobElementHolders = DoExplodeFlowJobElement(flowElementHolder, isRecursive);
                        // Inserting from last to first at the same position leaves the clones in
                        // capture order. For example, clones [X, Y, Z] at position 4 end as X, Y,
                        // Z at 4, 5 and 6.
                        for (int i = explodedJobElementHolders.Count - 1; i >= 0; i--)
                        {
                            JobElementHolder explodedJobElementHolder = explodedJobElementHolders[i];
                            InsertJobElement(jobItemViewModel.JobElementHolderViewModel, explodedJobElementHolder,
                                parentViewModelIndex + 1, true, mementos);
                        }

                        // The original flow element is deleted after its clones are inserted, and
                        // that deletion goes into the same memento list.
                        DeleteJobElement(new List<BaseJobItemViewModel> { jobElementHolderViewModel! }, mementos);

                        _mementoService.AddCompoundMemento(UndoRedoManager, mementos, "explode " + jobElementHolderViewModel!.JobElementShortLabel);
                    }
                });

            DoSelectItems(new HashSet<BaseSelectedJobItem>());
            _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
        }

        /// <summary>
        /// Runs the active job once with a quick executor profile, and clones the children of
        /// `flowJobElementHolder` as each child's stage finishes. Each clone takes the
        /// configuration the run computed for it and a fresh ID. Clones whose parent was the flow
        /// element are marked top-most and later get the inverse of the flow element's extra
        /// placement, so they keep the position the run gave them.
        /// </summary>
        private IList<JobElementHolder> DoExplodeFlowJobElement(JobElementHolder flowJobElementHolder, bool isRecursive)
        {
            var explodedJobElementHolders = new List<(JobElementHolder, bool)>();
            string currentParentTag = string.Empty;

            dmat4 parentModelMatrix = dmat4.Identity;
            bool hasEnded = false;

            // Run profile to execute job
            BaseJobExecutorProfile profile = _markerAPI.JobManager.GenerateJobExecutorProfile(typeof(InternalPlugin.JobExecutors.QuickJobExecutor));
            // The value is 1 in every case except Inkjet mode without repeat, where it is
            // `Math.Min(Executions, 1)`. For example, Executions 5 gives 1 and Executions 0 gives
            // 0.
            profile.MaxExecutions = JobDefinition.MarkOnTheFlyMode == MarkOnTheFlyMode.Inkjet
                ? JobDefinition.Repeat ? 1 : (int)Math.Min(JobDefinition.Executions, 1)
                : 1; // single execution for flow job element to isolate enum and loop children execution
            profile.ExecutorOptions = JobElementExecutor.ExecutorOptions.IgnoreMakeOnTheFlyPreview;
            profile.Filters.Clear();
            profile.FilterType = ListType.White;
            profile.ProcessingStageFinishedHandler = (sender, e) =>
            {
                // Once the flow element's first pass has ended, later stage events are ignored, so
                // no clones come from later iterations.
                if (hasEnded)
                    return;

                if (e.WaitType == JobElementExecutor.WaitType.ChildrenOnly)
                {
                    // In recursive mode the capture ends when the flow element finishes during its
                    // parent's first iteration. Otherwise it ends when the flow element finishes
                    // its own first iteration.
                    if (e.JobElement.JobElementHolder == flowJobElementHolder &&
                        (isRecursive && e.ParentJobElement.IsFirstIteration || !isRecursive && e.JobElement.IsFirstIteration))
                    {
                        hasEnded = true;
                        // This is the transform the run placed on top of the flow element's own
                        // holder and element matrices. Its inverse is applied to the top-most
                        // clones after the run.
                        parentModelMatrix = e.ProcessMarkableConfiguration.ModelMatrix *
                            (flowJobElementHolder.MarkableConfiguration.ModelMatrix *
                            ((IMarkableJobElement)flowJobElementHolder.JobElement).MarkableConfiguration.ModelMatrix).Inverse;
                    }
                    else
                    {
                        if (!isRecursive)
                        {
                            // Non-recursive mode keeps only the direct children of the flow
                            // element.
                            if (e.ParentJobElement.JobElementHolder != flowJobElementHolder)
                                return;
                        }
                        else
                        {
                            // A nested parent's own stage arrives after its children. When its tag
                            // matches, tracking ends and the parent itself is not cloned.
                            if (e.JobElement.Tag == currentParentTag)
                            {
                                currentParentTag = string.Empty;
                                return;
                            }

                            // While no nested parent is tracked, a descendant of the flow element
                            // whose parent is not the flow element starts tracking that parent's
                            // tag. Its whole subtree is then captured.
                            if (string.IsNullOrWhiteSpace(currentParentTag))
                            {
                                JobElementHolder? ancestorJobElementHolder = e.JobElement.JobElementHolder.Parent;
                                while (ancestorJobElementHolder != null && ancestorJobElementHolder != flowJobElementHolder)
                                    ancestorJobElementHolder = ancestorJobElementHolder.Parent;

                                if (ancestorJobElementHolder != null && e.ParentJobElement.JobElementHolder != flowJobElementHolder)
                                    currentParentTag = e.ParentJobElement.Tag;
                            }

                            // Elements that are neither direct children nor inside a tracked
                            // subtree are skipped.
                            if (e.ParentJobElement.JobElementHolder != flowJobElementHolder && string.IsNullOrWhiteSpace(currentParentTag))
                                return;
                        }

                        // An empty `currentParentTag` is a prefix of every tag, so direct children
                        // pass this test in recursive mode.
                        if (!isRecursive || e.JobElement.Tag.StartsWith(currentParentTag))
                        {
                            // A tiled element is cloned from its tiled holder rather than from its
                            // own holder.
                            JobElementHolder jobElementHolder = e.JobElement.TileItem == null
                                ? e.JobElement.JobElementHolder
                                : e.JobElement.TileItem.TiledJobElementHolder;

                            JobElementHolder clonedJobElementHolder = _markerAPI.JobElementManager.Clone(jobElementHolder);
                            // The clone takes the processed configuration, which holds the
                            // placement computed for it during the run.
                            clonedJobElementHolder.MarkableConfiguration.CopyFrom(e.ProcessMarkableConfiguration);
                            // A new ID keeps the clone from sharing an ID with the element it came
                            // from.
                            clonedJobElementHolder.JobElement.JobElementID = Guid.NewGuid();

                            explodedJobElementHolders.Add((clonedJobElementHolder, e.ParentJobElement.JobElementHolder == flowJobElementHolder));
                        }
                    }
                }
            };
            profile.IgnoreDynamicContentUpdate = true;
            profile.IgnoreCondition = true;
            profile.IgnoreScanController = true;
            profile.PrepareJobValidation = false;
            profile.DisableLog = true;

            // The caller blocks until the run has finished, so the clone list and
            // `parentModelMatrix` are complete when read below.
            Task task = Task.Factory.StartNew(() => _markerAPI.JobManager.RunAsync(JobDefinition, profile).Wait());

            task.Wait();

            foreach ((JobElementHolder explodedJobElementHolder, bool isTopMost) in explodedJobElementHolders)
            {
                if (!isTopMost)
                    continue;

                // Only top-most clones are corrected. If the end condition never fired,
                // `parentModelMatrix` is still identity and this leaves them unchanged.
                explodedJobElementHolder.Transform(parentModelMatrix.Inverse);
            }

            return explodedJobElementHolders.Select(x => x.Item1).ToList();
        }

        /// <summary>
        /// Splits every path of the holder into its own job element holder and appends the path's
        /// position to each short label. For example, "Logo" becomes "Logo - path 0".
        /// </summary>
        private IList<JobElementHolder> DoExplodePaths(JobElementHolder jobElementHolder)
        {
            IList<JobElementHolder> result = _markerAPI.JobElementManager.SplitAllPaths(jobElementHolder,
                new Dictionary<string, ISet<Guid>>());

            for (int i = 0; i < result.Count; i++)
            {
                JobElementHolder jobElementHolder1 = result[i];

                jobElementHolder1.JobElement.PluginMetadata.ShortLabel = string.Format("{0} - path {1}",
                    jobElementHolder1.JobElement.PluginMetadata.ShortLabel, i);
            }

            return result;
        }
        #endregion

        #region External Plugin

        /// <summary>
        /// Replies exactly once: with an error message when no job is active, otherwise with JSON
        /// listing the short labels of the job's top-level elements. For example, the reply can be
        /// {"jobElements":["Text","Logo"]}.
        /// </summary>
        private void OnRequestJobElements(Action<string> reply)
        {
            string result;
            JobDefinition? jobDefinition = _jobDefinitionService.ActiveJobDefinition;
            if (jobDefinition == null)
            {
                result = "GET_JOB_ELEMENTS_ERROR: No active job available.";
            }
            else
            {
                var json = new
                {
                    jobElements = jobDefinition.JobElements.Select(x => x.JobElement.PluginMetadata.ShortLabel).ToList()
                };

                result = JsonConvert.SerializeObject(json);
            }

            reply(result);
        }

        /// <summary>
        /// Considers only selected holders; selected layers, paths and commands are ignored. The
        /// reply is the centre of the union of their transformed bounding boxes, with each
        /// coordinate rounded to an integer. `Math.Round` rounds halves to the even number, so 12.5
        /// gives 12 and 13.5 gives 14.
        /// </summary>
        private void OnRequestSelectionCenter(Action<string> reply)
        {
            string result;
            var selectionJobElementHolders = SelectedJobItems.Where(x => x is JobElementHolderViewModel)
                .Select(x => ((JobElementHolderViewModel)x).JobElementHolder).ToList();

            if (selectionJobElementHolders.Count == 0)
            {
                result = "SELECTION_ERROR: No selection found.";
            }
            else
            {
                // The first box starts the union, and each further box widens it.
                Cuboid transformedBoundingBox = selectionJobElementHolders[0].TransformedBoundingBox;
                for (int i = 1; i < selectionJobElementHolders.Count; i++)
                {
                    transformedBoundingBox =
                        transformedBoundingBox.UnionWith(selectionJobElementHolders[i].TransformedBoundingBox);
                }

                var json = new
                {
                    coordinates = new
                    {
                        x = (int)Math.Round(transformedBoundingBox.CenterX),
                        y = (int)Math.Round(transformedBoundingBox.CenterY),
                        z = (int)Math.Round(transformedBoundingBox.CenterZ)
                    }
                };

                result = JsonConvert.SerializeObject(json);
            }

            reply(result);
        }
        #endregion
        #endregion
    }
}
