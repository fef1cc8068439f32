/*
 * A dialog view model that asks for confirmation before device settings are applied. When the
 * dialog opens, it reads the settings view, the device view model, a callback and an optional scan
 * controller from the dialog parameters, then works out which actions the user may run. DoAction
 * uses those values: the apply indexes push the settings to the device through
 * DeviceControllerService, publish status-bar notifications, and resync the connection flags on
 * the view model. Permissions are worked out again whenever UserPermissionsChangedEvent fires, so
 * the enabled state of the actions follows the current user.
 */
using Prism.Events;
using Prism.Services.Dialogs;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.Marker.GUI.Common.Events;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.Permission;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Plugin.Events;
using OBNELIN.Marker.GUI.Plugin.Services;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using OBNELIN.Shared;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;

namespace OBNELIN.Marker.GUI.Plugin.Views
{
    public class ActiveDevicesConfirmationViewModel : BaseDialogAwareViewModel
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly JobDefinitionService _jobDefinitionService;
        private readonly DeviceControllerService _deviceControllerService;
        private readonly ObrotorPermissionManager _permissionManager;

        public PluginSettingsView Ui { get; set; }

        public DeviceControllerViewModel DeviceControllerViewModel { get; set; }

        /// <summary>
        /// Invoked only after UpdateDevice returns without throwing, and before the success
        /// notification and the monitoring checks.
        /// </summary>
        public Action Callback { get; set; }

        /// <summary>
        /// When this is non-null, DoApply casts DeviceControllerViewModel to
        /// ScanControllerViewModel, so the two parameters have to be passed together with matching
        /// types.
        /// </summary>
        public BaseScanController ScanController { get; set; }

        public ActiveDevicesConfirmationViewModel(IEventAggregator eventAggregator,
            JobDefinitionService jobDefinitionService,
            DeviceControllerService deviceControllerService,
            ObrotorPermissionManager permissionManager)
        {
            _eventAggregator = eventAggregator;
            _jobDefinitionService = jobDefinitionService;
            _deviceControllerService = deviceControllerService;
            _permissionManager = permissionManager;

            // The handler recalculates the enabled state of the actions while the dialog is open,
            // not only when it opens.
            eventAggregator.GetEvent<UserPermissionsChangedEvent>().Subscribe(OnUserPermissionsChanged);
        }

        public override void DoOnDialogOpened(IDialogParameters parameters)
        {
            // Every parameter is optional; a key that is missing leaves the matching property
            // unchanged.
            if (parameters.TryGetValue<PluginSettingsView>("Ui", out var ui))
                Ui = ui;

            if (parameters.TryGetValue("DeviceControllerViewModel", out DeviceControllerViewModel deviceControllerViewModel))
                DeviceControllerViewModel = deviceControllerViewModel;

            if (parameters.TryGetValue("Callback", out Action callback))
                Callback = callback;

            if (parameters.TryGetValue("ScanController", out BaseScanController scanController))
                ScanController = scanController;

            // This runs after the parameters are read and on every open, so a reopened dialog
            // never keeps stale enabled states.
            UpdateUserPermissions();
        }

        protected override async Task<bool> DoAction()
        {
            // Indexes 0 and 2 apply the settings. Any other index, for example 1, skips the update
            // and only copies IsConnected and IsInitialized from the device, returning true.
            if (SelectedActionIndex is 0 or 2)
            {
                return await DoApply();
            }

            DeviceControllerViewModel.IsConnected = DeviceControllerViewModel.DeviceController.IsConnected;
            DeviceControllerViewModel.IsInitialized = DeviceControllerViewModel.DeviceController.IsInitialized;

            return true;
        }

