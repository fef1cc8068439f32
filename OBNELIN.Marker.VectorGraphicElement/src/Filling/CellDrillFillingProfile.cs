/*
 * Settings for drilling cells: the grid size per axis, the pulse count, time and laser-on mode of
 * each drill action, and whether rows alternate direction.
 */
using System;

using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;

namespace OBNELIN.Marker.VectorGraphicElement.Filling
{
    public class CellDrillFillingProfile : BaseFillingProfile
    {
        public override Type FillerType => typeof(CellDrillFiller);
        
        public int Points { get; set; } = 2;

        public int Pulses { get; set; } = 1;

        public double Time { get; set; } = 100;

        public LaserOnMode LaserOnMode { get; set; }

        public bool Bidirectional { get; set; } = false;
    }
}
