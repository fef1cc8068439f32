/*
 * Reads an ApplicationConfiguration from JSON but never writes one. Each read starts from an
 * instance made by the factory given to the constructor and fills it from the JSON object. It then
 * rebuilds the pen sets and applies the logger settings through the configuration's own methods.
 * Because CanWrite is false, writing falls back to the serializer's default handling.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;

namespace OBNELIN.Marker.Job.Serialization
{
    internal class ApplicationConfigurationJsonConverter : JsonConverter
    {
        private readonly Func<ApplicationConfiguration> _applicationConfigurationFactory;

        public ApplicationConfigurationJsonConverter(Func<ApplicationConfiguration> applicationConfigurationFactory)
        {
            _applicationConfigurationFactory = applicationConfigurationFactory;
        }

        public override bool CanWrite => false;

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON null gives null, and the factory is not called.
            if (reader.TokenType == JsonToken.Null)
                return null;

            var config = _applicationConfigurationFactory();
            var jobject = JObject.Load(reader);
            // The object is loaded once so that it can be read again below for the pen-set and
            // logger sections.
            serializer.Populate(jobject.CreateReader(), config);

            // PenSetsConfiguration with DefaultPenSet and PenSets must be present; a missing key
            // yields null and the following indexer throws.
            PenSet penSetConfig = jobject["PenSetsConfiguration"]["DefaultPenSet"].ToObject<PenSet>(serializer);
            config.PenSetsConfiguration.DefaultPenSet.CopyFrom(penSetConfig, false);
            List<PenSet> penSetsConfig = jobject["PenSetsConfiguration"]["PenSets"].ToObject<List<PenSet>>(serializer);
            // The list is cleared first so that it ends up holding exactly the pen sets from the
            // JSON, in their order.
            config.PenSetsConfiguration.ClearPenSet();
            foreach (PenSet ps in penSetsConfig)
                config.PenSetsConfiguration.AddPenSet(ps);

            JToken loggerConfig = jobject["LoggerConfiguration"];
            // Logger settings are optional; without them ApplySettings is skipped.
            if (loggerConfig != null)
                config.LoggerConfiguration.ApplySettings(loggerConfig.ToObject<LoggerConfiguration>(serializer));

            return config;
        }

        public override bool CanConvert(Type objectType)
        {
            return typeof(ApplicationConfiguration) == objectType;
        }
    }
}
