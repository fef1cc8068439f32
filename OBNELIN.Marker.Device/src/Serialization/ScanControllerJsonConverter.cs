/*
 * A scan controller is written normally, except that a sub-device converter added for the duration
 * of the call reduces its laser controller and scan head properties to plugin metadata. On read,
 * the value is consumed as metadata and null is returned, so this converter never builds a scan
 * controller.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Device.ScanController;

namespace OBNELIN.Marker.Device.Serialization
{
    public class ScanControllerJsonConverter : JsonConverter
    {
        /******************************************************************************************/
        #region Fields
        /******************************************************************************************/

        private readonly ScanControllerSubDevicesJsonConverter _scanControllerSubDevicesJsonConverter;

        #endregion

        /******************************************************************************************/
        #region Constructors
        /******************************************************************************************/

        public ScanControllerJsonConverter(ScanControllerSubDevicesJsonConverter scanControllerSubDevicesJsonConverter)
        {
            // The same instance is added to and removed from the serializer's converter list
            // around each call.
            _scanControllerSubDevicesJsonConverter = scanControllerSubDevicesJsonConverter;
        }

        #endregion

        /******************************************************************************************/
        #region Methods
        /******************************************************************************************/

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if(value is BaseScanController scanController)
            {
                serializer.Converters.Add(_scanControllerSubDevicesJsonConverter);
                // This converter is taken out for the nested call; otherwise serializer.Serialize
                // would pick it again for the same scan controller and recurse without end.
                // Afterwards it is added back at the end of the collection.
                JsonConverter converterToRemove = serializer.Converters.FirstOrDefault(x => x is ScanControllerJsonConverter);
                if (converterToRemove != null)
                    serializer.Converters.Remove(converterToRemove);
                serializer.Serialize(writer, scanController);
                if (converterToRemove != null)
                    serializer.Converters.Add(converterToRemove);
                // Removed again so it only affects values written inside this scan controller.
                serializer.Converters.Remove(_scanControllerSubDevicesJsonConverter);
            }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            serializer.Converters.Add(_scanControllerSubDevicesJsonConverter);
            // Deserializing as Metadata moves the reader past the whole value, and the result is
            // discarded.
            serializer.Deserialize<Metadata>(reader);
            serializer.Converters.Remove(_scanControllerSubDevicesJsonConverter);
            return null;
        }

        public override bool CanConvert(Type objectType)
        {
            // Accepts BaseScanController and any type derived from it.
            return typeof(BaseScanController).IsAssignableFrom(objectType);
        }

        #endregion
    }
}
