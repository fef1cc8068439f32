/*
 * Reads GlmSharp double matrices (dmat2, dmat3, dmat4) from a flat JSON array of numbers during
 * Newtonsoft.Json deserialisation. Writing is left to the default serializer because CanWrite is
 * false.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using GlmSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace OBNELIN.ScanfieldManager
{
    public class GlmSharpJsonConverter : JsonConverter
    {
        public override bool CanRead => true;
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType)
        {
            return typeof(dmat2).IsAssignableFrom(objectType) ||
                   typeof(dmat3).IsAssignableFrom(objectType) ||
                   typeof(dmat4).IsAssignableFrom(objectType);
        }

        /// <summary>
        /// Numbers are copied by linear index through the matrix indexer. Entries the array omits
        /// stay 0 from default, and any other requested type gives null.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JToken token = JArray.Load(reader);;
            IList<double> numbers = token.ToObject<IList<double>>();

            if (objectType == typeof(dmat2))
            {
                var m = default(dmat2);
                for (int i = 0; i < numbers.Count; i++)
                    m[i] = numbers[i];
                return m;
            }
            if (objectType == typeof(dmat3))
            {
                var m = default(dmat3);
                for (int i = 0; i < numbers.Count; i++)
                    m[i] = numbers[i];
                return m;
            }
            if (objectType == typeof(dmat4))
            {
                var m = default(dmat4);
                for (int i = 0; i < numbers.Count; i++)
                    m[i] = numbers[i];
                return m;
            }
            return null;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Json.NET does not reach this while CanWrite is false; a direct call hands the value
            // to the given serializer.
            serializer.Serialize(writer, value);
        }
    }}
