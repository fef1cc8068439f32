/*
 * Holds the job definition view model's handlers for aligning job elements, permission and
 * preference updates, pen-usage lookup, device grouping and selection syncing. Alignment gets the
 * selected holders back from RegroupSelectedJobItemsAndPerformOperation. It measures each holder's
 * 2D extents and their union, moves each holder, and records every move as one compound undo step.
 * The selection handlers move between selected-item models and item view models through
 * _jobItemHolderService.JobItemHolderMap and _jobDefinitionService.SelectedItems. Most of these
 * handlers end by publishing RefreshWorkspaceEvent so the workspace redraws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GlmSharp;
using GongSolutions.Wpf.DragDrop;
using Prism.Mvvm;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.UndoRedo;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device.Camera;
using OBNELIN.Marker.Device.DistanceSensor;
using OBNELIN.Marker.Device.LaserController;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.GUI.Renderer2D.Mementos;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Plugin.Services;
using OBNELIN.Marker.GUI.Plugin.Views;
using OBNELIN.Marker.GUI.Renderer2D.Services;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using OBNELIN.Marker.GUI.Common.Permission;
using OBNELIN.Marker.GUI.Plugin;
using Unity;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
    public partial class JobDefinitionViewModel : BindableBase, IDragSource, IDropTarget
    {
        #region private methods

        private void OnAlignJobElements(string alignment)
        {
            // The same string is parsed against both enums. If it names a member of only one of
            // them, the other axis falls back to None and is not moved.
            if (!Enum.TryParse(alignment, out VerticalAlignmentType verticalAlignmentType))
                verticalAlignmentType = VerticalAlignmentType.None;

            if (!Enum.TryParse(alignment, out HorizontalAlignmentType horizontalAlignmentType))
                horizontalAlignmentType = HorizontalAlignmentType.None;

            // Mementos are gathered inside the callback and only registered after it returns, so
            // undo reverses the whole alignment in one step.
            IList<IMemento<JobDefinition>> mementos = new List<IMemento<JobDefinition>>();
            RegroupSelectedJobItemsAndPerformOperation(SelectedJobItems.ToList(),
                orderedJobItemTuples =>
                {
                    // Every tuple must be a holder view model. Otherwise this throws before any
                    // holder has been measured or moved.
                    if (orderedJobItemTuples.Any(x => !(x.Item1 is JobElementHolderViewModel)))
                        throw new ApplicationException("invalid selected job items to align.");

                    //get bounding boxes of job element view models
                    Dictionary<JobElementHolder, (dvec2 x, dvec2 y)> boundingBoxesMap
                        = new Dictionary<JobElementHolder, (dvec2 x, dvec2 y)>();
                    // Each tuple holds the item, its parent and an index. A null parent means the
                    // index points into the top-level holder list, otherwise into that parent's
                    // child list.
                    foreach ((BaseJobItemViewModel jobItemViewModel, BaseJobItemViewModel parentJobItemViewModel, int jobElementHolderViewModelIndex)
                        in orderedJobItemTuples)
                    {
                        JobElementHolderViewModel jobElementHolderViewModel =
                            parentJobItemViewModel == null
                                ? JobElementHolderViewModels[jobElementHolderViewModelIndex]
                                : ((JobElementHolderViewModel)parentJobItemViewModel)
                                .ChildJobElementHolderViewModels[jobElementHolderViewModelIndex];
                        IList<double> xs = new List<double>();
                        IList<double> ys = new List<double>();
                        // The eight entries of TransformedBoundingBox are projected onto X and Y,
                        // and z is dropped. Min and max then give the holder's axis-aligned 2D
                        // extent.
                        for (int i = 0; i < 8; i++)
                        {
                            dvec3 boundingBoxPoint = jobElementHolderViewModel.JobElementHolder.TransformedBoundingBox[i];
                            xs.Add(boundingBoxPoint.x);
                            ys.Add(boundingBoxPoint.y);
                        }

                        // Each extent is stored as (min, max) in a dvec2, so .x is the minimum and
                        // .y the maximum. Adding the same holder twice would make Dictionary.Add
                        // throw.
                        boundingBoxesMap.Add(jobElementHolderViewModel.JobElementHolder,
                            (new dvec2(xs.Min(), xs.Max()), new dvec2(ys.Min(), ys.Max())));
                    }

                    // This is the union of all the extents. It needs at least one entry, because
                    // Min and Max throw on an empty sequence.
                    dvec2 totalBoundingBoxX = new dvec2(
                        boundingBoxesMap.Values.Select(x => x.x.x).Min(),
                        boundingBoxesMap.Values.Select(x => x.x.y).Max()
                    );

                    dvec2 totalBoundingBoxY = new dvec2(
                        boundingBoxesMap.Values.Select(x => x.y.x).Min(),
                        boundingBoxesMap.Values.Select(x => x.y.y).Max()
                    );

                    //perform alignment
                    foreach (JobElementHolder jobElementHolder in boundingBoxesMap.Keys)
                    {
                        (dvec2 x, dvec2 y) boundingBox = boundingBoxesMap[jobElementHolder];
                        dvec2 boundingBoxX = boundingBox.x;
                        dvec2 boundingBoxY = boundingBox.y;

                        // An axis whose alignment is None keeps a zero offset and does not move.
                        double translateX = 0;
                        double translateY = 0;

                        switch (horizontalAlignmentType)
                        {
                            case HorizontalAlignmentType.None:
                                break;
                            case HorizontalAlignmentType.Left:
                                // Example: union X is [0, 100] and the element is [30, 50]. Left
                                // gives 0 - 30 = -30, so the element starts at 0.
                                translateX = totalBoundingBoxX.x - boundingBoxX.x;
                                break;
                            case HorizontalAlignmentType.Center:
                                // Center compares midpoints times two and halves the difference.
                                // With the same numbers: (0 + 100 - (30 + 50)) / 2 = 10, which
                                // moves the element's midpoint from 40 to 50.
                                translateX = (totalBoundingBoxX.x + totalBoundingBoxX.y - (boundingBoxX.x + boundingBoxX.y)) / 2;
                                break;
                            case HorizontalAlignmentType.Right:
                                // Right aligns the maxima. With the same numbers: 100 - 50 = 50,
                                // so the element ends at 100.
                                translateX = totalBoundingBoxX.y - boundingBoxX.y;
                                break;
                            default:
                                throw new ArgumentOutOfRangeException(nameof(horizontalAlignmentType), "invalid horizontalAlignmentType");
                        }

                        switch (verticalAlignmentType)
                        {
                            case VerticalAlignmentType.None:
                                break;
                            case VerticalAlignmentType.Bottom:
                                // Bottom uses the minimum Y and Top the maximum Y, so Y grows
                                // upward in these coordinates.
                                translateY = totalBoundingBoxY.x - boundingBoxY.x;
                                break;
                            case VerticalAlignmentType.Middle:
                                translateY = (totalBoundingBoxY.x + totalBoundingBoxY.y - (boundingBoxY.x + boundingBoxY.y)) / 2;
                                break;
                            case VerticalAlignmentType.Top:
                                translateY = totalBoundingBoxY.y - boundingBoxY.y;
                                break;
                            default:
                                throw new ArgumentOutOfRangeException(nameof(verticalAlignmentType), "invalid verticalAlignmentType");
                        }

                        // Z is always zero, so alignment never moves an element in depth.
                        dvec3 translate = new dvec3(translateX, translateY, 0);
                        // A fresh memento is resolved from the container for each holder. It
                        // records the translation that is applied just below.
                        var translateMemento = _container.Resolve<TranslateMemento>();
                        translateMemento.JobElementHolder = jobElementHolder;
                        translateMemento.Translation = translate;
                        translateMemento.Description = "center translation";
                        mementos.Add(translateMemento);

                        //do real translation
                        jobElementHolder.Translate(translate);
                    }
                }
            );

            // The compound memento is added only after all translations have succeeded. If the
            // callback throws, nothing is registered.
            _mementoService.AddCompoundMemento(UndoRedoManager, mementos, "align");
            _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
        }

        private void OnUserPermissionsChanged()
        {
            // Both flags are re-read from the permission manager, and change notifications are
            // raised for each so that bindings pick up the new values.
            HasUserEditJobsPermission = _permissionManager.IsCurrentUserAllowed("pmEditJobLayouts");
            HasUserEditPensPermission = _permissionManager.IsCurrentUserAllowed("pmEditPens");
            RaisePropertyChanged(nameof(HasUserEditJobsPermission));
            RaisePropertyChanged(nameof(HasUserEditPensPermission));
        }

        private void OnChangeJobVisibility(bool isVisible)
        {
            OnViewAll(isVisible);
        }

        /// <summary>
        /// For a pen set other than the job's own, this maps each requested pen number to its
        /// nearest overriding holder. The search walks up from the first selected holder. The map
        /// is then handed to FindPensInUse, which searches the whole holder tree.
        /// </summary>
        private void FindPenUsage((PenSet, ISet<int>) penSetUsageTuple)
        {
            (PenSet penSet, ISet<int> penNumbers) = penSetUsageTuple;

            Dictionary<int, JobElementHolder> ancestorPenSetMap = new Dictionary<int, JobElementHolder>();
            // If the pen set is null or is the job's own, or nothing is selected, the ancestor map
            // stays empty.
            if (penSet != null && penSet != JobDefinition.PenSet && SelectedJobItems.Any())
            {
                JobElementHolder firstJobElementHolder = SelectedJobItems.First().JobElementHolderViewModel.JobElementHolder;

                foreach (int penNumber in penNumbers)
                {
                    JobElementHolder current = firstJobElementHolder;
                    // The walk starts at the selected holder itself and climbs Parent links. It
                    // stops at the first holder whose entry for this pen is not all-default.
                    while (current != null && current.MarkableConfiguration.MarkerProfile.PenSet[penNumber].IsAllDefault())
                    {
                        current = current.Parent;
                    }

                    // A pen that no holder up to the top overrides gets no entry in the map.
                    if (current != null)
                        ancestorPenSetMap.Add(penNumber, current);
                }
            }

            // The pen set is boxed to object to fit the tuple type that FindPensInUse takes by
            // reference.
            var penUsage = ((object)penSet, penNumbers, ancestorPenSetMap);
            FindPensInUse(JobElementHolderViewModels, ref penUsage);
        }

        private bool DoHasCommonResolvedPenSet()
        {
            // Returns false at the first selected item that is not one of the listed kinds. An
            // empty selection returns true.
            foreach (BaseSelectedJobItem selectedItem in _jobDefinitionService.SelectedItems)
            {
                // Metafile commands qualify only when they set a pen, and holders only when their
                // element is a markable vector graphic.
                if (!(selectedItem is SelectedLayer
                      || selectedItem is SelectedPath
                      || (selectedItem is SelectedMetafileCommand
                          { VectorGraphicElement: SetPenMetafileCommand })
                      || selectedItem is SelectedJobElementHolder
                          { JobElementHolder.JobElement: BaseMarkableVectorGraphic }))
                    return false;
            }

            return true;
        }

        private void OnPreferencesUpdated()
        {
            // Panel visibility comes from the machine-level Gui configuration. A null load falls
            // back to a default instance.
            GuiConfiguration appConfiguration = _markerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui", ConfigurationLevel.Machine) ?? new GuiConfiguration();

            IsCardsVisible = appConfiguration.Visibility.JobOverview.Cards;
            IsExecutionsVisible = appConfiguration.Visibility.JobOverview.Executions;
            IsExpanderVisible = !appConfiguration.Visibility.JobOverview.HideAll;
            IsMotfVisible = appConfiguration.Visibility.JobOverview.Motf;
            IsWorkspaceConfigurationVisible = appConfiguration.Visibility.JobOverview.WorkspaceConfiguration;
            IsPenSetVisible = appConfiguration.Visibility.JobOverview.PenSet;

            // The actual-coordinates setting comes from the user-level Gui configuration. The old
            // value is kept so a change can be detected.
            GuiConfiguration c = _markerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui",
                configurationLevel: ConfigurationLevel.User) ?? new GuiConfiguration();
            bool oldShowActualCoordinates = _showActualCoordinates;
            _showActualCoordinates = c.ShowActualCoordinates;

            // Tolerances come from the user-level Shared configuration, also with a default when
            // the load returns null.
            var s = _markerAPI.ConfigurationManager.LoadConfiguration<SharedConfiguration>("Shared", ConfigurationLevel.User) ?? new SharedConfiguration();
            _tolerances = s.Tolerances;

            // The UI is rebuilt only while it is showing and the coordinate setting has actually
            // changed.
            if (_isShowingUI && _showActualCoordinates != oldShowActualCoordinates) ShowUI(false);
        }

        private IList<DeviceCollectionViewModel> GetDeviceControllerViewModels()
        {
            // Builds one device bundle per scan controller of the job. With no job, or no
            // scan-controller group, the result is an empty list.
            List<DeviceCollectionViewModel> ret = new List<DeviceCollectionViewModel>();

            if (JobDefinition != null)
            {
                // Each device group is found by its interface type. A missing group leaves that
                // device slot null in every bundle.
                DeviceControllerGroupViewModel scanControllerViewModel = _deviceControllerService.AllDeviceControllerViewModels.FirstOrDefault(x => x.InterfaceType == typeof(BaseScanController));
                DeviceControllerGroupViewModel scanHeadViewModel = _deviceControllerService.AllDeviceControllerViewModels.FirstOrDefault(x => x.InterfaceType == typeof(BaseScanHead));
                DeviceControllerGroupViewModel laserControllerViewModel = _deviceControllerService.AllDeviceControllerViewModels.FirstOrDefault(x => x.InterfaceType == typeof(BaseLaserController));
                DeviceControllerGroupViewModel cameraViewModel = _deviceControllerService.AllDeviceControllerViewModels.FirstOrDefault(x => x.InterfaceType == typeof(BaseCamera));
                DeviceControllerGroupViewModel distanceSensorViewModel = _deviceControllerService.AllDeviceControllerViewModels.FirstOrDefault(x => x.InterfaceType == typeof(BaseDistanceSensor));

                if (scanControllerViewModel != null)
                {
                    foreach (BaseScanController scanController in JobDefinition.GetScanControllers())
                    {
                        DeviceControllerViewModel controllerViewModel = scanControllerViewModel.DeviceControllerViewModels.FirstOrDefault(x => x.DeviceController == scanController);
                        // Scan controllers without a matching view model are skipped.
                        if (controllerViewModel != null)
                        {
                            // Scan heads and the laser are matched by plugin ShortLabel. The first
                            // camera is matched by its ScanHead reference, and the first distance
                            // sensor by comparing ScanHeadID with the head's ShortLabel.
                            DeviceCollectionViewModel devices = new DeviceCollectionViewModel
                            {
                                ScanControllerViewModel = controllerViewModel as ScanControllerViewModel,
                                ScanHead0ViewModel = scanHeadViewModel?.DeviceControllerViewModels
                                    .FirstOrDefault(x => x.DeviceController.PluginMetadata.ShortLabel ==
                                                         scanController.ScanHeads?.FirstOrDefault()?.PluginMetadata.ShortLabel),
                                ScanHead1ViewModel = scanController.ScanHeads.Count() > 1
                                    ? scanHeadViewModel?.DeviceControllerViewModels
                                        .FirstOrDefault(x => x.DeviceController.PluginMetadata.ShortLabel ==
                                                             scanController.ScanHeads.ElementAt(1)?.PluginMetadata.ShortLabel)
                                    : null,
                                LaserControllerViewModel = laserControllerViewModel?.DeviceControllerViewModels
                                    .FirstOrDefault(x => x.DeviceController.PluginMetadata.ShortLabel ==
                                                         scanController.LaserController?.PluginMetadata.ShortLabel) as LaserControllerViewModel,
                                Camera0ViewModel = cameraViewModel?.DeviceControllerViewModels
                                    .FirstOrDefault(x => ((BaseCamera)x.DeviceController).ScanHead ==
                                                         scanController.ScanHeads.FirstOrDefault()),
                                DistanceSensor0ViewModel = distanceSensorViewModel?.DeviceControllerViewModels
                                    .FirstOrDefault(x => ((BaseDistanceSensor)x.DeviceController).ScanHeadID ==
                                                         scanController.ScanHeads.FirstOrDefault()?.PluginMetadata.ShortLabel),

                            };
                            // The second camera and sensor are set after the initializer because
                            // they depend on devices.ScanHead1ViewModel, which does not exist
                            // until the object is built.
                            devices.Camera1ViewModel = cameraViewModel?.DeviceControllerViewModels
                                .FirstOrDefault(x => ((BaseCamera)x.DeviceController).ScanHead ==
                                                     devices.ScanHead1ViewModel?.DeviceController);
                            devices.DistanceSensor1ViewModel = distanceSensorViewModel?.DeviceControllerViewModels
                                .FirstOrDefault(x => ((BaseDistanceSensor)x.DeviceController).ScanHeadID ==
                                                     devices.ScanHead1ViewModel?.DeviceController.PluginMetadata.ShortLabel);
                            ret.Add(devices);
                        }
                    }
                }
            }

            return ret;
        }

        private void OnSelectAllJobElementsRequested()
        {
            // Selects every top-level element of the active job. The holder serves as both the
            // holder and the vector graphic element of each selection.
            DoSelectItems(new HashSet<BaseSelectedJobItem>(_jobDefinitionService.ActiveJobDefinition.JobElements.Select(x =>
                new SelectedJobElementHolder
                {
                    JobElementHolder = x,
                    VectorGraphicElement = x,
                })));
            _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
        }

        private void SelectRoot()
        {
            // DoSelectRoot only changes selection state. This wrapper also updates the shown UI
            // and refreshes the workspace.
            DoSelectRoot();
            UpdateShownUI();
            _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
        }

        private void DoSelectRoot(bool forcePenSetRefresh = false)
        {
            IsRootSelected = true;
            // The selection is cleared in the service, and then each selected view model in the
            // map is deselected, so tree and workspace agree.
            _jobDefinitionService.SelectedItems.Clear();
            foreach (BaseJobItemViewModel itemViewModel in _jobItemHolderService.JobItemHolderMap.Values)
            {
                // Only view models that are currently selected are written.
                if (itemViewModel.IsSelected)
                    itemViewModel.IsSelected = false;
            }

            // The pen set is refreshed with null arguments after root selection. The caller can
            // force the refresh.
            RefreshJobPenSet(null, null, true, forcePenSetRefresh);
        }

        private void OnWorkspaceSelectedItemsChanged(IList<BaseSelectedJobItem> selectedItems)
        {
            IList<(BaseJobItemViewModel itemViewModel, HashSet<int> indices)> itemViewModelTuples =
                new List<(BaseJobItemViewModel, HashSet<int>)>();
            foreach (BaseSelectedJobItem selectedItem in selectedItems)
            {
                // Items other than metafile commands carry index -1. A metafile command carries
                // its selected point index.
                int index = -1;
                if (selectedItem is SelectedMetafileCommand selectedMetafileCommand)
                    index = selectedMetafileCommand.PointIndex;

                // Selected items with no view model in the map are dropped.
                if (_jobItemHolderService.JobItemHolderMap.ContainsKey(selectedItem))
                    itemViewModelTuples.Add((_jobItemHolderService.JobItemHolderMap[selectedItem],
                        new HashSet<int>{index}));
            }

            // Forwards workspace selection to the shared selection handler. The flags differ from
            // those used by other callers.
            OnJobSelectedItemsChanged(itemViewModelTuples, false, false, true, true);
        }

        private void OnVectorGraphicElementListSelectedItemChanged(ISet<BaseJobItemViewModel> vectorGraphicElementViewModels)
        {
            HashSet<BaseSelectedJobItem> selectedItems = new HashSet<BaseSelectedJobItem>();
            foreach (BaseJobItemViewModel itemViewModel in vectorGraphicElementViewModels)
            {
                JobElementHolderViewModel viewModel = itemViewModel.JobElementHolderViewModel;

                // Elements that keep their own vector graphic get layer, path or command
                // selections. Any other view model type under them adds nothing.
                if (viewModel.JobElementHolder.JobElement is BaseMarkablePersistentVectorGraphic)
                {
                    switch (itemViewModel)
                    {
                        case LayerViewModel layerViewModel:
                            selectedItems.Add(layerViewModel.Item); //SelectedLayer
                            break;
                        case PathViewModel pathViewModel:
                            selectedItems.Add(pathViewModel.Item); //SelectedPath
                            break;
                        case MetafileCommandViewModel metafileCommandViewModel:
                            selectedItems.Add(metafileCommandViewModel.Item); //SelectedMetafileCommand
                            break;
                    }
                }
                else
                    selectedItems.Add(viewModel.Item); //SelectedJobElementHolder
            }

            // Duplicate selections collapse in the set before selection is applied and the
            // workspace is refreshed.
            DoSelectItems(new HashSet<BaseSelectedJobItem>(selectedItems));
            _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
        }
        #endregion
    }
}
