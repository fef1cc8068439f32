/*
 * Drives the initial setup dialog, which offers a language, a laser and a layout preset. The
 * constructor loads the language list and the plugin map, then preselects the first language and
 * the laser plugin labelled "Generic laser". Dialog parameters decide which parts apply. The
 * system part creates a scan controller, a laser and a scan head and saves the device
 * configuration, while the user part resets the layout and stores the language. Both parts run in
 * DoAction, only for the first action index, before the base dialog action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Prism.Events;
using Prism.Services.Dialogs;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device.LaserController;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Events;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Plugin.Services;

namespace OBNELIN.Marker.GUI.Main.Views
{
    public class StartUpViewModel : BaseDialogAwareViewModel
    {
        private string _language;

        /// <summary>
        /// Plugin metadata keyed first by plugin base type and then by concrete type. It is read
        /// once in the constructor and used again by AddStartUpDevices.
        /// </summary>
        private IDictionary<Type, IDictionary<Type, Metadata>> _pluginMap;
        private readonly MarkerAPI _markerAPI;
        private DeviceControllerService _deviceControllerService;
        private readonly IEventAggregator _eventAggregator;

        #region Properties

        public IList<Tuple<string, string>> Languages { get; }

        public IList<Tuple<string, Metadata>> Lasers { get; }

        public Metadata Laser { get; set; }

        public string Language
        {
            get => _language;
            set => SetProperty(ref _language, value);
        }

        private bool _createDevices = true;

        public bool CreateDevices
        {
            get => _createDevices;
            set => SetProperty(ref _createDevices, value);
        }

        public LayoutType LayoutPreset { get; set; }

        public bool ShowSystem { get; set; }

        public bool ShowUser { get; set; }

        #endregion Properties

        public StartUpViewModel(MarkerAPI markerAPI, PreferencesViewModel preferencesViewModel,
            DeviceControllerService deviceControllerService,
            IEventAggregator eventAggregator)
        {
            _markerAPI = markerAPI;
            _deviceControllerService = deviceControllerService;
            _eventAggregator = eventAggregator;
            InternalTitle = "Initial setup";
            Languages = preferencesViewModel.Languages;
            // Languages must not be empty. The stored value is the tuple's second item, which is
            // what DoAction compares with the configured language.
            Language = Languages[0].Item2;
            _pluginMap = markerAPI.PluginManager.GetPluginMap();
            // Lasers stays null when no laser plugins are registered, and Laser stays null when no
            // laser has the label "Generic laser".
            if (_pluginMap.ContainsKey(typeof(BaseLaserController)))
            {
                var laserMetadataMap = _pluginMap[typeof(BaseLaserController)];
                var laserMetadataList = new List<Tuple<string, Metadata>>();
                laserMetadataList.AddRange(laserMetadataMap.Select(x => Tuple.Create(x.Value.ShortLabel, x.Value)));
                Lasers = laserMetadataList;
                Laser = Lasers.FirstOrDefault(x => x.Item1 == "Generic laser")?.Item2;
            }
        }

        public override void DoOnDialogOpened(IDialogParameters parameters)
        {
            // Each flag changes only when its parameter is present, so a missing parameter keeps
            // the earlier value, which is false by default.
            var systemLoaded = parameters.TryGetValue("ShowSystem", out bool showSystem);
            if (systemLoaded)
                ShowSystem = showSystem;
            var userLoaded = parameters.TryGetValue("ShowUser", out bool showUser);
            if (userLoaded)
                ShowUser = showUser;
        }

        protected override Task<bool> DoAction()
        {
            // Only the first action index applies the setup; for any other index nothing here runs
            // before the base action.
            if (SelectedActionIndex == 0)
            {
                if (ShowSystem)
                {
                    if (CreateDevices)
                    {
                        AddStartUpDevices();
                    }
                }
                if (ShowUser)
                {
                    _eventAggregator.GetEvent<ResetLayoutEvent>().Publish(new ResetLayoutEventEventArgs(LayoutPreset, false));

                    var applicationConfiguration = _markerAPI.ConfigurationManager.LoadApplicationConfiguration(ConfigurationLevel.User);

                    // The language is saved at user level, and RestartObrotorEvent is published,
                    // only when the language differs; an unchanged language triggers no restart.
                    if (applicationConfiguration.Language != Language)
                    {
                        applicationConfiguration.Language = Language;
                        _markerAPI.ConfigurationManager.SaveApplicationConfiguration(applicationConfiguration, ConfigurationLevel.User);
                        _eventAggregator.GetEvent<RestartObrotorEvent>().Publish();
                    }
                }
            }
            return base.DoAction();
        }

        private void AddStartUpDevices()
        {
            // With no scan controller plugin, no device is created at all. The "SP-ICE-3" plugin
            // is preferred, and otherwise the first one listed is used.
            if (!_pluginMap.ContainsKey(typeof(BaseScanController)))
                return;

            var scanControllerMetadataMap = _pluginMap[typeof(BaseScanController)].Values;
            var scanController = (scanControllerMetadataMap.FirstOrDefault(x => x.ShortLabel == "SP-ICE-3") ?? scanControllerMetadataMap.FirstOrDefault()) as Metadata;

            if (scanController == null)
                return;

            // The scan controller and the selected laser are added as devices and linked, so both
            // exist even if no scan head follows.
            var scanDevice = (BaseScanController)_deviceControllerService.AddDevice(scanController).DeviceController;
            var laserDevice = (BaseLaserController)_deviceControllerService.AddDevice(Laser).DeviceController;
            scanDevice.LaserController = laserDevice;

            if (!_pluginMap.ContainsKey(typeof(BaseScanHead)))
                return;

            var scanHeadMetadataMap = _pluginMap[typeof(BaseScanHead)].Values;
            // Prefers the "OBNELIN deflection unit" plugin, else the first available.
            var scanHead = (scanHeadMetadataMap.FirstOrDefault(x => x.ShortLabel == "OBNELIN deflection unit") ?? scanHeadMetadataMap.FirstOrDefault()) as Metadata;

            if (scanHead == null)
                return;
            var headDevice = (BaseScanHead)_deviceControllerService.AddDevice(scanHead).DeviceController;

            // The head is assigned to index 0 of the scan controller. The device configuration is
            // saved only on this path, after all three devices exist.
            scanDevice.AssignScanHead(headDevice, 0);

            _deviceControllerService.SaveDeviceConfiguration();
        }

    }
}
