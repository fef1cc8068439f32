namespace OBNELIN.Marker.JobElement
{
    using GlmSharp;
    using OBNELIN.Marker.VectorGraphicElement;
    using OBNELIN.Marker.VectorGraphicElement.Importer;
    using OBNELIN.Marker.VectorGraphicElement.Solid;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Base class solid vector graphics objects.
    /// </summary>
    public abstract class BaseMarkableSolid : BaseMultiCrossSectionVectorGraphic
    {
        /// <summary>
        /// Keyed by the exact matrix value; any change to the facets must clear this cache, as
        /// Import does.
        /// </summary>
        private readonly Dictionary<dmat4, Cuboid> _boundingBoxCache = new Dictionary<dmat4, Cuboid>();

        private System.Func<CadSurfaceImporter> _cadSurfaceImporterFactory;
        private double _firstLayerOffset;

        /// <summary>The facets created during import.</summary>
        public IList<Facet> Facets { get; } = new List<Facet>();

        public double FirstLayerOffset
        {
            get => _firstLayerOffset;
            set
            {
                // Changes within the Delta tolerance keep the existing slices; larger changes drop
                // them, since slice positions depend on this offset.
                if (System.Math.Abs(value - _firstLayerOffset) > Delta)
                    ClearSlices();

                this.UpdateField(ref _firstLayerOffset, value);
            }
        }

        /// <summary>The bounding box minimum corner after import and rebuild.</summary>
        protected dvec3 MinBound { get; set; }

        /// <summary>The bounding box maximum corner after import and rebuild.</summary>
        protected dvec3 MaxBound { get; set; }

        public override int SliceCount
        {
            // Adding half a layer before rounding away from zero counts a partial top layer as a
            // full slice. Example: height 10, offset 0, DeltaZ 3 gives (10 + 1.5) / 3 = 3.83, so 4
            // slices. A DeltaZ within Delta of zero yields 0 instead of dividing by it.
            get => System.Math.Abs(DeltaZ) < Delta ? 0 : (int)System.Math.Round((MaxBound.z - MinBound.z - FirstLayerOffset + 0.5 * DeltaZ) / DeltaZ, System.MidpointRounding.AwayFromZero);
        } // simple floating point arithmetics introduce an error and additional slices for height with 0.001 when enlarging both values by a factor 1000.
        public override bool IsEmpty() => SliceCount == 0;

        /// <summary>
        /// Creates a BaseMarkableSolid instance with content that is defined in local coordinates:
        /// The minimum corner of the bounding box is located at the origin of the local coordinate system.
        /// </summary>
        protected BaseMarkableSolid() => InjectDependencies();

        private void InjectDependencies()
            => _cadSurfaceImporterFactory = DependencyFactory.InstanceResolver.Create<System.Func<CadSurfaceImporter>>();

        /// <summary>Imports only the borders of the .stl (.ply) file.</summary>
        /// <param name="importSettings">Configuration for import features.</param>
        public virtual void Import(SolidImportSettings importSettings)
        {
            // Facets and cached boxes are reset together, so no box from the previous geometry
            // survives the import.
            Facets.Clear();
            _boundingBoxCache.Clear();

            var cadSurfaceImporter = _cadSurfaceImporterFactory.Invoke();
            cadSurfaceImporter.Import(importSettings, Facets);
            // Bounds are computed with the current model matrix before PostImport runs, so derived
            // classes can rely on MinBound and MaxBound there.
            UpdateBounds(MarkableConfiguration.ModelMatrix);
            PostImport(importSettings);
        }

        protected abstract void PostImport(SolidImportSettings importSettings);
        public abstract SolidImportSettings GetImportSettings();

        /// <summary>
        /// Updates the boundaries of this markable object.
        /// Bounds need to be updated after each import and rebuild.
        /// </summary>
        /// <param name="modelMatrix">The model matrix describing the current reference coordinate system.</param>
        protected void UpdateBounds(dmat4 modelMatrix)
        {
            var bounds = GetBounds(modelMatrix);
            MinBound = bounds.MinMinMin;
            MaxBound = bounds.MaxMaxMax;
        }

        /// <summary>
        /// Calculates the bounding box for a given transformation <paramref name="modelMatrix"/>.
        /// </summary>
        /// <param name="modelMatrix"></param>
        /// <returns></returns>
        private Cuboid GetBounds(dmat4 modelMatrix)
        {
            // A cached box is returned without looking at the facets again.
            if (_boundingBoxCache.ContainsKey(modelMatrix))
                return _boundingBoxCache[modelMatrix];

            // Starting from the extreme opposite values lets the first vertex set both corners.
            // With no facets, min stays above max and the box size is negative.
            var minBound = dvec3.MaxValue;
            var maxBound = dvec3.MinValue;

            foreach (var facet in Facets)
                for (int v = 0; v < 3; ++v)
                {
                    // Each vertex is lifted to a homogeneous point with w = 1, so the translation
                    // part of the matrix applies.
                    var pos = (modelMatrix * new dvec4(facet[v], 1)).xyz;
                    minBound = dvec3.Min(minBound, pos);
                    maxBound = dvec3.Max(maxBound, pos);
                }

            // The box is stored as centre and size. Example: min (0,0,0) and max (4,2,6) give
            // centre (2,1,3) and size (4,2,6).
            _boundingBoxCache[modelMatrix] = new Cuboid(0.5 * (minBound + maxBound), maxBound - minBound);
            return _boundingBoxCache[modelMatrix];
        }

        /// <summary>
        /// Overrides the default behavior of calculating the bounding box to
        /// only call <see cref="UpdateBounds"/> and nothing else.
        /// </summary>
        /// <param name="modelMatrix">The model matrix describing the current reference coordinate system.</param>
        protected override void DoRebuild(dmat4 modelMatrix) => UpdateBounds(modelMatrix);

        protected override Cuboid GetTransformedBoundingBox(dmat4 transformation) => GetBounds(transformation);
    }
}
