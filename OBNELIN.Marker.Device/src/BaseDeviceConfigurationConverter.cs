using System;
using System.Collections.Generic;
using System.IO;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.Plugin;

namespace OBNELIN.Marker.Device
{
    /// <summary>
    /// Reads and writes the device configuration file; SerializationType is also the file
    /// extension DeviceManager expects.
    /// </summary>
    public abstract class BaseDeviceConfigurationConverter
    {
        private Func<Type, BasePlugin> _pluginFactory;

        public string SerializationType { get; protected set; }

        protected BaseDeviceConfigurationConverter()
        {
            _pluginFactory = InstanceResolver.Create<Func<Type, BasePlugin>>();
        }

        public abstract string ReadSerializationVersion(Stream sourceStream);

        public abstract void Serialize(IList<BaseDeviceController> devices, Stream targetStream);

        /// <summary>
        /// Returns the devices read and the metadata of those whose plug-in is not loaded;
        /// registrationDelegate gets each device as soon as it is created.
        /// </summary>
        public abstract Tuple<IList<BaseDeviceController>, IList<Metadata>> Deserialize(Stream sourceStream, Action<BaseDeviceController> registrationDelegate);

        /// <summary>
        /// Creates the plug-in through the plug-in factory and names it; null when the type is no
        /// device.
        /// </summary>
        public BaseDeviceController CreateDevice(string deviceName, Type deviceType)
        {
            if (!(_pluginFactory(deviceType) is BaseDeviceController device))
                return null;

            device.PluginMetadata.ShortLabel = deviceName;
            return device;
        }
    }
}
