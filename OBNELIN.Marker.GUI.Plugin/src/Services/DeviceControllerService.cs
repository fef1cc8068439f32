/*
 * Mirrors the device manager's devices into per-interface groups of view models for the GUI. It
 * stores the group and device order, plus the default scan controller's name, in the user-level
 * "ActiveDevicesView" configuration, and the device list in Devices.json in the system
 * configuration directory. Add, clone, delete and import calls set a suppression flag around
 * device manager calls so that OnDevicesChanged does not rebuild everything mid-operation; the
 * calls then update the groups themselves. After loading, a background task connects and
 * initializes auto-connect devices group by group, retrying on exceptions, and a shared token
 * source lets import or Dispose cancel it. Scan head and laser status and monitoring events are
 * republished through the event aggregator.
 */
using GlmSharp;
using Newtonsoft.Json;
using Prism.Events;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.DistanceSensor;
using OBNELIN.Marker.Device.IOController;
using OBNELIN.Marker.Device.LaserController;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Events;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Plugin.Views;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.Plugin.GUI;
using OBNELIN.Marker.UndoRedo;
using OBNELIN.Shared;
using slf4net;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
#pragma warning disable CS0649

namespace OBNELIN.Marker.GUI.Plugin.Services
{
	public class DeviceControllerService : IDisposable
	{
		/// <summary>
		/// One group per resolved plugin interface type, each holding an observable list of device
		/// view models; its order is the order written by SaveViewConfiguration.
		/// </summary>
		public ObservableCollection<DeviceControllerGroupViewModel> AllDeviceControllerViewModels { get; }

		private DeviceControllerViewModel _defaultScanControllerViewModel;

		public DeviceControllerViewModel DefaultScanControllerViewModel
		{
			get => _defaultScanControllerViewModel;
			// Besides storing the value, marks IsDefault on every view model in the scan
			// controller group, true only for the new default; if that group does not exist, only
			// the field changes.
			private set
			{
				_defaultScanControllerViewModel = value;
				var scanControllerViewModels = AllDeviceControllerViewModels
					.FirstOrDefault(x => x.InterfaceType == typeof(BaseScanController))?.DeviceControllerViewModels;
				if (scanControllerViewModels == null) return;
				foreach (var scanControllerViewModel in scanControllerViewModels)
					scanControllerViewModel.IsDefault = scanControllerViewModel == value;
			}
		}
		private DeviceControllerViewModel _defaultRaydimeMeterViewModel;

		public DeviceControllerViewModel DefaultRaydimeMeterViewModel
		{
			get => _defaultRaydimeMeterViewModel;
			// Same pattern as the scan controller default, but the IsDefault flags change only in
			// the BaseDistanceSensor group.
			private set
			{
				_defaultRaydimeMeterViewModel = value;
				var scanControllerViewModels = AllDeviceControllerViewModels
					.FirstOrDefault(x => x.InterfaceType == typeof(BaseDistanceSensor))?.DeviceControllerViewModels;
				if (scanControllerViewModels == null) return;
				foreach (var scanControllerViewModel in scanControllerViewModels)
					scanControllerViewModel.IsDefault = scanControllerViewModel == value;
			}
		}

		private readonly MarkerAPI _markerAPI;
		private readonly IEventAggregator _eventAggregator;
		private readonly ILogger _logger;
		private readonly PluginJsonContractResolver _pluginJsonContractResolver;
		private readonly Func<BaseDeviceController, DeviceControllerViewModel> _deviceControllerViewModelFactory;
		/// <summary>
		/// Current connection pass; DoLoadDevices either starts a new one or chains another pass
		/// after it with ContinueWith.
		/// </summary>
		private Task _deviceLoader;
		/// <summary>
		/// While true, OnDevicesChanged ignores device manager notifications so the caller can
		/// update the groups incrementally.
		/// </summary>
		private bool _suppressDevicesChangedEvent;
		/// <summary>
		/// Shared by every connection pass; ImportDeviceConfiguration cancels it and puts a fresh
		/// instance in its place.
		/// </summary>
		private System.Threading.CancellationTokenSource _connectionCancellationTokenSource;

		/// <summary>
		/// Set from the Gui monitoring actions by ConnectDevices and OnPreferencesUpdated;
		/// SubscribeDeviceEvents starts scan head monitoring only while it is true.
		/// </summary>
		private bool _doMonitor;

		public DeviceControllerService(MarkerAPI markerAPI, IEventAggregator eventAggregator, ILogger logger,
			PluginJsonContractResolver pluginJsonContractResolver, Func<BaseDeviceController, DeviceControllerViewModel> deviceControllerViewModelFactory)
		{
			_markerAPI = markerAPI;
			_eventAggregator = eventAggregator;
			_logger = logger;
			_pluginJsonContractResolver = pluginJsonContractResolver;
			_deviceControllerViewModelFactory = deviceControllerViewModelFactory;
			_connectionCancellationTokenSource = new System.Threading.CancellationTokenSource();
			AllDeviceControllerViewModels = new ObservableCollection<DeviceControllerGroupViewModel>();
			// Subscriptions are made before LoadDevices so changes raised during startup loading
			// already reach the handlers.
			_markerAPI.DeviceManager.DevicesChanged += OnDevicesChanged;
			eventAggregator.GetEvent<PreferencesUpdatedEvent>().Subscribe(OnPreferencesUpdated);
			var guiConfig = _markerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui") ?? new GuiConfiguration();
			// With DisableDeviceLoadingOnStartup set, the groups stay empty and no connection pass
			// starts until an import or refresh.
			if (!guiConfig.DisableDeviceLoadingOnStartup) LoadDevices();
		}

