/*
 * Holds the chosen units for speed, power and magnification. It also keeps an obsolete maximum
 * power, defaulting to 100, and a flag recording whether that value was migrated.
 */
using System;

namespace OBNELIN.Marker.GUI.Common
{
    public class Units
    {
        public SpeedUnit Speed { get; set; }
        public PowerUnit Power { get; set; }
        public bool MaxPowerMigrated { get; set; }
        
        [Obsolete("Please use LaserProfile.NominalPower instead.")]
        public double MaxPower { get; set; } = 100;
        
        public MagnificationUnit Magnification { get; set; } = MagnificationUnit.Relative;
    }
}
