/*
 * Writes text layers through the contract resolver given at construction by briefly altering the
 * caller's serializer. This converter is removed from its list, the resolver is swapped in, the
 * value is serialized, and both changes are then undone. CanRead is false, so text layers are read
 * without this converter.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using OBNELIN.Marker.JobElement.Serialization;
using OBNELIN.Marker.VectorGraphicElement;

namespace OBNELIN.Marker.Job.Serialization
{
    /// <summary>
    /// Used to remove the Paths property from the serialization
    /// </summary>
    class VectorGraphicTextLayerJsonConverter : JsonConverter
    {
        readonly JobElementIgnorePathJsonContractResolver _ignorePathJsonContractResolver;

        public override bool CanRead
            => false;

        public VectorGraphicTextLayerJsonConverter(JobElementIgnorePathJsonContractResolver ignorePathJsonContractResolver)
        {
            _ignorePathJsonContractResolver = ignorePathJsonContractResolver;
        }
        
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Removing itself keeps the nested Serialize from calling this WriteJson again for the
            // same value; when it is added back, it goes to the end of the list.
            JsonConverter jsonConverter = serializer.Converters.FirstOrDefault(x => x is VectorGraphicTextLayerJsonConverter);
            if(jsonConverter is not null)
                serializer.Converters.Remove(jsonConverter);

            var contractResolver = serializer.ContractResolver;
            // If Serialize throws, the restore lines below do not run, so the serializer keeps the
            // swapped resolver and lacks this converter.
            serializer.ContractResolver = _ignorePathJsonContractResolver;
            serializer.Serialize(writer, value);
            serializer.ContractResolver = contractResolver;

            if (jsonConverter is not null)
                serializer.Converters.Add(jsonConverter);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotImplementedException();
        }

        public override bool CanConvert(Type objectType)
        {
            // Matches VectorGraphicTextLayer and all its subclasses.
            return typeof(VectorGraphicTextLayer).IsAssignableFrom(objectType);
        }
    }
}