		public void ImportDeviceConfiguration(string filePath)
		{
			// A running connection pass is cancelled and awaited before the device manager is
			// replaced; the token source is then renewed so later connection passes can run.
			if (_deviceLoader != null && !_deviceLoader.IsCompleted)
			{
				_connectionCancellationTokenSource.Cancel();
				try
				{
					_deviceLoader.Wait();
				}
				catch (AggregateException ex)
				{
					_logger.Warn(ex.GetAllMessages());
				}
				_connectionCancellationTokenSource = new System.Threading.CancellationTokenSource();
			}
			// Suppression covers the whole manager reload; the groups are rebuilt afterwards by
			// DoLoadDevices, which also starts a new connection pass.
			_suppressDevicesChangedEvent = true;
			_markerAPI.DeviceManager.LoadConfiguration(filePath);
			_suppressDevicesChangedEvent = false;
			// Writing the imported set to Devices.json makes it the configuration loaded on the
			// next start.
			SaveDeviceConfiguration();
			DoLoadDevices();
		}

		public void ExportDeviceConfiguration(string filePath)
		{
			// A null or blank path means "write the default Devices.json" rather than an export to
			// a chosen file.
			if (string.IsNullOrWhiteSpace(filePath))
				SaveDeviceConfiguration();
			else
				_markerAPI.DeviceManager.SaveConfiguration(filePath);
		}

		public DeviceControllerViewModel AddDevice(Metadata deviceMetadata)
		{
			// The label is replaced by a unique name before the device is created, so two added
			// devices of the same kind end up with different ShortLabels.
			deviceMetadata.ShortLabel = _markerAPI.DeviceManager.GenerateUniqueDeviceName<BaseDeviceController>(deviceMetadata.ShortLabel);
			_suppressDevicesChangedEvent = true;
			BaseDeviceController device = _markerAPI.DeviceManager.AddDevice(deviceMetadata);
			_suppressDevicesChangedEvent = false;
			// A null device from the manager means nothing was added; no view model is created and
			// nothing is saved.
			if (device == null) return null;
			SubscribeDeviceEvents(device);
			DeviceControllerViewModel deviceControllerViewModel = DoAddDevice(device);
			// Published only after DoAddDevice has saved both configurations, so subscribers see
			// the stored state.
			_eventAggregator.GetEvent<DevicesChangedEvent>().Publish();
			return deviceControllerViewModel;
		}

		/// <summary>
		/// Only scan heads and laser controllers get handlers; every other device type passes
		/// through unchanged.
		/// </summary>
		private void SubscribeDeviceEvents(BaseDeviceController device)
		{
			switch (device)
			{
				case BaseScanHead scanHead:
					scanHead.StatusChanged += OnScannerStatusChanged;
					scanHead.MonitoringError += OnScannerMonitoringError;
					// A head added while monitoring is enabled starts monitoring at once instead
					// of waiting for the next preferences change.
					if (_doMonitor) scanHead.StartMonitoring();
					break;
				case BaseLaserController laserController:
					laserController.StatusChanged += OnLaserStatusChanged;
					break;
			}
		}

		private void OnScannerStatusChanged(object sender, EventArgs e)
		{
			var scanHead = (BaseScanHead)sender;
			// The head's current IsInError value goes along, so both entering and leaving the
			// error state are reported through HandleErrorEvent.
			_eventAggregator.GetEvent<HandleErrorEvent>().Publish(new HandleErrorEventArgs(ScanControllerError.ScanHeadError, scanHead.IsInError, scanHead));
		}

		private void OnLaserStatusChanged(object sender, EventArgs e)
		{
			var laserController = (BaseLaserController)sender;
			// Same as for scan heads, with the laser's IsInAlarm value and the LaserAlarm error
			// kind.
			_eventAggregator.GetEvent<HandleErrorEvent>().Publish(new HandleErrorEventArgs(ScanControllerError.LaserAlarm, laserController.IsInAlarm, laserController));
		}

		private DeviceControllerViewModel DoAddDevice(BaseDeviceController device)
		{
			var assemblyName = typeof(BaseDeviceController).Assembly.GetName().Name;
			// The group key is SourceType resolved inside BaseDeviceController's assembly; if it
			// cannot be resolved, Type.GetType returns null and the device is grouped under a null
			// InterfaceType.
			var pluginInterfaceType = Type.GetType($"{device.PluginMetadata.SourceType}, {assemblyName}");
			var deviceControllerViewModel = _deviceControllerViewModelFactory(device);
			var deviceControllerGroupViewModel = AllDeviceControllerViewModels.FirstOrDefault(x => x.InterfaceType == pluginInterfaceType);
			if (deviceControllerGroupViewModel == null)
			{
				deviceControllerGroupViewModel = new DeviceControllerGroupViewModel
				{
					InterfaceType = pluginInterfaceType,
					DeviceControllerViewModels = new ObservableCollection<DeviceControllerViewModel>()
				};
				AllDeviceControllerViewModels.Add(deviceControllerGroupViewModel);
			}
			deviceControllerGroupViewModel.DeviceControllerViewModels.Add(deviceControllerViewModel);
			// Example: adding the first scan controller makes the group count 1, so it becomes the
			// default; a second one added later leaves the default unchanged.
			if (pluginInterfaceType == typeof(BaseScanController) && deviceControllerGroupViewModel.DeviceControllerViewModels.Count == 1)
				DefaultScanControllerViewModel = deviceControllerViewModel;
			SaveDeviceConfiguration();
			SaveViewConfiguration();
			return deviceControllerViewModel;
		}

