/*
 * Turns a JSON object into a job element. The "PluginMetadata" property is read first, and
 * JobElementManager creates the matching concrete element from it. That element is wrapped in a
 * JobElementHolder, and the injected DefaultJsonJobElementConverter fills in the remaining
 * properties from the same loaded object. Only the element is returned, not the holder.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OBNELIN.Marker.Common;

namespace OBNELIN.Marker.JobElement.Serialization
{
    internal class FreshDefaultJobElementJsonConverter : BaseFreshJobElementJsonConverter
    {
        private readonly DefaultJsonJobElementConverter _defaultJsonJobElementConverter;

        /// <summary>
        /// With CanWrite false, Json.NET writes these types with its normal serialization and never
        /// calls this converter.
        /// </summary>
        public override bool CanWrite => false;

        public
            FreshDefaultJobElementJsonConverter
        (
            DefaultJsonJobElementConverter defaultJsonJobElementConverter
        )
        {
            _defaultJsonJobElementConverter = defaultJsonJobElementConverter;
        }

        public override object ReadJson(
            JsonReader reader,
            Type objectType,
            object existingValue,
            JsonSerializer serializer
        )
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }
            var jobElementHolderObject = JObject.Load(reader);
            // The metadata has to be read before anything else because it decides which concrete
            // element type gets created.
            var jobElementPluginMetadata = jobElementHolderObject["PluginMetadata"].ToObject<Metadata>(serializer);
            var jobElement = JobElementManager.Create(jobElementPluginMetadata);
            var jobElementHolder = new JobElementHolder();
            jobElementHolder.SetJobElement(jobElement);
            // The element is placed in the holder before Populate runs, so the populated values
            // land on the instance created above.
            _defaultJsonJobElementConverter.Populate(jobElementHolderObject, jobElementHolder, true, serializer);
            return jobElementHolder.JobElement;
        }

        public override bool CanConvert(Type objectType) =>
            typeof(BaseJobElement).IsAssignableFrom(objectType);
    }
}
