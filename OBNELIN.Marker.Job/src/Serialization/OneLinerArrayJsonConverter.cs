/*
 * Reads GlmSharp vectors and dmat4 matrices from flat JSON number arrays. Writes them by
 * serializing the value again without indentation, so each stays on one line even inside an
 * indented document. Reading loads every element as a double and picks the result by the requested
 * type, with nullable vectors handled like their plain forms.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GlmSharp;
using System.Linq;

namespace OBNELIN.Marker.Job.Serialization
{
    class OneLinerArrayJsonConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
			// Keeps the caller's contract resolver and every converter except this one; leaving
			// this one out stops the nested serializer from calling WriteJson again for the same
			// value.
			JsonSerializerSettings settings = new JsonSerializerSettings
			{
				Formatting = Formatting.None,
				ContractResolver = serializer.ContractResolver,
				Converters = serializer.Converters.Where(x => x is not OneLinerArrayJsonConverter).ToList()
			};

			JsonSerializer ser = JsonSerializer.Create(settings);
			ser.Serialize(writer, value);
		}

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
			if (reader.TokenType is JsonToken.Null)
				return null;

			JArray jArray = JArray.Load(reader);
            // Integer vectors are read as doubles too and then cast, which truncates toward zero,
            // e.g. 2.7 becomes 2 and -2.7 becomes -2.
            IList<double> doubles = jArray.ToObject<IList<double>>();

            if (objectType == typeof(dvec3) || objectType == typeof(dvec3?))
                return new dvec3(doubles);

            if (objectType == typeof(dvec2) || objectType == typeof(dvec2?))
                return new dvec2(doubles);

            // Only the first three, or for ivec2 two, elements are used; a shorter array makes the
            // list indexer throw.
            if (objectType == typeof(ivec3) || objectType == typeof(ivec3?))
                return new ivec3((int)doubles[0], (int)doubles[1], (int)doubles[2]);

            if (objectType == typeof(ivec2) || objectType == typeof(ivec2?))
                return new ivec2((int)doubles[0], (int)doubles[1]);

            // Only plain dmat4 is handled, because CanConvert does not list a nullable matrix;
            // elements are set through the single-index accessor in array order.
            if (objectType == typeof(dmat4))
            {
				dmat4 matrix = new dmat4();

				for (int i = 0; i < doubles.Count; i++)
                {
                    matrix[i] = doubles[i];
				}

                return matrix;
			}

            // A requested type not matched above yields null.
            return null;
        }

        public override bool CanConvert(Type objectType)
        {
            // For these structs IsAssignableFrom is true only for the exact type, so the plain and
            // nullable forms are listed separately.
            return typeof(dvec3).IsAssignableFrom(objectType) 
                || typeof(dvec3?).IsAssignableFrom(objectType) 
                || typeof(dvec2).IsAssignableFrom(objectType)
                || typeof(dvec2?).IsAssignableFrom(objectType)
                || typeof(ivec3).IsAssignableFrom(objectType)
                || typeof(ivec3?).IsAssignableFrom(objectType)
                || typeof(ivec2).IsAssignableFrom(objectType)
                || typeof(ivec2?).IsAssignableFrom(objectType)
                || typeof(dmat4).IsAssignableFrom(objectType);
        }
    }
}
