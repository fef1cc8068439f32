/*
 * Reads a FieldCalibration from JSON and cannot write one. The whole object is loaded, its values
 * are populated into a new instance, and then a Bias array whose length is not six is copied into
 * a new six-element array.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OBNELIN.Marker.Device.ScanHead;
using System;

namespace OBNELIN.Marker.Device.Serialization
{
    public class CalibrationJsonConverter : JsonConverter
    {
        public override bool CanWrite => false;

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new NotSupportedException();

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;

            var fieldCalibration = new FieldCalibration();
            var jsonObject = JObject.Load(reader);
            serializer.Populate(jsonObject.CreateReader(), fieldCalibration);

            if(jsonObject.ContainsKey("Bias"))
            {
                var bias = jsonObject["Bias"].ToObject<double[]>();
                // A four-value Bias, for example, fills slots 0 to 3 of the new array and leaves
                // slots 4 and 5 at zero.
                if (bias.Length != 6)
                {
                    fieldCalibration.Bias = new double[6];
                    bias.CopyTo(fieldCalibration.Bias, 0);
                }
            }

            return fieldCalibration;
        }

        public override bool CanConvert(Type objectType) => typeof(FieldCalibration) == objectType;
    }
}