		/// <summary>
		/// Undoes SubscribeDeviceEvents, removes the device from the manager by its ShortLabel,
		/// then updates the group, the default and both stored configurations.
		/// </summary>
		public void DeleteDevice(DeviceControllerViewModel deviceControllerViewModel)
		{
			var device = deviceControllerViewModel.DeviceController;
			switch (device)
			{
				case BaseScanHead scanHead:
					scanHead.StatusChanged -= OnScannerStatusChanged;
					scanHead.MonitoringError -= OnScannerMonitoringError;
					break;
				case BaseLaserController laserController:
					laserController.StatusChanged -= OnLaserStatusChanged;
					break;
			}
			_suppressDevicesChangedEvent = true;
			_markerAPI.DeviceManager.RemoveDevice(device.PluginMetadata.ShortLabel);
			_suppressDevicesChangedEvent = false;
			var assemblyName = typeof(BaseDeviceController).Assembly.GetName().Name;
			var pluginInterfaceType = Type.GetType($"{device.PluginMetadata.SourceType}, {assemblyName}");
			var deviceControllerGroupViewModel = AllDeviceControllerViewModels.FirstOrDefault(x => x.InterfaceType == pluginInterfaceType);
			if (deviceControllerGroupViewModel != null)
			{
				deviceControllerGroupViewModel.DeviceControllerViewModels.Remove(deviceControllerViewModel);
				// An emptied group is removed entirely, so no empty group header remains in the
				// view.
				if (deviceControllerGroupViewModel.DeviceControllerViewModels.Count == 0)
					AllDeviceControllerViewModels.Remove(deviceControllerGroupViewModel);
				// When the removed scan controller was the default, the first remaining one takes
				// over, or null when none is left.
				if (pluginInterfaceType == typeof(BaseScanController) && DefaultScanControllerViewModel == deviceControllerViewModel)
					DefaultScanControllerViewModel = deviceControllerGroupViewModel.DeviceControllerViewModels.Count > 0
						? deviceControllerGroupViewModel.DeviceControllerViewModels[0]
						: null;
				SaveDeviceConfiguration();
				SaveViewConfiguration();
				// Rebuilds all groups from the device manager and the just-saved view
				// configuration, so the view models held after this call are new instances.
				RefreshActiveDevices();
			}
		}

		public void MoveGroup(int from, int to)
		{
			// The target is an insertion index into the list as it was before the move. Example:
			// moving index 0 to 3 in [A,B,C,D] calls Move(0,2) and yields [B,C,A,D], which puts A
			// just before D.
			AllDeviceControllerViewModels.Move(from, to - (to > from ? 1 : 0));
			SaveViewConfiguration();
		}

		public void MoveDevice(DeviceControllerGroupViewModel deviceControllerGroupViewModel, int from, int to)
		{
			// Same insertion-index adjustment as MoveGroup, applied within one group.
			deviceControllerGroupViewModel.DeviceControllerViewModels.Move(from, to - (to > from ? 1 : 0));
			SaveViewConfiguration();
		}

		public void UpdateDevice(DeviceControllerViewModel deviceControllerViewModel, PluginSettingsView ui)
		{
			// The plugin's settings UI runs first; everything after it reads the device state that
			// the UI may have changed.
			deviceControllerViewModel.DeviceController.ShowUICallback(ui);

			// Maps each laser controller and scan head to the scan controller that references it;
			// used to reassign MasterDevice below.
			var masterControllers = new Dictionary<BaseDeviceController, BaseScanController>();
			var scanControllerGroup = AllDeviceControllerViewModels.FirstOrDefault(x => x.InterfaceType == typeof(BaseScanController));
			if (scanControllerGroup != null)
			{
				foreach (var scanControllerViewModel in scanControllerGroup.DeviceControllerViewModels)
				{
					var scanController = (BaseScanController)scanControllerViewModel.DeviceController;
					// Dictionary.Add throws on a repeated key, so each laser and head must be
					// referenced by at most one scan controller.
					if (scanController.LaserController != null) masterControllers.Add(scanController.LaserController, scanController);
					foreach (var scanHead in scanController.ScanHeads)
						if (scanHead != null) masterControllers.Add(scanHead, scanController);
				}
			}

			deviceControllerViewModel.IsConnected = deviceControllerViewModel.DeviceController.IsConnected;
			deviceControllerViewModel.IsInitialized = deviceControllerViewModel.DeviceController.IsInitialized;

			switch (deviceControllerViewModel.DeviceController)
			{
				case BaseScanController scanController:
					// The view model still carries the old label (it is updated at the end of this
					// method), so comparing it with the metadata label detects a rename made in
					// the settings UI.
					HandleRenamingScanController(deviceControllerViewModel.ShortLabel, deviceControllerViewModel.DeviceController.PluginMetadata.ShortLabel);
					if (scanController.LaserController != null)
					{
						var laserController = AllDeviceControllerViewModels.FirstOrDefault(x => x.InterfaceType == typeof(BaseLaserController))
							?.DeviceControllerViewModels.FirstOrDefault(x => x.DeviceController == scanController.LaserController);
						if (laserController != null)
						{
							laserController.IsConnected = laserController.DeviceController.IsConnected;
							laserController.IsInitialized = laserController.DeviceController.IsInitialized;
						}
					}
					foreach (var scanHead in scanController.ScanHeads)
					{
						if (scanHead == null) continue;
						var scanHeadViewModel = AllDeviceControllerViewModels.FirstOrDefault(x => x.InterfaceType == typeof(BaseScanHead))?.DeviceControllerViewModels
							.FirstOrDefault(x => x.DeviceController == scanHead);
						if (scanHeadViewModel == null) continue;
						scanHeadViewModel.IsConnected = scanHeadViewModel.DeviceController.IsConnected;
						scanHeadViewModel.IsInitialized = scanHeadViewModel.DeviceController.IsInitialized;
					}
					// After a scan controller edit, every laser and head recomputes its master,
					// because the edit may have attached or detached any of them.
					var laserControllerGroup = AllDeviceControllerViewModels.FirstOrDefault(x => x.InterfaceType == typeof(BaseLaserController));
					if (laserControllerGroup != null)
					{
						foreach (var viewModel in laserControllerGroup.DeviceControllerViewModels)
						{
							viewModel.MasterDevice = masterControllers.TryGetValue(viewModel.DeviceController, out var masterController) ? masterController : null;
							viewModel.IsConnected = viewModel.DeviceController.IsConnected;
							viewModel.IsInitialized = viewModel.DeviceController.IsInitialized;
						}
					}
					var scanHeadGroup = AllDeviceControllerViewModels.FirstOrDefault(x => x.InterfaceType == typeof(BaseScanHead));
					if (scanHeadGroup == null) break;
					foreach (var viewModel in scanHeadGroup.DeviceControllerViewModels)
					{
						viewModel.MasterDevice = masterControllers.TryGetValue(viewModel.DeviceController, out var masterController) ? masterController : null;
						viewModel.IsConnected = viewModel.DeviceController.IsConnected;
						viewModel.IsInitialized = viewModel.DeviceController.IsInitialized;
					}
					break;
				default:
					// Only a scan head that belongs to some scan controller is handled here;
					// editing a head can change its controller's field size.
					if (deviceControllerViewModel.DeviceController is BaseScanHead scanHead2 && masterControllers.TryGetValue(scanHead2, out var scanController2))
					{
						var configs = _markerAPI.ConfigurationManager.LoadWorkspaceConfigurations();
						foreach (var config in configs)
						{
							var setting = config.ScanControllers.FirstOrDefault(x => x.Name == scanController2.PluginMetadata.ShortLabel);
							// Only workspace entries that name the owning scan controller and
							// whose stored field size differs are updated.
							if (setting != null && setting.FieldSize != scanController2.FieldSize)
							{
								if (setting.FieldSize.z != scanController2.FieldSize.z)
								{
									// When the z extent changes, the stored offset keeps its xy
									// part and takes z from the head's calibration offset.
									setting.Offset = new dvec3(setting.Offset.xy, scanHead2.Calibration.Offset.z);
								}
								setting.FieldSize = scanController2.FieldSize;
								config.UpdateSize();
							}
						}
						// The workspace configurations are written back even if no entry changed.
						_markerAPI.ConfigurationManager.SaveWorkspaceConfigurations(configs);
					}
					break;
			}
			// Updated last so HandleRenamingScanController above still saw the old name.
			deviceControllerViewModel.ShortLabel = deviceControllerViewModel.DeviceController.PluginMetadata.ShortLabel;
			SaveDeviceConfiguration();
		}

