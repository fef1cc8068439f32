/*
 * Reads a flow job element from a JSON holder object whose "JobElement" property carries the
 * plugin metadata. JobElementManager creates the element from that metadata, and the cast requires
 * it to be a BaseFlowJobElement. The element is wrapped in a JobElementHolder and filled by the
 * flow converter. The result is a tuple of the holder, the list of metadata the flow converter
 * returns, and a newly created dictionary. CanConvert accepts only that tuple type, so callers
 * must ask for the tuple rather than the element itself.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OBNELIN.Marker.Common;

namespace OBNELIN.Marker.JobElement.Serialization
{
    internal class FreshFlowJobElementJsonConverter : BaseFreshJobElementJsonConverter
    {
        private readonly FlowJobElementJsonJobElementConverter _flowJobElementJsonJobElementConverter;

        public override bool CanWrite => false;

        public
            FreshFlowJobElementJsonConverter
        (
            FlowJobElementJsonJobElementConverter flowJobElementJsonJobElementConverter
        )
        {
            _flowJobElementJsonJobElementConverter = flowJobElementJsonJobElementConverter;
        }

        public override object ReadJson(
            JsonReader reader,
            Type objectType,
            object existingValue,
            JsonSerializer serializer
        )
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }
            var jobElementHolderObject = JObject.Load(reader);
            // Unlike the default converter, the metadata sits one level deeper, under
            // "JobElement".
            var jobElementPluginMetadata = jobElementHolderObject["JobElement"]["PluginMetadata"]
                .ToObject<Metadata>(serializer);
            // If the metadata resolves to an element that is not a flow element, this cast throws
            // InvalidCastException.
            var jobElement = (BaseFlowJobElement)JobElementManager.Create(jobElementPluginMetadata);
            var jobElementHolder = new JobElementHolder();
            jobElementHolder.SetJobElement(jobElement);
            // The returned metadata list goes into the tuple unchanged as its second item.
            var missingJobElements = _flowJobElementJsonJobElementConverter.Populate(
                jobElementHolderObject, 
                jobElementHolder, 
                true,
                serializer
            );
            var missingJobElmDevsAndPortmappatingsMap = 
                new Dictionary<object, IList<object>>();
            return new ValueTuple<JobElementHolder, IList<Metadata>, IDictionary<object, IList<object>>>
            (
                jobElementHolder,
                missingJobElements,
                missingJobElmDevsAndPortmappatingsMap
            );
        }

        public override bool CanConvert(Type objectType) =>
            typeof(ValueTuple<JobElementHolder, IList<Metadata>, IDictionary<object, IList<object>>>).IsAssignableFrom(objectType);
    }
}
