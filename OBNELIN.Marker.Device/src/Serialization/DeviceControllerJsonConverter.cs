using System;
using Newtonsoft.Json;
using OBNELIN.Marker.Common;

namespace OBNELIN.Marker.Device.Serialization
{
    /// <summary>
    /// Writes a device that a job refers to as its metadata, and reads it back as the device of
    /// that name held by the device manager (null when there is none).
    /// </summary>
    public class DeviceControllerJsonConverter : JsonConverter
    {
        private readonly IDeviceManager _deviceManager;

        public DeviceControllerJsonConverter(IDeviceManager deviceManager)
        {
            _deviceManager = deviceManager;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, ((BaseDeviceController)value).PluginMetadata);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var metadata = serializer.Deserialize<Metadata>(reader);
            if (metadata == null) return null;
            return _deviceManager.GetDevice(objectType, metadata.ShortLabel);
        }

        public override bool CanConvert(Type objectType) => typeof(BaseDeviceController).IsAssignableFrom(objectType);
    }
}