		/// <summary>
		/// Propagates a scan controller rename to every workspace configuration and moves its
		/// stand-alone configuration entry to the new key.
		/// </summary>
		private void HandleRenamingScanController(string oldName, string newName)
		{
			if (oldName == newName) return;
			var configs = _markerAPI.ConfigurationManager.LoadWorkspaceConfigurations();
			foreach (var config in configs)
			{
				var scanControllers = config.ScanControllers.ToList();
				foreach (var scanController in scanControllers)
					if (scanController.Name == oldName)
						scanController.Name = newName;
			}
			_markerAPI.ConfigurationManager.SaveWorkspaceConfigurations(configs);
			var sharedConfig = _markerAPI.ConfigurationManager.LoadConfiguration<SharedConfiguration>("Shared");
			// The entry is removed and stored again under the new name; a missing old key leaves
			// the shared configuration unchanged.
			if (sharedConfig.StandAloneConfigurations.ContainsKey(oldName))
			{
				var data = sharedConfig.StandAloneConfigurations[oldName];
				sharedConfig.StandAloneConfigurations.Remove(oldName);
				sharedConfig.StandAloneConfigurations[newName] = data;
			}
			RefreshActiveDevices();
			_markerAPI.ConfigurationManager.SaveConfiguration(sharedConfig, "Shared");
		}

		/// <summary>
		/// Same flow as AddDevice except that the clone keeps the label the device manager gives it
		/// and no DevicesChangedEvent is published here.
		/// </summary>
		public DeviceControllerViewModel CloneDevice(DeviceControllerViewModel deviceControllerViewModel)
		{
			_suppressDevicesChangedEvent = true;
			BaseDeviceController device = _markerAPI.DeviceManager.CloneDevice(deviceControllerViewModel.DeviceController);
			_suppressDevicesChangedEvent = false;
			if (device == null) return null;
			SubscribeDeviceEvents(device);
			return DoAddDevice(device);
		}

		public void SetDefaultScanController(DeviceControllerViewModel defaultDeviceControllerViewModel)
		{
			DefaultScanControllerViewModel = defaultDeviceControllerViewModel;
			SaveViewConfiguration();
		}

		public void SaveDeviceConfiguration()
		{
			var generalDirectory = _markerAPI.ConfigurationManager.LoadApplicationConfiguration(ConfigurationLevel.System).ConfigurationDirectory;
			// Plain string concatenation, so ConfigurationDirectory must end with a path
			// separator.
			var deviceFile = generalDirectory + "Devices.json";
			_markerAPI.DeviceManager.SaveConfiguration(deviceFile);
		}

