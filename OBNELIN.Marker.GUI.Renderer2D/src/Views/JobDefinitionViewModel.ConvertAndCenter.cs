/*
 * Replaces selected vector graphic job elements with a new element of another vector graphic type
 * (persistent or extruded), turns generated fillings into ordinary layers, and moves selected job
 * elements to the origin. The conversion, filling and centering operations each read
 * SelectedJobItems, gather their undo steps in one memento list and pass it to
 * _mementoService.AddCompoundMemento, so each shows up as a single undo entry. They then publish
 * RefreshWorkspaceEvent. Conversion also suspends rendering while it works and restores the
 * selection so it points at the new elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GlmSharp;
using GongSolutions.Wpf.DragDrop;
using Prism.Mvvm;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Events;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Common.Mementos;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Plugin.Mementos;
using OBNELIN.Marker.GUI.Plugin.Services;
using OBNELIN.Marker.GUI.Renderer2D.Mementos;
using OBNELIN.Marker.GUI.Renderer2D.Services;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Marker.UndoRedo;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.Filling;
using Unity;
using Unity.Resolution;
using JobDefinition = OBNELIN.Marker.Job.JobDefinition;
using VectorGraphicUtils = OBNELIN.Marker.VectorGraphicElement.Utils;

namespace OBNELIN.Marker.GUI.Renderer2D.Views {
    public partial class JobDefinitionViewModel : BindableBase, IDragSource, IDropTarget {
        #region Private Methods

        /// <summary>
        /// Uses the first plugin type under BaseMarkableVectorGraphic that derives from the
        /// requested base type. Each eligible selected element is rebuilt as that type, inserted
        /// next to the old one, and the old one is deleted. Returns the first new view model, or
        /// null when nothing is eligible; throws when no matching plugin type exists.
        /// </summary>
        private JobElementHolderViewModel DoConvertVecotorGraphic(bool toExtrusion) {
            var baseType = toExtrusion ? typeof(BaseMarkableExtrudedVectorGraphic) : typeof(BaseMarkablePersistentVectorGraphic);
            // When no key matches, FirstOrDefault yields a default pair whose Key is null, so
            // elementType ends up null.
            var elementType = _pluginMap.ContainsKey(typeof(BaseMarkableVectorGraphic)) ? _pluginMap[typeof(BaseMarkableVectorGraphic)].FirstOrDefault(x => baseType.IsAssignableFrom(x.Key)).Key : null;
            if (elementType == null)
                throw new ApplicationException($"Cannot convert to vector graphic. No vector graphic of type {baseType} is available in your plug-ins. Please check your plug-ins.");

            var selectedItems = new HashSet<BaseSelectedJobItem>();
            // Only job element items are kept for restoring the selection after conversion.
            foreach (var vm in SelectedJobItems.OfType<JobElementHolderViewModel>().Select(x => x.Item))
                selectedItems.Add(vm);

            // Converting to persistent skips elements that are already persistent; extrusion
            // accepts every vector graphic. Example: with one persistent and one other graphic
            // selected and toExtrusion false, only the other graphic is converted.
            var elementHolderViewModels = SelectedJobItems.Where(x => x is JobElementHolderViewModel vm && vm.JobElementHolder.JobElement is BaseMarkableVectorGraphic && (toExtrusion || !(vm.JobElementHolder.JobElement is BaseMarkablePersistentVectorGraphic))).Cast<JobElementHolderViewModel>().ToList();
            // Returning here, before rendering is suspended, means no empty undo entry is
            // recorded.
            if (elementHolderViewModels.Count == 0)
                return null;

            // Rendering stays suspended while elements are replaced one by one. It is resumed and
            // the mementos are recorded even when an exception is thrown inside the loop.
            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(true);

            var mementos = new List<IMemento<JobDefinition>>();
            // Example: 3 elements give "convert to vector graphic 3 job elements", and 1 gives
            // "... 1 job element".
            var description = $"convert to vector graphic {elementHolderViewModels.Count} job element{(elementHolderViewModels.Count == 1 ? string.Empty : "s")}";

            JobElementHolderViewModel jobElementHolderViewModel = null;
            try {
            foreach (var jobElementHolderViewModel1 in elementHolderViewModels) {
                // The second tuple item is the position handed to InsertJobElement, so the
                // replacement is placed where the old element sits under its parent.
                var tuple = GetParent(jobElementHolderViewModel1);
                var vector = _markerAPI.JobElementManager.Create(elementType) as BaseMarkableVectorGraphic;
                if (vector == null)
                    throw new ApplicationException($"Cannot generate job element of type {elementType}");

                // The source can be any BaseMarkableVectorGraphic, despite the variable name.
                var persistentVectorGraphic = (BaseMarkableVectorGraphic)jobElementHolderViewModel1.JobElementHolder.JobElement;
                vector.PluginMetadata.ShortLabel = persistentVectorGraphic.PluginMetadata.ShortLabel;
                vector.PenNumber = persistentVectorGraphic.PenNumber;
                vector.Executions = persistentVectorGraphic.Executions;
                vector.MarkableConfiguration.CopyFrom(persistentVectorGraphic.MarkableConfiguration);
                vector.Condition.CopyFrom(persistentVectorGraphic.Condition);

                List<VectorGraphicLayer> layers;
                // The element is cloned so that ActivateSlices changes the copy, not the element
                // still shown. All slices run from 0 to SliceCount - 1 (5 slices give 0..4), using
                // the holder and element model matrices multiplied together.
                if (persistentVectorGraphic is BaseMultiCrossSectionVectorGraphic multiCrossSectionVectorGraphic) {
                    var multiCrossSectionVectorGraphic1 = (BaseMultiCrossSectionVectorGraphic)_markerAPI.JobElementManager.Clone(jobElementHolderViewModel1.JobElementHolder).JobElement;
                    multiCrossSectionVectorGraphic1.ActivateSlices(0, multiCrossSectionVectorGraphic.SliceCount - 1, jobElementHolderViewModel1.JobElementHolder.MarkableConfiguration.ModelMatrix * persistentVectorGraphic.MarkableConfiguration.ModelMatrix);
                    layers = multiCrossSectionVectorGraphic1.VectorGraphicEngine.Layers.ToList();
                } else {
                    // The layers are cloned, so the new element shares no layer objects with the
                    // element deleted below.
                    layers = _markerAPI.JobElementManager.CloneLayers(persistentVectorGraphic.VectorGraphicEngine.Layers).ToList();
                }

                if (toExtrusion) {
                    vector.MarkerProfile.IterationLevel = IterationLevel.Level1;
                    vector.MarkerProfile.IsAlternate = true;
                    // After joining, only the first layer becomes the contour; if there are no
                    // layers, Contour stays unset.
                    vector.VectorGraphicEngine.VectorGraphicOptimizer.JoinLayers(layers);
                    if (layers.Any())
                        ((BaseMarkableExtrudedVectorGraphic)vector).Contour = layers.First();
                } else {
                    // Each layer is appended at the current end, so the source order is kept.
                    foreach (var layer in layers) {
                        vector.VectorGraphicEngine.InsertLayer(vector.VectorGraphicEngine.Layers.Count, layer);
                    }
                }

                // Element-level filling profiles of a multi-cross-section source are copied onto
                // every layer of the new element. For other sources they stay at element level.
                foreach (var fillingProfile in persistentVectorGraphic.VectorGraphicEngine.FillingManager.FillingProfiles) {
                    if (persistentVectorGraphic is BaseMultiCrossSectionVectorGraphic) {
                        foreach (var layer in vector.VectorGraphicEngine.Layers) {
                            layer.FillingManager.AddFilling(fillingProfile);
                        }
                    } else {
                        vector.VectorGraphicEngine.FillingManager.AddFilling(fillingProfile);
                    }
                }

                var jobElementHolder = new JobElementHolder();
                jobElementHolder.SetJobElement(vector);
                // Copying the holder configuration keeps the old placement and transform on the
                // new holder.
                jobElementHolder.CopyConfigurationFrom(jobElementHolderViewModel1.JobElementHolder);

                var newJobElementHolderViewModel = InsertJobElement(jobElementHolderViewModel1, jobElementHolder, tuple.Item2, false, mementos);
                // The old item is selected on its own just before deletion; the full selection is
                // restored after the loop.
                DoSelectItems(new HashSet<BaseSelectedJobItem>() { jobElementHolderViewModel1.Item });
                DeleteJobElement(new List<BaseJobItemViewModel>() { jobElementHolderViewModel1 }, mementos);

                // The set is updated so the restored selection names the new element instead of
                // the deleted one.
                selectedItems.Remove(jobElementHolderViewModel1.Item);
                selectedItems.Add(newJobElementHolderViewModel.Item);

                if (jobElementHolderViewModel == null)
                    jobElementHolderViewModel = newJobElementHolderViewModel;

           }
            } finally {
            // This runs in finally, so rendering resumes and mementos gathered so far are recorded
            // even if the loop throws.
            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(false);
            _mementoService.AddCompoundMemento(UndoRedoManager, mementos, description);
            }

            // Runs only on success, since an exception leaves the method after the finally block.
            DoSelectItems(selectedItems);
            _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
            return jobElementHolderViewModel;
        }

        /// <summary>
        /// Turns the fillings generated for each selected vector graphic into new layers, then
        /// clears the filling profiles at element, layer and path level. Each change adds a
        /// memento.
        /// </summary>
        private void ConvertFilling() {
            var elements = SelectedJobItems.Where(x => x is JobElementHolderViewModel vm && vm.JobElementHolder.JobElement is BaseMarkableVectorGraphic).ToList();
            if (elements.Count == 0)
                return;

            var mementos = new List<IMemento<JobDefinition>>();
            var description = "convert fillings";

            // The cast holds because elements was filtered to JobElementHolderViewModel instances.
            foreach (JobElementHolderViewModel element in elements) {
                var vector = (BaseMarkableVectorGraphic)element.JobElementHolderViewModel.JobElementHolder.JobElement;
                var layers = _markerAPI.JobElementManager.CloneLayers(vector.VectorGraphicEngine.GetAllFillings(null, 1));
                foreach (var layer in layers) {
                    // The index is read again on each pass, so layers go at the current end.
                    // Example: 3 existing layers plus 2 filling layers land at indices 3 and 4.
                    var startLayerIndex = vector.VectorGraphicEngine.Layers.Count;
                    var layerViewModel = DoInsertLayer(element, startLayerIndex, layer, null);
                    mementos.Add(CreateAddLayerMemento(layerViewModel, startLayerIndex, true));
                }

                if (vector.VectorGraphicEngine.FillingManager.FillingProfiles.Any()) {
                    // The memento is created before clearing, so it captures the profiles that
                    // undo restores.
                    mementos.Add(CreateJobElementFillingMemento(element.JobElementHolderViewModel.Item));
                    vector.VectorGraphicEngine.FillingManager.ClearAllFillings();
                }

                foreach (var layerVM in element.Layers) {
                    var layer = layerVM.Item.VectorGraphicElement;
                    if (layer.FillingManager.FillingProfiles.Any()) {
                        var selectedLayer = new SelectedLayer {
                            JobElementHolder = element.JobElementHolderViewModel.JobElementHolder,
                            VectorGraphicElement = layer
                        };
                        mementos.Add(CreateLayerFillingMemento(selectedLayer));
                        layer.FillingManager.ClearAllFillings();
                        // The icon is refreshed because the layer's fillings changed.
                        layerVM.RefreshIcon();
                    }

                    foreach (var path in layerVM.Paths) {
                        var vectorGraphicPath = path.Item.VectorGraphicElement;
                        if (!vectorGraphicPath.FillingManager.FillingProfiles.Any())
                            continue;

                        var selectedPath = new SelectedPath {
                            JobElementHolder = element.JobElementHolderViewModel.JobElementHolder,
                            VectorGraphicElement = vectorGraphicPath
                        };
                        mementos.Add(CreatePathFillingMemento(selectedPath));
                        vectorGraphicPath.FillingManager.ClearAllFillings();
                        path.RefreshLabel();
                    }
                }
            }

            _mementoService.AddCompoundMemento(UndoRedoManager, mementos, description);
            _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
        }

        /// <summary>
        /// Without edit permission nothing is published and no deletion happens.
        /// </summary>
        private void OnDeleteControl() {
            if (HasUserEditJobsPermission)
                _eventAggregator.GetEvent<DeleteJobItemEvent>().Publish();
        }

        /// <summary>
        /// Moves each selected job element so that its reference point or visual center lands on
        /// the origin in x and y. One translate memento is recorded per element, plus an extra
        /// memento for persistent graphics, whose own commands are recentered.
        /// </summary>
        private void OnJobItemCentering() {
            var jobElements = SelectedJobItems.Where(x => x is JobElementHolderViewModel).Select(x => ((JobElementHolderViewModel)x).JobElementHolder).ToList();
            if (jobElements.Count == 0)
                return;

            var mementos = new List<IMemento<JobDefinition>>();
            var description = "center";

            var count = 0;
            foreach (var jobElementHolder in jobElements) {
                // By default the translation column of the model matrix is negated, which moves
                // the holder origin to zero. Example: column (10, -4, 0) gives translation (-10,
                // 4, 0).
                dvec3 translation = -jobElementHolder.MarkableConfiguration.ModelMatrix.Column3.xyz;

                if (jobElementHolder.JobElement is BaseMarkableVectorGraphic vectorGraphic) {
                    if (vectorGraphic is BaseMarkablePersistentVectorGraphic persistentVectorGraphic) {
                        var memento = _container.Resolve<MetafileCommandTransformMemento>();
                        memento.JobElement = persistentVectorGraphic;
                        memento.Description = "center commands";
                        memento.Callback = () => _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
                        mementos.Add(memento);

                        // The engine recenters its commands and returns the offset, which is
                        // stored for undo. The holder still moves by the default translation.
                        memento.Offset = persistentVectorGraphic.VectorGraphicEngine.Center(true);
                        vectorGraphic.IsDirty = true;
                    }
                    else {
                        var boundingBox = jobElementHolder.GetBoundingBox(false);
                        if (boundingBox != null) {
                            // The bounding box center is transformed by the holder matrix and z is
                            // dropped. If there is no box, the default translation stays.
                            var center = new dvec3(VectorGraphicUtils.TransformPoint(boundingBox.Center, jobElementHolder.MarkableConfiguration.ModelMatrix, true).xy, 0);
                            translation = -center;
                        }
                    }
                    // Only vector graphic elements are counted; loop flows and other elements are
                    // not.
                    count++;
                }
                else {
                    if (jobElementHolder.JobElement is BaseLoopFlow loopFlow) {
                        var boundingBox = jobElementHolder.GetBoundingBox(false);
                        // A missing bounding box falls back to the zero vector, which centers on
                        // the loop flow's own transformed origin.
                        var center = new dvec3((jobElementHolder.MarkableConfiguration.ModelMatrix * loopFlow.MarkableConfiguration.ModelMatrix * new dvec4(boundingBox?.Center ?? dvec3.Zero, 1.0)).xy, 0);
                        translation = -center;
                    }
                }

                // Every element, including those that match no branch above, gets a translate
                // memento before it is moved.
                var translateMemento = _container.Resolve<TranslateMemento>();
                translateMemento.JobElementHolder = jobElementHolder;
                translateMemento.Translation = translation;
                translateMemento.Description = "center translation";
                mementos.Add(translateMemento);
                jobElementHolder.Translate(translation);
            }

            _mementoService.AddCompoundMemento(UndoRedoManager, mementos, description);
            // The transformation center is reset to zero only when more than one vector graphic
            // element was centered.
            if (count > 1)
                _eventAggregator.GetEvent<TransformationCenterChangedEvent>().Publish(dvec3.Zero);
            _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));

            _eventAggregator.GetEvent<TransformationChangedEvent>().Publish();
        }
        #endregion
    }
}
