using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.Connector;
using OBNELIN.SPICE3.ScannerEnhancedProtocol;

namespace OBNELIN.MarkerPlugin.Devices.ScanHead
{
    /// <summary>
    /// A scan head driven through the scan controller's head interface. The controller it is
    /// assigned to sets its transceive delegates and its connector, which monitors it and reports
    /// the state back through <see cref="UpdateDeviceStateError"/>. Tunings, saving, statuses and head
    /// information go through the enhanced protocol; no command reads tunings or axis parameters back.
    /// </summary>
    [PluginMetadata("Generic scan head", "Scan head connected to the scan controller's head interface")]
    public class GenericScanHead : BaseScanHead
    {
        public enum DeviceStateType
        {
            Disconnected = 0,
            ErrorMonitoringStatus = 1,
            Connected = 2
        }

        public DeviceStateType DeviceState { get; private set; } = DeviceStateType.Disconnected;

        protected override BaseScanHeadDataProvider LoadDataProvider() => new ObnelinScanHeadDataProvider();

        public override void Connect()
        {
            if (IsConnected) return;
            IsConnected = true;
            DeviceState = DeviceStateType.Connected;
            InvokeConnected();
        }

        public override void Disconnect()
        {
            if (!IsConnected) return;
            IsConnected = false;
            DeviceState = DeviceStateType.Disconnected;
            InvokeDisconnected();
        }

        public override void Initialize()
        {
            base.Initialize();
            FetchScanHeadInfo();
            IsInitialized = true;
            InvokeInitialized();
        }

        /// <summary>
        /// Sets the head's state and error flag as its connector's monitoring found them.
        /// </summary>
        public void UpdateDeviceStateError(DeviceStateType state, bool isError)
        {
            var changed = DeviceState != state || IsInError != isError;
            DeviceState = state;
            IsInError = isError;
            if (changed) InvokeStatusChanged();
        }

        /// <summary>
        /// Selects each axis's tuning with the enhanced protocol's select-tuning command, as a list of the
        /// scan controller.
        /// </summary>
        public override Guid SetTunings(IDictionary<Axes, uint> tuningIndexMap, int delay, IOPortCondition condition, Guid? parentListGuid) =>
            PrepareSendEnhancedDelegate(ToCommands(tuningIndexMap.Select(x => (x.Key, (uint)EPCommandCode.selectTuning | x.Value << 4))), delay, condition, parentListGuid);

        public override IDictionary<Axes, (uint forwardValue, uint backwardValue)> GetTunings(Axes axes) =>
            throw new NotSupportedException($"{PluginMetadata.ShortLabel} has no tunings.");

        public override IDictionary<Axes, AxisParameter> FetchAxisParameters(Axes axes) =>
            throw new NotSupportedException($"{PluginMetadata.ShortLabel} has no axis parameters.");

        // The head keeps its data mode settings (enhanced protocol's data-mode storage, save).
        public override Guid SaveSettings(Axes axes, IOPortCondition condition, Guid? parentListGuid) =>
            PrepareSendEnhancedDelegate(ToCommands(new[] { (axes, (uint)EPCommandCode.dataModeStorage | (uint)EPDMStorage.dmSave) }), 0, condition, parentListGuid);

        public override IDictionary<Axes, uint> GetStatuses(Axes axes, int timeoutMilliseconds = 1) =>
            axes.ExtractAxesFlags().ToDictionary(x => x, x => Read(x, EPDataMode.statusWord, timeoutMilliseconds));

        /// <summary>
        /// The head's numbers in the enhanced protocol's data modes, read through the first axis of the
        /// given ones; 32-bit numbers come as a low and a high 16-bit word.
        /// </summary>
        public override IDictionary<Axes, ScanHeadInformation> GetInformation(Axes axes, int timeoutMilliseconds = 1)
        {
            var axis = axes.ExtractAxesFlags().First();
            uint Read32(EPDataMode low, EPDataMode high) => Read(axis, low, timeoutMilliseconds) & 0xFFFF | Read(axis, high, timeoutMilliseconds) << 16;
            return new Dictionary<Axes, ScanHeadInformation>
            {
                [axes] = new ScanHeadInformation
                {
                    SerialNumber = Read32(EPDataMode.serialNumberLow, EPDataMode.serialNumberHigh),
                    ArticleNumber = Read32(EPDataMode.articleNumberLow, EPDataMode.articleNumberHigh),
                    FirmwareVersion = Read(axis, EPDataMode.firmwareVersion, timeoutMilliseconds),
                    Aperture = Read(axis, EPDataMode.aperture, timeoutMilliseconds),
                    Wavelength = Read(axis, EPDataMode.wavelength, timeoutMilliseconds)
                }
            };
        }

        // One axis answers a set-data-mode command with its value in that mode, as the connector reads the
        // status (0x500) and the wobble check a data mode (0x55C).
        private uint Read(Axes axis, EPDataMode mode, int timeoutMilliseconds) =>
            TransceiveEnhancedDelegate(new[] { ((uint)EPCommandCode.setDataMode | (uint)mode) >> 4 }, axis, timeoutMilliseconds)[0];

        // The scan controller sends an enhanced command to one axis at a time, and shifts the protocol's
        // 20-bit word back by 4 bits (the connector's ping sends command >> 4).
        private static IList<(Axes axes, uint value)> ToCommands(IEnumerable<(Axes axes, uint value)> commands) =>
            commands.SelectMany(x => x.axes.ExtractAxesFlags().Select(axis => (axis, x.value >> 4))).ToList();