		/// <summary>
		/// Rebuilds every group from scratch: new view models come from the factory for all manager
		/// devices, are ordered by the saved view configuration, and the default scan controller is
		/// restored by name.
		/// </summary>
		public void RefreshActiveDevices()
		{
			IList<DeviceControllerMetadataGroup> devicesMetadata;
			string savedDefaultScanControllerName;
			try
			{
				var viewWrapper = LoadViewConfiguration();
				devicesMetadata = viewWrapper == null ? new List<DeviceControllerMetadataGroup>() : viewWrapper.ActiveDeviceGroups;
				savedDefaultScanControllerName = viewWrapper?.DefaultScanControllerName;
			}
			catch (Exception)
			{
				devicesMetadata = new List<DeviceControllerMetadataGroup>();
				// A failed read of the view configuration clears the default as well, so the
				// default is then chosen anew from the rebuilt groups.
				DefaultScanControllerViewModel = null;
				savedDefaultScanControllerName = string.Empty;
			}

			var deviceControllerViewModelsMap = new Dictionary<Type, List<DeviceControllerViewModel>>();
			var devices = _markerAPI.DeviceManager.Devices.ToList();
			var assemblyName = typeof(BaseDeviceController).Assembly.GetName().Name;
			foreach (var device in devices)
			{
				var pluginInterfaceType = Type.GetType($"{device.PluginMetadata.SourceType}, {assemblyName}");
				if (pluginInterfaceType == null)
					throw new ApplicationException($"Invalid device {device.PluginMetadata}.");
				if (!deviceControllerViewModelsMap.ContainsKey(pluginInterfaceType))
					deviceControllerViewModelsMap.Add(pluginInterfaceType, new List<DeviceControllerViewModel>());
				var deviceControllerViewModel = _deviceControllerViewModelFactory(device);
				switch (device)
				{
					case BaseScanController scanController:
						if (deviceControllerViewModel is ScanControllerViewModel scanControllerVm)
							scanControllerVm.IsStandAlone = scanController.IsStandAlone;
						break;
					case BaseSerialLaserController serialLaser:
						if (deviceControllerViewModel is SerialLaserControllerViewModel serialLaserControllerViewModel)
						{
							serialLaserControllerViewModel.IsSerialPortOpen = serialLaser.IsSerialPortOpen;
							serialLaserControllerViewModel.IsCommunicationOk = serialLaser.IsCommunicationOk;
							serialLaserControllerViewModel.IsStillUnused = serialLaser.IsStillUnused;
						}
						break;
				}
				deviceControllerViewModel.DeviceController = device;
				// Compared by device rather than by view model, because the previous default is an
				// instance from before this rebuild.
				deviceControllerViewModel.IsDefault = DefaultScanControllerViewModel != null && DefaultScanControllerViewModel.DeviceController == device;
				deviceControllerViewModel.ShortLabel = device.PluginMetadata.ShortLabel;
				deviceControllerViewModel.IsConnected = device.IsConnected;
				deviceControllerViewModel.IsInitialized = device.IsInitialized;
				if (device is BaseScanController scanController2)
					scanController2.RefreshReadyToMark();
				// Heads and lasers driven through delegates get the scan controller that lists
				// them as their master; the cast allows null when no controller references them.
				if ((device as BaseScanHead)?.TransceiveEnhancedDelegate != null || (device as BaseLaserController)?.SetPowerScaleMultiplierDelegate != null)
				{
					var scanController = (BaseScanController)devices.FirstOrDefault(x =>
						x is BaseScanController controller && (controller.LaserController == device || controller.ScanHeads.Contains(device)));
					deviceControllerViewModel.MasterDevice = scanController;
				}

				deviceControllerViewModelsMap[pluginInterfaceType].Add(deviceControllerViewModel);
			}

			// Clearing resets the collection for bound views before the groups are added back in
			// saved order.
			AllDeviceControllerViewModels.Clear();
			foreach (var deviceGroup in devicesMetadata)
			{
				var interfaceType = Type.GetType($"{deviceGroup.InterfaceType}, {assemblyName}");
				if (interfaceType == null || !deviceControllerViewModelsMap.ContainsKey(interfaceType) ||
					deviceControllerViewModelsMap[interfaceType].Count == 0) continue;
				var deviceControllerGroupViewModel = new DeviceControllerGroupViewModel
				{
					InterfaceType = interfaceType,
					DeviceControllerViewModels = new ObservableCollection<DeviceControllerViewModel>()
				};
				AllDeviceControllerViewModels.Add(deviceControllerGroupViewModel);
				foreach (var savedMetadata in deviceGroup.DeviceControllerMetadatas)
				{
					// A saved entry matches on Type, SourceType and ShortLabel. Example: saved
					// [B,A] with devices A, B and C gives the group [B,A], and C is appended later
					// as a leftover.
					var deviceControllerViewModel = deviceControllerViewModelsMap[interfaceType].FirstOrDefault(x =>
						x.DeviceController.PluginMetadata.Type == savedMetadata.Type &&
						x.DeviceController.PluginMetadata.SourceType == savedMetadata.SourceType &&
						x.DeviceController.PluginMetadata.ShortLabel == savedMetadata.ShortLabel);
					if (deviceControllerViewModel == null) continue;
					deviceControllerGroupViewModel.DeviceControllerViewModels.Add(deviceControllerViewModel);
					// Taking matched view models out of the map leaves only unsaved devices for
					// the leftover pass below.
					deviceControllerViewModelsMap[interfaceType].Remove(deviceControllerViewModel);
				}
				if (deviceControllerViewModelsMap[interfaceType].Count == 0)
					deviceControllerViewModelsMap.Remove(interfaceType);
			}
			var extraPluginInterfaceTypes = deviceControllerViewModelsMap.Keys.ToList();
			// Leftover groups are ordered by the interface type's simple name, ignoring case, and
			// their devices by ShortLabel.
			extraPluginInterfaceTypes.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
			foreach (var extraPluginInterfaceType in extraPluginInterfaceTypes)
			{
				var viewModelList = deviceControllerViewModelsMap[extraPluginInterfaceType];
				viewModelList.Sort((a, b) => string.Compare(a.DeviceController.PluginMetadata.ShortLabel, b.DeviceController.PluginMetadata.ShortLabel, StringComparison.OrdinalIgnoreCase));
				var deviceControllerViewModels = AllDeviceControllerViewModels.FirstOrDefault(x => x.InterfaceType == extraPluginInterfaceType)?.DeviceControllerViewModels;
				if (deviceControllerViewModels == null)
				{
					var deviceControllerGroupViewModel = new DeviceControllerGroupViewModel
					{
						InterfaceType = extraPluginInterfaceType,
						DeviceControllerViewModels = new ObservableCollection<DeviceControllerViewModel>(deviceControllerViewModelsMap[extraPluginInterfaceType])
					};
					AllDeviceControllerViewModels.Add(deviceControllerGroupViewModel);
				}
				else
					deviceControllerViewModels.AddRange(viewModelList);
			}

			var scanControllerGroupViewModel = AllDeviceControllerViewModels.FirstOrDefault(x => x.InterfaceType == typeof(BaseScanController));
			if (scanControllerGroupViewModel != null)
			{
				// A saved name that matches no scan controller sets the default to null, and the
				// fallback below then picks the first one.
				if (!string.IsNullOrWhiteSpace(savedDefaultScanControllerName))
				{
					var scanControllerViewModel =
						scanControllerGroupViewModel.DeviceControllerViewModels.FirstOrDefault(x => string.Equals(x.DeviceController.PluginMetadata.ShortLabel, savedDefaultScanControllerName, StringComparison.OrdinalIgnoreCase));
					DefaultScanControllerViewModel = scanControllerViewModel;
				}
				// With no usable name, the first scan controller in the rebuilt group becomes the
				// default.
				if (DefaultScanControllerViewModel == null && scanControllerGroupViewModel.DeviceControllerViewModels.Count > 0)
					DefaultScanControllerViewModel = scanControllerGroupViewModel.DeviceControllerViewModels[0];
			}
			else
				DefaultScanControllerViewModel = null;
			// Saving here writes back the final order, so leftover devices keep their positions on
			// the next refresh.
			SaveViewConfiguration();
			_eventAggregator.GetEvent<DevicesChangedEvent>().Publish();
		}

