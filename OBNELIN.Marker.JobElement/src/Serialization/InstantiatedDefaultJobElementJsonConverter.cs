/*
 * Reads JSON into a job element that already exists instead of creating one. The holder comes from
 * Item1 of the serializer context tuple, which callers such as PopulateChildJobElement set before
 * deserializing. DefaultJsonJobElementConverter then fills that holder's element, with
 * isFreshJobElement set to false.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OBNELIN.Marker.Common;
using SkiaSharp;
using System;
using System.Collections.Generic;

namespace OBNELIN.Marker.JobElement.Serialization
{
    internal class InstantiatedDefaultJobElementJsonConverter : BaseInstantiatedJobElementJsonConverter
    {
        private readonly DefaultJsonJobElementConverter _defaultJsonJobElementConverter;

        /// <summary>
        /// This converter only reads; writing uses the serializer's default handling.
        /// </summary>
        public override bool CanWrite => false;

        public InstantiatedDefaultJobElementJsonConverter(DefaultJsonJobElementConverter defaultJsonJobElementConverter)
        {
            _defaultJsonJobElementConverter = defaultJsonJobElementConverter;
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON null returns null and leaves the holder untouched.
            if (reader.TokenType is JsonToken.Null)
                return null;

            var jObject = JObject.Load(reader);
            // The context must hold exactly this tuple type, or the cast throws.
            var jobElementHolder = ((ValueTuple<JobElementHolder, IDictionary<BaseMarkableBitmapGraphic, SKBitmap>>)serializer.Context.Context).Item1;

            _defaultJsonJobElementConverter.Populate(jObject, jobElementHolder, false, serializer);

            return jobElementHolder.JobElement;
        }

        public override bool CanConvert(Type objectType)
        {
            // Matches every job element type, so it applies to any element without a more specific
            // converter.
            return typeof(BaseJobElement).IsAssignableFrom(objectType);
        }
    }
}
