using OBNELIN.SPICE3;

namespace OBNELIN.Marker.Corrections
{
    /// <summary>
    /// The Z range a focus shifter covers and how far its lens moves per micrometre of focus
    /// shift; the input of <see cref="FocusShifterCorrection"/>.
    /// </summary>
    public class FocusShifterParameter
    {
        /// <summary>
        /// Height of the working volume in micrometres, centred on the plane of the 2D correction
        /// </summary>
        public double FieldSizeZ { get; set; } = 10000;

        public LAYERS ZLayers { get; set; } = LAYERS.L3;

        /// <summary>
        /// Full lens travel in micrometres: the 20 bit Z command range spans it
        /// </summary>
        public double MaxLensTravel { get; set; } = 11000;

        /// <summary>
        /// Lens travel in micrometres that moves the focus by one micrometre
        /// </summary>
        public double LensTravelPerFocusShift { get; set; } = 1;
    }
}
