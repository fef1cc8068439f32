/*
 * Opens the property dialogs for the current selection of job items. ShowUI handles a single
 * selected item by sending it to its element or metafile editor, and otherwise tells the user that
 * exactly one item is needed. ShowCommonUI edits several job element holders through one cloned
 * element, and ShowCommonLaserOnMetafileUI does the same for laser-on commands gathered from the
 * selection. Each dialog is tagged with a fresh GUID kept in _lastUIRequestID, and callbacks
 * ignore results whose ID does not match, so only the latest dialog clears _isShowingUI or applies
 * edits. Apply writes the edits to every selected element, records them as one compound memento
 * and refreshes the workspace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using GlmSharp;
using GongSolutions.Wpf.DragDrop;
using Newtonsoft.Json;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Common.Permission;
using OBNELIN.Marker.GUI.Common.Properties;
using OBNELIN.Marker.GUI.Plugin.Services;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.JobElement.GUI;
using OBNELIN.Marker.JobElement.ImageProcessing;
using OBNELIN.Marker.UndoRedo;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using OBNELIN.Marker.VectorGraphicElement.GUI;
using OBNELIN.Marker.GUI.Events;


namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
    public partial class JobDefinitionViewModel :  BindableBase, IDragSource, IDropTarget
    {
        /// <summary>
        /// With exactly one selected item, a holder gets its element UI and any other item goes to
        /// the metafile editor. When forceJobElementHolder is true, a child item instead opens the
        /// UI of its parent holder. With zero or several items, an informational dialog is shown.
        /// _isShowingUI is set on entry, and this method clears it only in the informational-dialog
        /// branch.
        /// </summary>
        private void ShowUI(bool forceJobElementHolder = false)
        {
            _isShowingUI = true;

            var selectedJobItems = SelectedJobItems.ToList() ;

            if (selectedJobItems.Count == 1)
            {
                BaseJobItemViewModel item = selectedJobItems.First();
                if (item is JobElementHolderViewModel jobElementHolderViewModel)
                {
                    // An image-processing automation can ask for its own element UI. The handler
                    // is attached before the element UI opens, so requests the element raises go
                    // to OnImageProcessingElementUIRequested.
                    if (jobElementHolderViewModel.JobElementHolder.JobElement is BaseImageProcessingAutomation imageProcessingAutomation)
                    {
                        imageProcessingAutomation.ImageProcessingElementUIRequested += OnImageProcessingElementUIRequested;
                    }

                    ShowJobElementUI(jobElementHolderViewModel);
                }
                else
                {
                    // Get parent job holder view model
                    JobElementHolderViewModel? jobElementHolderVM = null;

                    // Resolves the owning holder for the three child item kinds. Any other type
                    // leaves it null, and that null is passed on unchanged when
                    // forceJobElementHolder is set.
                    switch (item)
                    {
                        case LayerViewModel layerViewModel:
                            jobElementHolderVM = layerViewModel.JobElementHolderViewModel;
                            break;
                        case PathViewModel pathViewModel:
                            jobElementHolderVM = pathViewModel.JobElementHolderViewModel;
                            break;
                        case MetafileCommandViewModel metafileCommandViewModel:
                            jobElementHolderVM = metafileCommandViewModel.JobElementHolderViewModel;
                            break;
                    }

                    // When forced, the parent holder's settings open instead of the item's own
                    // editor. For example, a selected path shows its holder's element dialog.
                    if (forceJobElementHolder)
                        ShowJobElementUI(jobElementHolderVM);
                    else
                        switch (item)
                        {
                            case LayerViewModel layerViewModel:
                                ShowMetafileUI(layerViewModel);
                                break;
                            case PathViewModel pathViewModel:
                                ShowMetafileUI(pathViewModel);
                                break;
                            case MetafileCommandViewModel metafileCommandViewModel:
                                ShowMetafileUI(metafileCommandViewModel);
                                break;
                        }
                }
            }
            else
            {
                // A new ID ties the close callback to this dialog. If a later dialog has replaced
                // _lastUIRequestID, closing this older one does not reset _isShowingUI.
                _lastUIRequestID = Guid.NewGuid();
                // The message depends on the count: an empty selection asks for an item, and two
                // or more asks for just one.
                DialogParameters dialogParameters = new()
                {
                    { "ID", _lastUIRequestID },
                    { "InternalTitle", GUIResources.Objectproperties },
                    { "ConfirmationType", ConfirmationType.CloseOnlyButton },
                    { "Actions", new List<ConfirmationAction>() },
                    { "Content", selectedJobItems.Any() ? GUIResources.Multipleitemsareselectedpleaseselectonlyoneitemtoshowitssettings : GUIResources.Noitemisselectedpleaseselectanitemtoshowitssettings }
                };

                DialogService.Show("ShowUIRequest", dialogParameters, x =>
                {
                    if (!x.Parameters.TryGetValue<Guid>("ID", out var requestID) || requestID != _lastUIRequestID)
                        return;
                    _isShowingUI = false;
                });
            }
        }

        /// <summary>
        /// Opens one dialog that edits several job element holders together. It reads the first
        /// selected item, so an empty selection is not allowed, and it acts only when that item is
        /// a holder. Every further item is cast to JobElementHolderViewModel for the comparison, so
        /// those items must be holders as well.
        /// </summary>
        private void ShowCommonUI()
        {
            List<BaseJobItemViewModel> selectedJobItems = SelectedJobItems.ToList();
            BaseJobItemViewModel item = selectedJobItems.First();
            if (item is JobElementHolderViewModel jobElementHolderViewModel)
            {
                _isShowingUI = true;

                // Clone for undo
                JobElementHolder clonedJobElementHolder = _markerAPI.JobElementManager.Clone(jobElementHolderViewModel.JobElementHolder);
                // The dialog is built on this clone, and the first holder's values seed its
                // fields. The Apply callback below is where ShowUICallback writes the dialog's
                // values into each selected element.
                BaseJobElement clonedJobElement = clonedJobElementHolder.JobElement;

                // Update property mask
                PropertyMask? commonMask = new();

                // True when every item's type is the first item's type or derives from it. If the
                // first item is a base type and the rest derive from it, the result is true. If a
                // later item's type is unrelated to the first item's type, or is a base of it, the
                // result is false.
                var hasCommonType = selectedJobItems.All(x => selectedJobItems.First().GetType().IsAssignableFrom(x.GetType()));

                // For markable elements, the clone's scan controller set is replaced with those of
                // the job definition. The element's own UI mask is used only when the types agree,
                // and an empty mask is used otherwise. Non-markable elements keep the empty mask
                // created above.
                if (clonedJobElement is BaseMarkableJobElement baseMarkableJobElement)
                {
                    baseMarkableJobElement.AvailableScanControllers.Clear();
                    baseMarkableJobElement.AvailableScanControllers.UnionWith(JobDefinition.GetScanControllers());
                    commonMask = hasCommonType ? clonedJobElement.GetUIMask() : new PropertyMask();
                }

                // The same commonMask receives the comparison with each further holder, so the
                // mask reflects the whole selection before the UI is built.
                foreach (var item1 in selectedJobItems.Skip(1))
                {
                    var selected = ((JobElementHolderViewModel)item1).Item.JobElementHolder;
                    clonedJobElement.CompareWith(clonedJobElementHolder, selected, commonMask);
                }

                _lastUIRequestID = Guid.NewGuid();
                // The request ID is renewed before the UI is created, and both the Apply callback
                // and the close callback compare against this value.
                var ui = clonedJobElement.ShowUI(clonedJobElementHolder, "Setting", commonMask);

                ui.HasUserEditPermission = _permissionManager.IsCurrentUserAllowedToCreateOrEdit(clonedJobElement.PluginMetadata);
                // Automation elements need the job-edit permission for the custom settings view.
                // Every other element type gets it regardless.
                ui.CustomSettingViewHasUserEditJobsPermission = clonedJobElement is not BaseAutomationJobElement || HasUserEditJobsPermission;

                ui.SharedPluginSettingsVis = Visibility.Collapsed;

                // The element-specific settings panel is removed when the types differ or the mask
                // is not a markable mask, so only the shared settings remain.
                if (!hasCommonType || commonMask is not MarkableJobElementMask)
                {
                    if (ui.CustomSettingsView is JobElementSettingsHolderView customSettingsView)
                        customSettingsView.SettingsView = null;
                }

                if (clonedJobElement is BaseMarkableJobElement)
                {
                    // This cast expects a markable element's shared settings view to hold a
                    // SharedMarkableJobElementSettingsView. The pen number map is generated from
                    // the first selected holder only.
                    var sharedSettingView = (SharedMarkableJobElementSettingsView)((SharedJobElementSettingsView)ui.SharedSettingsView).SharedSettingsView;
                    IDictionary<int, (JobElementHolder processed, bool overlapping, MarkerPen originalPen)> penNumberResolutionMap = _penResolutionService.GeneratePenNumberResolutionMap(JobDefinition, jobElementHolderViewModel.JobElementHolder);
                    sharedSettingView.PenNumberResolutionMap = penNumberResolutionMap;

                    sharedSettingView.TransformationBoundingBoxVis = Visibility.Collapsed;
                    sharedSettingView.ShowPen = false;
                    sharedSettingView.HasFilling = true;
                    sharedSettingView.SupportIterationLevel = true;
                    // The Transformation and BoundingBox sections follow the system-level "Gui"
                    // configuration. They stay visible when that configuration or the setting is
                    // missing, because of the ?? true fallback.
                    sharedSettingView.ShowTransformation = _markerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui", ConfigurationLevel.System)?.Visibility.JobElementSettings.Transformation ?? true;
                    sharedSettingView.ShowBoundingBox = _markerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui", ConfigurationLevel.System)?.Visibility.JobElementSettings.BoundingBox ?? true;
                }
                // Filling stays available only if every selected element is a fillable markable
                // vector graphic. A single element that is not, such as a non-vector element,
                // turns off filling, fillability and iteration level for the whole dialog.
                if (selectedJobItems.Any(x => x.JobElementHolderViewModel.JobElementHolder.JobElement is not BaseMarkableVectorGraphic {IsFillable: true}))
                {
                    if (ui.CustomSettingsView is JobElementSettingsHolderView customSettingsView)
                        customSettingsView.IsFillable = false;

                    if (((SharedJobElementSettingsView)ui.SharedSettingsView).SharedSettingsView is SharedMarkableJobElementSettingsView sharedSettingView)
                    {
                        sharedSettingView.HasFilling = false;
                        sharedSettingView.IsFillable = false;
                        sharedSettingView.SupportIterationLevel = false;
                    }
                }
                // Iteration level likewise needs support on every selected element, including
                // fillable ones that passed the check above.
                if (selectedJobItems.Any(x => x.JobElementHolderViewModel.JobElementHolder.JobElement is not BaseMarkableJobElement{ SupportIterationLevel: true }))
                {
                    if (((SharedJobElementSettingsView)ui.SharedSettingsView).SharedSettingsView is SharedMarkableJobElementSettingsView sharedSettingView)
                        sharedSettingView.SupportIterationLevel = false;
                }

                // OK and Apply are disabled without the job-edit permission. Only Apply carries a
                // callback here, and it leaves the dialog open because it is not an interaction
                // end.
                List<ConfirmationAction> actions = new(3)
                {
                    new ConfirmationAction {  Title = GUIResources.Dashok, IsInteractionEnd  = true, IsDefaultHandler = true, IsEnabled = HasUserEditJobsPermission},
                    new ConfirmationAction {  Title = GUIResources.Dashcancel, IsInteractionEnd  = true, IsCancelHandler = true},
                    new ConfirmationAction
                    {
                        Title = GUIResources.Dashapply,
                        IsInteractionEnd = false,
                        IsCancelHandler = false,
                        IsEnabled = HasUserEditJobsPermission,
                        Callback = dialogResult =>
                        {
                            // Results from a stale dialog are ignored, and so are results whose
                            // custom view is not a settings holder view.
                            if(!dialogResult.Parameters.TryGetValue<Guid>("ID", out var requestID) || requestID != _lastUIRequestID || ui.CustomSettingsView is not JobElementSettingsHolderView settingsHolderView )
                                return;

                            // Each selected element takes the edited values of the dialog; their
                            // mementos form one compound, so a single undo reverts the change on
                            // every selected element.
                            var mementos = new List<IMemento<JobDefinition>>();
                            foreach (BaseJobItemViewModel selectedEntry in selectedJobItems)
                            {
                                var selectedJobElementHolderViewModel = selectedEntry.JobElementHolderViewModel;
                                // The memento is created before ShowUICallback changes the
                                // element, in the same order for every selected element.
                                mementos.Add(CreateJobElementPropertyMemento(selectedJobElementHolderViewModel.Item));
                                selectedJobElementHolderViewModel.JobElementHolder.JobElement.ShowUICallback(selectedJobElementHolderViewModel.JobElementHolder, ui);
                            }

                            _mementoService.AddCompoundMemento(UndoRedoManager, mementos, $"common property changes for {selectedJobItems.Count} objects.");
                            // Publishing the event makes the workspace redraw with the new
                            // property values.
                            _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
                        }
                    }
                };
                DialogParameters dialogParameters = new()
                {
                    { "ID", _lastUIRequestID },
                    { "InternalTitle", $"{selectedJobItems.Count} objects - {Assets.GUIResources.Propertiessmall}" },
                    { "ConfirmationType", ConfirmationType.CloseOnlyButton },
                    { "Actions", actions},
                    { "Content", ui }
                };

                DialogService.Show("ShowUIRequest", dialogParameters, x =>
                {
                    if (!x.Parameters.TryGetValue<Guid>("ID", out var requestID) || requestID != _lastUIRequestID)
                        return;
                    _isShowingUI = false;
                });
            }
        }

        /// <summary>
        /// Edits laser-on commands in bulk. Selected holders, layers and paths are expanded to the
        /// laser-on commands they contain. Laser-on commands selected directly are kept as they are.
        /// </summary>
        private void ShowCommonLaserOnMetafileUI()
        {
            // Collects Item1 of every tuple that RegroupSelectedJobItemsAndPerformOperation passes
            // to the callback. The grouping itself is decided by that method.
            var regroupedSelectedJobItems = new List<BaseJobItemViewModel>();
            RegroupSelectedJobItemsAndPerformOperation(SelectedJobItems.ToList(), items => regroupedSelectedJobItems.AddRange(items.Select(x =>x.Item1)));

            var selectedJobItems = new List<BaseJobItemViewModel>();
            foreach (BaseJobItemViewModel regroupedItem in regroupedSelectedJobItems)
            {
                // Each selected node is expanded to the laser-on commands beneath it. For example,
                // a selected layer with two paths, each holding one laser-on command and one other
                // command, yields two entries. Directly selected commands of other kinds are
                // dropped.
                switch (regroupedItem)
                {
                    case JobElementHolderViewModel holderViewModel:
                        foreach (LayerViewModel layer in holderViewModel.Layers)
                        {
                            foreach (PathViewModel path in layer.Paths)
                                selectedJobItems.AddRange(path.MetafileCommands.Where(x => x.Item.VectorGraphicElement is LaserOnMetafileCommand));
                        }
                        break;
                    case LayerViewModel layerViewModel:
                        foreach (PathViewModel path in layerViewModel.Paths)
                            selectedJobItems.AddRange(path.MetafileCommands.Where(x => x.Item.VectorGraphicElement is LaserOnMetafileCommand));
                        break;
                    case PathViewModel pathViewModel:
                        selectedJobItems.AddRange(pathViewModel.MetafileCommands.Where(x => x.Item.VectorGraphicElement is LaserOnMetafileCommand));
                        break;
                    case MetafileCommandViewModel commandViewModel when commandViewModel.Item.VectorGraphicElement is LaserOnMetafileCommand:
                        selectedJobItems.Add(regroupedItem);
                        break;
                }
            }

            // Every entry added above is a MetafileCommandViewModel, so this test fails only when
            // no laser-on command was found, which leads to the invalid-selection message.
            BaseJobItemViewModel?  firstJobItem = selectedJobItems.FirstOrDefault();
            if (firstJobItem is MetafileCommandViewModel metafileCommandViewModel)
            {
                _isShowingUI = true;

                PropertyMask commonMask = new();

                // Clone for undo
                BaseMetafileCommand? copyMetafileCommand = metafileCommandViewModel.Item.VectorGraphicElement;
                // The dialog is built on a clone of the first command, and the other commands are
                // compared against it to fill commonMask.
                BaseMetafileCommand? clonedMetafileCommand = _markerAPI.JobElementManager.CloneMetafileCommands(new List<BaseMetafileCommand>() { copyMetafileCommand }).First();

                foreach (MetafileCommandViewModel item in selectedJobItems.Skip(1).Cast<MetafileCommandViewModel>())
                {
                    var selected = item.Item.VectorGraphicElement;
                    clonedMetafileCommand.CompareWith(selected, commonMask);
                }

                var ui = clonedMetafileCommand.ShowUI("Settings", commonMask);
                if (ui is BaseVectorGraphicElementView vectorGraphicElementView)
                {
                    vectorGraphicElementView.HasUserEditJobsPermission = HasUserEditJobsPermission;
                    // With _showActualCoordinates set, points are shown through the model matrix
                    // of the first command's holder. Otherwise the identity matrix shows them
                    // unchanged.
                    vectorGraphicElementView.PointTransformation = _showActualCoordinates ? metafileCommandViewModel.JobElementHolderViewModel.JobElementHolder.MarkableConfiguration.ModelMatrix : dmat4.Identity;
                }
                // Marks the view as a WPF shared-size scope, so grids inside it whose columns
                // share a SharedSizeGroup get matching widths.
                Grid.SetIsSharedSizeScope(ui, true);

                _lastUIRequestID = Guid.NewGuid();
                List<ConfirmationAction> actions = new(3)
                {
                    new ConfirmationAction {  Title = GUIResources.Dashok, IsInteractionEnd  = true, IsDefaultHandler = true, IsEnabled = HasUserEditJobsPermission},
                    new ConfirmationAction {  Title = GUIResources.Dashcancel, IsInteractionEnd  = true, IsCancelHandler = true},
                    new ConfirmationAction
                    {
                        Title = GUIResources.Dashapply,
                        IsInteractionEnd = false,
                        IsCancelHandler = false,
                        IsEnabled = HasUserEditJobsPermission,
                        Callback = dialogResult =>
                        {
                            // Results from a stale dialog are ignored. A null mask also counts as
                            // no edit, because the null-conditional result is not equal to true.
                            if(!dialogResult.Parameters.TryGetValue<Guid>("ID", out var requestID) || requestID != _lastUIRequestID)
                                return ;

                            // Nothing is recorded when no value was edited, so no empty undo
                            // step is pushed.
                            if (ui.Mask?.PropertyMap.Values.Any(flag => flag.HasFlag(MultipleValuesFlag.Modified)) != true)
                                return ;

                            // Every laser-on command takes the edited values; their mementos form
                            // one compound, which gives a single undo step.
                            var mementos = new List<IMemento<JobDefinition>>();
                            foreach (MetafileCommandViewModel selectedLaserOnCmd in selectedJobItems)
                            {
                                // Commands without an element or without a holder view model are
                                // skipped and get no memento. The undo description therefore
                                // counts mementos rather than selected commands.
                                if (selectedLaserOnCmd.Item.VectorGraphicElement == null || selectedLaserOnCmd.JobElementHolderViewModel == null )
                                    continue;

                                mementos.Add(CreateMetafileCommandPropertyMemento(selectedLaserOnCmd.Item));
                                selectedLaserOnCmd.Item.VectorGraphicElement.ShowUICallback(ui);
                                // Each changed command marks its owning vector graphic as dirty
                                // after the new values are applied.
                                selectedLaserOnCmd.MarkableVectorGraphic.IsDirty = true;
                            }
                            _mementoService.AddCompoundMemento(UndoRedoManager, mementos, $"common property changes for {mementos.Count} commands.");
                            _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
                        }
                    }
                };
                // The title combines the total command count with the first command's label, for
                // example "3 <label> - properties".
                DialogParameters dialogParameters = new()
                {
                    { "ID", _lastUIRequestID },
                    { "InternalTitle", $"{selectedJobItems.Count} {metafileCommandViewModel.Item.VectorGraphicElement.Label} - {Assets.GUIResources.Propertiessmall}" },
                    { "ConfirmationType", ConfirmationType.CloseOnlyButton },
                    { "Actions", actions},
                    { "Content", ui }
                };

                DialogService.Show("ShowUIRequest", dialogParameters, x =>
                {
                    if (!x.Parameters.TryGetValue<Guid>("ID", out var requestID) || requestID != _lastUIRequestID)
                        return;
                    _isShowingUI = false;
                });
            }
            else
            {
                // Reached when the expanded selection holds no laser-on command, so no dialog for
                // editing is opened.
                DialogService.ShowSimpleDialog("GeneralDialog", GUIResources.InvalidSelection, GUIResources.NoLaserOnCommandIsFoundInTheSelectedItems, null, ConfirmationType.OkOnlyButton);
            }
        }
    }
}
