using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.Common.Serialization;

namespace OBNELIN.Marker.JobElement.Serialization {
    /// <summary>
    /// Same pattern as the layer resolver, but one level deeper: layers are kept and only each
    /// VectorGraphicLayer's "Paths" are dropped.
    /// </summary>
    internal class JobElementIgnorePathJsonContractResolver : JobElementJsonContractResolver {
        public JobElementIgnorePathJsonContractResolver() {
            // our serializer is shared amongst PVG and MVG, never serialize the path
            IgnoredPropertyMap[typeof(VectorGraphicLayer)].Add("Paths");
        }
    }
}
