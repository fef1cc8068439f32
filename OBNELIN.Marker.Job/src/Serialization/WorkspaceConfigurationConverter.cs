/*
 * Reads a WorkspaceConfiguration by populating a new instance from the JSON and then bringing
 * older data up to date using the object's Version number. Each adjustment runs after Populate, so
 * it works on the loaded values. Writing is not supported.
 */
using System;
using Newtonsoft.Json;
using OBNELIN.Marker.Configuration;
using Newtonsoft.Json.Linq;

namespace OBNELIN.Marker.Job.Serialization
{
    class WorkspaceConfigurationConverter : JsonConverter
    {
        public override bool CanWrite
            => false;

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            => throw new NotImplementedException();

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            WorkspaceConfiguration configuration = new WorkspaceConfiguration();

            JObject jObject = JObject.Load(reader);

            serializer.Populate(jObject.CreateReader(), configuration);

            // A missing Version key counts as version 0.
            var version = jObject.ContainsKey("Version") ? jObject["Version"].ToObject<int>() : 0;

            // Version 0 data has its workspace offset replaced by the effective offset minus the
            // stored one, e.g. an effective 10 and a stored 4 leave 6.
            if (version == 0)
                configuration.Workspace.Offset = configuration.GetEffectiveOffset() - configuration.Workspace.Offset;

            // Before version 3, a stored NumberOfExecutions of 0 becomes 1; from version 3 onward
            // a 0 is kept as read.
            if (version < 3)
                if (configuration.NumberOfExecutions == 0) //old data version deserialization
                    configuration.NumberOfExecutions = 1; 

            return configuration;
        }

        public override bool CanConvert(Type objectType)
            => typeof(WorkspaceConfiguration) == objectType;
    }
}
