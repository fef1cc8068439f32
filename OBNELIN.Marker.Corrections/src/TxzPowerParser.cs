/*
 * Turns a point's power value into its reciprocal and stores it in the first slot of the parser's
 * result array.
 */
using OBNELIN.SPICE3.Utils;
using System;
using System.Linq;

namespace OBNELIN.Marker.Corrections
{
    class TxzPowerParser : TxzParser
    {
        public TxzPowerParser( FieldCorrection fc ) : base( fc )
        {
        }

        public override double[] Convert( Txz txz , double[]? maxLensPosition = null , double spacingOffset = 0.0 )
        {
            // The reciprocal is capped at 4. Power 0.5 gives 2, Power 0.2 gives 4 instead of 5,
            // and Power 0 gives infinity, which becomes 4. Angles and lens data are ignored.
            _Results[ 0 ] = Math.Min( 4, 1 / txz.Power );

            return _Results;
        }
    }
}
