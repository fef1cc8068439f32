using System;

using Clipper2Lib;

using GlmSharp;

namespace OBNELIN.Marker.VectorGraphicElement.Filling
{
    /// <summary>
    /// Profile for CellCircleFiller; Count sets the circles per axis, or the number of rings when
    /// Concentric is set.
    /// </summary>
    public class CellCircleFillingProfile : BaseFillingProfile
    {
        public override Type FillerType => typeof(CellCircleFiller);

        public int Count { get; set; } = 1;

        /// <summary>
        /// Multiplies each radius; 1 lets the circles touch the padded sub-cell.
        /// </summary>
        public double Scale { get; set; } = 1.0;

        public bool Bidirectional { get; set; }

        /// <summary>
        /// Roundness of the filling (from 0% angular to 100% circular)
        /// </summary>
        public double Roundness { get; set; } = 1.0;

        /// <summary>
        /// Draw a screw pattern by adding more circles
        /// with different sizes into the same location.
        /// </summary>
        public bool Concentric { get; set; }
    }
}
