using System;
using System.Collections.Generic;
using System.IO;
using GlmSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OBNELIN.Marker.Common;
using SkiaSharp;

namespace OBNELIN.Marker.JobElement.Serialization
{
    internal class JobElementTemplateJsonConverter : JsonConverter
    {
        public override bool CanWrite => false;

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Read-only converter: a null token yields null, otherwise the template is populated first
        /// and its holder wrapper is then deserialized separately from the
        /// "JobElementHolderWrapper" property.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {
            if (reader.TokenType == JsonToken.Null)
                return null;

            var jObject = JObject.Load(reader);

            var jobElementTemplate = new JobElementTemplate();
            serializer.Populate(jObject.CreateReader(), jobElementTemplate);

            // Only the holder from the tuple is used; the metadata list and the holder-to-elements
            // map are read but discarded here.
            var (jobElementHolder, metadatas, holderedJobElements) = serializer.Deserialize<(JobElementHolder, IList<Metadata>, IDictionary<object, IList<object>>)>(jObject["JobElementHolderWrapper"].CreateReader());

            jobElementTemplate.JobElementHolderWrapper = jobElementHolder;

            // Only embedded bitmaps are re-decoded from ExtraData; linked bitmaps keep whatever
            // the holder loaded.
            if (jobElementTemplate.JobElementHolder.JobElement is BaseMarkableBitmapGraphic bitmapGraphic && bitmapGraphic.BitmapHolder.IsEmbedded) {
                // Important: our preprocessing step about bitmap export causes the CachedBitmapHolder to be empty, which causes us to load the bitmap from the stream during playback of the xjob. This is highly inefficient!
                // So let's dump it right back into our in-memory cache...
                using var memoryStream = new MemoryStream(jobElementTemplate.ExtraData);
                // SKBitmap.Decode returns null for unreadable data, which would leave the cache
                // holding null.
                var bitmap = SKBitmap.Decode(memoryStream);
                ((BaseMarkableBitmapGraphic)bitmapGraphic).CachedBitmapHolder.Bitmap = bitmap;
            }

            return jobElementTemplate;
        }

        public override bool CanConvert(Type objectType) {
            return typeof(JobElementTemplate).IsAssignableFrom(objectType);
        }
    }
}