		private void OnDevicesChanged()
		{
			// Changes caused by this service's own add, clone, delete and import calls are handled
			// by those calls directly.
			if (_suppressDevicesChangedEvent) return;
			RefreshActiveDevices();
		}

		private void LoadDevices()
		{
			try
			{
				var generalDirectory = _markerAPI.ConfigurationManager.LoadApplicationConfiguration(ConfigurationLevel.System).ConfigurationDirectory;
				var deviceFile = generalDirectory + "Devices.json";
				// A missing Devices.json is not an error; the service still refreshes and starts a
				// connection pass with whatever the manager holds.
				if (File.Exists(deviceFile))
				{
					_suppressDevicesChangedEvent = true;
					var missingDevices = _markerAPI.DeviceManager.LoadConfiguration(deviceFile);
					_suppressDevicesChangedEvent = false;
					// Example: 1 missing logs "There is 1 device missing.", 3 logs "There are 3
					// devices missing."
					if (missingDevices.Count > 0) 
						_logger.Warn($"There {(missingDevices.Count > 1 ? "are" : "is")} {missingDevices.Count} device{(missingDevices.Count > 1 ? "s" : string.Empty)} missing.");

					var guiConfig = _markerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui") ?? new GuiConfiguration();
					var devices = _markerAPI.DeviceManager.Devices.ToList();
					foreach (var device in devices)
					{
						// Auto-connect flags stored per label in the Gui configuration are moved
						// onto the devices; the map is then cleared and both files saved, so the
						// move happens once.
						if (guiConfig.AutoConnectionMap.TryGetValue(device.PluginMetadata.ShortLabel, out var autoConnect))
							device.IsAutoConnect = autoConnect;
					}
					guiConfig.AutoConnectionMap.Clear();
					_markerAPI.ConfigurationManager.SaveConfiguration(guiConfig, "Gui");
					_markerAPI.DeviceManager.SaveConfiguration(deviceFile);
				}
				DoLoadDevices();
			}
			catch (Exception ex)
			{
				// Any failure while loading is logged instead of thrown, so the constructor still
				// completes.
				_logger.Warn("Error loading device configurations. System is now loaded with no devices.");
				_logger.Warn(ex.GetAllMessages());
				_logger.Warn(ex.GetAllStackTraces());
			}
		}

		private void DoLoadDevices()
		{
			RefreshActiveDevices();
			// A running pass is not restarted; the new pass is chained after it, so passes never
			// overlap. If the token is already cancelled, the new task or continuation is
			// cancelled and does not run.
			if (_deviceLoader == null || _deviceLoader.IsCompleted) 
				_deviceLoader = Task.Factory.StartNew(ConnectDevices, _connectionCancellationTokenSource.Token);
			else
				_deviceLoader = _deviceLoader.ContinueWith(_ => ConnectDevices(), _connectionCancellationTokenSource.Token);
		}

		/// <summary>
		/// Read with the same serializer settings that SaveViewConfiguration writes with, so the
		/// plugin metadata round-trips.
		/// </summary>
		private ActiveDevicesViewWrapper LoadViewConfiguration()
		{
			return _markerAPI.ConfigurationManager.LoadConfiguration<ActiveDevicesViewWrapper>("ActiveDevicesView", ConfigurationLevel.User, new JsonSerializerSettings
			{
				PreserveReferencesHandling = PreserveReferencesHandling.None,
				ContractResolver = _pluginJsonContractResolver
			});
		}

		public void SaveViewConfiguration()
		{
			//Preserve references is disabled, because of a bug when deserializing.
			//The ConfigModel would reference only one ui model which is not desired for scanheads, because they should reference their master device.
			//No references are now serialized so each viewmodel needs to be deserialized independently.
			IList<DeviceControllerMetadataGroup> devicesMetadata =
				AllDeviceControllerViewModels
					.Select(x => new DeviceControllerMetadataGroup
					{
						InterfaceType = x.InterfaceType.FullName,
						DeviceControllerMetadatas = x.DeviceControllerViewModels.Select(y => y.DeviceController.PluginMetadata).ToList()
					}).ToList();
			var data = new ActiveDevicesViewWrapper
			{
				DefaultScanControllerName = DefaultScanControllerViewModel?.DeviceController.PluginMetadata.ShortLabel,
				ActiveDeviceGroups = devicesMetadata
			};

			_markerAPI.ConfigurationManager.SaveConfiguration(data, "ActiveDevicesView", ConfigurationLevel.User,
				new JsonSerializerSettings
				{
					PreserveReferencesHandling = PreserveReferencesHandling.None,
					ContractResolver = _pluginJsonContractResolver
				});
		}

