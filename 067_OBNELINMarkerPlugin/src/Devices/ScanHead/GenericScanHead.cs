using System;
using System.Collections.Generic;
using System.Windows.Controls;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;

namespace OBNELIN.MarkerPlugin.Devices.ScanHead
{
    /// <summary>
    /// A scan head driven through the scan controller's head interface. The controller it is
    /// assigned to sets its transceive delegates and its connector, which monitors it and reports
    /// the state back through <see cref="UpdateDeviceStateError"/>. Tunings, statuses and head
    /// information need a head with its own command set; this one has none.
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

        public override Guid SetTunings(IDictionary<Axes, uint> tuningIndexMap, int delay, IOPortCondition condition, Guid? parentListGuid) =>
            throw new NotSupportedException($"{PluginMetadata.ShortLabel} has no tunings.");

        public override IDictionary<Axes, (uint forwardValue, uint backwardValue)> GetTunings(Axes axes) =>
            throw new NotSupportedException($"{PluginMetadata.ShortLabel} has no tunings.");

        public override IDictionary<Axes, AxisParameter> FetchAxisParameters(Axes axes) =>
            throw new NotSupportedException($"{PluginMetadata.ShortLabel} has no axis parameters.");

        public override Guid SaveSettings(Axes axes, IOPortCondition condition, Guid? parentListGuid) =>
            throw new NotSupportedException($"{PluginMetadata.ShortLabel} has no settings to save.");

        public override IDictionary<Axes, uint> GetStatuses(Axes axes, int timeoutMilliseconds = 1) =>
            throw new NotSupportedException($"{PluginMetadata.ShortLabel} reports no statuses.");

        public override IDictionary<Axes, ScanHeadInformation> GetInformation(Axes axes, int timeoutMilliseconds = 1) =>
            throw new NotSupportedException($"{PluginMetadata.ShortLabel} reports no information.");

        public override bool IsOperational(Axes axes, int timeoutMilliseconds = 1) => IsConnected && !IsInError;

        // Monitoring runs in the connector of the scan controller the head is assigned to.
        public override void StartMonitoring()
        {
        }

        public override void StopMonitoring()
        {
        }

        protected override Control DoShowUI(string id) => null;

        protected override void DoShowUICallback(PluginSettingsView settingsView)
        {
        }
    }
}
