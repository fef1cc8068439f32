/*
 * Holds the settings shared by pattern fills: angle, offset, line pitch, the Clipper fill rule, a
 * quiet zone and an invert flag.
 */
using Clipper2Lib;

namespace OBNELIN.Marker.VectorGraphicElement.Filling
{
    public abstract class BasePatternFillingProfile : BaseFillingProfile, IInvertableBarcodeProfile
    {
        public double Angle { get; set; } = 0.0;

        public double Offset { get; set; }

        public double Pitch { get; set; } = 1000.0;

        public FillRule FillType { get; set; } = FillRule.EvenOdd;

        public double QuietZone { get; set; }

        public bool Invert { get; set; }
    }
}
