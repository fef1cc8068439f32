/*
 * Reads and writes the binary UCF layout: a 4-byte header followed by three blocks of 65 x 65
 * little-endian 16-bit words, one block per axis. Each word holds the correction value shifted by
 * 524288 and divided by 16. The X axis is stored with its sign inverted, and columns run from last
 * to first. Load and DoSave apply exactly inverse transforms, and text import is not offered.
 */
using OBNELIN.SPICE3.Utils;
using System;
using System.IO;

namespace OBNELIN.Marker.Corrections
{
    class UcfFormatter : CorrectionFormatter
    {
        /// <summary>
        /// Fixed file layout: three axis blocks of 65 x 65 entries after a 4-byte header.
        /// </summary>
        private readonly int _axes = 3;
        private readonly int _itemsPerAxis = 65;
        private readonly int _headerLength = 4;


        public UcfFormatter( FieldCorrection fc ) : base( fc )
        {
            SupportedTypes = new[] { CorrectionType.Ucf };
        }

        public override void Import( string filename )
        {
            throw new NotSupportedException( "Importing is not supported for the UCF file format." );
        }

        public override void Load( string filename )
        {
            // The grid is rebuilt as 65 x 65 with three axes before reading, discarding any
            // earlier contents.
            _Correction.Create( _itemsPerAxis , _itemsPerAxis , 1 , 1 , 3 );

            using ( BinaryReader br = new BinaryReader( File.OpenRead( filename ) ) )
            {
                byte[] bytes = new byte[ _headerLength ];
                // The header bytes are read only to reach the first block; their content is not
                // checked.
                int bytesRead = br.Read( bytes , 0 , bytes.Length );

                try
                {
                    for ( int axis = 0 ; axis < _axes ; axis++ )
                    {
                        // X values are stored negated, so the sign is flipped back on read.
                        int sign = axis == 0 ? -1 : +1;

                        bytes = new byte[ _Correction.Columns * _Correction.Rows * 2 ];
                        bytesRead = br.Read( bytes , 0 , bytes.Length );
                        if ( bytesRead != bytes.Length )
                            throw new IOException( "Not enough data in the correction file" );
                        int offset = 0;
                        for ( int row = 0 ; row < _Correction.Rows ; row++ )//die Ws, mit den niedrigsten Indices am Ende (korrekt gespiegelt!)
                            for ( int col = _Correction.Columns ; --col >= 0 ; )//die PHIs, mit den niedrigsten Indices am Ende
                            {
                                // Decoding examples: a stored word of 32768 gives 32768 * 16 -
                                // 524288 = 0, 0 gives -524288 and 65535 gives +524272. For axis 0
                                // the result is then negated.
                                _Correction[ axis , row , col ] = sign * ( ( BitConverter.ToUInt16( bytes , offset ) * 16 ) - 524288 );
                                offset += 2;
                            }
                    }
                }
                catch ( Exception e )
                {
                    throw new IOException( "Error reading correction file: " + filename + "\nThe following error occurred:\n" , e );
                }
            }
        }

        protected override void DoSave( string filename )
        {
            // Only an exact 65 x 65 grid can be written; any other size fails before the file is
            // created.
            if ( _Correction.Rows != _itemsPerAxis || _Correction.Columns != _itemsPerAxis )
                throw new InvalidOperationException( "Error writing correction file: " + filename + "\nThe UCF file format requires " + _itemsPerAxis + " rows " + "and " + _itemsPerAxis + " columns." );

            using ( BinaryWriter br = new BinaryWriter( File.Open( filename , FileMode.Create ) ) )
            {

                try
                {
                    // The header's first byte is the header length itself, followed by three zero
                    // bytes.
                    byte[] bytes = new byte[] { (byte)_headerLength , 0 , 0 , 0 };
                    br.Write( bytes , 0 , bytes.Length );
                    // One buffer is reused for all three blocks; each pass either overwrites it
                    // completely or zeroes it.
                    bytes = new byte[ _Correction.Columns * _Correction.Rows * 2 ];
                    for ( int axis = 0 ; axis < _axes ; axis++ )
                    {
                        // A correction with fewer than three axes still produces three blocks; the
                        // missing ones are all zero bytes.
                        if ( axis < _Correction.Axes )
                        {
                            int sign = axis == 0 ? -1 : +1;

                            int offset = 0;
                            for ( int row = 0 ; row < _Correction.Rows ; row++ )//die Ws, mit den niedrigsten Indices am Ende (korrekt gespiegelt!)
                            {
                                int col = _Correction.Columns;
                                while ( --col >= 0 )//die PHIs, mit den niedrigsten Indices am Ende
                                {
                                    // Inverse of the load formula, e.g. a value of 0 gives 32768.
                                    // Convert.ToUInt16 rounds to the nearest integer and throws
                                    // for results outside 0 to 65535, and the catch turns that
                                    // into an IOException.
                                    ushort b = Convert.ToUInt16( ( ( sign * _Correction[ axis , row , col ] ) + 524288 ) / 16 );
                                    Array.Copy( BitConverter.GetBytes( b ) , 0 , bytes , offset , 2 );
                                    offset += 2;
                                }
                            }
                        }
                        else
                        {
                            for ( int index = 0 ; index < bytes.Length ; index++ )
                            {
                                bytes[ index ] = 0;
                            }
                        }
                        br.Write( bytes , 0 , bytes.Length );
                    }
                }
                catch ( Exception e )
                {
                    throw new IOException( "Error writing correction file: " + filename + "\nThe following error occurred:\n" , e );
                }
            }
        }
    }
}
