/*
 * Adds per-step angle and offset increments and a bidirectional flag; a profile counts as
 * iteration based when either increment reaches ErrorDelta.
 */
using System;

using Clipper2Lib;

namespace OBNELIN.Marker.VectorGraphicElement.Filling
{
    public abstract class BaseHatchFillingProfile : BasePatternFillingProfile
    {
        public double AngleDelta { get; set; } = 0.0;

        public double OffsetDelta { get; set; } = 0.0;

        public bool Bidirectional { get; set; } = false;

        public override bool IsIterationBased => Math.Abs(AngleDelta) >= ErrorDelta || Math.Abs(OffsetDelta) >= ErrorDelta;
    }
}