		/// <summary>
		/// Runs on a background task. Groups are processed one after another, and inside a group
		/// every device connects in its own task.
		/// </summary>
		private void ConnectDevices()
		{
			// Reads the token of the source that is current when the pass starts; a later
			// replacement by ImportDeviceConfiguration does not affect this pass.
			var cancellationToken = _connectionCancellationTokenSource.Token;
			if (cancellationToken.IsCancellationRequested) return;
			// Works on a copy so a refresh on another thread does not change the list being
			// enumerated.
			var deviceControllerGroupViewModels = AllDeviceControllerViewModels.ToList();
			deviceControllerGroupViewModels.Sort((a, _) => a.InterfaceType == typeof(BaseScanController) ? -1 : 1);
			var guiConfig = _markerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui") ?? new GuiConfiguration();
			var ipChanged = false;
			// Set before any device subscribes, so SubscribeDeviceEvents sees the current
			// monitoring choice.
			_doMonitor = guiConfig.Monitoring.Actions != MonitoringAction.Ignore;
			foreach (var deviceControllerGroupViewModel in deviceControllerGroupViewModels)
			{
				if (cancellationToken.IsCancellationRequested) return;
				var tasks = new HashSet<Task>();
				foreach (var deviceControllerViewModel in deviceControllerGroupViewModel.DeviceControllerViewModels)
				{
					if (cancellationToken.IsCancellationRequested) return;
					tasks.Add(Task.Factory.StartNew(() =>
					{
						var device = deviceControllerViewModel.DeviceController;
						// Subscription happens on every pass for every device, including devices
						// that are already connected or have auto-connect turned off.
						SubscribeDeviceEvents(device);
						if (device.IsConnected)
						{
							deviceControllerViewModel.IsConnected = true;
							deviceControllerViewModel.IsInitialized = device.IsInitialized;
							return;
						}
						if (!device.IsAutoConnect)
						{
							deviceControllerViewModel.IsConnected = false;
							deviceControllerViewModel.IsInitialized = false;
							return;
						}
						var stopwatch = new Stopwatch();
						stopwatch.Start();
						// Lasers and heads with these delegates are not connected here; they are
						// left to their master scan controller.
						if ((device as BaseLaserController)?.GetPowerScaleMultiplierDelegate != null ||
						    (device as BaseScanHead)?.TransceiveEnhancedDelegate != null)
							return;
						while (!deviceControllerViewModel.IsConnected)
						{
							if (cancellationToken.IsCancellationRequested) return;
							try
							{
								// The address before connecting is kept so a scan controller whose
								// IP changes while connecting causes Devices.json to be saved at
								// the end of the pass.
								var existingIpAddress = (device as BaseScanController)?.IPAddress;
								device.Connect();
								device.Initialize();
								deviceControllerViewModel.IsConnected = device.IsConnected;
								deviceControllerViewModel.IsInitialized = device.IsInitialized;
								if (deviceControllerViewModel is ScanControllerViewModel scanControllerViewModel)
								{
									var scanController = (BaseScanController)device;
									scanControllerViewModel.IsStandAlone = scanController.IsStandAlone;
									if (device.IsConnected)
									{
										ipChanged |= scanController.IPAddress != existingIpAddress;
										var isExecutionInProgress = scanController.IsExecutionInProgress();
										_eventAggregator.GetEvent<LaserEmissionChangedEvent>().Publish(new List<JobDefinition>());
										// A card that is already executing and not initialized is
										// left alone; continue re-checks the loop condition, which
										// ends because the view model is now connected.
										if (isExecutionInProgress && !device.IsInitialized)
										{
											_eventAggregator.GetEvent<AddNotificationEvent>().Publish(new StatusBarNotification
											{
												Message = device.PluginMetadata.ShortLabel + ": Execution in progress. Card has to be initialized manually.",
												AutoClear = true,
												Interval = 15000,
												Type = StatusBarNotification.NotificationType.Info
											});
											deviceControllerViewModel.LastErrorMessage = $"{DateTime.Now:g}\n" +
												$"Not initialized due to active execution. Card has to be initialized manually after execution finished.";
											continue;
										}
										// Stand-alone mode likewise needs manual initialization,
										// and the loop ends the same way.
										if (scanController.IsStandAlone)
										{
											_eventAggregator.GetEvent<AddNotificationEvent>().Publish(new StatusBarNotification
											{
												Message = device.PluginMetadata.ShortLabel + ": Stand alone active. Card has to be initialized manually.",
												AutoClear = true,
												Interval = 15000,
												Type = StatusBarNotification.NotificationType.Info
											});
											deviceControllerViewModel.LastErrorMessage = $"{DateTime.Now:g}\n" +
												$"Not initialized due to stand alone. Card has to be initialized manually after stand alone mode is disabled.";
											continue;
										}
										if (scanController.LaserController != null)
										{
											if (guiConfig.ArmLaserOnStart)
											{
												// The pointer is switched off before the laser is
												// armed.
												scanController.LaserController.EnablePointer(false);
												scanController.LaserController.ArmLaser(true);
												_eventAggregator.GetEvent<LaserArmedEvent>().Publish(true);
											}
											if (guiConfig.ResetPowerScale == ResetMode.On)
												scanController.LaserController.SetPowerScaleMultiplier(1, true);
										}
										if (guiConfig.ResetProcessTransformation == ResetMode.On)
											scanController.SetProcessTransformation(dmat4.Identity);
										if (guiConfig.ResetSpeedScale == ResetMode.On)
											scanController.SetSpeedScale(1);
										_eventAggregator.GetEvent<ProcessVariablesChangedEvent>().Publish();
										// With state-mode IO error handling enabled for this
										// controller (or for any affected controller), the
										// configured error port is written once after connecting,
										// if the controller has such a port.
										if (guiConfig.ErrorHandling.IOConfig.Enabled && guiConfig.ErrorHandling.IOConfig.UseStateMode &&
											(guiConfig.ErrorHandling.UseAffectedScanController || scanController.IOController?.PluginMetadata.ShortLabel == guiConfig.ErrorHandling.IOConfig.IOController || scanController.PluginMetadata.ShortLabel == guiConfig.ErrorHandling.IOConfig.IOController))
										{
											var port = scanController.IOController?.Ports.FirstOrDefault(x => x.Name == guiConfig.ErrorHandling.IOConfig.Port);
											if (port != null)
												scanController.IOController.WritePort(port, 0u, 0, 0, null, null);
										}
									}
								}
								// Any attempt that does not throw ends the task, whether or not
								// IsConnected became true; only exceptions lead to another try.
								return;
							}
							catch (Exception ex)
							{
								var message = ex.GetAllMessages();
								_logger.Warn($"Device {device.PluginMetadata.ShortLabel} cannot be initialized and is not loaded. Error is {message}.");
								deviceControllerViewModel.LastErrorMessage = $"{DateTime.Now:g}\n{message}";
								_eventAggregator.GetEvent<AddNotificationEvent>().Publish(new StatusBarNotification
								{
									Message = $"Device \"{device.PluginMetadata.ShortLabel}\" cannot be initialized and is not loaded.",
									AutoClear = true,
									Interval = 15000,
									Type = StatusBarNotification.NotificationType.Error
								});
							}
							// Retries continue for three minutes with 10-second pauses. Example:
							// if each attempt fails instantly, attempts run at 0, 10, …, 180
							// seconds, about 19 in all.
							if (stopwatch.ElapsedMilliseconds > 180000) return;
							System.Threading.Thread.Sleep(TimeSpan.FromSeconds(10));
						}
					}, cancellationToken));
				}
				// The next group starts only after every task of this group has finished;
				// cancellation ends the wait with an OperationCanceledException.
				Task.WaitAll(tasks.ToArray(), cancellationToken);
			}
			if (ipChanged) SaveDeviceConfiguration();
			if (_deviceLoader?.IsCompleted == true) _deviceLoader = null;
		}
		
