/*
 * Rebuilds a PenSet from JSON in steps. Populate fills the general properties, the ID is set when
 * present, the default pen is copied in through CopyToDefaultPen, and each PenMap entry is added
 * through AddPen. The pens therefore enter through the PenSet's own methods. Writing is not
 * supported.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using OBNELIN.Marker.Common;

namespace OBNELIN.Marker.Job.Serialization
{
    class PenSetJsonConverter : JsonConverter
    {
        public override bool CanWrite
            => false;

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotImplementedException();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;

            JObject jsonObject = JObject.Load(reader);

            PenSet penSet = new PenSet();
            // PenMap is read before Populate and must be present, because a missing key leaves the
            // indexer null; its integer keys become the pen numbers given to AddPen.
            Dictionary<int, MarkerPen> penMap = jsonObject["PenMap"].ToObject<Dictionary<int, MarkerPen>>(serializer);

            serializer.Populate(jsonObject.CreateReader(), penSet);

            // ID is optional; without it, the ID set by the constructor or by Populate stays.
            JToken idToken = jsonObject["ID"];
            if (idToken != null)
            {
                Guid id = idToken.ToObject<Guid>(serializer);
                penSet.ID = id;
            }

            // DefaultPen must be present in the same way as PenMap.
            MarkerPen defaultPen =
                jsonObject["DefaultPen"].ToObject<MarkerPen>(serializer);
            penSet.CopyToDefaultPen(defaultPen);

            // Pens are added in the dictionary's enumeration order.
            foreach (int penNumber in penMap.Keys)
                penSet.AddPen(penNumber, penMap[penNumber]);

            return penSet;
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(PenSet);
        }
    }
}
