/*
 * Holds click-and-teach calibration values as plain mutable properties with defaults: a standard
 * measure of 12000, a world field of 13000 by 10000, a zero center offset, and a wave length scale
 * factor of 1 on both axes. Nothing checks the values, so zero or negative entries are accepted.
 */
using GlmSharp;

namespace OBNELIN.Marker.ClickAndTeachPlugin
{
    internal class ClickAndTeachCalibrationData
    {
        private double standardMeasure = 12000;

        public double StandardMeasure
        {
            get { return standardMeasure; }
            set { standardMeasure = value; }
        }

        private double fieldWidthWorld = 13000;

        public double FieldWidthWorld
        {
            get { return fieldWidthWorld; }
            set { fieldWidthWorld = value; }
        }

        private double fieldHeightWorld = 10000;

        public double FieldHeightWorld
        {
            get { return fieldHeightWorld; }
            set { fieldHeightWorld = value; }
        }

        private dvec2 centerOffset = new dvec2(0, 0);

        public dvec2 CenterOffset
        {
            get { return centerOffset; }
            set { centerOffset = value; }
        }

        private dvec2 waveLengthScaleFactor = new dvec2(1, 1);

        public dvec2 WaveLengthScaleFactor
        {
            get { return waveLengthScaleFactor; }
            set { waveLengthScaleFactor = value; }
        }
    }
}