        public override bool IsOperational(Axes axes, int timeoutMilliseconds = 1) => IsConnected && !IsInError;

        // Monitoring runs on the card of the scan controller the head is assigned to: its connector switches it.
        public override void StartMonitoring() => (Connector as GenericScanHeadConnector)?.SwitchMonitoring(true);

        public override void StopMonitoring() => (Connector as GenericScanHeadConnector)?.SwitchMonitoring(false);

        // Get plugin settings UI: the first correction file with its laser and pointer calibrations,
        // and the tunings of each supported axis.
        protected override Control DoShowUI(string id)
        {
            var calibrations = new CalibrationsViewModel(MaxLensTravel) { CorrectionFile = CorrectionFile };
            calibrations.Laser.CopyFrom(new CalibrationViewModel(Calibration, MaxLensTravel));
            calibrations.Pointer.CopyFrom(new CalibrationViewModel(PointerCalibration, MaxLensTravel));

            var settingView = new GenericScanHeadSettingView
            {
                Calibrations = calibrations,
                TuningResult = RefreshTuning(),
                RequestFocusTester = InvokeFocusTesterRequested
            };
            // Index 0: the correction file the view edits; the settings dialog sets the handler
            // after this view is made, so it is read when the button is pressed.
            settingView.RequestCalibration = resultHandler =>
            {
                var fileChanged = false;
                CalibrationRequested?.Invoke((0, path =>
                {
                    resultHandler(path);
                    fileChanged = true;
                }));
                // The dialog resets the calibration once the editor saved the file; the view takes
                // that over, so OK does not write the old values back.
                if (fileChanged) calibrations.Laser.CopyFrom(new CalibrationViewModel(Calibration, MaxLensTravel));
            };
            return settingView;
        }

        // Get plugin settings UI callback
        protected override void DoShowUICallback(PluginSettingsView settingsView)
        {
            if (!(settingsView.CustomSettingsView is GenericScanHeadSettingView settingView)) return;

            CorrectionFile = settingView.Calibrations.CorrectionFile;
            settingView.Calibrations.Laser.CopyTo(Calibration);
            settingView.Calibrations.Pointer.CopyTo(PointerCalibration);

            foreach (var entry in settingView.TuningResult.TuningMap)
            {
                if (!AxesStateMap.TryGetValue(entry.Key, out var axisState)) continue;
                var axisStateViewModel = entry.Value.Item2;
                axisState.IsDisabled = axisStateViewModel.IsDisabled;
                axisState.IsDisabledOnPreview = axisStateViewModel.IsDisabledOnPreview;
                // The view lists the tunings in the order of the axis state; the active and the
                // default tuning are kept as storage numbers, as the scan controller looks them up.
                for (var i = 0; i < axisStateViewModel.Tunings.Count && i < axisState.Tunings.Count; i++)
                {
                    var tuningViewModel = axisStateViewModel.Tunings[i];
                    var tuning = axisState.Tunings[i];
                    tuning.Name = tuningViewModel.CustomName;
                    tuning.AxisParameter = new AxisParameter
                    {
                        TrackingError = tuningViewModel.Tuning.TrackingError,
                        AccelerationTime = tuningViewModel.Tuning.AccelerationTime
                    };
                    if (tuningViewModel.IsActive) axisState.ActiveTuningIndex = tuning.StorageNumber;
                    if (tuningViewModel.IsDefault) axisState.DefaultTuningIndex = tuning.StorageNumber;
                }
            }

            // The scan controller the head is assigned to sends the new configuration to the card.
            OnUpdateCardConfiguration();
        }

        /// <summary>
        /// Fetches the head's information again and pairs it, per supported axis, with the axis
        /// state and its tunings, each tuning with the preset of its storage number.
        /// </summary>
        private RefreshTuningResultWrapper RefreshTuning()
        {
            FetchScanHeadInfo();
            var result = new RefreshTuningResultWrapper { HasBuiltInTuningData = ScanHeadInformationMap.Any() };
            foreach (var axes in SupportedTuningAxes)
            {
                if (!AxesStateMap.TryGetValue(axes, out var axisState)) continue;
                ScanHeadInformationMap.TryGetValue(axes, out var information);
                var axisStateViewModel = new AxisStateViewModel
                {
                    IsDisabled = axisState.IsDisabled,
                    IsDisabledOnPreview = axisState.IsDisabledOnPreview
                };
                foreach (var tuning in axisState.Tunings)
                {
                    var tuningViewModel = new TuningViewModel
                    {
                        CustomName = tuning.Name,
                        IsActive = tuning.StorageNumber == axisState.ActiveTuningIndex,
                        IsDefault = tuning.StorageNumber == axisState.DefaultTuningIndex,
                        TuningPreset = axisState.TuningPresets.FirstOrDefault(x => x.StorageNumber == tuning.StorageNumber) ?? tuning
                    };
                    tuningViewModel.Tuning.TrackingError = tuning.AxisParameter?.TrackingError ?? 0;
                    tuningViewModel.Tuning.AccelerationTime = tuning.AxisParameter?.AccelerationTime ?? 0;
                    axisStateViewModel.Tunings.Add(tuningViewModel);
                }

                result.TuningMap.Add(axes, (new ScanHeadInformationViewModel
                {
                    Model = information?.Model,
                    ArticleNumber = information?.ArticleNumber ?? 0
                }, axisStateViewModel));
            }

            return result;
        }
    }
}
