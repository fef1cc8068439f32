using GlmSharp;
using GongSolutions.Wpf.DragDrop;
using MultiPointEditor.Common;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.Camera;
using OBNELIN.Marker.Device.DistanceSensor;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Events;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.Permission;
using OBNELIN.Marker.GUI.Common.Properties;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Plugin.Events;
using OBNELIN.Marker.GUI.Plugin.Services;
using OBNELIN.Marker.InternalPlugin.JobExecutors;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.Job.Executor;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace OBNELIN.Marker.GUI.Plugin.Views
{
    /// <summary>
    /// View model for the active devices.
    /// </summary>
    public class ActiveDevicesViewModel : BindableBase,
        IDragSource,
        IDropTarget
    {
        /// <summary>
        /// The marker lib
        /// </summary>
        private readonly MarkerAPI _markerAPI;

        /// <summary>
        /// The event aggregator
        /// </summary>
        private readonly IEventAggregator _eventAggregator;

        /// <summary>
        /// The device controller service
        /// </summary>
        private readonly DeviceControllerService _deviceControllerService;

        /// <summary>
        /// Settings views of the dialogs that are open: DoShowDeviceUI adds each view, and the
        /// dialog's close callback removes it. OnJobScanControllerChanged walks this set to refresh
        /// views that can refresh themselves.
        /// </summary>
        private readonly HashSet<PluginSettingsView> _settingViews = [];

        /// <summary>
        /// Gets the <see cref="ObrotorDialogService"/>.
        /// </summary>
        public ObrotorDialogService DialogService { get; }

        /// <summary>
        /// Gets the active devices configured in the device configuration.
        /// </summary>
        public ObservableCollection<DeviceControllerGroupViewModel> ActiveDevices => _deviceControllerService?.AllDeviceControllerViewModels;

        /// <summary>
        /// Gets the delete device command.
        /// </summary>
        public ICommand DeleteDeviceCommand { get; }

        /// <summary>
        /// Gets the open device configuration command.
        /// </summary>
        public ICommand ShowUICommand { get; }

        /// <summary>
        /// Gets the set default scancontroller command
        /// </summary>
        public ICommand SetDefaultScanControllerCommand { get; }

        /// <summary>
        /// Gets the clone device command.
        /// </summary>
        public ICommand CloneDeviceCommand { get; }

        /// <summary>
        /// The sub device dialog service
        /// </summary>
        private readonly ObrotorDialogService _subDeviceDialogService;

        /// <summary>
        /// Answers the "pmConfigureDevices" permission query in UpdateUserPermissions.
        /// </summary>
        private readonly ObrotorPermissionManager _permissionManager;

        /// <summary>
        /// Gets or sets a value indicating whether the user has permission to change device configuration.
        /// </summary>
        public bool HasUserCnfgDevsPermission
        {
            get => _hasUserCnfgDevsPermission;
            // SetProperty raises change notification only when the value actually changes, so
            // repeated permission events with the same result do not notify bindings.
            set => SetProperty(ref _hasUserCnfgDevsPermission, value);
        }

        /// <summary>
        /// Supplies a native owner window in OpenCalibrationWindow when no WPF window of the
        /// application is active.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        private bool _hasUserCnfgDevsPermission;
        /// <summary>
        /// Set just before a device dialog is shown and cleared in its close callback;
        /// OnDevicesChanged only reopens a dialog while it is true. OpenCalibrationWindow clears it
        /// while its window is open and restores the saved value afterwards.
        /// </summary>
        private bool _isShowingUI;
        /// <summary>
        /// Holds the DoDisposeUI local function of the last dialog opened. Only one is kept, so
        /// opening a sub-device dialog replaces the parent's entry.
        /// </summary>
        private Action _uiDisposeDelegate;
        /// <summary>
        /// The view model whose dialog OnDevicesChanged reopens; it is set together with
        /// _uiDisposeDelegate.
        /// </summary>
        private DeviceControllerViewModel _shownDeviceControllerViewModel;

        /// <summary>
        /// Initializes a new instance of the <see cref="ActiveDevicesViewModel"/> class.
        /// </summary>
        /// <param name="markerAPI">The marker lib.</param>
        /// <param name="eventAggregator">The event aggregator.</param>
        /// <param name="deviceControllerService">The device controller service.</param>
        /// <param name="dialogService">The dialog service.</param>
        /// <param name="subDeviceDialogService">The sub device dialog service.</param>
        /// <param name="permissionManager">The permission manager.</param>
        public ActiveDevicesViewModel(MarkerAPI markerAPI, IEventAggregator eventAggregator, DeviceControllerService deviceControllerService, ObrotorDialogService dialogService, ObrotorDialogService subDeviceDialogService, ObrotorPermissionManager permissionManager)
        {
            _markerAPI = markerAPI;
            _eventAggregator = eventAggregator;
            _deviceControllerService = deviceControllerService;
            DialogService = dialogService;
            _subDeviceDialogService = subDeviceDialogService;
            _permissionManager = permissionManager;
            // ShowUICommand, DeleteDeviceCommand and CloneDeviceCommand take no parameter and act
            // on the item found by FindSelectedItem, while SetDefaultScanControllerCommand
            // receives its view model as the command parameter.
            ShowUICommand = new DelegateCommand(ShowDeviceUI);
            DeleteDeviceCommand = new DelegateCommand(DeleteDevice);
            SetDefaultScanControllerCommand = new DelegateCommand<DeviceControllerViewModel>(SetDefaultScanController);
            CloneDeviceCommand = new DelegateCommand(CloneDevice);

            _eventAggregator.GetEvent<DevicesChangedEvent>().Subscribe(OnDevicesChanged);
            _eventAggregator.GetEvent<ExportDeviceConfigurationEvent>().Subscribe(OnDeviceConfigurationExporting);
            _eventAggregator.GetEvent<ImportDeviceConfigurationEvent>().Subscribe(OnDeviceConfigurationImporting);
            // Wrapped in a lambda because DoShowDeviceUI's extra optional parameters stop it from
            // matching the event's single-argument handler directly; this path always opens a
            // top-level dialog without a callback.
            _eventAggregator.GetEvent<ShowDeviceUIRequested>().Subscribe(x => DoShowDeviceUI(x));
            _eventAggregator.GetEvent<UserPermissionsChangedEvent>().Subscribe(OnUserPermissionsChanged);
            _eventAggregator.GetEvent<JobScanControllerChangedEvent>().Subscribe(OnJobScanControllerChanged);
            _eventAggregator.GetEvent<AssignScanHeadsEvent>().Subscribe(OnScanHeadsAssigning);
            // Sets the initial permission value, because UserPermissionsChangedEvent only reports
            // later changes.
            UpdateUserPermissions();
        }

        /// <summary>
        /// Rebuilds an open device dialog after the device set changes: it disposes the current UI
        /// through the stored delegate and shows the same view model again, so the dialog is
        /// created from the new device state.
        /// </summary>
        private void OnDevicesChanged()
        {
            if (_isShowingUI)
            {
                _uiDisposeDelegate?.Invoke();
                DoShowDeviceUI(_shownDeviceControllerViewModel);
            }
        }

        /// <summary>
        /// The remote interface assigns scan heads, by short label (an empty label leaves the place
        /// free), to a scan controller; it waits for "OK" or the reason it failed.
        /// </summary>
        private void OnScanHeadsAssigning((string Controller, string Head1, string Head2) request)
        {
            // Heads and controller are looked up among all devices known to the device manager, by
            // plugin short label and ignoring case.
            var devices = _markerAPI.DeviceManager.Devices;
            bool IsNamed(BaseDeviceController device, string label) => device.PluginMetadata.ShortLabel.Equals(label, StringComparison.OrdinalIgnoreCase);
            var scanController = devices.OfType<BaseScanController>().FirstOrDefault(x => IsNamed(x, request.Controller));
            // Empty or null head labels are dropped, so ("SC1", "", "H2") assigns one head, H2,
            // and ("SC1", "", "") assigns an empty list.
            var labels = new[] { request.Head1, request.Head2 }.Where(x => !string.IsNullOrEmpty(x)).ToList();
            // Each remaining label maps to its first matching head or to null. The list keeps
            // label order, so the index of the first null at the not-found check is also the index
            // of the missing label.
            var scanHeads = labels.Select(label => devices.OfType<BaseScanHead>().FirstOrDefault(x => IsNamed(x, label))).ToList();
            // The reply is "OK" unless a lookup fails or the assignment throws; checks run in
            // order, so a missing controller is reported before any missing head.
            var result = "OK";
            if (scanController == null)
                result = $"Scan controller {request.Controller} not found.";
            else if (scanHeads.Contains(null))
                result = $"Scan head {labels[scanHeads.IndexOf(null)]} not found.";
            else
            {
                try
                {
                    scanController.AssignScanHeads(scanHeads);
                    // DevicesChangedEvent is published only after a successful assignment, which
                    // makes OnDevicesChanged reopen any open device dialog.
                    _eventAggregator.GetEvent<DevicesChangedEvent>().Publish();
                }
                catch (Exception exception)
                {
                    // Any exception from the assignment is reported by its message alone instead
                    // of reaching the publisher.
                    result = exception.Message;
                }
            }
            // A reply is published on every path, so the remote side always gets either "OK" or
            // one error text.
            _eventAggregator.GetEvent<ScanHeadsAssignedEvent>().Publish(result);
        }

        /// <summary>
        /// Called when the job's scan controllers change; only open settings views whose custom
        /// view implements IRefreshable are refreshed, and other views are skipped.
        /// </summary>
        private void OnJobScanControllerChanged()
        {
            foreach (PluginSettingsView settings in _settingViews)
            {
                if (settings.CustomSettingsView is IRefreshable refreshable)
                {
                    refreshable.Refresh();
                }
            }
        }

        /// <summary>
        /// Called when user permissions changed.
        /// </summary>
        private void OnUserPermissionsChanged()
        {
            UpdateUserPermissions();
        }

        /// <summary>
        /// Updates the user permissions.
        /// </summary>
        private void UpdateUserPermissions()
        {
            // The result is bound through HasUserCnfgDevsPermission, whose setter notifies the
            // view.
            HasUserCnfgDevsPermission = _permissionManager.IsCurrentUserAllowed("pmConfigureDevices");
        }

        /// <summary>
        /// Sets the default scancontroller
        /// </summary>
        private void SetDefaultScanController(DeviceControllerViewModel defaultDeviceControllerViewModel)
        {
            // Delegates entirely to the service, which decides how the default flag moves between
            // controllers.
            _deviceControllerService.SetDefaultScanController(defaultDeviceControllerViewModel);
        }

        /// <summary>
        /// Deletes the selected inactive device.
        /// </summary>
        private void DeleteDevice()
        {
            // Acts on the first selected device in group order; with nothing selected the command
            // does nothing and no dialog is shown.
            DeviceControllerViewModel selectedDeviceControllerViewModel = FindSelectedItem();
            if (selectedDeviceControllerViewModel is null)
            {
                return;
            }

            // Only scan controllers get the reference warning and the configuration cleanup after
            // deletion.
            bool isScanControllerToDelete = selectedDeviceControllerViewModel is ScanControllerViewModel;
            // The short label is read before the dialog because configurations refer to scan
            // controllers by this name, and the closure below still needs it after the device is
            // gone.
            string deviceName = selectedDeviceControllerViewModel.ShortLabel;
            string msgTxt = CreateMsgTxt(deviceName, isScanControllerToDelete);

            // The deletion runs in the dialog callback, so nothing changes until the user answers.
            DialogService.ShowSimpleDialog("GeneralDialog",
                GUIResources.Confirmation,
                msgTxt,
                dialogResult =>
                {
                    // Only action index 0, the first action of the YesNo dialog, deletes; any
                    // other index or a missing value leaves the device in place.
                    if (dialogResult.Parameters.TryGetValue("SelectedActionIndex", out int actionIndex) &&
                        actionIndex == 0)
                    {
                        // spread the word that a device has been deleted
                        var dev = selectedDeviceControllerViewModel.DeviceController; // capture it in the closure
                        // The device is removed from the service before DeviceDeletedEvent goes
                        // out, so subscribers see the updated list and get the controller captured
                        // above.
                        _deviceControllerService.DeleteDevice(selectedDeviceControllerViewModel);
                        _eventAggregator.GetEvent<DeviceDeletedEvent>().Publish(dev);
                        if (isScanControllerToDelete)
                        {
                            // Configurations are cleaned up only after the device is deleted; both
                            // methods load the stored configuration again, change it and save it.
                            DeleteReferencingWorkspaceConfigurations(deviceName);
                            DeleteReferencingStandAloneConfiguration(deviceName);
                        }
                    }
                },
                ConfirmationType.YesNo);
        }

        /// <summary>
        /// Builds the confirmation text. For a scan controller with references it adds a warning
        /// first: for "SC1" used by stand-alone configuration "Cfg" and workspace "W1" the text
        /// starts "Attention: The device 'SC1' is referenced in:", then one line for 'Cfg' and one
        /// for 'W1', then the note that they will be deleted. The localized removal question is
        /// always appended.
        /// </summary>
        private string CreateMsgTxt(string deviceName, bool isScanControllerToDelete)
        {
            string resultTxt = String.Empty;

            if (isScanControllerToDelete)
            {
                var referencingWorkspaces = GetReferencingWorkspaceConfigurations(deviceName);
                var referencingStandAloneConfig = GetReferencedStandAloneConfiguration(deviceName);
                bool hasReferencingElements = referencingWorkspaces.Count > 0;
                // GetReferencedStandAloneConfiguration returns an empty string when no stand-alone
                // entry exists for the name, which is what this comparison tests.
                bool hasStandAloneConfig = referencingStandAloneConfig != String.Empty;
                if (hasReferencingElements || hasStandAloneConfig)
                {
                    resultTxt += "Attention: The device '" + deviceName + "' is referenced in:";
                    resultTxt += hasStandAloneConfig ? ("\n  - stand-alone configuration '" + referencingStandAloneConfig + "'"): String.Empty;
                    foreach (var workspaceName in referencingWorkspaces)
                        resultTxt += "\n    - workspace configuration '" + workspaceName + "'";
                    resultTxt += "\n\nAll referencing elements will be deleted as well.\n\n";
                }
            }

            resultTxt += String.Format(GUIResources.RemoveDeviceFromBeingManaged, deviceName);

            return resultTxt;
        }

        /// <summary>
        /// Lists the names of workspace configurations that have an enabled scan controller entry
        /// with the given name. A workspace with two such entries is listed twice.
        /// </summary>
        private List<string> GetReferencingWorkspaceConfigurations(string scanControllerName)
        {
            var workspaceConfigurations = _markerAPI.ConfigurationManager.LoadWorkspaceConfigurations();
            List<string> referencingWorkspaceConfigurations = new List<string>();

            foreach (var workspaceConfiguration in workspaceConfigurations)
            {
                // Entries are matched by name and must also be enabled to count for the warning
                // text.
                var scanControllers = workspaceConfiguration.ScanControllers.ToList();
                foreach (var scanController in scanControllers)
                    if (scanController.Name == scanControllerName && scanController.IsEnabled)
                        referencingWorkspaceConfigurations.Add(workspaceConfiguration.Name);
            }
            return referencingWorkspaceConfigurations;
        }

        /// <summary>
        /// Removes every scan controller entry with the given name, enabled or not, from every
        /// workspace configuration, then saves all of them back.
        /// </summary>
        private void DeleteReferencingWorkspaceConfigurations(string scanControllerName)
        {
            var workspaceConfigurations = _markerAPI.ConfigurationManager.LoadWorkspaceConfigurations();
            foreach (var workspaceConfiguration in workspaceConfigurations)
            {
                // The loop walks a copy so that entries can be removed from the original
                // collection inside it.
                var scanControllers = workspaceConfiguration.ScanControllers.ToList();
                foreach (var scanController in scanControllers)
                    if (scanController.Name == scanControllerName)
                        workspaceConfiguration.ScanControllers.Remove(scanController);
            }
            // All loaded workspace configurations are saved, including those that did not change.
            _markerAPI.ConfigurationManager.SaveWorkspaceConfigurations(workspaceConfigurations);
        }

        /// <summary>
        /// Reads the machine-specific "Shared" configuration; its stand-alone entries are keyed by
        /// scan controller name.
        /// </summary>
        private string GetReferencedStandAloneConfiguration(string scanControllerName)
        {
            SharedConfiguration sharedConfiguration = _markerAPI.ConfigurationManager.LoadConfiguration<SharedConfiguration>(
                "Shared",
                ConfigurationLevel.MachineSpecific,
                null,
                true);

            // Returns the last used configuration name of the entry for this controller, or an
            // empty string when there is no entry.
            return (sharedConfiguration.StandAloneConfigurations.ContainsKey(scanControllerName)) ? 
                sharedConfiguration.StandAloneConfigurations[scanControllerName].LastUsedConfigName : String.Empty;
        }

        private void DeleteReferencingStandAloneConfiguration(string scanControllerName)
        {
            // Loads with the same arguments as GetReferencedStandAloneConfiguration so that the
            // save below writes back to the same configuration.
            SharedConfiguration sharedConfiguration = _markerAPI.ConfigurationManager.LoadConfiguration<SharedConfiguration>(
                "Shared",
                ConfigurationLevel.MachineSpecific,
                null,
                true);

            if (sharedConfiguration.StandAloneConfigurations.ContainsKey(scanControllerName))
                sharedConfiguration.StandAloneConfigurations.Remove(scanControllerName);

            // Saved even when no entry was removed.
            _markerAPI.ConfigurationManager.SaveConfiguration(
                sharedConfiguration,
                "Shared",
                ConfigurationLevel.MachineSpecific,
                null,
                true);
        }

        /// <summary>
        /// Clones the device.
        /// </summary>
        private void CloneDevice()
        {
            // With nothing selected, or when the service returns no clone, nothing is published.
            DeviceControllerViewModel selectedDeviceControllerViewModel = FindSelectedItem();
            if (selectedDeviceControllerViewModel is null)
            {
                return;
            }
            var clonedDeviceControllerViewModel = _deviceControllerService.CloneDevice(selectedDeviceControllerViewModel);
            if (clonedDeviceControllerViewModel is null)
            {
                return;
            }
            // DeviceAdded is published only for a clone the service actually created.
            _eventAggregator.GetEvent<DeviceAdded>().Publish(clonedDeviceControllerViewModel);
        }

        /// <summary>
        /// Finds the selected device.
        /// </summary>
        /// <returns>The selected device.</returns>
        private DeviceControllerViewModel FindSelectedItem()
        {
            // Returns the first selected device view model across all groups in display order, or
            // null when none is selected. The inner break ends the scan of one group, and the
            // check after it ends the outer loop.
            DeviceControllerViewModel selectedDeviceControllerViewModel = null;
            foreach (var deviceControllerGroupViewModel in ActiveDevices)
            {
                foreach (var deviceControllerViewModel in deviceControllerGroupViewModel.DeviceControllerViewModels)
                {
                    if (!deviceControllerViewModel.IsSelected)
                    {
                        continue;
                    }

                    selectedDeviceControllerViewModel = deviceControllerViewModel;
                    break;
                }
                if (selectedDeviceControllerViewModel is not null)
                {
                    break;
                }
            }

            return selectedDeviceControllerViewModel;
        }

        /// <summary>
        /// Called when device configuration is importing.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        private void OnDeviceConfigurationImporting(string filePath)
        {
            // Import and export are handled entirely by the service; these handlers only pass on
            // the path from the event.
            _deviceControllerService.ImportDeviceConfiguration(filePath);
        }

        /// <summary>
        /// Called when device configuration is exporting.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        private void OnDeviceConfigurationExporting(string filePath)
        {
            _deviceControllerService.ExportDeviceConfiguration(filePath);
        }

        /// <summary>
        /// Shows the current UI of the selected device.
        /// </summary>
        private void ShowDeviceUI()
        {
            // Does nothing when no device is selected.
            DeviceControllerViewModel selectedDeviceControllerViewModel = FindSelectedItem();
            
            if (selectedDeviceControllerViewModel == null)
                return;

            DoShowDeviceUI(selectedDeviceControllerViewModel);
        }

        /// <summary>
        /// Opens the settings dialog of one device. A top-level dialog goes through DialogService;
        /// a sub-device dialog, opened from another dialog, goes through _subDeviceDialogService
        /// and passes on the callback it was given. The local functions below capture this call's
        /// device, view, controller and scan head and act only for this dialog.
        /// </summary>
        private void DoShowDeviceUI(DeviceControllerViewModel deviceControllerViewModel, bool isSubDevice = false, Action callback = null)
        {
            var device = deviceControllerViewModel.DeviceController;
            // The device is marked selected even when the request came from an event or a
            // sub-device, so the list highlights the device being edited.
            deviceControllerViewModel.IsSelected = true;

            // The view is registered so that job scan controller changes can refresh it while the
            // dialog is open.
            var ui = device.ShowUI("Setting");
            _settingViews.Add(ui);

            // A sub-device dialog opened from this view uses it as caller.
            _subDeviceDialogService.Caller = ui;

            // Scan controllers, cameras and distance sensors can ask for another device's dialog
            // through DeviceUIRequested. The handler is detached before being attached so that
            // this call leaves one subscription of it.
            var scanController = device as BaseScanController;
            if (scanController != null)
            {
                scanController.DeviceUIRequested -= OnSubDeviceUIRequested;
                scanController.DeviceUIRequested += OnSubDeviceUIRequested;
            }
            BaseCamera camera = device as BaseCamera;
            if (camera != null)
            {
                camera.DeviceUIRequested -= OnSubDeviceUIRequested;
                camera.DeviceUIRequested += OnSubDeviceUIRequested;
            }
            BaseDistanceSensor distanceSensor = device as BaseDistanceSensor;
            if (distanceSensor != null)
            {
                distanceSensor.DeviceUIRequested -= OnSubDeviceUIRequested;
                distanceSensor.DeviceUIRequested += OnSubDeviceUIRequested;
            }
            BaseScanHead scanHead = device as BaseScanHead;
            // Holds the process transformation the controller had before the first mark pattern
            // run from this dialog; null until then. HandleSetProcessTransformationRequested uses
            // it to restore the transformation.
            dmat4? initialProcessTransformation = null;
            if (scanHead is not null)
            {
                // The scan head reports its requests through delegate properties; assigning
                // replaces any handler set by an earlier dialog, and DoDisposeUI sets them back to
                // null.
                scanHead.FocusTesterRequested = HandleFocusTesterRequest;
                scanHead.CalibrationRequested = HandleCalibratonRequested;
                scanHead.MarkPatternRequested = HandleMarkPatternRequested;
                scanHead.CancelJobLoopRequested = HandleCancelJobLoopRequested;
                scanHead.SetProcessTransformationRequested = HandleSetProcessTransformationRequested;
            }

            // OK ends the interaction and is the default action, Cancel ends it and is the cancel
            // action, and Apply leaves the dialog open.
            List<ConfirmationAction> actions = new(3)
            {
                new ConfirmationAction()
                {
                    Title = GUIResources.Dashok,
                    IsInteractionEnd = true,
                    IsDefaultHandler = true
                },
                new ConfirmationAction()
                {
                    Title = GUIResources.Dashcancel,
                    IsInteractionEnd = true,
                    IsCancelHandler = true
                },
                new ConfirmationAction()
                {
                    Title = GUIResources.Dashapply,
                    IsInteractionEnd = false,
                    IsCancelHandler = false
                }
            };

            // The same view is passed as both "Content" and "Ui". "ScanController" is null when
            // the device is not a scan controller, and "Callback" is null for top-level dialogs.
            IDialogParameters parameters = new DialogParameters()
            {
                { "InternalTitle", deviceControllerViewModel.ShortLabel + " " + OBNELIN.Marker.Assets.GUIResources.Propertiessmall },
                { "Content", ui },
                { "ConfirmationType", ConfirmationType.OkCancel },
                { "Actions", actions },
                { "Ui", ui },
                { "DeviceControllerViewModel", deviceControllerViewModel },
                { "Callback", callback},
                { "ScanController", scanController }
            };


            // Sub-device dialogs go through the service whose Caller was set to this view above.
            var service = isSubDevice ? _subDeviceDialogService : DialogService;
            // The shared state is recorded before Show so it already describes this dialog if a
            // device change arrives while it is open.
            _isShowingUI = true;
            _uiDisposeDelegate = DoDisposeUI;
            _shownDeviceControllerViewModel = deviceControllerViewModel;

            // The close callback clears the shared state and removes the view from the refresh set
            // before the UI is disposed. The fields describe the last dialog shown, so closing a
            // sub-device dialog also clears them while its parent stays open.
            service.Show("ShowDeviceUIRequest",
                parameters,
                a =>
                {
                    _isShowingUI = false;
                    _uiDisposeDelegate = null;
                    _shownDeviceControllerViewModel = null;
                    _settingViews.Remove(ui);
                    DoDisposeUI();
                });

            // Tears down this dialog's UI: it disposes the custom view if it is disposable,
            // detaches the sub-device handler from a controller or camera, and clears the scan
            // head callbacks. The device's own DisposeUI runs last, after those handlers are gone.
            void DoDisposeUI()
            {

                if (ui.CustomSettingsView is IDisposable disposableUi)
                {
                    disposableUi.Dispose();
                }
                if (scanController is not null)
                {
                    scanController.DeviceUIRequested -= OnSubDeviceUIRequested;
                    // Only a connected controller triggers the empty LaserEmissionChangedEvent.
                    if (scanController.IsConnected) _eventAggregator.GetEvent<LaserEmissionChangedEvent>().Publish(new List<JobDefinition>());//disarm laser
                }
                if (scanHead is not null)
                {
                    // Clearing the callbacks stops the scan head from calling handlers of a dialog
                    // that is closed.
                    scanHead.FocusTesterRequested = null;
                    scanHead.CalibrationRequested = null;
                    scanHead.MarkPatternRequested = null;
                    scanHead.CancelJobLoopRequested = null;
                    scanHead.SetProcessTransformationRequested = null;
                }
                if (camera != null)
                {
                    camera.DeviceUIRequested -= OnSubDeviceUIRequested;
                }
                device.DisposeUI(ui);
            }

            void HandleFocusTesterRequest(ObservableCollection<double> bias)
            {
                // Publishes the bias list together with this dialog's scan head so the focus
                // tester knows which head it is for.
                _eventAggregator.GetEvent<ShowFocusTesterEvent>().Publish((bias, scanHead));
            }

            // Opens the dialog of a device that another device's dialog asks for, passing on that
            // device's callback.
            void OnSubDeviceUIRequested(BaseDeviceController subDevice, Action subDeviceCallback)
            {
                // subDevice == null means request of stand-alone-configuration manager
                if (subDevice == null)
                {
                    _eventAggregator.GetEvent<ShowStandAloneManagerEvent>().Publish();
                    return;
                }
                // The group is found by interface type and the view model by reference. A device
                // that is not listed gets a temporary view model, which is not added to
                // ActiveDevices.
                var groupViewModel = ActiveDevices.FirstOrDefault(x => x.InterfaceType.IsInstanceOfType(subDevice));
                var subDeviceViewModel = groupViewModel?.DeviceControllerViewModels.FirstOrDefault(x => x.DeviceController == subDevice);
                subDeviceViewModel ??= new DeviceControllerViewModel()
                {
                    DeviceController = subDevice,
                    IsDefault = false,
                    ShortLabel = subDevice.PluginMetadata.ShortLabel,
                    IsConnected = subDevice.IsConnected
                };
                DoShowDeviceUI(subDeviceViewModel, true, subDeviceCallback);
            }

            // The first item of the payload indexes the scan head's correction files, and the
            // second receives the path of a newly saved file. Without an associated controller,
            // the user is asked first and may open the calibration window anyway with a null
            // controller. A controller without a laser controller only gets a warning.
            void HandleCalibratonRequested((int, Action<string>) payload)
            {
                var usedScancontroller = GetAssociatedScanController();

                if (usedScancontroller is null)
                {
                    DialogService.ShowSimpleDialog("GeneralDialog",
                        GUIResources.NoScancontrollerFound,
                        GUIResources.NoScanControllerMsg,
                        (x) =>
                        {
                            x.Parameters.TryGetValue("SelectedActionIndex", out int actionIndex);
                            if (actionIndex == 0)
                            {
                                OpenCalibrationWindow(usedScancontroller, payload, scanHead);
                            }
                        });
                    return;
                }

                if (usedScancontroller.LaserController is null)
                {
                    DialogService.ShowSimpleDialog("GeneralDialog",
                        GUIResources.Error,
                        GUIResources.NoLaserWarning + '\n' + usedScancontroller.PluginMetadata.ShortLabel,
                        null,
                        ConfirmationType.Warning);
                }
                else
                {
                    OpenCalibrationWindow(usedScancontroller, payload, scanHead);
                }
            }

            // Marks a square test pattern with the controller that owns this scan head. With
            // usePointer it shows the square in a loop on the card with the pointer; otherwise it
            // marks it once on the host with the armed laser. Both paths restore the pointer and
            // armed state afterwards. The method is async void, so its callers do not wait for it,
            // and exceptions from the runs are shown in a dialog.
            async void HandleMarkPatternRequested(double size, int penNumber, bool usePointer)
            {
                var usedScancontroller = GetAssociatedScanController();
                if (usedScancontroller is null || usedScancontroller.LaserController is null) return; //Error already indicated

                JobDefinition jobDefinition = _markerAPI.JobManager.CreateNewJob("Mark pattern");
                // The new job starts from a copy of the active pen set, see GetActivePenSet.
                jobDefinition.PenSet.CopyFrom(GetActivePenSet(), false);

                BaseMarkableVectorGraphic element = GetVectorGraphic();

                // A rectangle is used as pattern
                var vecLayer = element.VectorGraphicEngine.AddLayer();
                // The path is a closed square of side size centred on the origin: size 10 gives
                // the corners (-5,-5), (5,-5), (5,5), (-5,5) and back to (-5,-5).
                vecLayer.AddPath(new dvec3(-size / 2, -size / 2, 0), false, false)
                    .PolyLineTo(new List<dvec3> {
                        new dvec3(size / 2, -size / 2, 0),
                        new dvec3(size/2, size / 2, 0),
                        new dvec3(-size / 2, size/2, 0),
                        new dvec3(-size/2, -size/2, 0)
                    });
                element.PenNumber = penNumber;

                JobElementHolder jobElementHolder = jobDefinition.AddJobElement(element);

                jobDefinition.ScanControllers.Add(usedScancontroller);


                // The armed and pointer states are read before any change so the finally blocks
                // can put them back.
                bool initialTargetingState = usedScancontroller.LaserController.GetLaserArmed();
                bool initialPointerState = usedScancontroller.LaserController.GetPointerEnabled();

                // Stored only on the first run, because the host branch below sets the identity
                // transformation; later runs would otherwise save the identity instead of the
                // original.
                initialProcessTransformation ??= usedScancontroller.GetProcessTransformation();

                if (usePointer) // the equivalent of targeting
                {
                    // The laser is disarmed if it was armed, and the pointer is switched off and
                    // on again, so that the pattern is traced by the pointer.
                    if (initialTargetingState) usedScancontroller.LaserController.ArmLaser(false);
                    usedScancontroller.LaserController.EnablePointer(false);
                    usedScancontroller.LaserController.EnablePointer(true);
                    // A pen with mark and jump speed 5 and no wobble is added under the requested
                    // pen number to the element's own pen set, and the job is set to repeat.
                    jobElementHolder.MarkableConfiguration.MarkerProfile.PenSet.AddPen(penNumber, new MarkerPen()
                    {
                        MarkSpeed = 5,
                        JumpSpeed = 5,
                        WobbleMode = WobbleMode.None
                    });
                    jobDefinition.Repeat = true;

                    // The profile for the on-card executor uses live preview, no dynamic content,
                    // a single virtual list pool and an exit for infinite loops.
                    BaseJobExecutorProfile jobExecutorProfile = _markerAPI.JobManager.GenerateJobExecutorProfile(typeof(OnCardJobExecutor));
                    jobExecutorProfile.PreviewMarkingMode = OBNELIN.Marker.Job.Executor.PreviewMode.LivePreview;
                    jobExecutorProfile.SupportsDynamicContent = false;
                    jobExecutorProfile.ListPoolMap.Clear();
                    jobExecutorProfile.ListPoolMap.Add(91, OBNELIN.Marker.Job.Executor.PoolType.Virtual);
                    jobExecutorProfile.ProvideInfiniteLoopExit = true; // avoid many virtual performance warnings

                    try
                    {
                        // A first run is followed by a second with job looping enabled that skips
                        // the jumps to the first element. HandleCancelJobLoopRequested turns the
                        // loop off again.
                        await _markerAPI.JobManager.RunAsync(jobDefinition, jobExecutorProfile);
                        jobExecutorProfile.ExecutorOptions = OBNELIN.Marker.Job.Executor.JobElementExecutor.ExecutorOptions.SkipJumpsToFirstElement;
                        usedScancontroller.EnableJobLoop(true);
                        await _markerAPI.JobManager.RunAsync(jobDefinition, jobExecutorProfile);
                    }
                    catch (Exception ex)
                    {
                        DialogService.ShowSimpleDialog("GeneralDialog",
                            GUIResources.Error,
                            ex.Message,
                            null,
                            ConfirmationType.Warning);
                    }
                    finally
                    {
                        // The pointer and laser states are restored once the runs have ended, also
                        // after a failed run.
                        if (!initialPointerState) usedScancontroller.LaserController.EnablePointer(false);
                        if (initialTargetingState) usedScancontroller.LaserController.ArmLaser(true);
                    }

                    jobExecutorProfile = null;
                }
                else //The equivalent of the "Test scanner" action
                {
                    // The process transformation is set to identity for the test mark; this branch
                    // does not restore it, while HandleSetProcessTransformationRequested can
                    // restore it later from the value saved above.
                    usedScancontroller.SetProcessTransformation(dmat4.Identity);

                    try
                    {
                        // The pointer is switched off and the laser armed only when needed, and
                        // the finally block undoes just those changes.
                        if (initialPointerState) usedScancontroller.LaserController.EnablePointer(false);
                        if (!initialTargetingState) usedScancontroller.LaserController.ArmLaser(true);

                        // Listeners are told which job may emit laser light before the run; the
                        // empty list in the finally block reports that none does.
                        _eventAggregator.GetEvent<LaserEmissionChangedEvent>().Publish(new List<JobDefinition>() { jobDefinition });

                        await _markerAPI.JobManager.RunAsync(jobDefinition, typeof(OnHostJobExecutor));
                    }
                    catch (Exception ex)
                    {
                        DialogService.ShowSimpleDialog("GeneralDialog",
                            GUIResources.Error,
                            ex.Message,
                            null,
                            ConfirmationType.Warning);
                    }
                    finally
                    {
                        if (!initialTargetingState) usedScancontroller.LaserController.ArmLaser(false);
                        if (initialPointerState) usedScancontroller.LaserController.EnablePointer(true);

                        _eventAggregator.GetEvent<LaserEmissionChangedEvent>().Publish(new List<JobDefinition>());//disarm laser
                    }
                }
            }

            // Does nothing when no controller owns this scan head.
            void HandleCancelJobLoopRequested()
            {
                var usedScancontroller = GetAssociatedScanController();
                if (usedScancontroller is null) return;
                usedScancontroller.EnableJobLoop(false);
            }

            // A given transformation is applied as it is; null restores the transformation saved
            // before the first mark pattern run. Nothing happens without a controller, or when
            // null is passed before any run saved a value.
            void HandleSetProcessTransformationRequested(dmat4? transformation)
            {
                var usedScancontroller = GetAssociatedScanController();
                if (usedScancontroller is null || (transformation is null && initialProcessTransformation is null)) return;
                usedScancontroller.SetProcessTransformation(transformation ?? initialProcessTransformation.Value);
            }

            // Looks up, on each call, the first controller in the group whose interface type is
            // exactly BaseScanController that has this scan head assigned, so changes to the
            // assignment are seen; returns null if there is none.
            BaseScanController GetAssociatedScanController()
            {
                var scanControllerGroup = _deviceControllerService.AllDeviceControllerViewModels.FirstOrDefault(x => x.InterfaceType == typeof(BaseScanController));
                return scanControllerGroup?.DeviceControllerViewModels
                    .Select(x => x.DeviceController as BaseScanController)
                    .FirstOrDefault(x => x?.ScanHeads.Contains(scanHead) == true);
            }
        }

        /// <summary>
        /// Builds a list of the user-specific pen sets, then the machine-specific default pen set,
        /// then the machine-specific pen sets. The user-level ActivePenSetIndex selects from it: a
        /// negative index i gives -i-1 in the user sets, and a non-negative one is shifted past
        /// them. With two user sets, -2 gives 1 (the second user set), 0 gives 2 (the default) and
        /// 1 gives 3 (the first machine set). An index outside the list falls back to the default.
        /// </summary>
        private PenSet GetActivePenSet()
        {
            ApplicationConfiguration applicationConfiguration = _markerAPI.ConfigurationManager.LoadApplicationConfiguration(ConfigurationLevel.MachineSpecific);
            ApplicationConfiguration applicationMachineConfiguration = _markerAPI.ConfigurationManager.LoadApplicationConfiguration(ConfigurationLevel.UserSpecific);

            List<PenSet> penSets = new();
            penSets.AddRange(applicationMachineConfiguration.PenSetsConfiguration.PenSets);
            penSets.Add(applicationConfiguration.PenSetsConfiguration.DefaultPenSet);
            penSets.AddRange(applicationConfiguration.PenSetsConfiguration.PenSets);

            int activePenSetIndex = (applicationMachineConfiguration.PenSetsConfiguration.ActivePenSetIndex < 0 ? -applicationMachineConfiguration.PenSetsConfiguration.ActivePenSetIndex - 1 : applicationMachineConfiguration.PenSetsConfiguration.ActivePenSetIndex + applicationMachineConfiguration.PenSetsConfiguration.PenSets.Count);
            return activePenSetIndex < 0 || activePenSetIndex >= penSets.Count ? applicationConfiguration.PenSetsConfiguration.DefaultPenSet : penSets[activePenSetIndex];
        }

        /// <summary>
        /// Shows the calibration window modally for one correction file of the scan head. While it
        /// is open, the controller's process transformation is reset and the main window and the
        /// windows it owns are dimmed. Afterwards it restores the windows, resets the head's
        /// calibration if a file was saved, reassigns the heads, publishes DevicesChangedEvent and
        /// restores the transformation and the _isShowingUI flag. The controller may be null; the
        /// scan head must not be.
        /// </summary>
        private void OpenCalibrationWindow(BaseScanController usedScancontroller, (int, Action<string>) payload, BaseScanHead scanHead)
        {
            // _isShowingUI is false for the whole call, including the DevicesChangedEvent
            // published at the end, so OnDevicesChanged does not reopen the settings dialog that
            // is still open underneath; the saved value is restored last.
            bool isShowingUI = _isShowingUI;
            _isShowingUI = false;

            // The active WPF window becomes the owner; when none is active, the native foreground
            // window is set as owner through the interop helper.
            Window owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);

            MainWindow mpe = new(_markerAPI) { Owner = owner };
            if (mpe.Owner is null)
            {
                WindowInteropHelper windowInteropHelper = new(mpe) { Owner = GetForegroundWindow() };
            }

            List<BaseScanHead> scanHeads = new();
            // Each new correction file path is passed to the requester's callback and announced in
            // an auto-clearing status bar notification.
            mpe.PathChanged += path =>
            {
                payload.Item2?.Invoke(path);
                _eventAggregator.GetEvent<AddNotificationEvent>().Publish(new StatusBarNotification()
                {
                    Message = "Changing correction file to " + Path.GetFileName(path),
                    Type = StatusBarNotification.NotificationType.Info,
                    AutoClear = true,
                    Interval = 10 * 1000
                });
            };

            dmat4 initialTransformation = dmat4.Identity;
            int currentScanHeadIndex = 0;
            // With a controller, the assigned heads are saved for reassignment afterwards, the
            // current transformation is saved before being reset, and the head's index is used; a
            // head not in the list gives -1, which is raised to 0.
            if (usedScancontroller != null)
            {
                scanHeads = usedScancontroller.ScanHeads.ToList();
                initialTransformation = usedScancontroller.GetProcessTransformation();
                usedScancontroller.ResetProcessTransformation();
                currentScanHeadIndex = Math.Max(0, scanHeads.IndexOf(scanHead));
            }
            mpe.SetMarkerLib(_markerAPI, usedScancontroller, currentScanHeadIndex);

            // Opens the head's current correction file at the requested index, if one is set.
            if (!string.IsNullOrWhiteSpace(scanHead.CorrectionFiles[payload.Item1]))
                mpe.OpenFile(scanHead.CorrectionFiles[payload.Item1]);

            // The window gets a copy of the active pen set that inherits from the default, so its
            // changes do not reach the stored pen set.
            mpe.SetPenSet(new PenSet().CopyFrom(GetActivePenSet(), false).InheritFromDefault());

            try
            {
                if (Application.Current.MainWindow != null)
                {
                    Application.Current.MainWindow.Opacity = 0.3;
                }

                // Windows whose topmost owner is the main window are dimmed as well, except the
                // calibration window itself.
                foreach (var window in Application.Current.Windows.OfType<Window>().Where(x => FindParentWindow(x) == Application.Current.MainWindow && x != mpe))
                {
                    window.Opacity = 0.3;
                }

                // ShowDialog blocks until the window closes; the finally block restores the UI
                // even if it throws.
                mpe.ShowDialog();
            }
            finally
            {
                if (Application.Current.MainWindow != null)
                {
                    Application.Current.MainWindow.Opacity = 1.0;
                }

                foreach (var window in Application.Current.Windows.OfType<Window>().Where(x => FindParentWindow(x) == Application.Current.MainWindow && x != mpe))
                {
                    window.Opacity = 1.0;
                }

                // The head's calibration at the edited index is reset only when the window saved a
                // file.
                if (mpe.FileSaved)
                {
                    scanHead.ResetCalibration(payload.Item1);
                }
                // The heads saved before the window opened are assigned again, and
                // DevicesChangedEvent is published while _isShowingUI is still false.
                usedScancontroller?.AssignScanHeads(scanHeads);
                _eventAggregator.GetEvent<DevicesChangedEvent>().Publish();

                // The saved transformation is set again only when it was not the identity; the
                // controller was reset before the window opened.
                if (initialTransformation != dmat4.Identity && usedScancontroller != null)
                    usedScancontroller.SetProcessTransformation(initialTransformation);

                _isShowingUI = isShowingUI;
            }
        }

        /// <summary>
        /// Gets the topmost owner of the specified window.
        /// </summary>
        /// <param name="window">The window to get the topmost owner for.</param>
        /// <returns>The topmost owner of the specified window.</returns>
        private static Window FindParentWindow(Window window)
        {
            // Follows Owner links up to the window that has no owner; a window without an owner is
            // its own result.
            if (window.Owner == null)
            {
                return window;
            }
            return FindParentWindow(window.Owner);
        }

        /// <summary>
        /// Generates a vektor graphics item
        /// </summary>
        /// <returns></returns>
        private BaseMarkableVectorGraphic GetVectorGraphic()
        {
            // The constant is used only in the error message.
            const string pluginSourceName = "OBNELIN.MarkerPlugin";

            // Picks the first type registered under BaseMarkableVectorGraphic that is a
            // BaseMarkablePersistentVectorGraphic, and throws when there is none. The mark pattern
            // path adds a layer to the new element's vector graphic engine.
            var pluginMap = _markerAPI.PluginManager.GetPluginMap();
            Type vectorGraphicType =
                pluginMap[typeof(BaseMarkableVectorGraphic)].Keys.FirstOrDefault(x => typeof(OBNELIN.Marker.JobElement.BaseMarkablePersistentVectorGraphic).IsAssignableFrom(x));

            if (vectorGraphicType == null)
            {
                throw new Exception($"Plug-in '{pluginSourceName}' not found!");
            }

            return (OBNELIN.Marker.JobElement.BaseMarkablePersistentVectorGraphic)_markerAPI.JobElementManager.Create(vectorGraphicType);
        }

        /// <summary>
        /// Called when a item is being dragged over the drop target.
        /// </summary>
        /// <param name="dropInfo">The drop information.</param>
        public void DragOver(IDropInfo dropInfo)
        {
            // Dropping an item onto itself is ignored and leaves the drop effect unset.
            if (dropInfo.VisualTargetItem == dropInfo.DragInfo.VisualSourceItem)
            {
                return;
            }

            // A drop outside any list is considered only for plugin metadata, which can create a
            // new group there.
            if (dropInfo.TargetCollection == null && !(dropInfo.Data is Metadata))
            {
                return;
            }

            // Plugin metadata of the device category is copied into the list. Its interface type
            // is resolved from the metadata's source type name in the assembly that declares
            // BaseDeviceController.
            if (dropInfo.Data is Metadata metadata && _markerAPI.PluginManager.VerifyMetadataCategory(metadata, typeof(BaseDeviceController)))
            {
                string assemblyName = typeof(BaseDeviceController).Assembly.GetName().Name;
                var pluginInterfaceType = Type.GetType(metadata.SourceType + ", " + assemblyName);

                // Outside a list, the drop is accepted only when no group exists yet for that
                // interface type.
                if (dropInfo.TargetCollection == null)
                {
                    if (ActiveDevices.All(x => x.InterfaceType != pluginInterfaceType))
                    {
                        dropInfo.Effects = DragDropEffects.Copy;
                        dropInfo.DropTargetAdorner = DropTargetAdorners.Highlight;
                    }
                }
                else
                {
                    // Inside a list, the drop is accepted onto a device of that type (insert),
                    // onto the group of that type (highlight), or onto empty space (highlight).
                    if (pluginInterfaceType != null && dropInfo.TargetItem is DeviceControllerViewModel targetItemDeviceController &&
                        pluginInterfaceType.IsInstanceOfType(targetItemDeviceController.DeviceController))
                    {
                        dropInfo.Effects = DragDropEffects.Copy;
                        dropInfo.DropTargetAdorner = DropTargetAdorners.Insert;
                    }
                    else if (pluginInterfaceType != null && dropInfo.TargetItem is DeviceControllerGroupViewModel targetItemViewModelGroup 
                        && pluginInterfaceType == targetItemViewModelGroup.InterfaceType)
                    {
                        dropInfo.Effects = DragDropEffects.Copy;
                        dropInfo.DropTargetAdorner = DropTargetAdorners.Highlight;
                    }
                    else if (dropInfo.TargetItem == null)
                    {
                        dropInfo.Effects = DragDropEffects.Copy;
                        dropInfo.DropTargetAdorner = DropTargetAdorners.Highlight;
                    }
                }
            }
            else if ((dropInfo.Data is DeviceControllerGroupViewModel && (dropInfo.TargetItem is DeviceControllerGroupViewModel || dropInfo.TargetItem == null)) ||
                     (dropInfo.Data is DeviceControllerViewModel sourceItemViewModelDevice && dropInfo.TargetItem is DeviceControllerViewModel targetItemViewModelDevice && 
                      sourceItemViewModelDevice.DeviceController.PluginMetadata.SourceType == targetItemViewModelDevice.DeviceController.PluginMetadata.SourceType))
            {
                // Inserting at the source index or right after it would leave the order unchanged,
                // so only other positions get a move effect. An item at index 2 can move to 0, 1
                // or 4, but not to 2 or 3.
                if (dropInfo.InsertIndex < dropInfo.DragInfo.SourceIndex || dropInfo.InsertIndex > dropInfo.DragInfo.SourceIndex + 1)
                {
                    dropInfo.Effects = DragDropEffects.Move;
                    dropInfo.DropTargetAdorner = DropTargetAdorners.Insert;
                }
            }
        }

        public void Drop(IDropInfo dropInfo)
        {
            if (dropInfo.Data is Metadata metadata)
            {
                // A dropped metadata item always creates a new device through the service, which
                // is then announced with DeviceAdded.
                var deviceControllerViewModel = _deviceControllerService.AddDevice(metadata);
                _eventAggregator.GetEvent<DeviceAdded>().Publish(deviceControllerViewModel);
            }
            else if (dropInfo.Data is DeviceControllerGroupViewModel)
            {
                // Moves the group from its source index to the insert position.
                _deviceControllerService.MoveGroup(dropInfo.DragInfo.SourceIndex, dropInfo.InsertIndex);
            }
            else if (dropInfo.Data is DeviceControllerViewModel deviceControllerViewModel)
            {
                // The device is moved inside the first group whose interface type it matches,
                // using the drag source index and the insert position.
                foreach (DeviceControllerGroupViewModel deviceControllerGroupViewModel in ActiveDevices)
                {
                    if (deviceControllerGroupViewModel.InterfaceType.IsInstanceOfType(deviceControllerViewModel.DeviceController))
                    {
                        _deviceControllerService.MoveDevice(
                            deviceControllerGroupViewModel, 
                            dropInfo.DragInfo.SourceIndex, 
                            dropInfo.InsertIndex);
                        break;
                    }
                }
            }
        }

        #region Unnecessary methods

        public void DropHint(IDropHintInfo dropHintInfo)
        {
            // not used
        }

        public void DragEnter(IDropInfo dropInfo)
        {
            // not used
        }

        public void DragLeave(IDropInfo dropInfo)
        {
            // not used
        }

        /// <summary>
        /// The dragged item itself becomes the drag data, so DragOver and Drop receive a group or
        /// device view model.
        /// </summary>
        public void StartDrag(IDragInfo dragInfo)
        {
            dragInfo.Effects = DragDropEffects.Move;
            dragInfo.Data = dragInfo.SourceItem;
        }

        /// <summary>
        /// Any item in the list can start a drag; DragOver decides where it may land.
        /// </summary>
        public bool CanStartDrag(IDragInfo dragInfo)
        {
            return true;
        }

        public void Dropped(IDropInfo dropInfo)
        {
            // not used
        }

        public void DragDropOperationFinished(DragDropEffects operationResult, IDragInfo dragInfo)
        {
            // not used
        }

        public void DragCancelled()
        {
            // not used
        }

        public bool TryCatchOccurredException(Exception exception)
        {
            return false;
        }
        #endregion
    }
}

namespace OBNELIN.Marker.GUI.Plugin.Views
{
    /// <summary>A device settings view that reloads what it shows when the job's scan controllers change.</summary>
    public interface IRefreshable
    {
        /// <summary>
        /// Called by OnJobScanControllerChanged on custom settings views of open device dialogs
        /// that implement this interface.
        /// </summary>
        void Refresh();
    }
}
