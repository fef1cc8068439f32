using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using OBNELIN.Marker.Assets;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using SimpleValidator.Results;

namespace OBNELIN.Marker.Device
{
    /// <summary>
    /// Base of every device plug-in (scan and laser controllers, scan heads, I/O and serial
    /// controllers, cameras, sensors). DeviceManager holds them; its converter writes their public
    /// properties to the device configuration file.
    /// </summary>
    public abstract class BaseDeviceController : BasePlugin
    {
        public event EventHandler Connected;
        public event EventHandler Disconnected;
        public event EventHandler Initialized;
        public event EventHandler StatusChanged;

        public virtual bool IsConnected { get; protected set; }

        public virtual bool IsInitialized { get; protected set; }

        /// <summary>
        /// False for devices that cannot tell whether they are connected.
        /// </summary>
        public virtual bool HasConnectedStatus => false;

        /// <summary>
        /// Whether the GUI connects the device when the configuration is loaded.
        /// </summary>
        public bool IsAutoConnect { get; set; }

        public string SerialNumber { get; set; }

        /// <summary>
        /// Features this device can send (transmitter) or take (receiver) over a device chain.
        /// </summary>
        public IDictionary<ChainableFeatureType, TransmitterReceiverType> SupportedChainableFeatureMap { get; } = new Dictionary<ChainableFeatureType, TransmitterReceiverType>();

        public abstract void Connect();

        public abstract void Disconnect();

        public virtual IList<ValidationError> ValidateProperties() => new List<ValidationError>();

        /// <summary>
        /// Takes the requests a transmitter sends through the DeviceCoordinator; a device without
        /// chainable features ignores them.
        /// </summary>
        public virtual Task HandleExternalDeviceRequestAsync(IList<Tuple<ChainableFeatureType, ExpandoObject>> chainRequests, CancellationToken cancellationToken) => Task.FromResult(0);

        /// <summary>
        /// The device's own view (DoShowUI) is the custom part of the settings dialog.
        /// </summary>
        public override PluginSettingsView ShowUI(string id)
        {
            var view = base.ShowUI(id);
            view.CustomSettingsView = DoShowUI(id);
            return view;
        }

        public override void ShowUICallback(PluginSettingsView settingsView)
        {
            DoShowUICallback(settingsView);
            base.ShowUICallback(settingsView);
        }

        public override void DisposeUI(PluginSettingsView settingsView)
        {
            DoDisposeUI(settingsView);
            base.DisposeUI(settingsView);
        }

        public virtual Tuple<Color, string> GetDeviceStatusRepresentation()
        {
            if (!HasConnectedStatus) return Tuple.Create(Colors.Transparent, GUIResources.DeviceDoesNotSupportConnectionStatus);
            if (!IsConnected) return Tuple.Create(Colors.LightGray, GUIResources.DeviceIsDisconnected);
            return IsInitialized
                ? Tuple.Create(Colors.LimeGreen, GUIResources.DeviceIsConnectedAndReady)
                : Tuple.Create(Colors.Yellow, GUIResources.DeviceIsConnectedButNotReady);
        }

        /// <summary>
        /// Called by DeviceManager with the devices it holds after each change.
        /// </summary>
        protected virtual void OnDevicesChanged(ISet<BaseDeviceController> devices)
        {
        }

        internal void NotifyDevicesChanged(ISet<BaseDeviceController> devices) => OnDevicesChanged(devices);

        protected void InvokeConnected() => Connected?.Invoke(this, EventArgs.Empty);

        protected void InvokeDisconnected() => Disconnected?.Invoke(this, EventArgs.Empty);

        protected void InvokeInitialized() => Initialized?.Invoke(this, EventArgs.Empty);

        protected void InvokeStatusChanged() => StatusChanged?.Invoke(this, EventArgs.Empty);

        public override void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
