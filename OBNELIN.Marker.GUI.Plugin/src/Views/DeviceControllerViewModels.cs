/*
 * View models that the device configuration views bind to, one per active device, grouped by
 * plug-in interface type. Every property setter goes through SetProperty, which raises
 * PropertyChanged only when the value differs. The scan controller variant derives IsReadyToMark
 * from three flags and raises its change whenever any of them changes. Once the laser variant is
 * given a laser device, it mirrors the device's armed and pointer states through the device's
 * events. The serial variant adds flags for the port and its communication.
 */
using System;
using System.Collections.ObjectModel;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.LaserController;
using OBNELIN.Marker.Device.ScanController;
using Prism.Mvvm;

namespace OBNELIN.Marker.GUI.Plugin.Views
{
    /// <summary>
    /// One device in the active devices list: the device and the state the view shows for it.
    /// </summary>
    public class DeviceControllerViewModel : BindableBase
    {
        /// <summary>
        /// Backing field of DeviceController; on a LaserControllerViewModel, assigning a laser here
        /// is what wires up the device event subscriptions.
        /// </summary>
        private BaseDeviceController _deviceController;
        private bool _isDefault;
        private string _shortLabel;
        private bool _isConnected;
        private bool _isInitialized;
        private bool _isSelected;
        private string _lastErrorMessage;
        private BaseDeviceController _masterDevice;

        public BaseDeviceController DeviceController { get => _deviceController; set => SetProperty(ref _deviceController, value); }
        public bool IsDefault { get => _isDefault; set => SetProperty(ref _isDefault, value); }
        public string ShortLabel { get => _shortLabel; set => SetProperty(ref _shortLabel, value); }
        public bool IsConnected { get => _isConnected; set => SetProperty(ref _isConnected, value); }
        public bool IsInitialized { get => _isInitialized; set => SetProperty(ref _isInitialized, value); }
        public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
        public string LastErrorMessage { get => _lastErrorMessage; set => SetProperty(ref _lastErrorMessage, value); }
        /// <summary>The scan controller that drives this laser or scan head, if one does.</summary>
        public BaseDeviceController MasterDevice { get => _masterDevice; set => SetProperty(ref _masterDevice, value); }
    }

    /// <summary>
    /// The active devices of one plug-in interface type (scan controllers, lasers, ...).
    /// </summary>
    public class DeviceControllerGroupViewModel : BindableBase
    {
        public Type InterfaceType { get; set; }
        public ObservableCollection<DeviceControllerViewModel> DeviceControllerViewModels { get; set; }
    }

    public class ScanControllerViewModel : DeviceControllerViewModel
    {
        private bool _isStandAlone;

        public bool IsStandAlone
        {
            get => _isStandAlone;
            set
            {
                // SetProperty returns true only on a real change, so IsReadyToMark is re-announced
                // only then; for example, setting IsStandAlone to true on a connected, initialized
                // controller flips IsReadyToMark from true to false.
                if (SetProperty(ref _isStandAlone, value)) RaisePropertyChanged(nameof(IsReadyToMark));
            }
        }

        /// <summary>A scan controller can mark when it is connected, initialized and not running stand-alone.</summary>
        public bool IsReadyToMark => IsConnected && IsInitialized && !IsStandAlone;

        protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs args)
        {
            base.OnPropertyChanged(args);
            // IsConnected and IsInitialized are set through the base class, which knows nothing of
            // IsReadyToMark, so its notification is added here after the base has raised the
            // original change.
            if (args.PropertyName == nameof(IsConnected) || args.PropertyName == nameof(IsInitialized))
                RaisePropertyChanged(nameof(IsReadyToMark));
        }
    }

    public class LaserControllerViewModel : DeviceControllerViewModel
    {
        private bool _isArmed;
        private bool _isPointerEnabled;
        private bool _hasPointer;

        public bool IsArmed { get => _isArmed; set => SetProperty(ref _isArmed, value); }
        public bool IsPointerEnabled { get => _isPointerEnabled; set => SetProperty(ref _isPointerEnabled, value); }
        public bool HasPointer { get => _hasPointer; set => SetProperty(ref _hasPointer, value); }

        /// <summary>The laser's armed, pointer and pointer-support changes are followed from the device.</summary>
        protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs args)
        {
            base.OnPropertyChanged(args);
            // Only a change of DeviceController to a BaseLaserController goes on; any other
            // property, a null device or a non-laser device returns right after the base
            // notification.
            if (args.PropertyName != nameof(DeviceController) || !(DeviceController is BaseLaserController laser)) return;
            laser.ArmedChanged += x => IsArmed = x;
            laser.PointerEnabledChanged += x => IsPointerEnabled = x;
            laser.HasPointerChanged += x => HasPointer = x;
            // Seeds HasPointer from the laser profile so the view has a value without waiting for
            // a HasPointerChanged event; with no profile it is false.
            HasPointer = laser.LaserProfile?.EnablePointer ?? false;
        }
    }

    public class SerialLaserControllerViewModel : LaserControllerViewModel
    {
        private bool _isSerialPortOpen;
        private bool _isCommunicationOk;
        private bool _isStillUnused;

        public bool IsSerialPortOpen { get => _isSerialPortOpen; set => SetProperty(ref _isSerialPortOpen, value); }
        public bool IsCommunicationOk { get => _isCommunicationOk; set => SetProperty(ref _isCommunicationOk, value); }
        public bool IsStillUnused { get => _isStillUnused; set => SetProperty(ref _isStillUnused, value); }
    }
}