		private void OnScannerMonitoringError(ScanHeadMonitoringErrorEventArgs args)
		{
			// The configuration is read again on every error, so preference changes take effect
			// without restarting monitoring.
			var guiConfig = _markerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui") ?? new GuiConfiguration();
			var config = guiConfig.Monitoring;
			var errorAction = config.Actions;
			// With Ignore selected, the reporting head stops monitoring and no other action runs.
			if (errorAction == MonitoringAction.Ignore)
			{
				((BaseScanHead)args.Source).StopMonitoring();
				return;
			}

			// The flags are independent; one error can trigger logging, a dialog and an abort
			// together.
			if (errorAction.HasFlag(MonitoringAction.AddEmailLogger))
			{
				_eventAggregator.GetEvent<DeviceMonitoringErrorEvent>().Publish((args, MonitoringAction.AddEmailLogger));
				_eventAggregator.GetEvent<AddNotificationEvent>().Publish(new StatusBarNotification()
				{
					Message = $"MonitoringError,ScanHead,{args.Source.PluginMetadata.ShortLabel},{args.Message}"
				});
			}
			if (errorAction.HasFlag(MonitoringAction.ShowErrorDialog))
			{
				// The dialog request is queued on the WPF dispatcher so its subscribers run on the
				// UI thread, while the other actions run on the caller's thread.
				System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(()
					=> _eventAggregator.GetEvent<DeviceMonitoringErrorEvent>().Publish((args, MonitoringAction.ShowErrorDialog))));
			}
			if (errorAction.HasFlag(MonitoringAction.AbortJob))
			{
				var viewModel = AllDeviceControllerViewModels.FirstOrDefault(x => x.InterfaceType == typeof(BaseScanController))?.DeviceControllerViewModels;
				if (viewModel != null)
				{
					foreach (var d in viewModel)
					{
						var scanController = (BaseScanController)d.DeviceController;
						// Only the first scan controller that lists the reporting head has its
						// execution aborted.
						if (!scanController.ScanHeads.Contains(args.Source)) continue;
						scanController.AbortExecution(false);
						break;
					}
				}
			}
		}

		private void OnPreferencesUpdated()
		{
			var guiConfig = _markerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui") ?? new GuiConfiguration();
			var doMonitor = guiConfig.Monitoring.Actions != MonitoringAction.Ignore;
			// Heads are touched only when monitoring switches between on and off, not on every
			// preferences save.
			if (doMonitor == _doMonitor) return;
			_doMonitor = doMonitor;
			var viewModel = AllDeviceControllerViewModels.FirstOrDefault(x => x.InterfaceType == typeof(BaseScanHead))?.DeviceControllerViewModels;
			if (viewModel == null) return;
			foreach(var vm in viewModel)
			{
				var scanHead = (BaseScanHead)vm.DeviceController;
				if (doMonitor) scanHead.StartMonitoring();
				else scanHead.StopMonitoring();
			}
		}

		public void Dispose()
		{
			// Cancels any running connection pass and waits for it; exceptions from the wait,
			// cancellation included, are logged instead of thrown.
			_connectionCancellationTokenSource.Cancel();
			try
			{
				_deviceLoader?.Wait();
			}
			catch (Exception ex)
			{
				_logger.Error(ex.ToString());
			}
		}
	}
}
