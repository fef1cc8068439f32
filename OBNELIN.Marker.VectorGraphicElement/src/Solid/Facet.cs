using GlmSharp;

namespace OBNELIN.Marker.VectorGraphicElement.Solid
{
	/// <summary>
	/// Represents a triangle (in 3D)
	/// </summary>
	public struct Facet
    {
        #region Initialization

        /// <summary>
        /// Initializes a new instance of the <see cref="Facet"/> struct.
        /// </summary>
        /// <param name="point0">The first point of the triangle.</param>
        /// <param name="point1">The second point of the triangle.</param>
        /// <param name="point2">The thrid point of the triangle.</param>
        public Facet(dvec3 point0, dvec3 point1, dvec3 point2)
        {
            Point0 = point0;
            Point1 = point1;
            Point2 = point2;
        }

        #endregion
        #region Properties

        /// <summary>
        /// Gets or sets the first point of the facet.
        /// </summary>
        public dvec3 Point0 { get; set; }

        /// <summary>
        /// Gets or sets the second point of the facet.
        /// </summary>
        public dvec3 Point1 { get; set; }

        /// <summary>
        /// Gets or sets the third point of the facet.
        /// </summary>
        public dvec3 Point2 { get; set; }

        /// <summary>
        /// Any index other than 1 or 2 returns Point0 and never throws.
        /// </summary>
        public readonly dvec3 this[int i] => i switch
                                             {
                                                 0 => Point0,
                                                 1 => Point1,
                                                 2 => Point2,
                                                 _ => Point0,
                                             };
        #endregion

        #region Public Methods

        /// <summary>
        /// The string representation of the facet.
        /// </summary>
        public override readonly string ToString() => this.Point0.ToString(",", "N0") + "; " + this.Point1.ToString(",", "N0") + "; " + this.Point2.ToString(",", "N0");

        #endregion
    }
}
