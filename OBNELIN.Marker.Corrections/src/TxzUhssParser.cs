/*
 * Scales a point's two angles linearly to ±524287, which is (1 << 19) - 1, relative to the
 * correction's maximum angles. Only result slots 0 and 1 are filled.
 */
using OBNELIN.SPICE3.Utils;
using System;

namespace OBNELIN.Marker.Corrections
{
    class TxzUhssParser : TxzParser
    {
        public TxzUhssParser( FieldCorrection fc ) : base( fc )
        {
        }

        public override double[] Convert( Txz txz , double[]? maxLensPosition = null , double spacingOffset = 0.0 )
        {
            double bitsX = txz.AngleX;
            // AngleX equal to MaxAngleX gives 524287, and half of it gives 262143.5; the result is
            // not rounded here.
            _Results[ 0 ] = bitsX / _correction.MaxAngleX * ( ( 1 << 19 ) - 1 );

            double bitsY = txz.AngleY;
            _Results[ 1 ] = bitsY / _correction.MaxAngleY * ( ( 1 << 19 ) - 1 );

            // error codes
            if ( _Results[ 1 ] < -524287 )
                _Results[ 1 ] = -524287 + 16;
            // Only Y is limited: a value beyond ±524287 is pulled back 16 steps inside the bound,
            // e.g. 600000 becomes 524271.
            if ( _Results[ 1 ] > 524287 )
                _Results[ 1 ] = 524287 - 16;

            return _Results;
        }
    }
}
