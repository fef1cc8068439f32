namespace OBNELIN.Marker.JobElement.Serialization {
    /// <summary>
    /// Drops "Facets" from every BaseMarkableSolid so solid elements are saved without their facet
    /// data.
    /// </summary>
    internal class JobElementIgnoreFacetJsonContractResolver : JobElementJsonContractResolver {
        public JobElementIgnoreFacetJsonContractResolver() {
            // our serializer is shared amongst BMHs and BMBs
            IgnoredPropertyMap[typeof(BaseMarkableSolid)].Add("Facets");
        }
    }
}
