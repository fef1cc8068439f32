/*
 * Reads a MarkableConfiguration from JSON. ReadJson fills an existing or newly resolved
 * configuration. When RotationScaleSet is true, it then rebuilds the transformation from the
 * Rotation and Scale vectors and keeps the offset that was just read.
 */
using System;
using GlmSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.DependencyFactory;

namespace OBNELIN.Marker.JobElement.Serialization
{
    internal class MarkableConfigurationConverter : JsonConverter
    {
        public override bool CanWrite => false;

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new NotImplementedException();

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {
            if (reader.TokenType == JsonToken.Null)
                return null;

            var jObject = JObject.Load(reader);

            // Reuses the existingValue passed in when it is a MarkableConfiguration. Otherwise a
            // new one comes from InstanceResolver.
            var configuration = existingValue as MarkableConfiguration ?? InstanceResolver.Create<MarkableConfiguration>();

            // populate all properties; ContractResolver will take care of non-serializable props
            serializer.Populate(jObject.CreateReader(), configuration);

            // A missing RotationScaleSet key counts as false, so Rotation and Scale are then not
            // read at all.
            var rotationScaleSet = jObject.ContainsKey("RotationScaleSet") && jObject["RotationScaleSet"].ToObject<bool>(serializer);

            if (rotationScaleSet) {
                var rotation = jObject["Rotation"].ToObject<dvec3>(serializer);
                var scale = jObject["Scale"].ToObject<dvec3>(serializer);

                // Runs after populating, so the offset comes from the JSON, and scale and rotation
                // are applied together.
                configuration.SetTransformation(scale, rotation, configuration.Offset);
            }

            return configuration;
        }

        public override bool CanConvert(Type objectType) => typeof(MarkableConfiguration).IsAssignableFrom(objectType);
    }
}
