/*
 * Edits the job tree view model and the model behind it together. Job elements are moved or
 * inserted in the root list or under flow job elements, and layers and paths are added, inserted,
 * deleted and moved inside vector graphics. Each job element change appends add or remove mementos
 * to a list owned by the caller, which commits them as one undo step. Layer and path view models
 * are registered in JobItemHolderMap, and an item that is already registered throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using GlmSharp;
using GongSolutions.Wpf.DragDrop;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.UndoRedo;
using OBNELIN.Marker.VectorGraphicElement;
using static OBNELIN.Marker.GUI.Renderer2D.Services.JobItemHolderService;
using OBNELIN.Marker.GUI.Common.Events;
using OBNELIN.Marker.GUI.Plugin.Services;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.JobItems;
using Unity;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
    public partial class JobDefinitionViewModel
    {
        /// <summary>
        /// Each tuple holds the selected view model, its parent view model (null at root) and its
        /// index in that parent. All items are deleted first, in reverse, so the remaining indices
        /// stay valid. They are then inserted in their original order at insertIndex minus the
        /// number of removed items that sat before insertIndex under the target's parent. For
        /// example, moving root items 0 and 1 of A,B,C,D to index 4 gives an offset of 2, inserts
        /// at 2 and 3, and yields C,D,A,B.
        /// </summary>
        private HashSet<JobElementHolder> MoveJobElements(JobElementHolderViewModel targetJobElementHolderViewModel, IList<Tuple<JobElementHolderViewModel, JobElementHolderViewModel, int>> selectedJobElements, int insertIndex, bool isSibling, IList<IMemento<JobDefinition>> mementos)
        {
            var movedJobElementHolders = new HashSet<JobElementHolder>();
            var adjustOffset = 0;
            var targetParent = GetParent(targetJobElementHolderViewModel);
            var parentJobElementHolderViewModelVmParent = targetParent.Item1 as JobElementHolderViewModel;
            var parentFlowJobElementVmParent = (BaseFlowJobElement)parentJobElementHolderViewModelVmParent?.JobElementHolder.JobElement;
            for (var i = selectedJobElements.Count - 1; i >= 0; i--)
            {
                var (_, jobElementHolderViewModel, index) = selectedJobElements[i];
                var parentFlowJobElement = (BaseFlowJobElement)jobElementHolderViewModel?.JobElementHolder.JobElement;
                // Only removals from the same parent and in front of the insertion point shift it
                // left.
                if (parentFlowJobElement == parentFlowJobElementVmParent && insertIndex > index)
                {
                    adjustOffset++;
                }

                if (parentFlowJobElement is not null)
                {
                    // The memento is created before the delete while the view model is still at
                    // index; the flag is false here and true for the later inserts.
                    var jobViewModel = jobElementHolderViewModel.ChildJobElementHolderViewModels[index];
                    mementos.Add(CreateAddChildJobElementMemento(jobViewModel, index, false));
                    DoDeleteChildJobElement(jobElementHolderViewModel, index);
                }
                else
                {
                    var jobViewModel = JobElementHolderViewModels[index];
                    mementos.Add(CreateAddRootJobElementMemento(jobViewModel, index, false));
                    DoDeleteRootJobElement(index);
                }
            }

            for (var index = 0; index < selectedJobElements.Count; index++)
            {
                var sourceParent = selectedJobElements[index]; // the selected viewModel
                var sourceHolder = sourceParent.Item1.JobElementHolder; // the holder of the selected jobElement
                // Subtracting the offset turns insertIndex, counted before removal, into a
                // position in the shortened list; adding the loop index keeps the moved items
                // contiguous.
                var adjustedIndex = insertIndex - adjustOffset + index;

                var insertedHolder =
                    InsertJobElement(targetJobElementHolderViewModel, sourceHolder, adjustedIndex, isSibling, mementos)
                        .JobElementHolder;

                movedJobElementHolders.Add(insertedHolder);
            }

            return movedJobElementHolders;
        }

        /// <summary>
        /// With nothing selected, appends at the end of the root list. In LCA mode, inserts right
        /// after the highest-indexed selected item whose direct parent is the common ancestor; for
        /// items at indices 1 and 4 that is position 5. If none qualifies, it appends under the
        /// ancestor, or to the root list when the ancestor is null. Otherwise it uses the last
        /// selected item, placing the new element right after it as a sibling or at the end of its
        /// parent.
        /// </summary>
        private JobElementHolderViewModel SmartInsertJobElement(JobElementHolder newJobElementHolder, bool isLca, bool isSibling, IList<IMemento<JobDefinition>> mementos)
        {
            var selectedVM = SelectedJobItems.ToList();
            JobElementHolderViewModel newParentViewModel;
            if (selectedVM.Count == 0)
            {
                newParentViewModel =
                    InsertJobElement(null, newJobElementHolder, JobElementHolderViewModels.Count, false, mementos);
            }
            else
            {
                JobElementHolderViewModel targetJobElementEntry;
                int positionInParentJobElement;
                if (isLca)
                {
                    var lcaVM = GetLca(selectedVM.Select(x => x.JobElementHolderViewModel).ToList());
                    // find the item with the highest index
                    // if no item has a valid index for this parent, insert new jobElement at the end
                    targetJobElementEntry = null;
                    positionInParentJobElement = -1;
                    foreach (var item in selectedVM)
                    {
                        var (parentJobElement, index) = GetParent(item);
                        if (parentJobElement == lcaVM && index > positionInParentJobElement)
                        {
                            positionInParentJobElement = index;
                            targetJobElementEntry = item.JobElementHolderViewModel;
                        }
                    }

                    // InsertJobElement resolves the target's parent, so position + 1 is an index
                    // among the target's siblings.
                    if (targetJobElementEntry is not null)
                        newParentViewModel =
                            InsertJobElement(targetJobElementEntry, newJobElementHolder, positionInParentJobElement + 1,
                                isSibling, mementos);
                    else
                    {
                        targetJobElementEntry = lcaVM?.JobElementHolderViewModel;
                        positionInParentJobElement = lcaVM?.ChildJobElementHolderViewModels.Count
                                                     ?? JobElementHolderViewModels.Count;
                        newParentViewModel = InsertJobElement(targetJobElementEntry, newJobElementHolder,
                            positionInParentJobElement, false, mementos);
                    }
                }
                else
                {
                    targetJobElementEntry = selectedVM.Last().JobElementHolderViewModel;
                    (BaseJobItemViewModel parentJobElement, int index) = GetParent(targetJobElementEntry);
                    // When isSibling is false and the target is a flow element, InsertJobElement
                    // ignores this position and appends as the target's last child.
                    positionInParentJobElement = isSibling
                        ? index + 1
                        : ((JobElementHolderViewModel)parentJobElement)?.ChildJobElementHolderViewModels.Count ??
                          JobElementHolderViewModels.Count;
                    newParentViewModel = InsertJobElement(targetJobElementEntry, newJobElementHolder,
                        positionInParentJobElement, isSibling, mementos);
                }
            }

            return newParentViewModel;
        }

        /// <summary>
        /// A flow element target that is not a sibling gets the holder as its last child, and
        /// position is ignored. Otherwise the holder goes in at position under the target's flow
        /// parent, or in the root list when the target is null or its parent is not a flow element.
        /// Each branch records an add memento flagged true.
        /// </summary>
        private JobElementHolderViewModel InsertJobElement(JobElementHolderViewModel targetJobElementHolderViewModel,
            JobElementHolder jobElementHolder, int position, bool isSibling, IList<IMemento<JobDefinition>> mementos)
        {
            JobElementHolderViewModel newParentViewModel;
            if (targetJobElementHolderViewModel?.JobElementHolder.JobElement is BaseFlowJobElement && !isSibling)
            {
                var childrenCount = targetJobElementHolderViewModel.ChildJobElementHolderViewModels.Count;
                newParentViewModel =
                    DoAddChildJobElement(targetJobElementHolderViewModel, jobElementHolder, childrenCount);
                mementos.Add(CreateAddChildJobElementMemento(newParentViewModel, childrenCount, true));
            }
            else
            {
                var targetParent = GetParent(targetJobElementHolderViewModel);
                var parentJobElementHolderViewModel = targetParent.Item1 as JobElementHolderViewModel;
                var parentFlowJobElement = (BaseFlowJobElement)parentJobElementHolderViewModel?.JobElementHolder.JobElement;
                if (parentFlowJobElement is not null)
                {
                    var index = position;
                    newParentViewModel = DoAddChildJobElement(parentJobElementHolderViewModel, jobElementHolder, index);
                    mementos.Add(CreateAddChildJobElementMemento(newParentViewModel, index, true));
                }
                else
                {
                    var index = position;
                    newParentViewModel = DoAddRootJobElement(jobElementHolder, index);
                    mementos.Add(CreateAddRootJobElementMemento(newParentViewModel, index, true));
                }
            }

            return newParentViewModel;
        }

        #region LAYER/PATH
        /// <summary>
        /// The engine creates a fresh text or plain layer at index, and the shared helper builds
        /// its view model. DoInsertLayer does the same for an existing layer object.
        /// </summary>
        private LayerViewModel DoAddLayer(JobElementHolderViewModel parentJobElementHolderViewModel, int index, bool addTextLayer)
        {
            var vectorGraphicEngine = ((BaseMarkableVectorGraphic)parentJobElementHolderViewModel.JobElementHolder.JobElement).VectorGraphicEngine;
            var vectorGraphicLayer = addTextLayer ? vectorGraphicEngine.InsertTextLayer(index) : vectorGraphicEngine.InsertLayer(index);
            return DoDoInsertLayer(parentJobElementHolderViewModel, index, vectorGraphicLayer);
        }

        private LayerViewModel DoInsertLayer(JobElementHolderViewModel parentJobElementHolderViewModel, int index, VectorGraphicLayer newLayer, List<int> expandedPathsIndices = null)
        {
            var vectorGraphicEngine = ((BaseMarkableVectorGraphic)parentJobElementHolderViewModel.JobElementHolder.JobElement).VectorGraphicEngine;
            vectorGraphicEngine.InsertLayer(index, newLayer);
            return DoDoInsertLayer(parentJobElementHolderViewModel, index, newLayer, expandedPathsIndices);
        }

        /// <summary>
        /// The model layer must already be in the engine at index, because this only builds and
        /// links the view model. Commands are refreshed and waited on before the view model joins
        /// the parent's Layers, and the parent is expanded so the new layer shows.
        /// </summary>
        private LayerViewModel DoDoInsertLayer(JobElementHolderViewModel parentJobElementHolderViewModel, int index, VectorGraphicLayer newLayer, List<int> expandedPathsIndices = null)
        {
            var layerViewModel = _container.Resolve<LayerViewModel>();
            layerViewModel.JobElementHolderViewModel = parentJobElementHolderViewModel;
            layerViewModel.Item = new SelectedLayer()
            {
                JobElementHolder = parentJobElementHolderViewModel.JobElementHolder,
                VectorGraphicElement = newLayer
            };
            layerViewModel.Parent = parentJobElementHolderViewModel;

            layerViewModel.RefreshCommands().WaitWithPumping();
            SetExpandedStates(layerViewModel, expandedPathsIndices);

            parentJobElementHolderViewModel.Layers.Insert(index, layerViewModel);
            parentJobElementHolderViewModel.IsExpanded = true;

            // Map keys are SelectedLayer instances pairing holder and layer, so adding the same
            // layer twice throws.
            var result = _jobItemHolderService.JobItemHolderMap.TryAdd(layerViewModel.Item, layerViewModel);
            if (!result)
                throw new ApplicationException($"Layer {layerViewModel.Item} already exists in the tree.");

            return layerViewModel;
        }

        /// <summary>
        /// The list comes from CreateExpandedPathsList: the first entry is 1 or 0 for the layer
        /// itself, and the rest are indices of expanded paths. For [1, 0, 3] the layer and paths 0
        /// and 3 are expanded; an index at or beyond the current path count is skipped.
        /// </summary>
        private void SetExpandedStates(LayerViewModel layerViewModel, List<int> expandedPathsIndices)
        {
            if (expandedPathsIndices == null) return;

            layerViewModel.IsExpanded = expandedPathsIndices[0] == 1;
            for (var i = 1; i < expandedPathsIndices.Count; i++)
            {
                var pathIndex = expandedPathsIndices[i];
                if (pathIndex < layerViewModel.Paths.Count)
                    layerViewModel.Paths[pathIndex].IsExpanded = true;
            }
        }

        /// <summary>
        /// The expansion state is read before the view model is disposed, because disposal comes
        /// next. The layer is then removed from the engine and from Layers at the same index, and
        /// the returned list lets DoInsertLayer restore the expansion later.
        /// </summary>
        private List<int> DoDeleteLayer(JobElementHolderViewModel parentJobElementHolderViewModel, int index)
        {
            var expandedPathsIndices = CreateExpandedPathsList(parentJobElementHolderViewModel.Layers[index]);

            parentJobElementHolderViewModel.Layers[index].Dispose();

            var baseMarkableVg = (BaseMarkableVectorGraphic)parentJobElementHolderViewModel.JobElementHolder.JobElement;
            var vectorGraphicEngine = baseMarkableVg.VectorGraphicEngine;
            vectorGraphicEngine.RemoveLayer(index, false);
            parentJobElementHolderViewModel.Layers.RemoveAt(index);

            return expandedPathsIndices;
        }

        private List<int> CreateExpandedPathsList(LayerViewModel layerViewModel)
        {
            var expandedPathsIndices = new List<int>();

            var layerExpandedValue = layerViewModel.IsExpanded ? 1 : 0;
            expandedPathsIndices.Add(layerExpandedValue);

            for (int i = 0; i < layerViewModel.Paths.Count; i++)
            {
                var pathViewModel = layerViewModel.Paths[i];
                if (!pathViewModel.IsExpanded) continue;

                expandedPathsIndices.Add(i);
            }

            return expandedPathsIndices;
        }

        /// <summary>
        /// Across two job elements, the move becomes a delete and an insert of the same layer
        /// object, recorded as a remove memento and an add memento. Within one element, it becomes
        /// one move memento, and both Layers and the engine move the layer by index. This branch
        /// casts to the persistent vector graphic type.
        /// </summary>
        private void DoMoveLayer(JobElementHolderViewModel sourceParentJobElementHolderViewModel, int sourceIndex, JobElementHolderViewModel targetParentJobElementHolderViewModel, int targetIndex, IList<IMemento<JobDefinition>> mementos)
        {
            var selectedLayer = sourceParentJobElementHolderViewModel.Layers[sourceIndex];

            if (sourceParentJobElementHolderViewModel.JobElementHolder.JobElement != targetParentJobElementHolderViewModel.JobElementHolder.JobElement)
            {
                mementos.Add(CreateAddLayerMemento(selectedLayer, sourceIndex, false));

                var layer = selectedLayer.Item.VectorGraphicElement;
                DoDeleteLayer(sourceParentJobElementHolderViewModel, sourceIndex);
                var newLayerViewModel = DoInsertLayer(targetParentJobElementHolderViewModel, targetIndex, layer);

                mementos.Add(CreateAddLayerMemento(newLayerViewModel, targetIndex, true));
            }
            else
            {
                // The memento is created before the move, while the layer still sits at
                // sourceIndex.
                mementos.Add(CreateMoveLayerMemento(selectedLayer, sourceIndex, targetIndex));

                // Layers are unbound from the LV, so we need to move them manually for undo/redo
                sourceParentJobElementHolderViewModel.Layers.Move(sourceIndex, targetIndex);

                var baseMarkablePersitentVg =
                    (BaseMarkablePersistentVectorGraphic)sourceParentJobElementHolderViewModel.JobElementHolder.JobElement;
                baseMarkablePersitentVg.VectorGraphicEngine.MoveLayer(sourceIndex, targetIndex);
            }
        }

        /// <summary>
        /// The layer creates a new path at index starting at location, and DoDoInsertPath builds
        /// its view model.
        /// </summary>
        private PathViewModel DoAddPath(LayerViewModel parentLayerViewModel, int index, dvec3 location)
        {
            var vectorGraphicLayer = parentLayerViewModel.Item.VectorGraphicElement;
            var vectorGraphicPath = vectorGraphicLayer.InsertPath(index, location, false);
            return DoDoInsertPath(parentLayerViewModel, index, vectorGraphicPath);
        }

        /// <summary>
        /// Puts an existing path object into the model layer, then builds its view model the same
        /// way as a new one.
        /// </summary>
        private PathViewModel DoInsertPath(LayerViewModel parentLayerViewModel, int index, VectorGraphicPath newPath)
        {
            var vectorGraphicLayer = parentLayerViewModel.Item.VectorGraphicElement;
            vectorGraphicLayer.InsertPath(index, newPath);
            return DoDoInsertPath(parentLayerViewModel, index, newPath);
        }

        /// <summary>
        /// Mirrors DoDoInsertLayer for paths, but command refresh is not waited on. The layer's
        /// labels are refreshed after the insertion because positions in Paths have changed.
        /// </summary>
        private PathViewModel DoDoInsertPath(LayerViewModel parentLayerViewModel, int index, VectorGraphicPath newPath)
        {
            var pathViewModel = _container.Resolve<PathViewModel>();
            pathViewModel.JobElementHolderViewModel = parentLayerViewModel.JobElementHolderViewModel;
            pathViewModel.Item = new SelectedPath()
            {
                JobElementHolder = parentLayerViewModel.JobElementHolderViewModel.JobElementHolder,
                VectorGraphicElement = newPath
            };
            pathViewModel.Parent = parentLayerViewModel;

            pathViewModel.RefreshCommands();

            parentLayerViewModel.Paths.Insert(index, pathViewModel);
            parentLayerViewModel.RefreshLabels();
            parentLayerViewModel.IsExpanded = true;

            // Throws if the same holder and path pair is already registered in the tree map.
            var result = _jobItemHolderService.JobItemHolderMap.TryAdd(pathViewModel.Item, pathViewModel);
            if (!result)
                throw new ApplicationException($"Path {pathViewModel.Item} already exists in the tree.");

            return pathViewModel;
        }
        #endregion
    }
}
