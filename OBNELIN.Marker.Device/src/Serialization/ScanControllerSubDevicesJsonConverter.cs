/*
 * When writing, replaces nested laser controllers and scan heads with just their plugin metadata,
 * and when reading, skips over that metadata. The real references are restored by label matching
 * in JsonDeviceConfigurationConverter.
 */
using System;
using Newtonsoft.Json;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Device.LaserController;
using OBNELIN.Marker.Device.ScanHead;

namespace OBNELIN.Marker.Device.Serialization
{
    public class ScanControllerSubDevicesJsonConverter : JsonConverter
    {
        /******************************************************************************************/
        #region Methods
        /******************************************************************************************/

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Only the device's PluginMetadata is written, never its other properties.
            if(value is BaseDeviceController device)
                serializer.Serialize(writer, device.PluginMetadata);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // The metadata is read only to move the reader past it, and returning null leaves
            // creation and linking to the caller.
            serializer.Deserialize<Metadata>(reader);
            return null;
        }

        public override bool CanConvert(Type objectType)
        {
            // Covers laser controllers, scan heads and their subclasses, but not IO or serial
            // controllers.
            return typeof(BaseLaserController).IsAssignableFrom(objectType) || typeof(BaseScanHead).IsAssignableFrom(objectType);
        }

        #endregion
    }
}