        private async Task<bool> DoApply()
        {
            try
            {
                // The wait cursor is cleared in the finally block, so it is reset whether
                // UpdateDevice succeeds or throws.
                Mouse.OverrideCursor = Cursors.Wait;
                _eventAggregator.GetEvent<AddNotificationEvent>().Publish(new StatusBarNotification
                {
                    Message = $"Setting device \"{DeviceControllerViewModel.DeviceController.PluginMetadata.ShortLabel}\" configuration.",
                    AutoClear = false,
                    Type = StatusBarNotification.NotificationType.Info
                });
                // UpdateDevice is not awaited and runs on this thread. Yielding first lets the
                // dispatcher render the wait cursor and the info notification before that call
                // blocks.
                await Dispatcher.Yield();

                _deviceControllerService.UpdateDevice(DeviceControllerViewModel, Ui);

                Callback?.Invoke();
            }
            catch (Exception exception)
            {
                // On failure the device is marked uninitialized, job settings are refreshed and an
                // error notification with an Interval of 15000 is shown. The exception is then
                // rethrown, so the success path below never runs.
                var exceptionMessage = exception.GetAllMessages();
                DeviceControllerViewModel.IsInitialized = false;
                // The "g" format gives the culture's short date and time, then a newline, then the
                // collected exception messages.
                DeviceControllerViewModel.LastErrorMessage = string.Format("{0:g}\n{1}", DateTime.Now, exceptionMessage);
                _eventAggregator.GetEvent<RefreshJobSettingsEvent>().Publish();
                _eventAggregator.GetEvent<AddNotificationEvent>().Publish(new StatusBarNotification
                {
                    Message = $"Device \"{DeviceControllerViewModel.DeviceController.PluginMetadata.ShortLabel}\" cannot be initialized and is not loaded.",
                    AutoClear = true,
                    Interval = 15000,
                    Type = StatusBarNotification.NotificationType.Error
                });
                throw;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            _eventAggregator.GetEvent<AddNotificationEvent>().Publish(new StatusBarNotification
            {
                Message = $"Finished setting device \"{DeviceControllerViewModel.DeviceController.PluginMetadata.ShortLabel}\" configuration.",
                AutoClear = true,
                Type = StatusBarNotification.NotificationType.Success
            });

            // A scan head checks its own monitoring settings, and a scan controller checks each
            // non-null head it owns. Any other device type skips the check. A failed check only
            // adds a warning and does not change the result.
            switch (DeviceControllerViewModel.DeviceController)
            {
                case BaseScanHead scanHead:
                    if (!scanHead.VerifyMonitoringSettings())
                        NotifyDeflectionUnitMonitoring(scanHead.PluginMetadata.ShortLabel);
                    break;

                case BaseScanController scanController:
                    foreach (var scanHead in scanController.ScanHeads.Where(x => x != null && !x.VerifyMonitoringSettings()))
                        NotifyDeflectionUnitMonitoring(scanHead.PluginMetadata.ShortLabel);
                    break;
            }

            // These are read again after the update, so the view shows the state the device
            // reached.
            DeviceControllerViewModel.IsConnected = DeviceControllerViewModel.DeviceController.IsConnected;
            DeviceControllerViewModel.IsInitialized = DeviceControllerViewModel.DeviceController.IsInitialized;

            if (ScanController != null)
            {
                ((ScanControllerViewModel)DeviceControllerViewModel).IsStandAlone = ScanController.IsStandAlone;
            }

            // Job settings are refreshed first, then DeviceUpdated carries the changed view model
            // to subscribers.
            _eventAggregator.GetEvent<RefreshJobSettingsEvent>().Publish();
            _eventAggregator.GetEvent<DeviceUpdated>().Publish(DeviceControllerViewModel);
            return true;
        }

        private void OnUserPermissionsChanged()
        {
            UpdateUserPermissions();
        }


        private void UpdateUserPermissions()
        {
            var pmConfigureDevices = _permissionManager.IsCurrentUserAllowed("pmConfigureDevices");

            // M2398 In case the device belongs to a running job, the device parameters are read only
            var deviceIsUsedByRunningJob = _jobDefinitionService.RunningJobs
                   .FirstOrDefault(x => x.JobDefinition == _jobDefinitionService.ActiveJobDefinition)?.JobDefinition != null;

            // The running-job test compares job definitions only: it is true when some running job
            // uses the active job definition. Editing needs both the permission and no such job.
            var isCurrentUserAllowed = pmConfigureDevices && !deviceIsUsedByRunningJob;



            // Cancel handlers are left unchanged here, so permissions never disable closing the
            // dialog.
            foreach (var action in Actions)
            {
                if (!action.IsCancelHandler)
                    action.IsEnabled = isCurrentUserAllowed;
            }

            // All three edit flags get the same value. They are set only when Content is a
            // PluginSettingsView.
            if (Content is PluginSettingsView pluginSettingsView)
            {
                pluginSettingsView.HasUserEditPermission = isCurrentUserAllowed;
                pluginSettingsView.CustomSettingViewHasUserEditJobsPermission = isCurrentUserAllowed;
                pluginSettingsView.HasUserEditSharedPluginSettingsPermission = isCurrentUserAllowed;
            }
        }

        private void NotifyDeflectionUnitMonitoring(string label)
        {
            // AutoClear is not set here, unlike the info, success and error notifications.
            _eventAggregator.GetEvent<AddNotificationEvent>().Publish(new StatusBarNotification
            {
                Message = $"{label}: Deflection unit monitoring should be enabled exclusively at scan controller or defelection unit.",
                Type = StatusBarNotification.NotificationType.Warning
            });
        }
    }
}
