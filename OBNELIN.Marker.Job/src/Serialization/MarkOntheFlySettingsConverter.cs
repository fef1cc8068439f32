/*
 * Reads MarkOntheFlySettings from JSON by filling a new instance from the loaded object with the
 * caller's serializer, then setting Mode again from the JSON, but only when both the Enable and
 * Mode keys are present. CanWrite is false, so Json.NET writes this type without the converter.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Profile.Model;
using static OBNELIN.Marker.Configuration.WorkspaceConfiguration;

namespace OBNELIN.Marker.Job.Serialization
{
    class MarkOntheFlySettingsConverter : JsonConverter
    {
        public override bool CanWrite
            => false;

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            => throw new NotImplementedException();

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON null gives null rather than a settings object with default values.
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            MarkOntheFlySettings settings = new MarkOntheFlySettings();

            JObject jObject = JObject.Load(reader);

            serializer.Populate(jObject.CreateReader(), settings);

            // Mode is read by ToObject without the caller's serializer, so that serializer's
            // converters are not applied to it, and the result overwrites whatever Populate put
            // into Mode.
            if (jObject.ContainsKey("Enable"))
            {
                if (jObject.ContainsKey("Mode"))
                {
                    MarkOnTheFlyMode mode = jObject["Mode"].ToObject<MarkOnTheFlyMode>();
                    settings.Mode = mode;
                }
            }

            return settings;
        }

        public override bool CanConvert(Type objectType)
            => typeof(MarkOntheFlySettings) == objectType;
    }
}
