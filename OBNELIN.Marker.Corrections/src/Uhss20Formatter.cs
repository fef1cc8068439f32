/*
 * Handles UHSS20 corrections. The text import has the same structure as the UHSS16 one, while
 * binary Load and DoSave go through CorrectionFile, whose header supplies the optical parameters
 * and grid size. Each binary table stores one 64-bit word for every magnification, z layer, row
 * and column, packing three 21-bit fields offset by 524288. Table 0 carries X, Y and a third axis,
 * and a second table carries further axes. Which in-memory axis each field maps to depends on
 * HasMagnificationAxis and HasSensorAxis.
 */
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.Utils;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace OBNELIN.Marker.Corrections
{
    class Uhss20Formatter : CorrectionFormatter
    {
        protected const int Axes = 3;
        private const int _itemsPerAxis = 65;


        public Uhss20Formatter( FieldCorrection fc ) : base( fc )
        {
            SupportedTypes = new[] { CorrectionType.UHSS20 };
        }

        public override void Import( string filename )
        {
            // Same text handling as the UHSS16 import: a fresh 65 x 65 x 3 grid, with data lines
            // counted after the first "start" marker.
            _Correction.Create( _itemsPerAxis , _itemsPerAxis , 1 , 1 , Axes );

            CultureInfo enUS = CultureInfo.CreateSpecificCulture( "en-US" );

            TxzParser parser = new TxzUhssParser( _Correction );
            using ( StreamReader sr = new StreamReader( filename ) )
            {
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
                    double[] fields = Regex.Split( line , "[ \t]+" ).Where( x => double.TryParse( x , NumberStyles.Float , enUS , out dummy ) ).Select( _ => dummy ).ToArray();

                    if ( fields.Length < 6 )
                    {
                        continue;
                    }

                    if ( row == 0 )
                        parser.FirstItems = fields;

                    // Fields 1 and 3 are the X and Y angles; the positions are fields 0 and 2.
                    double[] values = parser.Convert( new Txz( fields[ 0 ] , fields[ 2 ] , fields[ 1 ] , fields[ 3 ] , double.NaN , double.NaN , double.NaN , double.NaN , double.NaN ) );

                    for ( int i = 0 ; i < Axes ; i++ )
                        _Correction[ i , r , c ] = values[ i ];
                    row++;
                    if ( ++c >= _Correction.Columns )
                    {
                        c = 0;
                        if ( ++r >= _Correction.Rows )
                            break;
                    }
                }
                // Exactly 4225 counted lines are required; otherwise FormatException is thrown.
                if ( row != _Correction.Rows * _Correction.Columns )
                {
                    string message = string.Format( "Format error in file '{0}'. Expected {1}x{2}={3} lines, but could read only {4} lines" , filename , _Correction.Rows , _Correction.Columns , _Correction.Rows * _Correction.Columns , row );
                    throw new FormatException( message );
                }
            }
        }

        public override void Load( string filename )
        {
            try
            {
                // The file's header and table count drive all the reading below; the correction is
                // sized from the header, not from fixed constants.
                using ( CorrectionFile cf = CorrectionFile.OpenRead( filename ) )
                {
                    OpticalParameters param = cf.Header;
                    // Rows come from YLayers and columns from XLayers.
                    int layers = param.YLayers.ToLayerCount();
                    int cols = param.XLayers.ToLayerCount();
                    int zLayers;
                    // If ToLayerCount rejects ZLayers with ArgumentException, a single z layer is
                    // assumed, and the header value is set to (LAYERS)(-1) before Create sees it.
                    try
                    {
                        zLayers = param.ZLayers.ToLayerCount();
                    }
                    catch ( ArgumentException )
                    {
                        zLayers = 1;
                        param.ZLayers = unchecked( (LAYERS)( -1 ) );
                    }

                    _Correction.Create( param );
                    for ( int table = 0 ; table < cf.TableCount ; table++ )
                    {
                        using ( BinaryReader br = cf.CorrectionTable( table ) )
                        {

                            byte[] packed = new byte[ 8 ];
                            // Table 0 fills X (axis 0) and Y (axis 1). In table 1 the first field
                            // goes to axis 3 only when a magnification axis exists, and the second
                            // field is never used.
                            bool xavailable = table == 0 || _Correction.HasMagnificationAxis;
                            bool yavailable = table == 0;
                            // The third field goes to axis 2 for table 0. For table 1 it goes to
                            // axis 3, or to axis 4 when a magnification axis takes axis 3.
                            int raxis_table0 = 2;
                            int raxis_table1 = 3;
                            if ( _Correction.HasMagnificationAxis )
                                raxis_table1++;
                            if ( table == 1 )
                                raxis_table0 = raxis_table1;

                            // The third field is stored only if its target axis exists. For
                            // example, with Axes = 4 and no magnification axis, table 1 writes its
                            // third field into axis 3.
                            bool raxisavailable = ( _Correction.Axes >= 3 && table == 0 ) ||
                                                  ( raxis_table0 < _Correction.Axes && table == 1 );

                            // Entries are ordered by magnification, z, row and column, with the
                            // column varying fastest; DoSave writes them in the same order.
                            for ( int mag = 0 ; mag < _Correction.Magnifications ; mag++ )
                                for ( int z = 0 ; z < zLayers ; z++ )
                                    for ( int y = 0 ; y < layers ; y++ )
                                        for ( int x = 0 ; x < cols ; x++ )
                                        {
                                            int bytesRead = br.Read( packed , 0 , packed.Length );
                                            if ( bytesRead != packed.Length )
                                                throw new IOException( "Not enough data in the correction file" );
                                            // Bits 0-20 hold X, bits 21-41 Y and bits 42-62 the
                                            // third axis. Each field minus 524288 gives the signed
                                            // value, so a field of 524288 means 0 and a field of 0
                                            // means -524288.
                                            ulong v = BitConverter.ToUInt64( packed , 0 );
                                            double xv = ( ( (int)( v & 0x1FFFFF ) ) - 524288 );
                                            double yv = ( ( (int)( ( v >> 21 ) & 0x1FFFFF ) ) - 524288 );
                                            double rv = ( ( (int)( ( v >> 42 ) & 0x1FFFFF ) ) - 524288 );
                                            if ( xavailable )
                                                _Correction[ 3 * table , mag , z , y , x ] = xv;
                                            if ( yavailable )
                                                _Correction[ 1 + 3 * table , mag , z , y , x ] = yv;
                                            if ( raxisavailable )
                                                _Correction[ raxis_table0 , mag , z , y , x ] = rv;
                                        }
                        }
                    }
                }
                // Layer and magnification selection is reset to the first entry after a successful
                // read.
                _Correction.ActiveLayer = 0;
                _Correction.ActiveMagnification = 0;
            }
            catch ( Exception e )
            {
                throw new IOException( string.Format( "Error reading correction file: {0}\nThe following error occurred:\n" , filename ) , e );
            }
            // This call runs outside the try, so its exceptions reach the caller unwrapped.
            _Correction.ConvertIdenticalL2();
        }

        protected override void DoSave( string filename )
        {
            int xlayers = _Correction.Columns;
            int ylayers = _Correction.Rows;
            int zlayers = _Correction.Layers;

            // The header fields below are adjusted on this parameter object before it is passed to
            // CorrectionFile.Create.
            OpticalParameters param = _Correction.OpticalParam;
            var fs = param.FieldSize;
            // The field size only grows: X and Y each take the larger of the header value and the
            // correction's own size, and Z is kept.
            var newFs = new Point3D(
                Math.Max( fs.X , _Correction.FieldSizeX ) ,
                Math.Max( fs.Y , _Correction.FieldSizeY ) ,
                fs.Z
            );
            param.FieldSize = newFs;
            param.XLayers = xlayers.ToLayer();
            param.YLayers = ylayers.ToLayer();
            // A single z layer is recorded in the header as (LAYERS)0.
            param.ZLayers = zlayers > 1 ? zlayers.ToLayer() : (LAYERS)0;
            try
            {
                List<Stream> streamList = new List<Stream>();

                // One table per three axes, rounded up: 3 axes give one table, and 4 to 6 axes
                // give two.
                for ( int table = 0 ; table < Math.Ceiling( (double)_Correction.Axes / 3 ) ; table++ )
                {
                    bool xavailable = table == 0 || _Correction.HasMagnificationAxis;
                    bool yavailable = table == 0;
                    // The third field of table 0 is axis 2 when there are at least three axes. In
                    // table 1 it is the sensor axis if there is one, and otherwise 0.
                    bool raxisavailable = ( table == 0 && _Correction.Axes >= 3 );
                    bool raxisavailableSensor = ( table == 1 && _Correction.HasSensorAxis );

                    var stream = new MemoryStream();
                    // leaveOpen keeps the MemoryStream usable after the writer is disposed, so the
                    // finished table can be collected below.
                    using ( BinaryWriter bw = new BinaryWriter( stream , System.Text.Encoding.UTF8, true) )
                    {
                        // At least two z layers are written: with one layer, Math.Min clamps z so
                        // that layer 0 is written twice.
                        for ( int mag=0;mag<_Correction.Magnifications;mag++ )
                            for ( int z = 0 ; z < ( Math.Max( zlayers , 2 ) ) ; z++ )
                                for ( int y = 0 ; y < ylayers ; y++ )
                                    for ( int x = 0 ; x < xlayers ; x++ )
                                    {
                                        ulong axisVal0 = 0, axisVal1 = 0, axisVal2 = 0;
                                        if ( xavailable )
                                            axisVal0 = Convert.ToUInt64( _Correction[ 3 * table , mag , Math.Min( zlayers - 1 , z ) , y , x ] + 524288 );
                                        if ( yavailable )
                                            axisVal1 = Convert.ToUInt64( _Correction[ 1 + 3 * table , mag , Math.Min( zlayers - 1 , z ) , y , x ] + 524288 );
                                        if ( raxisavailable )
                                            axisVal2 = Convert.ToUInt64( _Correction[ 2 , mag , Math.Min( zlayers - 1 , z ) , y , x ] + 524288 );
                                        // In table 1 the third field comes from the axis at index
                                        // AxisSensor.
                                        if ( raxisavailableSensor )
                                            axisVal2 = Convert.ToUInt64( _Correction[ _Correction.AxisSensor , mag , Math.Min( zlayers - 1 , z ) , y , x ] + 524288 );

                                        // After shifting, the accepted range is 0 to 1048576
                                        // (2^20), i.e. values from -524288 to +524288; anything
                                        // larger aborts the save with ArithmeticException.
                                        if ( ( axisVal0 > ( 1 << 20 ) ) || ( axisVal1 > ( 1 << 20 ) ) || ( axisVal2 > ( 1 << 20 ) ) )
                                            throw new ArithmeticException();
                                        // Packs the fields into bits 0-20, 21-41 and 42-62,
                                        // exactly as Load unpacks them; BinaryWriter stores the
                                        // word little-endian.
                                        ulong v = ( axisVal2 << 42 ) | ( axisVal1 << 21 ) | ( axisVal0 );
                                        bw.Write( v );
                                    }
                    }
                    // Each table stream is rewound to its start before it is handed over.
                    stream.Position = 0;
                    streamList.Add( stream );
                }
                // The header and table streams are passed to CorrectionFile.Create; the empty
                // using disposes the returned object at once.
                using ( CorrectionFile ndf = CorrectionFile.Create( filename , param , streamList ) ) { };
            }
            catch ( Exception e )
            {
                // Conversion, range and I/O errors all surface as an IOException naming the file,
                // with the cause as the inner exception.
                throw new IOException( string.Format( "Error writing correction file: {0}\nThe following error occurred:\n" , filename ) , e );
            }
        }




    }
}
