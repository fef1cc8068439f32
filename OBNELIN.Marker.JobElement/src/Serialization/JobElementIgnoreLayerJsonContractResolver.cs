using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.Common.Serialization;

namespace OBNELIN.Marker.JobElement.Serialization {
    /// <summary>
    /// Adds "Layers" of VectorGraphicEngine to the inherited ignore map, so elements serialized
    /// through this resolver save their engine without layer data.
    /// </summary>
    internal class JobElementIgnoreLayerJsonContractResolver : JobElementJsonContractResolver {
        public JobElementIgnoreLayerJsonContractResolver() {
            // our serializer is shared amongst PVG and MVG, never serialize the layers
            IgnoredPropertyMap[typeof(VectorGraphicEngine)].Add("Layers");
        }
    }
}
