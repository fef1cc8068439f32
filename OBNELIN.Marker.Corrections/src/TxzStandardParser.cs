/*
 * Maps a point's angles and optional lens positions onto a 20-bit scale centred on zero. X and Y
 * go into result slots 0 and 1, and the two lenses and the camera into slots 2 to 4. A slot whose
 * input is NaN is left as it was.
 */
using OBNELIN.SPICE3.Utils;
using System;
using System.Linq;

namespace OBNELIN.Marker.Corrections
{
    class TxzStandardParser : TxzParser
    {
        /// <summary>
        /// This is 2^20; half of it, 524288, is the size of a full-scale output.
        /// </summary>
        const int _maxBitValue = 1048576;

        public TxzStandardParser( FieldCorrection fc ) : base( fc )
        {
        }

        public override double[] Convert( Txz txz , double[]? maxLensPosition = null , double positionOffset = 0.0 )
        {
            double angleX = -txz.AngleX; 
            // The angle is negated and then scaled. An angle of -MaxAngleX gives +524288 and
            // +MaxAngleX gives -524288; AngleX = MaxAngleX/4 gives -131072.
            double valueX = ( 0.5 * angleX / _correction.MaxAngleX ) * _maxBitValue;
            _Results[ 0 ] = valueX;

            double angleY = -txz.AngleY;
            double valueY = ( 0.5 * angleY / _correction.MaxAngleY ) * _maxBitValue;
            _Results[ 1 ] = valueY;

            if ( !double.IsNaN( txz.LensZ1 ) )
            {
                double lensZ = txz.LensZ1 * 1000;
                // The lens value is multiplied by 1000 and, together with positionOffset,
                // subtracted from the maximum lens position. maxLensPosition must be non-null
                // whenever any lens value is set, or this line throws.
                lensZ = maxLensPosition![ 0 ] - ( lensZ + positionOffset );
                // Normalised by MaxLensTravel, then shifted by 524288: a distance of 0 maps to
                // -524288, half the travel to 0 and the full travel to +524288.
                double valueZ1 = ( ( lensZ / _correction.MaxLensTravel ) * _maxBitValue ) - ( _maxBitValue / 2);
                _Results[ 2 ] = valueZ1;
            }
            if ( !double.IsNaN( txz.LensZ2 ) )
            {
                double lensZ = txz.LensZ2 * 1000;
                lensZ = maxLensPosition![ 1 ] - ( lensZ + positionOffset );
                double valueZ2 = ( ( lensZ / _correction.MaxLensTravel ) * _maxBitValue ) - ( _maxBitValue / 2 );
                _Results[ 3 ] = valueZ2;
            }
            if ( !double.IsNaN( txz.LensCamera ) )
            {
                double lensZ = txz.LensCamera * 1000;
                // The camera always uses the last entry of maxLensPosition, whatever its length.
                lensZ = maxLensPosition!.Last() - ( lensZ + positionOffset );
                double valueZ2 = ( ( lensZ / _correction.MaxLensTravel ) * _maxBitValue ) - ( _maxBitValue / 2 );
                _Results[ 4 ] = valueZ2;
            }

            return _Results;
        }
    }
}
