/*
 * Base for converters that turn one Txz point into an array of axis values for a FieldCorrection.
 * Setting FirstItems sizes the field.
 */
using System;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.Marker.Corrections
{
    internal abstract class TxzParser
    {
        protected FieldCorrection _correction;

        protected double[] _Results = new double[5];

        public abstract double[] Convert(Txz txz, double[] maxLensPosition = null, double spacingOffset = 0.0);

        public TxzParser(FieldCorrection fc)
        {
            _correction = fc;
        }

        public virtual double[] FirstItems
        {
            set
            {
                // Example: a first point with X = -50 gives FieldSizeX = 2000 * 50 = 100000.
                _correction.FieldSizeX = 2000 * Math.Abs(value[0]);
                _correction.FieldSizeY = 2000 * Math.Abs(value[2]);
            }
        }
    }
}
