/*
 * Declares the device manager contract and the enums it uses. Devices are added by name and type
 * or by metadata, cloned, looked up, removed, and loaded from or saved to configuration files.
 * Feature chains link a transmitting device to receiving devices. ChainableFeatureType values are
 * single bits, and TransmitterReceiverType is a flags enum describing a device's role in a link.
 */
using System;
using System.Collections.Generic;
using OBNELIN.Marker.Assets;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Device.IOController;
using OBNELIN.Marker.Plugin;

namespace OBNELIN.Marker.Device
{
    /// <summary>
    /// Every member except Null is a distinct power of two, so values can be combined bitwise even
    /// though the enum has no Flags attribute.
    /// </summary>
    public enum ChainableFeatureType
    {
        Null = 0,
        LaserPower = 1 << 0,
        LaserPulseRepetition = 1 << 1,
        LaserPulseWidth = 1 << 2,
        LaserOpticalPulseWidth = 1 << 3,
        PowerScale = 1 << 4,
        ModulationEnable = 1 << 5,
        CoreLaserEnable = 1 << 6,
        Shutter = 1 << 7,
        Positioning = 1 << 8,
        Template = 1 << 9,
        CircumCircle = 1 << 10,
        MarkArea = 1 << 11
    }

    /// <summary>
    /// Two device controllers are connected together on a readily available hardware platform, typically Sigma 1.3 or Sigma 2.2.
    /// </summary>
    [Flags]
    public enum TransmitterReceiverType
    {
        None = 0,
        /// <summary>
        /// TransmitterOnly is an alias with the same value 1; Both equals 3.
        /// </summary>
        Transmitter = 1 << 0, TransmitterOnly = Transmitter,
        Receiver = 1 << 1,
        Both = Transmitter | Receiver,
    }

    public interface IDeviceManager : IDisposable
    {
        IEnumerable<BaseDeviceController> Devices { get; }
        event Action DevicesChanged;

        BaseDeviceController AddDevice(string deviceName, Type deviceType);
        BaseDeviceController AddDevice(Metadata metadata);
        BaseDeviceController CloneDevice(BaseDeviceController deviceController);
        void RemoveDevice(string deviceName);
        BaseDeviceController GetDevice(string deviceName);
        BaseDeviceController GetDevice(Type deviceType, string deviceName);

        /// <summary>
        /// Each map key pairs a feature with its source device, and the value lists the devices
        /// chained to it, each with a bool.
        /// </summary>
        void SetupChain(IDictionary<Tuple<ChainableFeatureType, BaseDeviceController>, IList<Tuple<BaseDeviceController, bool>>> deviceChainMap);
        IDictionary<Tuple<ChainableFeatureType, BaseDeviceController>, IList<Tuple<BaseDeviceController, bool>>> GetChainMap();
        bool HasChain(BaseDeviceController sourceDevice, IList<ChainableFeatureType> chainableFeatureTypes);

        void AddChain(BaseDeviceController transmitter, BaseDeviceController receiver, bool isBlocking);
        int RemoveChain(BaseDeviceController transmitter, BaseDeviceController receiver);

        IList<Metadata> LoadConfiguration(string filePath, bool clearDevices = true);
        void SaveConfiguration(string filePath);

        string GenerateUniqueDeviceName<T>(string name) where T : BaseDeviceController;
    }
}
