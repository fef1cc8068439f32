/*
 * Handles UHSS16 corrections on a fixed 65 x 65 grid with three axes. They can be imported from a
 * text point list, or loaded and saved as a raw binary table. Import turns each text line into a
 * Txz and lets TxzUhssParser scale its angles. Load and DoSave convert between in-memory values
 * and 16-bit words, one grid row at a time. Each binary row is one record of 65 triples (axis 2,
 * X, Y). The stored Y word excludes a per-row offset z, which Load adds and DoSave subtracts.
 */
using OBNELIN.SPICE3.Utils;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace OBNELIN.Marker.Corrections
{
    class Uhss16Formatter : CorrectionFormatter
    {
        protected const int Axes = 3;
        private const int _itemsPerAxis = 65;


        public Uhss16Formatter( FieldCorrection fc ) : base( fc )
        {
            SupportedTypes = new[] { CorrectionType.UHSS16 };
        }


        // UHSS16 expresses each axis in different units depending if its an depth, angle or position axis
        protected override double LsbPerMicron( int axis )
        {
            // Axes 0 and 1 are angle axes, scaled by four times the correction's CalFactor. Every
            // other axis is a position axis at one unit per micron.
            switch ( axis )
            {
                case 0:
                case 1:
                    return 4.0 * _Correction.CalFactor; // angles: 4x MRAD resolution
                default:
                    return 1.0; // position: 1x µm resolution
            }
        }

        public override void Import( string filename )
        {
            // Creates a fresh 65 x 65 x 3 grid, so any correction held before is replaced.
            _Correction.Create( _itemsPerAxis , _itemsPerAxis , 1 , 1 , Axes );

            CultureInfo enUS = CultureInfo.CreateSpecificCulture( "en-US" );

            TxzParser parser = new TxzUhssParser( _Correction );

            using ( StreamReader sr = new StreamReader( filename ) )
            {
                // row starts at -1, so everything before the first line beginning with "start" (in
                // any case) is skipped; after that, row counts data lines. r and c address the
                // grid cell in row-major order.
                int row = -1;
                int r = 0, c = 0;
                while ( sr.ReadLine() is { } line )
                {
                    if ( line.ToLower().StartsWith( "start" ) )
                    {
                        row++;
                        continue;
                    }

                    if ( row < 0 )
                    {
                        continue;
                    }

                    double dummy = double.NaN;
                    // Keeps only the tokens that parse as en-US numbers. dummy carries each parsed
                    // value from Where to Select, which works because LINQ runs both stages one
                    // element at a time; e.g. "1.0 abc 2.5" gives [1.0, 2.5].
                    double[] fields = Regex.Split( line , "[ \t]+" ).Where( x => double.TryParse( x , NumberStyles.Float , enUS , out dummy ) ).Select( _ => dummy ).ToArray();

                    // Lines with fewer than six numbers, such as headings or blank lines, are
                    // skipped without advancing the grid.
                    if ( fields.Length < 6 )
                    {
                        continue;
                    }

                    // The first data line after the first "start" marker is handed to the parser
                    // as FirstItems.
                    if ( row == 0 )
                        parser.FirstItems = fields;

                    // The file's field order is X position, X angle, Y position, Y angle, so
                    // fields 1 and 3 become the angles passed to the parser.
                    double[] values = parser.Convert( new Txz( fields[ 0 ] , fields[ 2 ] , fields[ 1 ] , fields[ 3 ] , double.NaN , double.NaN , double.NaN , double.NaN , double.NaN ) );

                    for ( int i = 0 ; i < Axes ; i++ )
                        _Correction[ i , r , c ] = values[ i ];

                    // Each accepted line fills one cell. After 65 columns the row index advances,
                    // and reading stops once all 65 rows are filled.
                    row++;
                    if ( ++c >= _Correction.Columns )
                    {
                        c = 0;
                        if ( ++r >= _Correction.Rows )
                            break;
                    }
                }
                // With a single "start" line, a complete file ends with row = 65 * 65 = 4225.
                // Fewer data lines, or additional "start" lines, which also increment row, make
                // the count differ and raise FormatException.
                if ( row != _Correction.Rows * _Correction.Columns )
                {
                    string message = $"Format error in file '{filename}'. Expected {_Correction.Rows}x{_Correction.Columns}={_Correction.Rows * _Correction.Columns} lines, but could read only {row} lines";
                    throw new FormatException( message );
                }
            }
        }

        public override void Load( string filename )
        {
            _Correction.Create( _itemsPerAxis , _itemsPerAxis , 1 , 1 , Axes );

            using ( BinaryReader br = new BinaryReader( File.OpenRead( filename ) ) )
            {
                try
                {
                    // x-scanfield points  at distance z_max [µm], aligned in scan direction, the width is axes * 2 bytes 
                    byte[] bytes = new byte[ Axes * _Correction.Columns * 2 ];


                    // zStep = 1048576 / 64 = 16384, so z is -524288 for row 0, 0 for row 32 and
                    // +524288 for row 64.
                    int zStep = (int) ( 1048576.0 / ( _Correction.Rows - 1 ) );
                    for ( int row = 0 ; row < _Correction.Rows ; row++ )
                    {
                        int offset;
                        int z = row * zStep - 524288;
                        // Each row record is 65 * 3 * 2 = 390 bytes; a short read means the file
                        // ends too early.
                        int bytesRead = br.Read( bytes , 0 , bytes.Length );
                        if ( bytesRead != bytes.Length )
                            throw new IOException( "Not enough data in the correction file" );
                        offset = 0;
                        for ( int col = 0 ; col < _Correction.Columns ; col++ )//x-scanfield points  at distance z_max [µm], aligned in scan direction
                        {
                            // Axis 2 is read as an unsigned word, X and Y as signed words. Each
                            // word is effectively multiplied by 4 (divided by 4, then multiplied
                            // by 16), e.g. 1000 becomes 4000.
                            _Correction[ 2 , row , col ] = ( ( BitConverter.ToUInt16( bytes , offset ) ) / ( double) 4 ) * (double) 16;
                            offset += 2;
                            _Correction[ 0 , row , col ] = ( BitConverter.ToInt16( bytes , offset ) / ( double) 4 ) * (double) 16;//x-value [0.25mrad]
                            offset += 2;
                            // Y also gets the row's z, so a stored Y of 0 in row 0 becomes
                            // -524288.
                            _Correction[ 1 , row , col ] = ( BitConverter.ToInt16( bytes , offset ) / (double) 4 ) * (double ) 16 + z;//y-value [0.25mrad]
                            offset += 2;//y-values have a global offset which is corrected here (Since µs 2.31)
                        }
                    }

                }
                catch ( Exception e )
                {
                    throw new IOException( string.Format( "Error reading correction file: {0}\nThe following error occurred:\n" , filename ) , e );
                }
            }
        }

        protected override void DoSave( string filename )
        {
            // The grid dimensions are checked against 65, 65 and 1 before the file is opened.
            VerifyGridDimensions( _itemsPerAxis , _itemsPerAxis , 1 );

            // Same row offset as Load, so a load followed by a save writes back the same Y words.
            int zStep = (int )( 1048576.0 / ( _Correction.Rows - 1 ) );
            using ( BinaryWriter bw = new BinaryWriter( File.Open( filename , FileMode.Create ) ) )
            {
                try
                {
                    byte[] bytes = new byte[ Axes * _Correction.Columns * 2 ];

                    for ( int row = 0 ; row < _Correction.Rows ; row++ )
                    {
                        int z = row * zStep - 524288;
                        int offset = 0;
                        for ( int col = 0 ; col < _Correction.Columns ; col++ )//x-scanfield points at distance z_max [µm], aligned in scan direction
                        {
                            // Inverse of Load: values are divided by 4 and rounded by Convert. A
                            // result outside the 16-bit range throws OverflowException, which the
                            // catch reports as an IOException.
                            Array.Copy( BitConverter.GetBytes( Convert.ToUInt16( (_Correction[ 2 , row , col ] / 16.0) * 4.0 ) ) , 0 , bytes , offset , 2 );
                            offset += 2;
                            Array.Copy( BitConverter.GetBytes( Convert.ToInt16( ( _Correction[ 0 , row , col ] / 16.0) * 4.0 ) ) , 0 , bytes , offset , 2 );
                            offset += 2;
                            // The row's z is subtracted before scaling, e.g. an in-memory Y of
                            // -524288 in row 0 is stored as 0.
                            Array.Copy( BitConverter.GetBytes( Convert.ToInt16( ( (_Correction[ 1 , row , col ] -z) / 16.0 ) * 4.0 ) ) , 0 , bytes , offset , 2 );
                            offset += 2;//y-values have a global offset which is corrected here (Since µs 2.31)
                        }

                        // One 390-byte record is written per grid row, in row order.
                        bw.Write( bytes , 0 , bytes.Length );
                    }
                }
                catch ( Exception e )
                {
                    throw new IOException( string.Format( "Error writing correction file: {0}\nThe following error occurred:\n" , filename ) , e );
                }
            }
        }



    }
}
