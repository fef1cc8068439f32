/*
 * Fills an existing flow job element's holder from JSON and returns it together with the results
 * about missing elements. The holder comes from the serializer context tuple, and
 * FlowJobElementJsonJobElementConverter populates it. The result is a tuple of the holder, the
 * list of missing metadata and a map of missing controllers.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OBNELIN.Marker.Common;
using SkiaSharp;
using System;
using System.Collections.Generic;

namespace OBNELIN.Marker.JobElement.Serialization
{
    internal class InstantiatedFlowJobElementJsonConverter : BaseInstantiatedJobElementJsonConverter
    {
        private readonly FlowJobElementJsonJobElementConverter _flowJobElementJsonJobElementConverter;

        public InstantiatedFlowJobElementJsonConverter(FlowJobElementJsonJobElementConverter flowJobElementJsonJobElementConverter)
        {
            _flowJobElementJsonJobElementConverter = flowJobElementJsonJobElementConverter;
        }

        public override bool CanWrite => false;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType is JsonToken.Null)
                return null;

            var jObject = JObject.Load(reader);
            // The serializer context must hold the holder and bitmap-cache tuple; its Item1 is the
            // holder that gets populated.
            var jobElementHolder = ((ValueTuple<JobElementHolder, IDictionary<BaseMarkableBitmapGraphic, SKBitmap>>)serializer.Context.Context).Item1;

            var missingJobElements = _flowJobElementJsonJobElementConverter.Populate(jObject, jobElementHolder, false, serializer);
            // Always returned empty; no controllers are checked here.
            var missingDeviceControllers = new Dictionary<object, IList<object>>();
            
            return new ValueTuple<JobElementHolder, IList<Metadata>, IDictionary<object, IList<object>>>(jobElementHolder, missingJobElements, missingDeviceControllers);
        }
        public override bool CanConvert(Type objectType)
        {
            // Matches only this exact tuple type, since a value tuple has no derived types;
            // callers must deserialize to it to reach this converter.
            return typeof(ValueTuple<JobElementHolder, IList<Metadata>, IDictionary<object, IList<object>>>).IsAssignableFrom(objectType);
        }
    }
}
