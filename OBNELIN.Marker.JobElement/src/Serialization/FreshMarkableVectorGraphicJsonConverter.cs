/*
 * Reads and writes markable vector graphics through the injected
 * MarkableVectorGraphicJsonJobElementConverter. ReadJson creates a new graphic from the saved
 * PluginMetadata via JobElementManager, and that converter populates it inside a JobElementHolder.
 * WriteJson delegates to the same converter's Serialize.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OBNELIN.Marker.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OBNELIN.Marker.JobElement.Serialization
{
    internal class FreshMarkableVectorGraphicJsonConverter : BaseFreshJobElementJsonConverter
    {
        private readonly MarkableVectorGraphicJsonJobElementConverter _markableVectorGraphicJsonJobElementConverter;

        public FreshMarkableVectorGraphicJsonConverter(MarkableVectorGraphicJsonJobElementConverter markableVectorGraphicJsonJobElementConverter)
        {
            _markableVectorGraphicJsonJobElementConverter = markableVectorGraphicJsonJobElementConverter;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Removing itself first keeps serializer calls made inside Serialize from picking this
            // converter again for the same value; it is re-added when writing ends.
            var me = serializer.Converters.First(x => x is FreshMarkableVectorGraphicJsonConverter);
            serializer.Converters.Remove(me);

            _markableVectorGraphicJsonJobElementConverter.Serialize(writer, value, serializer);

            serializer.Converters.Add(me);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType is JsonToken.Null)
                return null;

            var jObject = JObject.Load(reader);
            var metadata = jObject[nameof(BaseJobElement.PluginMetadata)].ToObject<Metadata>(serializer);
            // The concrete type is chosen by the saved metadata rather than by objectType; the
            // cast throws if the created element is not a vector graphic.
            var freshMarkableVectorGraphic = (BaseMarkableVectorGraphic)this.JobElementManager.Create(metadata);

            var jobElementHolder = new JobElementHolder();
            jobElementHolder.SetJobElement(freshMarkableVectorGraphic);
            // Passes true for isFreshJobElement, whereas the Instantiated converters pass false
            // for elements taken from an existing holder.
            _markableVectorGraphicJsonJobElementConverter.Populate(jObject, jobElementHolder, true, serializer);

            return jobElementHolder.JobElement;
        }

        public override bool CanConvert(Type objectType)
        {
            return typeof(BaseMarkableVectorGraphic).IsAssignableFrom(objectType);
        }
    }
}
