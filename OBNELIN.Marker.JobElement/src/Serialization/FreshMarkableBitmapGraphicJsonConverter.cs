/*
 * Reads a markable bitmap graphic into a newly created instance. It creates the graphic from its
 * PluginMetadata through JobElementManager, wraps it in a JobElementHolder, and lets the injected
 * MarkableBitmapGraphicJsonJobElementConverter populate it. It then passes the same JSON and
 * graphic to that converter's CacheBitmapHolder.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OBNELIN.Marker.Common;
using System;

namespace OBNELIN.Marker.JobElement.Serialization
{
    internal class FreshMarkableBitmapGraphicJsonConverter : BaseFreshJobElementJsonConverter
    {
        private readonly MarkableBitmapGraphicJsonJobElementConverter _markableBitmapGraphicJsonJobElementConverter;

        /// <summary>
        /// This converter only reads; writing is left to the serializer's default handling.
        /// </summary>
        public override bool CanWrite => false;

        public FreshMarkableBitmapGraphicJsonConverter(MarkableBitmapGraphicJsonJobElementConverter markableBitmapGraphicJsonJobElementConverter)
        {
            _markableBitmapGraphicJsonJobElementConverter = markableBitmapGraphicJsonJobElementConverter;
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON null returns null before anything is created.
            if (reader.TokenType is JsonToken.Null)
                return null;

            var jObject = JObject.Load(reader);
            var metadata = jObject[nameof(BaseJobElement.PluginMetadata)].ToObject<Metadata>(serializer);
            // The saved metadata, not objectType, decides the concrete type; the cast throws if
            // the element is not a bitmap graphic.
            var freshMarkableBitmapGraphic = (BaseMarkableBitmapGraphic)this.JobElementManager.Create(metadata);

            var jobElementHolder = new JobElementHolder();
            jobElementHolder.SetJobElement(freshMarkableBitmapGraphic);
            _markableBitmapGraphicJsonJobElementConverter.Populate(jObject, jobElementHolder, true, serializer);
            // Runs after Populate, so it receives the graphic with its properties already filled.
            _markableBitmapGraphicJsonJobElementConverter.CacheBitmapHolder(jObject, freshMarkableBitmapGraphic, serializer);

            return jobElementHolder.JobElement;
        }

        public override bool CanConvert(Type objectType)
        {
            return typeof(BaseMarkableBitmapGraphic).IsAssignableFrom(objectType);
        }
    }
}
