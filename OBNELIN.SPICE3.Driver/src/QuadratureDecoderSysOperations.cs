/*
 * Gives access to the position counters of a fixed set of two encoders through two named system
 * files: one is written to reset an encoder and the other is read for its position, each addressed
 * by the encoder index. Init must run first, because it creates both file handles that every other
 * method uses. ResetToDefaults resets each encoder in turn. Reset and read both validate the index
 * before touching a file.
 */
using System;
using System.IO;
using System.Text;

using OBNELIN.SPICE3.Driver;

namespace OBNELIN.SPICE3.Driver
{
    public sealed class QuadratureDecoderSysOperations : SysOperations, IDisposable
    {
        #region Fields

        public const int NumberOfEncoders = 2;
        /// <summary>
        /// Same value as NumberOfEncoders, so both names stay at 2.
        /// </summary>
        public const int EncoderCount = NumberOfEncoders;

        private SysFile _sysResetEncoder;
        private SysFile _sysEncoderPosition;

        #endregion // Fields

        #region Initialization


        public override void Init( string sysFilePath )
        {
            _sysResetEncoder = new SysFile( sysFilePath, "reset_encoder", FileAccess.Write, 2048 );
            _sysEncoderPosition = new SysFile( sysFilePath, "encoder_position", FileAccess.Read, 2048 );
        }

        public override void ResetToDefaults()
        {
            // Resets encoders 0 and 1; before Init this throws, since the handles are still null.
            for ( int n = 0; n < NumberOfEncoders; n++)
                ResetEncoder( n );
        }
        #endregion // Initialization

        #region Quadrature Decoder methods
        public void ResetEncoder( int encoderID )
        {
            CheckEncoderIndex( encoderID, "Error resetting encoder" );

            // The value 1 is written at the encoder's index.
            _sysResetEncoder.Write( encoderID, 1 );
        }

        public int ReadEncoderPosition( int encoderID )
        {
            CheckEncoderIndex( encoderID, "Error reading encoder's position" );
            return _sysEncoderPosition.ReadDecimal( encoderID );
        }


        public static void CheckEncoderIndex( int encoderID, string message )
        {
            if ( encoderID < 0 || encoderID >= NumberOfEncoders )
            {
                StringBuilder sb = new StringBuilder( message );
                sb.AppendLine();
                // With two encoders the message reads "between 0 and 1".
                sb.AppendFormat( "The encoder index must range between 0 and {0}", NumberOfEncoders - 1 );
                throw new ArgumentOutOfRangeException( "encoderID", encoderID, sb.ToString() );
            }
        }

        # endregion // Quadrature Decoder methods

        public void Dispose() { ; }

        #region Singleton

        public static QuadratureDecoderSysOperations Instance { get; } = new QuadratureDecoderSysOperations();

        #endregion  // Singleton

    }
}
