/*
 * Writes BaseCamera objects through the shared serializer, with a sub-device converter added only
 * for the duration of each call. WriteJson takes itself off the serializer's converter list so
 * that the nested Serialize call does not come back into it, and restores the list afterwards.
 * ReadJson reads the token as Metadata, discards the result and returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Device.Camera;

namespace OBNELIN.Marker.Device.Serialization
{
    public class CameraJsonConverter : JsonConverter
    {
        private readonly ScanControllerSubDevicesJsonConverter _subDevicesJsonConverter;

        public CameraJsonConverter(ScanControllerSubDevicesJsonConverter subDevicesJsonConverter)
        {
            _subDevicesJsonConverter = subDevicesJsonConverter;
        }
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value is BaseCamera baseCamera)
            {
                serializer.Converters.Add(_subDevicesJsonConverter);

                // If this converter stayed on the list, serializer.Serialize would pick it again
                // for the same camera and recurse.
                var circularJsonConverter = serializer.Converters.FirstOrDefault(x => x is CameraJsonConverter);
                if (circularJsonConverter != null)
                    serializer.Converters.Remove(circularJsonConverter);

                serializer.Serialize(writer, baseCamera);

                // Restoring both changes puts the serializer's converter list back the way it was
                // before this call.
                if (circularJsonConverter != null)
                    serializer.Converters.Add(circularJsonConverter);
                serializer.Converters.Remove(_subDevicesJsonConverter);
            }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            serializer.Converters.Add(_subDevicesJsonConverter);
            serializer.Deserialize<Metadata>(reader);
            serializer.Converters.Remove(_subDevicesJsonConverter);
            return null;
        }

        public override bool CanConvert(Type objectType)
        {
            return typeof(BaseCamera).IsAssignableFrom(objectType);
        }
    }
}
