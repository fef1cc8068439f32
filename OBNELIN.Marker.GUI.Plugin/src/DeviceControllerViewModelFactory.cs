/*
 * Builds the view model for a device controller. The device's runtime type picks which view model
 * type is resolved from the Unity container. The view model is then filled from the device's
 * current state.
 */
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.LaserController;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.GUI.Plugin.Views;
using Unity;

namespace OBNELIN.Marker.GUI.Plugin
{
    public class DeviceControllerViewModelFactory
    {
        private readonly IUnityContainer _container;

        public DeviceControllerViewModelFactory(IUnityContainer container)
        {
            _container = container;
        }

        public DeviceControllerViewModel Create(BaseDeviceController device)
        {
            // Switch arms are tested top to bottom and the first match wins. A null device matches
            // no type pattern, falls to the discard arm, and then fails when PluginMetadata is
            // read below.
            DeviceControllerViewModel deviceControllerViewModel = device switch
            {
                BaseScanController => _container.Resolve<ScanControllerViewModel>(),
                BaseSerialLaserController => _container.Resolve<SerialLaserControllerViewModel>(),
                BaseLaserController => _container.Resolve<LaserControllerViewModel>(),
                _ => _container.Resolve<DeviceControllerViewModel>(),
            };

            deviceControllerViewModel.DeviceController = device;
            deviceControllerViewModel.IsDefault = false;
            deviceControllerViewModel.ShortLabel = device.PluginMetadata.ShortLabel;
            // IsConnected and IsInitialized are copied once here, and this method does nothing to
            // keep them in step with the device afterwards.
            deviceControllerViewModel.IsConnected = device.IsConnected;
            deviceControllerViewModel.IsInitialized = device.IsInitialized;

            // A serial laser view model starts with its port marked closed and communication
            // marked as working.
            if (deviceControllerViewModel is SerialLaserControllerViewModel serialLaserControllerViewModel)
            {
                serialLaserControllerViewModel.IsSerialPortOpen = false;
                serialLaserControllerViewModel.IsCommunicationOk = true;
            }

            return deviceControllerViewModel;
        }
    }
}
