/*
 * Builds undo/redo mementos for adding, deleting and reordering layers, paths and metafile
 * commands in the job tree. Each factory resolves a fresh JobItemAddDeleteMemento from the Unity
 * container, points it at the shared JobItemHolderMap, and records the item, its parent key and an
 * index. It then attaches a DeleteCallback and an AddCallback that change both the view-model
 * collection and the underlying vector graphic element, and then call UpdateShownUI. The parent
 * view model is looked up in the map each time a callback runs, not when the memento is built, so
 * the callbacks act on whatever view model is registered under that key at that moment.
 */
using System.Linq;
using GongSolutions.Wpf.DragDrop;
using Prism.Mvvm;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Renderer2D.Mementos;
using OBNELIN.Marker.JobElement;
using Unity;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
    public partial class JobDefinitionViewModel : BindableBase, IDragSource, IDropTarget
    {
        #region CreateMemento

        /// <summary>
        /// IsAdding only selects which callback counts as the forward action and sets the
        /// description prefix. Both callbacks use the same captured index, so delete and re-insert
        /// happen at the same position in the holder's layer list.
        /// </summary>
        private JobItemAddDeleteMemento<SelectedJobElementHolder, SelectedLayer, object> CreateAddLayerMemento(
            LayerViewModel layerViewModel, int index, bool isAdding)
        {
            // A new memento instance is resolved on every call, so mementos do not share callback
            // or item state.
            var memento = _container.Resolve<JobItemAddDeleteMemento<SelectedJobElementHolder, SelectedLayer, object>>();

            memento.JobItemHolderMap = _jobItemHolderService.JobItemHolderMap;
            memento.IsAdding = isAdding;
            memento.JobItem = layerViewModel.Item;
            // The parent key is a newly created holder wrapper that sets both JobElementHolder and
            // VectorGraphicElement to the same holder.
            memento.ParentJobItem = new SelectedJobElementHolder
            {
                JobElementHolder = layerViewModel.JobElementHolderViewModel.JobElementHolder,
                VectorGraphicElement = layerViewModel.JobElementHolderViewModel.JobElementHolder
            };

            // Finds the holder view model whose map key matches ParentJobItem and removes the
            // layer at the captured index.
            memento.DeleteCallback = () =>
            {
                var jobElementHolderViewModel =
                    (JobElementHolderViewModel) _jobItemHolderService.JobItemHolderMap
                        .FirstOrDefault(x => x.Key == memento.ParentJobItem)
                        .Value;
                DoDeleteLayer(jobElementHolderViewModel, index);

                UpdateShownUI();
            };
            // The ignored argument is the callback's input. The inserted layer view model is
            // returned to the memento.
            memento.AddCallback = _ =>
            {
                var jobElementHolderViewModel =
                    (JobElementHolderViewModel) _jobItemHolderService.JobItemHolderMap
                        .FirstOrDefault(x => x.Key == memento.ParentJobItem)
                        .Value;
                // Re-inserts the layer's stored VectorGraphicElement at the captured index.
                var layer = DoInsertLayer(jobElementHolderViewModel, index, memento.JobItem.VectorGraphicElement, null);

                UpdateShownUI();
                return layer;
            };
            // For example, isAdding false produces "delete " followed by the element's string
            // form.
            memento.Description = $"{(isAdding ? "add" : "delete")} {memento.JobItem.VectorGraphicElement}";
            return memento;
        }

        /// <summary>
        /// Same pattern one level down: the parent is the layer that owns the path, and the index
        /// is the path's position inside that layer.
        /// </summary>
        private JobItemAddDeleteMemento<SelectedLayer, SelectedPath, object> CreateAddPathMemento(
            PathViewModel pathViewModel, int index, bool isAdding)
        {
            var memento = _container.Resolve<JobItemAddDeleteMemento<SelectedLayer, SelectedPath, object>>();

            memento.JobItemHolderMap = _jobItemHolderService.JobItemHolderMap;
            memento.IsAdding = isAdding;
            memento.JobItem = pathViewModel.Item;
            // Parent must be a LayerViewModel, or this cast throws when the memento is built.
            memento.ParentJobItem = ((LayerViewModel) pathViewModel.Parent).Item;

            memento.DeleteCallback = () =>
            {
                var layerViewModel =
                    (LayerViewModel) _jobItemHolderService.JobItemHolderMap
                        .FirstOrDefault(x => x.Key == memento.ParentJobItem)
                        .Value;
                DoDeletePath(layerViewModel, index);

                UpdateShownUI();
            };
            // Reinserts the path element at the captured index and returns the new path view
            // model.
            memento.AddCallback = _ =>
            {
                var layerViewModel =
                    (LayerViewModel) _jobItemHolderService.JobItemHolderMap
                        .FirstOrDefault(x => x.Key == memento.ParentJobItem)
                        .Value;
                var insertedPathViewModel = DoInsertPath(layerViewModel, index, memento.JobItem.VectorGraphicElement);

                UpdateShownUI();
                return insertedPathViewModel;
            };
            memento.Description =
                $"{(isAdding ? "add" : "delete")} {memento.JobItem.VectorGraphicElement}";
            return memento;
        }

        /// <summary>
        /// Same pattern for metafile commands inside a path. The parent key is the owning path
        /// item.
        /// </summary>
        private JobItemAddDeleteMemento<SelectedPath, SelectedMetafileCommand, object>
            CreateAddMetafileCommandMemento(
                MetafileCommandViewModel metafileCommandViewModel, int index, bool isAdding)
        {
            var memento = _container.Resolve<JobItemAddDeleteMemento<SelectedPath, SelectedMetafileCommand, object>>();

            memento.JobItemHolderMap = _jobItemHolderService.JobItemHolderMap;
            memento.IsAdding = isAdding;
            memento.JobItem = metafileCommandViewModel.Item;
            // The parent must be a PathViewModel, or this cast throws.
            memento.ParentJobItem = ((PathViewModel) metafileCommandViewModel.Parent).Item;

            memento.DeleteCallback = () =>
            {
                var pathViewModel =
                    (PathViewModel) _jobItemHolderService.JobItemHolderMap
                        .FirstOrDefault(x => x.Key == memento.ParentJobItem)
                        .Value;
                DoDeleteMetafileCommand(pathViewModel, index);

                UpdateShownUI();
            };
            memento.AddCallback = _ =>
            {
                var pathViewModel =
                    (PathViewModel) _jobItemHolderService.JobItemHolderMap
                        .FirstOrDefault(x => x.Key == memento.ParentJobItem)
                        .Value;
                // Passes false as the last argument to DoInsertMetafileCommand, unlike the layer
                // insert, which passes null.
                var metafileCommand =
                    DoInsertMetafileCommand(pathViewModel, index, memento.JobItem.VectorGraphicElement, false);

                UpdateShownUI();
                return metafileCommand;
            };
            memento.Description =
                $"{(isAdding ? "add" : "delete")} {memento.JobItem.VectorGraphicElement}";
            return memento;
        }

        #endregion

        #region MoveMemento

        /// <summary>
        /// Reorder memento built on the add/delete memento type. AddCallback applies the move and
        /// DeleteCallback reverses it. Example: source 0 and target 2 moves the layer from 0 to 2,
        /// and the reverse moves the item at 2 back to 0.
        /// </summary>
        private JobItemAddDeleteMemento<SelectedJobElementHolder, SelectedLayer, object> CreateMoveLayerMemento(
            LayerViewModel layerViewModel, int sourceIndex, int targetIndex)
        {
            var memento = _container.Resolve<JobItemAddDeleteMemento<SelectedJobElementHolder, SelectedLayer, object>>();

            memento.JobItemHolderMap = _jobItemHolderService.JobItemHolderMap;
            // Always true, so the memento treats AddCallback as the forward move.
            memento.IsAdding = true;
            memento.JobItem = layerViewModel.Item;
            memento.ParentJobItem = new SelectedJobElementHolder
            {
                JobElementHolder = layerViewModel.JobElementHolderViewModel.JobElementHolder,
                VectorGraphicElement = layerViewModel.JobElementHolderViewModel.JobElementHolder
            };

            // Undo step: both the Layers collection and the engine get Move(target, source), in
            // that order, so view-model and engine indices stay aligned.
            memento.DeleteCallback = () =>
            {
                var jobElementHolderViewModel =
                    (JobElementHolderViewModel) _jobItemHolderService.JobItemHolderMap
                        .FirstOrDefault(x => x.Key == memento.ParentJobItem)
                        .Value;
                // The two moves must use the same index pair. If only one side moved, later
                // index-based operations would touch different layers.
                jobElementHolderViewModel.Layers.Move(targetIndex, sourceIndex);
                ((BaseMarkablePersistentVectorGraphic) jobElementHolderViewModel.JobElementHolder.JobElement).VectorGraphicEngine.MoveLayer(targetIndex,
                    sourceIndex);

                UpdateShownUI();
            };
            // Redo step: applies source→target to the view-model list, then to the engine.
            memento.AddCallback = _ =>
            {
                var jobElementHolderViewModel =
                    (JobElementHolderViewModel) _jobItemHolderService.JobItemHolderMap
                        .FirstOrDefault(x => x.Key == memento.ParentJobItem)
                        .Value;
                jobElementHolderViewModel.Layers.Move(sourceIndex, targetIndex);
                ((BaseMarkablePersistentVectorGraphic) jobElementHolderViewModel.JobElementHolder.JobElement).VectorGraphicEngine.MoveLayer(sourceIndex,
                    targetIndex);

                UpdateShownUI();
                // Returns the captured layer view model itself. The move does not create a new
                // instance.
                return layerViewModel;
            };
            // The description uses the word "pen" for a layer move.
            memento.Description = $"move pen {memento.JobItem.VectorGraphicElement}";
            return memento;
        }

        /// <summary>
        /// Reorders a path within its layer. The parent layer view model is found by key when the
        /// callback runs.
        /// </summary>
        private JobItemAddDeleteMemento<SelectedLayer, SelectedPath, object> CreateMovePathMemento(
            PathViewModel pathViewModel, int sourceIndex, int targetIndex)
        {
            var memento = _container.Resolve<JobItemAddDeleteMemento<SelectedLayer, SelectedPath, object>>();

            memento.JobItemHolderMap = _jobItemHolderService.JobItemHolderMap;
            memento.IsAdding = true;
            memento.JobItem = pathViewModel.Item;
            memento.ParentJobItem = ((LayerViewModel) pathViewModel.Parent).Item;

            // Undo: moves the path back from target to source in both the Paths collection and the
            // layer's vector graphic element.
            memento.DeleteCallback = () =>
            {
                var layerViewModel =
                    (LayerViewModel) _jobItemHolderService.JobItemHolderMap
                        .FirstOrDefault(x => x.Key == memento.ParentJobItem)
                        .Value;
                layerViewModel.Paths.Move(targetIndex, sourceIndex);
                layerViewModel.Item.VectorGraphicElement
                    .MovePath(targetIndex, sourceIndex);
                // Labels are refreshed only after both collections have been reordered.
                layerViewModel.RefreshLabels();

                UpdateShownUI();
            };
            memento.AddCallback = _ =>
            {
                var layerViewModel =
                    (LayerViewModel) _jobItemHolderService.JobItemHolderMap
                        .FirstOrDefault(x => x.Key == memento.ParentJobItem)
                        .Value;
                // Redo mirrors the undo with the source and target indices swapped.
                layerViewModel.Paths.Move(sourceIndex, targetIndex);
                layerViewModel.Item.VectorGraphicElement
                    .MovePath(sourceIndex, targetIndex);
                layerViewModel.RefreshLabels();

                UpdateShownUI();
                // Returns the original path view model captured when the memento was built.
                return pathViewModel;
            };
            memento.Description = $"move path {memento.JobItem.VectorGraphicElement}";
            return memento;
        }

        /// <summary>
        /// Reorders a metafile command within its path, with the same paired view-model and element
        /// moves as the layer and path versions.
        /// </summary>
        private JobItemAddDeleteMemento<SelectedPath, SelectedMetafileCommand, object>
            CreateMoveMetafileCommandMemento(
                MetafileCommandViewModel metafileCommandViewModel, int sourceIndex, int targetIndex)
        {
            var memento = _container.Resolve<JobItemAddDeleteMemento<SelectedPath, SelectedMetafileCommand, object>>();

            memento.JobItemHolderMap = _jobItemHolderService.JobItemHolderMap;
            memento.IsAdding = true;
            memento.JobItem = metafileCommandViewModel.Item;
            memento.ParentJobItem = ((PathViewModel) metafileCommandViewModel.Parent).Item;

            memento.DeleteCallback = () =>
            {
                var pathViewModel =
                    (PathViewModel) _jobItemHolderService.JobItemHolderMap
                        .FirstOrDefault(x => x.Key == memento.ParentJobItem)
                        .Value;
                // The observable collection is moved before the VectorGraphicPath. The path's
                // label is then refreshed once both agree.
                pathViewModel.MetafileCommands.Move(targetIndex, sourceIndex);

                var vectorGraphicPath = pathViewModel.Item.VectorGraphicElement;
                vectorGraphicPath.MoveMetafileCommand(targetIndex, sourceIndex);
                pathViewModel.RefreshLabel();

                UpdateShownUI();
            };
            // Redo: source→target on both the MetafileCommands collection and the
            // VectorGraphicPath.
            memento.AddCallback = _ =>
            {
                var pathViewModel =
                    (PathViewModel) _jobItemHolderService.JobItemHolderMap
                        .FirstOrDefault(x => x.Key == memento.ParentJobItem)
                        .Value;
                pathViewModel.MetafileCommands.Move(sourceIndex, targetIndex);

                var vectorGraphicPath = pathViewModel.Item.VectorGraphicElement;
                vectorGraphicPath.MoveMetafileCommand(sourceIndex, targetIndex);
                pathViewModel.RefreshLabel();

                UpdateShownUI();
                // Unlike the path move, this returns whatever view model sits at targetIndex after
                // the move, read from the collection.
                return pathViewModel.MetafileCommands[targetIndex];
            };
            // Example: moving a command yields "move metafile command " followed by the element's
            // string form.
            memento.Description =
                $"move metafile command {memento.JobItem.VectorGraphicElement}";
            return memento;
        }

        #endregion
    }
}
