using slf4net;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device.IOController;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.SerialController;
using OBNELIN.Marker.DependencyFactory;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace OBNELIN.Marker.Device
{
    /// <summary>
    /// This class is a container of BaseDevice plugin
    /// </summary>
    class DeviceManager : IDeviceManager, IDisposable
    {
        private ILogger _logger;
        private IDictionary<Type, IDictionary<string, Type>> _pluginStringTypeMap;
        private DeviceCoordinator _deviceCoordinator;
        private BaseDeviceConfigurationConverter _deviceConfigurationConverter;
        private string _serializationType;
        private readonly List<BaseDeviceController> _devices;

        private IFileHistoryManager _fileHistoryManager;

        public event Action DevicesChanged;

        public IEnumerable<BaseDeviceController> Devices => _devices.AsReadOnly();

        public DeviceManager()
        {
            _devices = new List<BaseDeviceController>();
            InjectDependencies();
        }

        private void InjectDependencies()
        {
            _logger = InstanceResolver.Create<ILogger>();
            _pluginStringTypeMap = InstanceResolver.Create<IDictionary<Type, IDictionary<string, Type>>>();
            _deviceCoordinator = InstanceResolver.Create<DeviceCoordinator>();
            _deviceConfigurationConverter = InstanceResolver.Create<BaseDeviceConfigurationConverter>();
            _fileHistoryManager = InstanceResolver.Create<IFileHistoryManager>();
            _serializationType = _deviceConfigurationConverter.SerializationType;
        }

        /// <summary>
        /// This method adds device base from the type
        /// </summary>
        /// <param name="deviceName">This is a unique name of the device</param>
        /// <param name="deviceType">Device type identifies the plugin class</param>
        /// <returns></returns>
        public BaseDeviceController AddDevice(string deviceName, Type deviceType)
        {
            // Only subclasses of BaseDeviceController are accepted; any other type fails here
            // before a name check or instance creation happens.
            if (!typeof(BaseDeviceController).IsAssignableFrom(deviceType))
                throw new ApplicationException(
                    $"Plugin of type {deviceType} is not a device. Please use a plugin that is derived from {nameof(BaseDeviceController)}");

            // Names are compared case-sensitively here, but GetDevice(Type, string) and
            // GenerateUniqueDeviceName compare ignoring case, so "Laser" and "laser" can both be
            // added.
            var existingDevice = _devices.FirstOrDefault(x => x.PluginMetadata.ShortLabel == deviceName);
            if (existingDevice != null)
                throw new ApplicationException("Device with name \"" + deviceName + "\" already exists. Please use a different unique name for the device.");

            var device = _deviceConfigurationConverter.CreateDevice(deviceName, deviceType);
            if (device == null)
                throw new ApplicationException($"Cannot create device of type {deviceType}. Please use a plugin that is derived from {nameof(BaseDeviceController)}");
            
            // The device is added only after every check and creation succeed, so a failed call
            // leaves the list unchanged and raises no DevicesChanged.
            _devices.Add(device);

            OnDevicesChanged();
            
            return device;
        }

        /// <summary>
        /// This method adds device base on the metadata
        /// </summary>
        /// <param name="metadata">Metadata is used to identify the plugin</param>
        /// <returns></returns>
        public BaseDeviceController AddDevice(Metadata metadata)
        {
            string assemblyName = typeof(BaseDeviceController).Assembly.GetName().Name;
            // The category type is looked up by name in the assembly that defines
            // BaseDeviceController; a SourceType from another assembly resolves to null and throws
            // below.
            Type pluginCategoryType = Type.GetType($"{metadata.SourceType}, {assemblyName}");
            var deviceType = metadata.Type;

            if (pluginCategoryType == null)
                throw new KeyNotFoundException($"There is no device category called {metadata.SourceType}. Make sure you have the correct assembly file in the plugin directory.");

            // The indexer throws KeyNotFoundException if the category type was never registered in
            // the plugin map.
            var deviceTypes = _pluginStringTypeMap[pluginCategoryType];
            if (!deviceTypes.ContainsKey(deviceType))
                throw new KeyNotFoundException($"There is no plugin with the name {deviceType}. Make sure you have the correct assembly file in the plugin directory.");

            // Goes through the type-based overload, so the same base-type and duplicate-name
            // checks apply to metadata-driven adds.
            var device = AddDevice(metadata.ShortLabel, deviceTypes[deviceType]);
            return device;
        }

        /// <summary>
        /// This makes an exact copy of a device 
        /// </summary>
        /// <param name="deviceController">Device controller that needs to be cloned</param>
        /// <returns></returns>
        public BaseDeviceController CloneDevice(BaseDeviceController deviceController)
        {
            // do a serialization of this device then add that 
            // new device we deserialized
            try
            {
                BaseDeviceController result;
                using (Stream stream = new MemoryStream())
                {
                    // Cloning round-trips through the configuration converter, so only state the
                    // converter writes is carried over to the copy.
                    _deviceConfigurationConverter.Serialize(new List<BaseDeviceController>() { deviceController }, stream);

                    // The stream must be rewound after writing, or deserialization would start at
                    // the end and read nothing.
                    stream.Seek(0, SeekOrigin.Begin);
                    // The callback adds the copy to the list before it is renamed, so the clone
                    // briefly shares the source's name.
                    var data = _deviceConfigurationConverter.Deserialize(stream, x => _devices.Add(x));

                    // we know there is only one device that's deserialized here
                    var device = data.Item1.First();
                    // The clone is already in the list with the same name, so the loop always
                    // bumps at least once, e.g. "Scanner" becomes "Scanner_1".
                    device.PluginMetadata.ShortLabel = GenerateUniqueDeviceName<BaseDeviceController>(device.PluginMetadata.ShortLabel);

                    OnDevicesChanged();

                    result = device;
                }

                return result;
            }
            catch (Exception ex)
            {
                throw new ApplicationException(
                    "There is an error creating the device configuration file", ex);
            }
        }

        /// <summary>
        /// This method removes a device using the device name
        /// </summary>
        /// <param name="deviceName">This is the unique name of the device</param>
        public void RemoveDevice(string deviceName)
        {
            var device = _devices.FirstOrDefault(x => x.PluginMetadata.ShortLabel == deviceName);

            if (device == null)
                throw new ApplicationException("No device with name " + deviceName + " is found.");

            // The device is removed and listeners notified before it is disposed, so handlers
            // never see a disposed device in the list.
            _devices.Remove(device);

            OnDevicesChanged();

            device.Dispose();
        }

        /// <summary>
        /// This method acquires a device using the device name
        /// </summary>
        /// <param name="deviceName">This is the unique name of the device</param>
        /// <returns></returns>
        public BaseDeviceController GetDevice(string deviceName)
        {
            return _devices.FirstOrDefault(x => x.PluginMetadata.ShortLabel == deviceName);
        }

        public BaseDeviceController GetDevice(Type deviceType, string deviceName)
        {
            // Matches the device itself by type and name first, then the IO and serial controllers
            // of each scan controller, returning the first hit.
            foreach (var device in _devices)
            {
                // check for device type
                if(deviceType.IsInstanceOfType(device) &&
                    string.Equals(device.PluginMetadata.ShortLabel, deviceName, 
                    StringComparison.CurrentCultureIgnoreCase))
                    return device;

                // check for the scan controller IO
                ScanController.BaseScanController scanController = device as ScanController.BaseScanController;
                if(scanController != null)
                {
                    // check for the IO controller
                    if (deviceType == typeof(Device.IOController.BaseIOController) && 
                        string.Equals(scanController.IOController.PluginMetadata.ShortLabel, deviceName, 
                        StringComparison.CurrentCultureIgnoreCase))
                        return scanController.IOController;

                    // check for the serial controller
                    if (deviceType == typeof(Device.SerialController.BaseSerialController) && 
                        string.Equals(scanController.SerialController.PluginMetadata.ShortLabel, deviceName, 
                        StringComparison.CurrentCultureIgnoreCase))
                        return scanController.SerialController;
                }
            }

            return null;
        }


        /// <summary>
        /// This method setups the chain
        /// </summary>
        /// <param name="deviceChainMap"></param>
        public void SetupChain(IDictionary<Tuple<ChainableFeatureType, BaseDeviceController>, 
            IList<Tuple<BaseDeviceController, bool>>> deviceChainMap)
        {
            _deviceCoordinator.SetupChain(deviceChainMap);
        }

        /// <summary>
        /// This method pulls the chain
        /// </summary>
        /// <returns></returns>
        public IDictionary<Tuple<ChainableFeatureType, BaseDeviceController>, IList<Tuple<BaseDeviceController, bool>>> GetChainMap()
        {
            // Returns a shallow copy of the map so callers can change the dictionary without
            // changing the coordinator; the keys and lists are still shared.
            return _deviceCoordinator.DeviceChainMap.ToDictionary(x => x.Key, x => x.Value);
        }

        /// <summary>
        /// This method gets the chain status
        /// </summary>
        /// <param name="sourceDevice"></param>
        /// <param name="chainableFeatureTypes"></param>
        /// <returns></returns>
        public bool HasChain(BaseDeviceController sourceDevice, 
            IList<ChainableFeatureType> chainableFeatureTypes)
        {
            return _deviceCoordinator.HasChain(sourceDevice, chainableFeatureTypes);
        }

        /// <summary>
        /// A device can be hooked to another device to do stuff!
        /// </summary>
        /// <param name="transmitter"></param>
        /// <param name="receiver"></param>
        /// <param name="isBlocking">Blocking chain or not</param>
        public void AddChain(BaseDeviceController transmitter, BaseDeviceController receiver, bool isBlocking)
        {
            _deviceCoordinator.AddChain(transmitter, receiver, isBlocking);
        }

        /// <summary>
        /// Remove chain between transmitter and receiver device
        /// </summary>
        /// <param name="transmitter"></param>
        /// <param name="receiver"></param>
        /// <returns></returns>
        public int RemoveChain(BaseDeviceController transmitter, BaseDeviceController receiver)
        {
            return _deviceCoordinator.RemoveChain(transmitter, receiver);
        }

        /// <summary>
        /// This method loads all the devices
        /// </summary>
        /// <param name="filePath">the file path</param>
		/// <param name="clearDevices">flag to clear devices first</param>
        public IList<Metadata> LoadConfiguration(string filePath, bool clearDevices = true)
        {
            _logger.Info($"Open device configuration from file {filePath}");

            // The extension is checked before existing devices are cleared, so a wrong file type
            // leaves the current devices intact.
            ValidateFileExtension(filePath);

            try
            {
                // clear all the existing devices
                if (clearDevices)
                {
                    // Devices are disposed before the list is cleared; if clearDevices is false,
                    // loaded devices are appended to the existing ones.
                    foreach (var device in _devices)
                        device.Dispose();

                    _devices.Clear();
                }

                using (var stream = new FileStream(filePath, FileMode.Open))
                {
                    stream.Seek(0, SeekOrigin.Begin);
                    var data = _deviceConfigurationConverter.Deserialize(stream, deviceController => _devices.Add(deviceController));
                    // Every device is disconnected, including ones kept from before the load, and
                    // one failure is logged without stopping the others.
                    foreach (var device in _devices)
                    {
                        //Ensure all devices are disconnected, especially controllers that auto-connect themselves to the hardware regardless of whether a configuration
                        //is selected by default. This allows all devices to stay in a known non-connected state when the user does not interact with them prior to configuration.
                        try
                        {
                            device.Disconnect();
                        }
                        catch (Exception ex)
                        {
                            _logger.Warn($"Device {device.PluginMetadata.ShortLabel} cannot be disconnected. Error is {ex.Message}.");
                        }
                        
                    }
                        
                    OnDevicesChanged();

                    // Item2 from the converter is returned to the caller as the metadata list.
                    return data.Item2;
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException(
                    "There is an error processing the device configuration file", ex);
            }            
        }

        /// <summary>
        /// This method saves all the devices
        /// </summary>
        /// <param name="filePath"></param>
        public void SaveConfiguration(string filePath)
        {
            FileInfo fileInfo = new FileInfo(filePath);
            // Archiving is attempted before the extension check and the write; a failure is only
            // logged and the save still goes ahead.
            if (!_fileHistoryManager.CreateFileHistory(fileInfo, 6, "Archive"))
                _logger.Error(nameof(DeviceManager) + ".SaveConfiguration: " + _fileHistoryManager.LastErrorMessage);

            _logger.Info($"Save device configuration to file {fileInfo.FullName}");

            ValidateFileExtension(filePath);
            try
            {
                // FileMode.Create truncates an existing file, so an exception during Serialize can
                // leave a partially written file.
                using (var stream = new FileStream(fileInfo.FullName, FileMode.Create))
                {
                    _deviceConfigurationConverter.Serialize(_devices, stream);
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException(
                    "There is an error creating the device configuration file", ex);
            }
            
        }

        private void OnDevicesChanged()
        {
            var devices = new HashSet<BaseDeviceController>(_devices);
            foreach (var device in _devices)
                device.NotifyDevicesChanged(devices);
            DevicesChanged?.Invoke();
        }

        private void ValidateFileExtension(string filePath)
        {
            string fileExtension = Path.GetExtension(filePath);
            // The comparison is case-sensitive and uses the converter's SerializationType; a file
            // with the same type in a different case is rejected.
            if (fileExtension != ("." + _serializationType))
                throw new ApplicationException("Invalid device configuration file extension. Expecting \"" + _serializationType + "\"");
        }

        /// <summary>
        /// This method destroys all the allocated resources of all your BaseDevice plugin
        /// </summary>
        public void Dispose()
        {
            foreach (var device in _devices)
                device.Dispose();
        }

        /// <summary>
        /// Ensures a unique device name by adding a number suffix onto a specific device name
        /// </summary>
        /// <typeparam name="T">The type of device that will be compared against</typeparam>
        /// <param name="name">The device name to generate a unique name from</param>
        /// <returns></returns>
        public string GenerateUniqueDeviceName<T>(string name)
            where T : BaseDeviceController
        {
            while (Devices.OfType<T>().Any(x => string.Equals(x.PluginMetadata.ShortLabel, name, StringComparison.CurrentCultureIgnoreCase)))
            {
                // Only the part after the last underscore is treated as a counter; if it is not a
                // number TryParse gives 0, so "Cam_A" becomes "Cam_1".
                if (name.Contains("_"))
                {
                    var nameSplit = name.Split(new char[] { '_' });
                    int.TryParse(nameSplit.Last(), out int suffix);
                    suffix++;
                    nameSplit[nameSplit.Length - 1] = suffix.ToString();
                    name = string.Join("_", nameSplit);
                }
                else
                    name += "_1";
            }

            return name;
        }
    }

    public class IOPortCondition
    {
        private PortDefinition _portDefinition;

        public bool UseCondition { get; set; }

        public BaseIOController Controller { get; set; }

        public PortDefinition PortDefinition
        {
            get => _portDefinition;
            set => _portDefinition = value;
        }

        public uint PortValue { get; set; }

        // Ahead of time evaluation means that if some port status changes
        // while the sequence is running, the subsequent jobs will be skipped
        public bool AheadOfTimeEvaluation { get; set; } = true;

        public bool GetStatus()
        {
            // With no condition, controller or port set, the condition counts as met and returns
            // true.
            if (UseCondition && Controller != null && PortDefinition != null)
                return Controller.ReadPort(PortDefinition) == PortValue;
            else return true;
        }

        /// <summary>
        /// Copies references, so Controller and PortDefinition are shared with the source rather
        /// than duplicated.
        /// </summary>
        public IOPortCondition CopyFrom(IOPortCondition source)
        {
            Controller = source.Controller;
            PortDefinition = source.PortDefinition;
            PortValue = source.PortValue;
            UseCondition = source.UseCondition;
            AheadOfTimeEvaluation = source.AheadOfTimeEvaluation;

            return this;
        }

        /// <summary>
        /// Replaces the port with the controller's matching instance, or null if the controller no
        /// longer has that port.
        /// </summary>
        public void RefreshPortDefinition()
        {
            if (Controller != null && _portDefinition != null)
                _portDefinition = Controller.Ports.FirstOrDefault(x => x.Equals(_portDefinition));
            else
                _portDefinition = null;
        }

        private bool Equals(IOPortCondition other)
        {
            // AheadOfTimeEvaluation is left out of equality and the hash, so conditions that
            // differ only in it compare equal.
            return UseCondition == other.UseCondition && Equals(Controller, other.Controller) && Equals(PortDefinition, other.PortDefinition) && PortValue == other.PortValue;
        }

        public override bool Equals(object obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((IOPortCondition)obj);
        }

        public override int GetHashCode()
        {
            // The 397 multiply-xor combining may overflow, which unchecked allows; PortValue is
            // cast to int and wraps above int.MaxValue.
            unchecked
            {
                var hashCode = UseCondition.GetHashCode();
                hashCode = (hashCode * 397) ^ (Controller != null ? Controller.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (PortDefinition != null ? PortDefinition.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (int)PortValue;
                return hashCode;
            }
        }
    }
}
