/*
 * Backs an illumination panel. It lists the illumination controllers known to the device manager,
 * keeps an editable cloned copy of the selected controller's channel settings and sends brightness
 * values to the hardware. Choosing a device clones its ChannelDataList into DeviceChannel under
 * the device's internal id. That cached array becomes DeviceChannelConfigurationData, which the
 * editing, switching and preset commands work on. Hardware writes run on Task.Run, while
 * SaveChanges copies the edits back into the controller and stores the device configuration. Named
 * presets form one list shared by all devices and saved at user level, and device change messages
 * from the event aggregator trigger a rebuild of the device list.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.Properties;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Plugin.Events;
using OBNELIN.Marker.GUI.Plugin.Services;
using OBNELIN.Marker.GUI.Plugin.Views;
using OBNELIN.Marker.IlluminationControllersPlugin.Base;
using OBNELIN.Marker.IlluminationControllersPlugin.Properties;
using OBNELIN.Shared.GUI.Dialog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace OBNELIN.Marker.IlluminationControllersPlugin
{
    public class IlluminationViewModel : BindableBase
    {
        /// <summary>
        /// Subfolder name given to the configuration manager both when the preset list is loaded
        /// and when it is saved at user level.
        /// </summary>
        private const string templateDirectory = "IlluminationTemplates";
        private readonly MarkerAPI markerAPI;
        private readonly DeviceControllerService deviceControllerService;
        private readonly ObrotorDialogService dialogService;
        private readonly IEventAggregator eventAggregator;

        /// <summary>
        /// Brightness of every channel captured at the last switch-off, keyed by ChannelIndex;
        /// SwitchOn restores from it, so it is empty until the first switch-off.
        /// </summary>
        private Dictionary<int, double> lastBrightnessValues = new Dictionary<int, double>();

        /// <summary>
        /// Cloned channel arrays keyed by GetInternalId. The selected device's entry is the same
        /// array object as DeviceChannelConfigurationData, so edits made in the panel stay here
        /// when another device is selected and reappear when this one is chosen again.
        /// </summary>
        public Dictionary<string, ChannelConfigurationData[]> DeviceChannel = new Dictionary<string, ChannelConfigurationData[]>();
        /// <summary>
        /// Copy of the shared preset list, taken under the same key whenever a device's channels
        /// are cloned.
        /// </summary>
        public Dictionary<string, List<PresetValuesPerChannel>> DevicePresetPerChannel = new Dictionary<string, List<PresetValuesPerChannel>>();


        private ObservableCollection<BasePluginIlluminationController> devices;
        public ObservableCollection<BasePluginIlluminationController> Devices
        {
            get => this.devices;
            set
            {
                SetProperty(ref this.devices, value);
                this.RaisePropertyChanged();
            }
        }


        private bool isEnabledIllumination;

        /// <summary>
        /// HasValidDevice depends on this flag, so a change re-raises every derived property.
        /// </summary>
        public bool IsEnabledIllumination
        {
            get => this.isEnabledIllumination;
            set
            {
                SetProperty(ref this.isEnabledIllumination, value);
                RaiseAllNotifications();
            }
        }

        private BasePluginIlluminationController selectedDevice;

        public BasePluginIlluminationController SelectedDevice
        {
            get => this.selectedDevice;

            // Handlers are removed from the old device before the assignment and added again after
            // it, so selecting the same device twice does not leave it subscribed twice. When the
            // new device has no internal id, no handlers are attached and
            // DeviceChannelConfigurationData keeps the previous device's array.
            set
            {
                //detach events
                if (this.selectedDevice != null)
                {
                    // Connected and Disconnected both map to the same overload, which only
                    // re-raises derived properties such as HasValidDevice and DeviceTooltip.
                    this.selectedDevice.Connected -= this.SelectedDevice_Connected;
                    this.selectedDevice.Disconnected -= this.SelectedDevice_Connected;
                }

                SetProperty(ref this.selectedDevice, value);

                var key = SelectedDevice?.GetInternalId();
                if (!string.IsNullOrEmpty(key))
                {
                    // Passing false reuses the cached channel copies for this key when they exist.
                    SelectedDevice_Connected(SelectedDevice, false);//just to initialize array and prest list
                    // All devices share one saved preset list, so it is read again here and not
                    // taken from the copy cached at this device's first selection.
                    PresetValuesPerChannel = new ObservableCollection<PresetValuesPerChannel>(SelectPresents(key));

                    //attach events
                    this.selectedDevice.Connected += this.SelectedDevice_Connected;
                    this.selectedDevice.Disconnected += this.SelectedDevice_Connected;
                }
                RaiseAllNotifications();
            }
        }


        private ChannelConfigurationData[] deviceChannelConfigurationData;

        /// <summary>
        /// The setter raises no change notification; each caller that replaces the array calls
        /// RaiseAllNotifications afterwards.
        /// </summary>
        public ChannelConfigurationData[] DeviceChannelConfigurationData
        {
            get => this.deviceChannelConfigurationData;
            private set => this.deviceChannelConfigurationData = value;
        }

        /// <summary>
        /// Channels whose IsConnected is false are hidden; the result is null rather than an empty
        /// array when no channel data has been loaded.
        /// </summary>
        public ChannelConfigurationData[] VisibleDeviceChannelConfigurationData
        {
            get
            {
                if (this.DeviceChannelConfigurationData == null)
                {
                    return null;
                }

                return this.DeviceChannelConfigurationData.Where(i=>i.IsConnected).ToArray();
            }
        }

        /// <summary>
        /// Starts non-null, so HasTemplates can call Any before any device has been selected.
        /// </summary>
        private ObservableCollection<PresetValuesPerChannel> presetValuesPerChannel = new ObservableCollection<PresetValuesPerChannel>();

        public ObservableCollection<PresetValuesPerChannel> PresetValuesPerChannel
        {
            get => this.presetValuesPerChannel;

            private set => SetProperty(ref presetValuesPerChannel, value);
        }

        private PresetValuesPerChannel selectedPresetPerChannel = null;

        public PresetValuesPerChannel SelectedPresetPerChannel
        {
            get => this.selectedPresetPerChannel;

            set => SetProperty(ref selectedPresetPerChannel, value);
        }

        private Tuple<bool, double> selectedPreset = null;

        public Tuple<bool, double> SelectedPreset
        {
            get => this.selectedPreset;
            set => SetProperty(ref this.selectedPreset, value);
        }


        private bool synchAll;

        public bool SynchAll
        {
            get => this.synchAll;
            set => SetProperty(ref this.synchAll, value);
        }

        private bool directToDevice = false;

        public bool DirectToDevice
        {
            get => this.directToDevice;
            set => SetProperty(ref this.directToDevice, value);
        }

        private bool switchedOff = false;

        /// <summary>
        /// Set by the switch tasks on a background thread once their hardware writes finish.
        /// </summary>
        public bool SwitchedOff
        {
            get => this.switchedOff;
            set => SetProperty(ref this.switchedOff, value);
        }

        /// <summary>
        /// Gives the same no-device text whether nothing is selected or the selected device is
        /// disconnected, and null once it is connected, so no tooltip is shown.
        /// </summary>
        public string DeviceTooltip
        {
            get
            {
                if (SelectedDevice == null)
                {
                    return IlluminationResource.PanelTooltipNoDeviceSelected;
                }
                else if (!SelectedDevice.IsConnected)
                {
                    return IlluminationResource.PanelTooltipNoDeviceSelected;
                }

                return null;
            }
        }

        public bool HasSelectedDevice
        {
            get => SelectedDevice != null;
        }

        public bool HasValidDevice
        {
            get => IsEnabledIllumination && SelectedDevice != null && SelectedDevice.IsConnected;
        }

        /// <summary>
        /// Adds to HasValidDevice the need for at least one preset in the shared list.
        /// </summary>
        public bool HasTemplates => HasValidDevice && PresetValuesPerChannel.Any();

        private readonly ICommand applyCommand;
        public ICommand ApplyCommand => applyCommand;

        private readonly ICommand saveTemplateCommand;
        public ICommand SaveTemplateCommand => saveTemplateCommand;

        private readonly ICommand loadTemplateCommand;
        public ICommand LoadTemplateCommand => loadTemplateCommand;

        private readonly ICommand deleteTemplateCommand;
        public ICommand DeleteTemplateCommand => deleteTemplateCommand;

        private readonly ICommand refreshTemplatesCommand;
        public ICommand RefreshTemplatesCommand => refreshTemplatesCommand;

        private readonly ICommand resetCommand;
        public ICommand ResetCommand => resetCommand;

        private readonly ICommand loadDeviceValuesCommand;
        public ICommand LoadDeviceValuesCommand => loadDeviceValuesCommand;

        private readonly DelegateCommand switchOnOrOff;
        public DelegateCommand SwitchOnOrOffCommand => switchOnOrOff;

        private readonly ICommand uploadValuesToDeviceCommand;
        public ICommand UploadValuesToDeviceCommand => uploadValuesToDeviceCommand;

        /// <summary>
        /// The device list and selection are built before the command fields are assigned, so
        /// DeviceChannelConfigurationData is already filled when a device exists.
        /// </summary>
        public IlluminationViewModel(MarkerAPI markerAPI, IEventAggregator eventAggregator, DeviceControllerService deviceControllerService, ObrotorDialogService dialogService)
        {
            this.markerAPI = markerAPI;
            this.eventAggregator = eventAggregator;
            this.deviceControllerService = deviceControllerService;
            this.dialogService = dialogService;

            // DeviceAdded and DeviceUpdated both route to one handler, which rebuilds the list
            // only when the message concerns the selected device.
            this.eventAggregator.GetEvent<DevicesChangedEvent>().Subscribe(this.RefreshDevices);
            this.eventAggregator.GetEvent<DeviceAdded>().Subscribe(this.DeviceAdded);
            this.eventAggregator.GetEvent<DeviceUpdated>().Subscribe(this.DeviceAdded);

            this.RefreshDevices();

            this.applyCommand = new DelegateCommand(this.ApplyChanges);
            this.saveTemplateCommand = new DelegateCommand(this.CreatePreset);
            this.loadTemplateCommand = new DelegateCommand<PresetValuesPerChannel>(this.ApplyPreset);
            this.deleteTemplateCommand = new DelegateCommand<PresetValuesPerChannel>(this.DeletePreset);
            this.refreshTemplatesCommand = new DelegateCommand(this.RefreshTemplates);
            this.resetCommand = new DelegateCommand(this.ResetChanges);
            this.loadDeviceValuesCommand = new DelegateCommand(this.RefreshChannelData);
            this.switchOnOrOff = new DelegateCommand(this.SwitchOnOrOff);
            this.uploadValuesToDeviceCommand = new DelegateCommand(this.SaveChanges);
        }

        /// <summary>
        /// Rebuilds the list from the device manager and keeps the selection by matching
        /// GetInternalId. With no match, or a match whose ControllerID is empty, the first device
        /// is selected. Otherwise the selection's channels are cloned again with refresh true,
        /// which drops unsaved edits held in DeviceChannel for that device. With an empty device
        /// list the selection is left as it was.
        /// </summary>
        private void RefreshDevices()
        {
            this.Devices = new ObservableCollection<BasePluginIlluminationController>(this.markerAPI.DeviceManager.Devices.OfType<BasePluginIlluminationController>());
            if (this.Devices?.Any() == true)
            {
                if (this.SelectedDevice != null)
                {
                    var selectedDeviceControllerID = this.SelectedDevice.GetInternalId();
                    // Assigning runs the setter, which takes the cached clone (refresh false)
                    // before the else branch below may replace it.
                    this.SelectedDevice = this.Devices.FirstOrDefault(i => i.GetInternalId() == selectedDeviceControllerID);
                }

                // This test uses ControllerID, not the internal id used for matching above.
                if (this.SelectedDevice == null || string.IsNullOrEmpty(this.SelectedDevice.ControllerID))
                {
                    this.SelectedDevice = this.Devices.First();
                }
                else
                {
                    SelectedDevice_Connected(SelectedDevice, true);
                }
            }
            RaiseAllNotifications();
        }

        /// <summary>
        /// The type comparison comes first and short-circuits, so with no selection (selectedType
        /// null) Equals is never called on a null device. Messages about any other device are
        /// ignored.
        /// </summary>
        private void DeviceAdded(DeviceControllerViewModel deviceControllerViewModel)
        {
            var selectedTypeFromEvent = deviceControllerViewModel.DeviceController.GetType();
            var selectedType = this.SelectedDevice?.GetType();
            if (selectedTypeFromEvent == selectedType && this.SelectedDevice.Equals(deviceControllerViewModel.DeviceController))
            {
                this.RefreshDevices();
            }
        }

        /// <summary>
        /// Handler for both Connected and Disconnected; it only re-raises the derived properties.
        /// </summary>
        private void SelectedDevice_Connected(object sender, EventArgs e)
        {
            RaiseAllNotifications();
        }

        /// <summary>
        /// Makes the cached channel array for sender's key current. When refresh is true or the key
        /// has no entry yet, it clones the selected device's ChannelDataList and copies the shared
        /// preset list; otherwise the existing clones, unsaved edits included, are reused. Each
        /// call then renumbers ChannelIndex to match array position, which SaveChanges, the
        /// hardware writes and the ToDictionary in SwitchOff rely on. Example: a three-channel
        /// device gets indexes 0, 1 and 2.
        /// </summary>
        private void SelectedDevice_Connected(BasePluginIlluminationController sender, bool refresh)
        {
            var key = sender?.GetInternalId();
            if (string.IsNullOrEmpty(key))
            {
                return;//no key no device basically
            }

            if (refresh || !DeviceChannel.ContainsKey(key))
            {
                DeviceChannel[key] = SelectedDevice.ChannelDataList.Select(i=>(ChannelConfigurationData)i.Clone()).ToArray();
                DevicePresetPerChannel[key] = SelectPresents(key).ToList();
            }

            DeviceChannelConfigurationData = DeviceChannel[key];

            //make sure indexes are set properly
            for (var i = 0; i < DeviceChannelConfigurationData.Length; i++)
            {
                DeviceChannelConfigurationData[i].SetChanelIndex(i);
            }
        }

        /// <summary>
        /// Reads each channel back from the controller by position and replaces that entry in the
        /// shown array; a null download keeps the local entry. The array is the one cached in
        /// DeviceChannel, so the cache takes the downloaded values too. The shown array must be at
        /// least as long as the device's ChannelDataList.
        /// </summary>
        private void RefreshChannelData()
        {
            for (int i = 0; i < SelectedDevice.ChannelDataList.Count; i++)
            {
                var copy = SelectedDevice.DownloadChannelDataFromController(i);

                if (copy != null)
                {
                    DeviceChannelConfigurationData[i] = copy;
                }
            }

            RaiseAllNotifications();
        }

        /// <summary>
        /// Any channel above zero, connected or not, makes this a switch-off; only when every
        /// brightness is zero is the stored state restored. Example: brightnesses 0, 35, 0 lead to
        /// SwitchOff.
        /// </summary>
        private void SwitchOnOrOff()
        {
            if (DeviceChannelConfigurationData.Any(i => i.Brightness > 0))
            {
                SwitchOff();
            }
            else
            {
                SwitchOn();
            }
        }

        /// <summary>
        /// The snapshot is taken on the calling thread before the background loop zeroes anything,
        /// so it holds the pre-switch values of every channel, including channels not connected.
        /// The loop then zeroes and writes only connected channels. Example: connected channels at
        /// 40 and 0 are stored as 40 and 0, and both are sent 0.
        /// </summary>
        private void SwitchOff()
        {
            lastBrightnessValues = DeviceChannelConfigurationData.ToDictionary(i => i.ChannelIndex, i => i.Brightness);
            Task.Run(() =>
            {
                foreach (var item in DeviceChannelConfigurationData)
                {
                    if (item.IsConnected)
                    {
                        item.Brightness = 0;
                        SelectedDevice.SetChannelBrightness(item.ChannelIndex, item.Brightness);
                    }
                }

                SwitchedOff = true;
                RaiseAllNotifications();
            });
        }

        /// <summary>
        /// Restores only connected channels that have a stored value. Before any switch-off the
        /// dictionary is empty, so nothing is sent, but SwitchedOff still becomes false. A channel
        /// stored at 0 is written back as 0.
        /// </summary>
        private void SwitchOn()
        {
            Task.Run(() =>
            {
                foreach (var item in DeviceChannelConfigurationData)
                {
                    if (item.IsConnected && lastBrightnessValues.TryGetValue(item.ChannelIndex, out var value))
                    {
                        item.Brightness = value;
                        SelectedDevice.SetChannelBrightness(item.ChannelIndex, item.Brightness);
                    }
                }

                SwitchedOff = false;
                RaiseAllNotifications();
            });
        }

        /// <summary>
        /// Copies each edited entry into the controller's ChannelDataList at the slot given by its
        /// ChannelIndex, then persists the device configuration. Nothing is sent to the hardware
        /// here.
        /// </summary>
        private void SaveChanges()
        {
            foreach (var item in DeviceChannelConfigurationData)
            {
                SelectedDevice.ChannelDataList[item.ChannelIndex] = (ChannelConfigurationData)item.Copy();
            }
            this.deviceControllerService.SaveDeviceConfiguration();
        }

        /// <summary>
        /// Replaces the shown array with fresh clones of the controller's ChannelDataList,
        /// discarding edits. The new array is not stored in DeviceChannel, so selecting this device
        /// again brings back the cached array.
        /// </summary>
        private void ResetChanges()
        {
            this.DeviceChannelConfigurationData = this.SelectedDevice.ChannelDataList.Select(i => (ChannelConfigurationData)i.Clone()).ToArray();
            RaiseAllNotifications();
        }

        /// <summary>
        /// Several of these properties have no backing field and all depend on the selection or its
        /// channel data, so they are raised together after any such change.
        /// </summary>
        private void RaiseAllNotifications()
        {
            this.RaisePropertyChanged(nameof(this.Devices));
            this.RaisePropertyChanged(nameof(this.SelectedDevice));
            this.RaisePropertyChanged(nameof(this.DeviceChannelConfigurationData));
            this.RaisePropertyChanged(nameof(this.VisibleDeviceChannelConfigurationData));
            this.RaisePropertyChanged(nameof(this.DeviceTooltip));
            this.RaisePropertyChanged(nameof(this.HasSelectedDevice));
            this.RaisePropertyChanged(nameof(this.HasValidDevice));
            this.RaisePropertyChanged(nameof(this.HasTemplates));
        }

        /// <summary>
        /// Asks for a name; a cancelled dialog or a blank name does nothing. A name that already
        /// exists needs confirmation, and PresetCreate then overwrites that entry instead of adding
        /// a second one. The whole list is saved afterwards.
        /// </summary>
        private void CreatePreset()
        {
            if (InputDialog.ShowInput(IlluminationResource.PanelTitle, IlluminationResource.PanelHeaderPreset, out var headerName))
            {
                if (!string.IsNullOrWhiteSpace(headerName))
                {
                    if (this.PresetValuesPerChannel.Any(i=>i.Name == headerName))
                    {
                        var isOverwriteConfirmed = false;
                        // The flag is read right after ShowSimpleDialog returns, so overwriting
                        // goes ahead only if the callback has already run with an OK result by
                        // then.
                        this.dialogService.ShowSimpleDialog("GeneralDialog", GUIResources.Confirmation, string.Format(IlluminationResource.PanelMessageOverride, headerName), res =>
                        {
                            isOverwriteConfirmed = res.IsOk();
                        }, ConfirmationType.YesNo);
                        if (!isOverwriteConfirmed) return;
                    }

                    PresetCreate(headerName);

                    this.RaisePropertyChanged(nameof(this.PresetValuesPerChannel));

                    SavePresentsList();
                }
            }
        }

        /// <summary>
        /// Preset values go into the shown array first. They reach the hardware only when
        /// DirectToDevice is set, on a background task that is not awaited; otherwise they stay
        /// local until ApplyCommand sends them.
        /// </summary>
        private void ApplyPreset(PresetValuesPerChannel toSet)
        {
            PresetApply(toSet);
            if (DirectToDevice)
            {
                Task.Run(() =>
                {
                    UpdateAllDevice();
                });
            }
        }

        /// <summary>
        /// Writes the whole shared list and re-raises HasTemplates, because the list may have
        /// become empty or non-empty.
        /// </summary>
        private void SavePresentsList()
        {
            this.markerAPI.ConfigurationManager.SaveConfiguration(
                                            PresetValuesPerChannel,
                                            templateDirectory,
                                            Configuration.ConfigurationLevel.User);
            this.RaisePropertyChanged(nameof(HasTemplates));
        }

        /// <summary>
        /// Deletion goes ahead only when the dialog result carries a ConfirmationResult parameter
        /// equal to 0; a missing parameter or any other value leaves the list untouched. Removal
        /// and saving both happen inside the callback.
        /// </summary>
        private void DeletePreset(PresetValuesPerChannel si)
        {
            this.dialogService.ShowSimpleDialog("GeneralDialog", GUIResources.Confirmation, IlluminationResource.PanelMessageDelete, res =>
            {
                if (!res.Parameters.TryGetValue(ParameterNames.ConfirmationResult, out int diagRes) || diagRes != 0)
                {
                    return;
                }

                this.PresetRemove(si);

                SavePresentsList();
            }, ConfirmationType.YesNo);
        }

        private void RefreshTemplates()
        {
        }

        /// <summary>
        /// The id argument plays no part in the lookup, so every key gets the same stored list; a
        /// null result from the configuration manager becomes an empty list.
        /// </summary>
        private IEnumerable<PresetValuesPerChannel> SelectPresents(string id)
        {
            return this.markerAPI.ConfigurationManager.LoadConfiguration<IEnumerable<PresetValuesPerChannel>>(
                templateDirectory,
                Configuration.ConfigurationLevel.User) ?? new List<PresetValuesPerChannel>();
        }

        /// <summary>
        /// With a device selected, sends the shown values to the hardware on a background task and,
        /// without waiting for it, persists the device configuration. The controller's
        /// ChannelDataList is updated by SaveChanges, not here.
        /// </summary>
        private void ApplyChanges()
        {
            if (SelectedDevice != null)
            {
                _ = Task.Run(() =>
                {
                    UpdateAllDevice();
                });

                this.deviceControllerService.SaveDeviceConfiguration();
            }
        }

        /// <summary>
        /// Needs a selected device, because its PluginMetadata is read while the message is built.
        /// Publishing ShowDeviceUIRequested hands the request to whichever subscriber shows the
        /// device's own UI.
        /// </summary>
        internal void ShowUI()
        {
            DeviceControllerViewModel deviceControllerViewModel = new DeviceControllerViewModel()
            {
                DeviceController = SelectedDevice,
                ShortLabel = SelectedDevice.PluginMetadata.ShortLabel,
            };

            this.eventAggregator.GetEvent<ShowDeviceUIRequested>().Publish(deviceControllerViewModel);
        }

        /// <summary>
        /// Returns false for a null entry, a negative index, an index greater than the array length
        /// or a channel marked not connected. True means only that the brightness write was queued
        /// on a background task; its outcome is not observed.
        /// </summary>
        internal bool UpdateDevice(ChannelConfigurationData channelData)
        {
            if ( channelData == null ||
                channelData.ChannelIndex < 0 || DeviceChannelConfigurationData.Length<channelData.ChannelIndex ||
                !channelData.IsConnected)
            {
                return false;
            }

            _ = Task.Run(() => this.SelectedDevice.SetChannelBrightness(channelData.ChannelIndex, channelData.Brightness));

            return true;
        }

        /// <summary>
        /// Runs synchronously, writing each connected channel's brightness in array order, and
        /// returns true in every case; the callers here run it inside Task.Run.
        /// </summary>
        internal bool UpdateAllDevice()
        {
            foreach (var item in DeviceChannelConfigurationData)
            {
                if (item.IsConnected)
                {
                    this.SelectedDevice.SetChannelBrightness(item.ChannelIndex, item.Brightness);
                }
            }
            return true;
        }

        /// <summary>
        /// Reuses an entry with the same name, so names stay unique, and stores one (IsConnected,
        /// Brightness) pair per channel in array order. Example: channels at (true, 50), (false, 0)
        /// and (true, 20) give a three-pair preset in that order. Nothing is saved here;
        /// CreatePreset saves afterwards.
        /// </summary>
        public void PresetCreate(string presetName)
        {
            var present = PresetValuesPerChannel.FirstOrDefault(i => i.Name == presetName);
            if (present == null)
            {
                present = new PresetValuesPerChannel() { Name = presetName };
                PresetValuesPerChannel.Add(present);
            }

            present.PresetPerChannel = DeviceChannelConfigurationData.Select(i => new Tuple<bool, double>(i.IsConnected, i.Brightness)).ToArray();
        }

        /// <summary>
        /// Compares by reference and walks backwards, so RemoveAt does not shift entries still to
        /// be checked; every occurrence of the same object is removed.
        /// </summary>
        public void PresetRemove(PresetValuesPerChannel toRemove)
        {
            for (int i = PresetValuesPerChannel.Count - 1; i >= 0; i--)
            {
                if (PresetValuesPerChannel[i] == toRemove)
                {
                    PresetValuesPerChannel.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Matches preset pairs to channels by position. A preset shorter than the channel array
        /// leaves the extra channels unchanged, and extra pairs are ignored: a two-pair preset on
        /// four channels changes only channels 0 and 1. It also sets IsConnected, which changes
        /// which channels are visible, but it raises no notifications itself.
        /// </summary>
        public void PresetApply(PresetValuesPerChannel toSet)
        {
            for (int i = 0; i < DeviceChannelConfigurationData.Length; i++)
            {
                var channel = DeviceChannelConfigurationData[i];
                if (toSet.PresetPerChannel.Length > i)
                {
                    var data = toSet.PresetPerChannel[i];
                    channel.IsConnected = data.Item1;
                    channel.Brightness = data.Item2;
                }
            }
        }
    }
}
