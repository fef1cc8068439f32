/*
 * Holds one grid point from a correction table: X/Y position, optional Z, two deflection angles,
 * magnification, lens positions and power. Optional values that were not set stay NaN, and the
 * parsers check for NaN to decide which outputs to fill. The long constructor serves angle and
 * lens tables, and the four-argument one serves power tables.
 */
using OBNELIN.SPICE3.Utils;
using System;
using Point = System.Drawing.Point;

namespace OBNELIN.Marker.Corrections
{
    class Txz
    {
        public Txz( double positionX, double positionY, double angleX, double angleY , double positionZ , double magnification = double.NaN , double lensZ1 = double.NaN , double lensZ2 = double.NaN, double lensCamera = double.NaN )
        {
            PositionX = positionX;
            PositionY = positionY;
            PositionZ = positionZ;
            // Rounded to one decimal, e.g. 2.46 becomes 2.5; NaN stays NaN.
            Magnification = Math.Round( magnification , 1 );
            AngleX = angleX;
            AngleY = angleY;
            LensZ1 = lensZ1;
            LensZ2 = lensZ2;
            LensCamera = lensCamera;
        }
        /// <summary>
        /// Sets only position and power, leaving angles, magnification and lens values at NaN.
        /// </summary>
        public Txz( double positionX, double positionY, double positionZ, double power )
        {
            PositionX = positionX;
            PositionY = positionY;
            PositionZ = positionZ;
            Power = power;
        }

        // default for parameterless constructor
        public Txz()
        {

        }

        public double PositionX { get; set; }
        public double PositionY { get; set; }
        public double PositionZ { get; set; } = double.NaN;
        public double Magnification { get; set; } = double.NaN;
        public double AngleX { get; set; } = double.NaN;
        public double AngleY { get; set; } = double.NaN;
        public double LensZ1 { get; set; } = double.NaN;
        public double LensZ2 { get; set; } = double.NaN;
        public double LensCamera { get; set; } = double.NaN;
        public double Power { get; set; } = double.NaN;

        /// <summary>
        /// Shows only position and angles, with fixed-width padding, e.g. X = 12.5 prints as 012.5.
        /// Z, lenses and power are not shown.
        /// </summary>
        public override string ToString() => $"{PositionX:000.0}, {PositionY:000.0}: {AngleX:00.00}°, {AngleY:00.00}°";
    }
}
