/*
 * Shows a device monitoring error and lets the user close the dialog or turn monitoring off. The
 * constructor subscribes to DeviceMonitoringErrorEvent. Each event replaces the stored event args
 * and refreshes Message, so the dialog shows the latest error. Both disable commands share one
 * method: it edits the global Gui configuration, saves it, publishes PreferencesUpdatedEvent so
 * other views reload their settings, and then closes the dialog.
 */
using Prism.Commands;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Events;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.Properties;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.Plugin;
using System.Windows.Input;

namespace OBNELIN.Marker.GUI.Plugin.Views
{
    public class MonitoringErrorViewModel : BaseDialogAwareViewModel
    {
        private readonly MarkerAPI _markerAPI;
        private readonly Prism.Events.IEventAggregator _eventAggregator;
        private DeviceMonitoringErrorEventArgs _deviceMonitoringErrorEventArgs;

        /// <summary>
        /// Reading this before any DeviceMonitoringErrorEvent has arrived dereferences a null event
        /// args.
        /// </summary>
        public string Message => $"{GUIResources.DeflectionUnit}: {_deviceMonitoringErrorEventArgs.Source.PluginMetadata.ShortLabel}" +
            $"\n{GUIResources.Error}: {_deviceMonitoringErrorEventArgs.Message}";

        public MonitoringErrorViewModel(MarkerAPI markerAPI, Prism.Events.IEventAggregator eventAggregator)
        {
            _markerAPI = markerAPI;
            _eventAggregator = eventAggregator;

            CloseCommand = new DelegateCommand(OnClose);
            DisableNotificationCommand = new DelegateCommand(() => OnDisableMonitoring(false));
            DisableMonitoringCommand = new DelegateCommand(() => OnDisableMonitoring(true));

            // The subscription is made once, in the constructor, so errors published before this
            // instance exists are never received.
            eventAggregator
            .GetEvent<DeviceMonitoringErrorEvent>()
            .Subscribe(OnScanHeadMonitoringError);
        }

        /// <summary>
        /// Disables the System Monitoring "device messages" -action, or all monitoring actions.
        /// </summary>
        private void OnDisableMonitoring(bool isAllDisabled)
        {
            // When no configuration is stored, a fresh default GuiConfiguration is used, so the
            // flags are still edited and saved.
            GuiConfiguration guiConfiguration =
                _markerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui", ConfigurationLevel.Global) ?? new GuiConfiguration();

            // False clears only the DeviceMessages bit and keeps any other action flags. For
            // example, DeviceMessages plus one other flag becomes just that other flag.
            if (isAllDisabled)
                guiConfiguration.Monitoring.Actions = Common.MonitoringAction.None;
            else
                // Remove MonitoringAction.DeviceMessages -action.
                guiConfiguration.Monitoring.Actions &= ~Common.MonitoringAction.DeviceMessages;


            _markerAPI.ConfigurationManager.SaveConfiguration(guiConfiguration, "Gui", ConfigurationLevel.Global);


            // Let's inform settings view, etc to update.
            _eventAggregator
            .GetEvent<PreferencesUpdatedEvent>()
            .Publish();

            // Then close dialog
            OnClose();
        }

        private void OnClose()
        {
            base.Close();
        }

        /// <summary>
        /// Only the event args part of the tuple is kept; the monitoring action that came with it
        /// is not used here.
        /// </summary>
        private void OnScanHeadMonitoringError((DeviceMonitoringErrorEventArgs eventArgs, Common.MonitoringAction monitoringAction) obj)
        {
            _deviceMonitoringErrorEventArgs = obj.eventArgs;
            RaisePropertyChanged(nameof(Message));
        }


        public ICommand CloseCommand { get; }
        public ICommand DisableNotificationCommand { get; }
        public ICommand DisableMonitoringCommand { get; }
    }
}
