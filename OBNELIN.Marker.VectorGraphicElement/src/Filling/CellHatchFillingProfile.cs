/*
 * Settings for hatching cells: base lines per cell, whether the lines run vertically, and whether
 * rows alternate direction.
 */
using System;

using GlmSharp;

namespace OBNELIN.Marker.VectorGraphicElement.Filling
{
    public class CellHatchFillingProfile : BaseFillingProfile
    {
        public override Type FillerType => typeof(CellHatchFiller);

        public int Lines { get; set; } = 2;

        public bool Vertical { get; set; }

        public bool Bidirectional { get; set; }
    }
}
