/*
 * Converts vector graphic job elements to and from JSON. Serialize switches to a contract resolver
 * that leaves out the engine's Layers when the element does not persist its vector graphic, then
 * restores the previous resolver. Populate deserializes the VectorGraphicEngine and fills the
 * element while the device controller converter is added. It also handles older JSON: PenNumber is
 * read when ExecutionSequences is absent, and extruded graphics get their Contour from a one-layer
 * engine built from the Contour token.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Common.Serialization;
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Marker.VectorGraphicElement;

namespace OBNELIN.Marker.JobElement.Serialization
{
    internal class MarkableVectorGraphicJsonJobElementConverter : BaseJsonJobElementConverter
    {
        /// <summary>
        /// Used only while serializing an element whose PersistVectorGraphic is false.
        /// </summary>
        private readonly JobElementIgnoreLayerJsonContractResolver _ignoreLayerJsonContractResolver;

        public MarkableVectorGraphicJsonJobElementConverter(JobElementIgnoreLayerJsonContractResolver ignoreLayerJsonContractResolver)
        {
            _ignoreLayerJsonContractResolver = ignoreLayerJsonContractResolver;
        }

        public override void Serialize(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Any value that is not a BaseMarkableVectorGraphic, null included, writes nothing.
            var markableVectorGraphic = value as BaseMarkableVectorGraphic;

            if (markableVectorGraphic == null)
                return;

            var contractResolver = serializer.ContractResolver;
            // Tracks whether a swap happened, so only a replaced resolver is put back.
            var contractResolverReplaced = false;

            if (!markableVectorGraphic.PersistVectorGraphic)
            {
                serializer.ContractResolver = _ignoreLayerJsonContractResolver;
                contractResolverReplaced = true;
            }

            serializer.Serialize(writer, markableVectorGraphic);

            // Restores the saved resolver, so later serialization on the same serializer writes
            // Layers again.
            if (contractResolverReplaced)
                serializer.ContractResolver = contractResolver;
        }

        public override IList<Metadata> Populate(JObject jObject, JobElementHolder jobElementHolder, bool isFreshJobElement, JsonSerializer serializer)
        {
            var markableVectorGraphic = (BaseMarkableVectorGraphic)jobElementHolder.JobElement;
            // Cleared first, so that populating does not append to sequences already on the
            // element.
            markableVectorGraphic.ExecutionSequences.Clear();

            // The engine is deserialized on its own from its token before the remaining properties
            // are populated.
            markableVectorGraphic.VectorGraphicEngine = serializer.Deserialize<VectorGraphicEngine>(jObject["VectorGraphicEngine"].CreateReader());

            // The converter is present only for this populate and removed right after it.
            serializer.Converters.Add(DeviceControllerJsonConverter);
            serializer.Populate(jObject.CreateReader(), markableVectorGraphic);
            serializer.Converters.Remove(DeviceControllerJsonConverter);

            // migration: PenNumber is migrated to a MarkOnTheFly and ExecutionSequences
            if (jObject["ExecutionSequences"] == null)
                markableVectorGraphic.PenNumber = jObject["PenNumber"].ToObject<int>(serializer);

            // B2C-1364: Contour was a separated but the old version is a part of Layers. so combine them.
            if (markableVectorGraphic is BaseMarkableExtrudedVectorGraphic extrudedVectorGraphic)
            {
                // Wraps the single Contour token as the only entry of a Layers array, as in
                // {"Layers":[Contour]}, so the engine deserializer reads it as one layer.
                var vectorGraphicEngine = serializer.Deserialize<VectorGraphicEngine>(
                    new JObject { { "Layers", new JArray { jObject["Contour"] } } }.CreateReader());

                // The engine built above has exactly one layer, so First takes the Contour.
                extrudedVectorGraphic.Contour = vectorGraphicEngine.Layers.First();
            }

            return new List<Metadata>();
        }
    }
}
