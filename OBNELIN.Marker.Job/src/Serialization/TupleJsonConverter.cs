/*
 * Deserializes Tuple<TU, TV> by loading the JSON object and passing each item's token back to the
 * same serializer, so its settings and converters still apply. Writing is turned off.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace OBNELIN.Marker.Job.Serialization
{
    /// <summary>
    /// Reads a two-item tuple from an object with Item1 and Item2 keys; a missing key throws.
    /// </summary>
    class TupleJsonConverter<TU, TV> : JsonConverter
    {
        /// <summary>
        /// Returning false makes Json.NET write tuples itself instead of calling WriteJson.
        /// </summary>
        public override bool CanWrite
            => false;

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotImplementedException();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;

            JObject jsonObject = JObject.Load(reader);
            // Each item gets its own reader over its token.
            TU item1 = serializer.Deserialize<TU>(jsonObject["Item1"].CreateReader());
            TV item2 = serializer.Deserialize<TV>(jsonObject["Item2"].CreateReader());
            return new Tuple<TU, TV>(item1, item2);
        }

        public override bool CanConvert(Type objectType)
        {
            // Only this exact closed tuple type matches.
            return typeof(Tuple<TU, TV>) == objectType;
        }
    }
}
