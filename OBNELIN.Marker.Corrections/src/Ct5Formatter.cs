using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Shared;

using DoubleType = System.Double;
using ValueType = System.Int32;

using GlmSharp;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Optimization;
using slf4net;


namespace OBNELIN.Marker.Corrections
{
    #region Ct5Formatter

    /// <summary>
    /// Ct5 File Format
    /// ---------------
    /// Lengths are given in bytes.
    ///
    /// [64 Bytes: Header]
    /// [264196-byte table 'x'           ( 4 Bytes;  257x257) ]
    /// [264196-byte table 'y'           ( 4 Bytes;  257x257) ]
    /// [264196-byte table 'x^-1'        ( 4 Bytes;  257x257) ]
    /// [264196-byte table 'y^-1'        ( 4 Bytes;  257x257) ]
    /// [264196-byte table 'l0'          ( 4 Bytes;  257x257) ]
    /// [264196-byte table 'cos'         ( 4 Bytes;  257x257) ]
    /// [  4-byte XOR checksum of the file header and all tables that follow]
    ///
    ///
    /// Header format (offset indicates the byte index, where the symbol starts):
    /// 0   (1 bit : 3D field)
    ///     (1 bit : l0 and cos tables are included)
    /// 4   (32 bits: Kxy * 1e3)
    /// 8   (32 bits: parameterA / 50, focal length or Y2Z0 according to the lens flag at offset 36)
    /// 12  (32 bits: stretchX * 2^35 / Kxy)
    /// 16  (32 bits: stretchY * 2^35 / Kxy)
    /// 20  (32 bits: A * 16, where taken as signed integer)
    /// 24  (32 bits: B * 65536, where taken as signed integer)
    /// 28  (32 bits: C * 2^27, where taken as signed integer)
    /// 32  (32 bits: upperBound = 9999)
    /// 36  (32 bits: 10 * FLAG_LENS + Correction Type)
    /// 40  (32 bits: 1000 * 50000 + (100 * Major version + Minor Version of this program) % 1000)
    /// 44  (32 bits: FLAG_XY^-1 + 2 * FLAG_cylinder_corr)
    /// 48  (32 bits: 960 * maximum angle)
    /// 52  (32 bits: additional info: 100 (else), 101 (AS), 102 (ASV), 103 (AS-F), 104 (LT), 105 (LTM))
    /// 56  (32 bits: truncate offset, always 0)
    /// 60  (32 bits: 2 * FLAG_red_tbls)
    /// </summary>
    internal class Ct5Formatter : CorrectionFormatter
    {
        private const int _itemsPerAxis = 257;
        private const int _headerSize = 64;
        private const int _tableSize = _itemsPerAxis * _itemsPerAxis * sizeof(ValueType);
        private const int _checksumSize = 4;

        private Ct5Parameters _ct5Parameters;
        private uint? _ct5Checksum;
        private int _invCosEntriesOutOfRange;
        private readonly Ct5Tables _ct5Tables = new Ct5Tables();
        private Ct5Logger _logger = new Ct5Logger();

        private bool ComputeXYWithOnlyMiddleLayer = true;

        /// <summary>
        /// Create a new Ct5Formatter for the given field correction.
        /// </summary>
        /// <param name="fc"></param>
        public Ct5Formatter(FieldCorrection fc) : base(fc)
        {
            SupportedTypes = new[] {CorrectionType.Ct5};
        }

        #region Coordinate conversions

        /// <summary>
        /// Convert (row, column) of a scanlab field into (row, column) of a Obnelin field.
        /// </summary>
        private void ToObnelin(out int rlRow, out int rlColumn, int slRow, int slColumn)
        {
            // Rotated 90°, mirrored over horizontal axis:
            rlRow = slColumn;
            // The tables have 257 entries per axis (indices 0..256), so the mirror is 256 - row.
            // For example, scanlab (row 0, column 0) becomes Obnelin (row 0, column 256).
            rlColumn = 256 - slRow;
        }

        /// <summary>
        /// Convert a position (x,y) on a scanlab system to the position on a Obnelin system.
        /// </summary>
        private dvec2 ToObnelinPosition(dvec2 slPosition)
        {
            // (x, y) -> (-y, x) is a +90° rotation, and ToScanlabPosition applies its exact
            // inverse. The two functions must stay paired or load and save will disagree.
            return new dvec2(-slPosition.y, slPosition.x);
        }

        /// <summary>
        /// Convert a position (x,y) from obnelin system to the position on a Scanlab system
        /// </summary>
        private dvec2 ToScanlabPosition(dvec2 rlPosition)
        {
            return new dvec2(rlPosition.y, -rlPosition.x);
        }

        /// <summary>
        /// Convert a scanlab field command to the corresponding obnelin command.
        /// </summary>
        private dvec2 ToObnelinCommand(dvec2 slCommand)
        {
            // Same change of coordinate system as for positions:
            return ToObnelinPosition(slCommand);
        }

        /// <summary>
        /// Convert a obnelin field command to the corresponding scanlab command.
        /// </summary>
        private dvec2 ToScanlabCommand(dvec2 rlCommand)
        {
            // Same change of coordinate system as for positions:
            return ToScanlabPosition(rlCommand);
        }

        #endregion

        /// <summary>
        /// Calculate the X and Y commands (and the Z command for 3 axes) for the given scanlab position
        /// (unit: mm) by interpolating the tables. The results are written to the given array.
        /// </summary>
        private void CalculateSlAxesAt(double[] slAxes, double slPositionX, double slPositionY, double slPositionZ)
        {
            // Faster version of Bilinear Interpolation

            if (slAxes == null || slAxes.Length < 2 || slAxes.Length > 3)
                throw new InvalidOperationException("Expected an array of dimension 2 or 3.");

            double wX = slPositionX * _ct5Parameters.Kxy;
            double wY = slPositionY * _ct5Parameters.Kxy;

            // Dividing by (1 - stretch * z) widens the position before lookup, so a plane at
            // positive z with positive stretch reads the tables further out. This is the inverse
            // of the (1 - z * stretch) scaling applied when saving.
            double wXX = wX / (1 - (_ct5Parameters.StretchX * slPositionZ));
            double wXY = wY / (1 - (_ct5Parameters.StretchY * slPositionZ));

            // Maps a scaled position in counts onto the 0..256 table index. With Kxy = 10485.76
            // counts/mm (a 100 mm field), x = 0 gives index 128 and x = +50 mm gives 524288 / 2^20
            // + 0.5 = 1.0, which times 256 is the last index 256.
            double indexX = (wXX) / (Math.Pow(2, 20)) + 0.5;

            indexX = indexX * 256;


            if (indexX < 0 || indexX > 256)
            {
                // The index is clamped to the table edge, so positions outside the field reuse the
                // border entries instead of indexing past the 257-entry arrays.
                indexX = Math.Max(0, Math.Min(indexX, 256));

                if (IsInField(new dvec3(slPositionX, slPositionY, slPositionZ)))
                    _logger.Warn($@"Sl Position ({slPositionX}, {slPositionY}, {slPositionZ}) is out of field.");
            }


            double indexY = (wXY) / (Math.Pow(2, 20)) + 0.5;
            indexY = indexY * 256;
            if (indexY < 0 || indexY > 256)
            {
                indexY = Math.Max(0, Math.Min(indexY, 256));
                if (IsInField(new dvec3(slPositionX, slPositionY, slPositionZ)))
                    _logger.Warn($@"Sl Position ({slPositionX}, {slPositionY}, {slPositionZ}) is out of field.");
            }


            // The integer part selects the cell and the fraction is the weight inside it. At index
            // 256 the fraction is zero and column1 is clamped to 256, so no out-of-range neighbour
            // is read.
            double fractionX = indexX - (int)indexX;
            double fractionY = indexY - (int)indexY;
            var column0 = (int)indexX;
            var column1 = Math.Min(column0 + 1, 256);
            var row0 = (int)indexY;
            var row1 = Math.Min(row0 + 1, 256);

            slAxes[0] = GetBilinearInterpolatedValue(_ct5Tables.TableX);
            slAxes[1] = GetBilinearInterpolatedValue(_ct5Tables.TableY);

            if (slAxes.Length == 3)
            {
                // The 'l0' entry is in counts and is divided by Kxy back to mm before the focus
                // term is formed.
                double wCorrL0 = GetBilinearInterpolatedValue(_ct5Tables.TableL0) / _ct5Parameters.Kxy;
                // The 'cos' table holds (invCos - 1) scaled by 1048575, so a stored 0 means invCos
                // = 1 and 1048575 means 2. ConvertInvCosToCountResolution applies the inverse
                // mapping.
                double invCos = 1.0 + GetBilinearInterpolatedValue(_ct5Tables.TableCos) / 1048575.0;
                // The distance along the laser axis shrinks by z times the inverse cosine. wr is
                // then scaled by Kz and passed through the quadratic A + B*cx + C*cx^2, which must
                // match the form fitted in CalculateCoefficientsABC.
                double wr = wCorrL0 - slPositionZ * invCos;
                double cx = wr * _ct5Parameters.Kz;
                slAxes[2] = 16.0 * (_ct5Parameters.CoeffA + _ct5Parameters.CoeffB * cx + _ct5Parameters.CoeffC * cx * cx);
                // The Z command is limited to the signed 20-bit range [-524288, 524287], the same
                // range used for X and Y commands.
                slAxes[2] = Math.Max(-524288, Math.Min(slAxes[2], 524287));
            }

            bool IsInField(dvec3 slPosition)
            {
                var fieldSize = new dvec2(
                    _ct5Parameters.FieldSizeXY.x * (1 - slPosition.z * _ct5Parameters.StretchX),
                    _ct5Parameters.FieldSizeXY.y * (1 - slPosition.z * _ct5Parameters.StretchY));
                return dvec2.LesserThanEqual(dvec2.Abs(slPosition.xy), 0.5 * fieldSize).All;
            }

            double GetBilinearInterpolatedValue(int[,] table)
            {
                double topLeftValue = table[row0, column0];
                double topRightValue = table[row0, column1];
                double bottomLeftValue = table[row1, column0];
                double bottomRightValue = table[row1, column1];

                // The cell is split along its diagonal and the point is interpolated on the
                // triangle that contains it. This is a three-point interpolation, not a full
                // bilinear blend of all four corners, so results differ slightly from
                // InterpolatedTableValuesAt.
                if (fractionX >= fractionY)
                    return topLeftValue + fractionX * (topRightValue - topLeftValue) +
                           fractionY * (bottomRightValue - topRightValue);
                return topLeftValue + fractionY * (bottomLeftValue - topLeftValue) +
                       fractionX * (bottomRightValue - bottomLeftValue);
            }
        }

        /// <summary>
        /// Calculate the distance on the laser axis for the given Z command.
        /// </summary>
        private double calculateDsAt(double commandZ)
        {
            // A non-zero C needs the quadratic root. With C = 0 the relation is linear, and the
            // quadratic formula would divide by zero.
            if (_ct5Parameters.CoeffC != 0.0)
                return calculateDsForReducedA(commandZ);

            return calculateDsForZeroA(commandZ);
        }

        /// <summary>
        /// Fill the entries of the given tables outside the reduced field.
        /// </summary>
        private void FillEntriesOutsideReducedField(int[,] tableX, int[,] tableY)
        {
            // Only reduced tables have entries outside the valid window. Full tables are left
            // untouched.
            if (_ct5Parameters.FlagReducedTables != true)
                return;

            var firstColumn = _ct5Parameters.FirstColumnReducedTable ?? 0;
            var lastColumn = _ct5Parameters.LastColumnReducedTable ?? _itemsPerAxis - 1;
            var firstRow = _ct5Parameters.FirstRowReducedTable ?? 0;
            var lastRow = _ct5Parameters.LastRowReducedTable ?? _itemsPerAxis - 1;

            // Fill rows to the top and bottom of the reduced field
            for (int column = firstColumn; column <= lastColumn; ++column)
            {
                // TableX is padded top and bottom within the valid columns first, and then fully
                // left and right. Together these two passes fill the corner regions by copying the
                // already padded edge rows.
                for (int row = 0; row < firstRow; ++row)
                {
                    tableX[row, column] = tableX[firstRow, column];
                }

                for (int row = lastRow + 1; row < _itemsPerAxis; row++)
                {
                    tableX[row, column] = tableX[lastRow, column];
                }
            }

            // Fill columns to the left and right of the reduced field
            for (int row = 0; row < _itemsPerAxis; ++row)
            {
                for (int column = 0; column < firstColumn; ++column)
                {
                    tableX[row, column] = tableX[row, firstColumn];
                }

                for (int column = lastColumn + 1; column < _itemsPerAxis; column++)
                {
                    tableX[row, column] = tableX[row, lastColumn];
                }
            }

            // Fill columns to the left and right of the reduced field
            for (int row = firstRow; row <= lastRow; ++row)
            {
                for (int column = 0; column < firstColumn; ++column)
                {
                    tableY[row, column] = tableY[row, firstColumn];
                }


                for (int column = lastColumn + 1; column < _itemsPerAxis; column++)
                {
                    tableY[row, column] = tableY[row, lastColumn];
                }
            }

            // Fill rows to the top and bottom of the reduced field
            for (int column = 0; column < _itemsPerAxis; ++column)
            {
                for (int row = 0; row < firstRow; ++row)
                {
                    tableY[row, column] = tableY[firstRow, column];
                }

                for (int row = lastRow + 1; row < _itemsPerAxis; row++)
                {
                    tableY[row, column] = tableY[lastRow, column];
                }
            }
        }


        #region Saving methods

        /// <summary>
        /// The flags are nested: L0/cos tables imply the two inverse slots are present in the file
        /// (written as zeros if not computed), so a file has 2, 4 or 6 tables.
        /// </summary>
        private int DetermineTableCount()
        {
            // Count tables: (TableX, TableY) + (TableInverseX, TableInverseY) + (TableL0, TableCos)
            return (_ct5Parameters.FlagL0AndCosTables == true) ? 6 
                : (_ct5Parameters.FlagInverseTables == true) ? 4 : 2;
        }

        /// <summary>
        /// Compute the Ct5 tables from the field correction and write them to the given file.
        /// </summary>
        protected override void DoSave(string filename)
        {
            // The grid must be exactly 257x257 with one image, matching the table layout.
            VerifyGridDimensions(_itemsPerAxis, _itemsPerAxis, 1, null);
            VerifySaveConditions();

            using (var bw = new BinaryWriter(File.Open(filename, FileMode.Create)))
            {
                try
                {
                    // Tables are cleared before each save so entries that are not recomputed, such
                    // as inverse tables when the flag is off, are written as zeros.
                    _ct5Tables.Clear();
                    CalculateTables();

                    var header = new byte[_headerSize];
                    Save_Ct5_Header(header, filename);
                    bw.Write(header, 0, _headerSize);
                    // The checksum starts with the header words and is then combined by XOR with
                    // one checksum per table pair. Each call seeds with 0xAAAAAAAA, so the seed
                    // appears once per call in the XOR result. The reader must use the same
                    // pairing.
                    var checksum = CalculateChecksum(header, 0, _headerSize);

                    var tables = CreateBufferOfTables();
                    bw.Write(tables, 0, tables.Length);

                    var tableCount = DetermineTableCount();
                    // Tables are checksummed in pairs of 2 * 264196 bytes. tableCount is always
                    // even, so no table is left out.
                    for (var tableIndex = 0; tableIndex < tableCount; tableIndex += 2)
                        checksum ^= CalculateChecksum(tables, tableIndex * _tableSize, 2 * _tableSize);

                    bw.Write(checksum);
                    _ct5Checksum = checksum;

                    // The hash is the base64 text of the 4 checksum bytes. It is written back only
                    // when the correction already carries a hash and that hash differs; a null
                    // hash stays null.
                    var hash = Convert.ToBase64String(BitConverter.GetBytes(checksum));
                    if (_Correction.Hash != null && _Correction.Hash != hash)
                        _Correction.Hash = hash;
                }
                catch (Exception e)
                {
                    throw new IOException(
                        "Error writing correction file: " + filename +
                        "\nThe following error occurred:\n", e);
                }
            }
        }

        #endregion

        #region Importing methods

        /// <summary>
        /// The import functionality is not necessary as the given object is not derived but calculated.
        /// It is also difficult to take the inverse of the SL calculation function.
        /// </summary>
        public override void Import(string filename)
        {
            throw new NotSupportedException("The CT5 file formatter does not support importing files.");
        }

        /// <summary>
        /// Load a Ct5 correction file and compute the field correction from its tables.
        /// </summary>
        public override void Load(string filename)
        {
            _logger.FieldCorrectionName = Path.GetFileName(filename);

            BinaryReader br;
            // br is declared outside the using so the local functions below can read from the same
            // stream.
            using (br = new BinaryReader(File.OpenRead(filename)))
            {
                try
                {
                    // Load header and set parameters:
                    LoadFileHeaderAndParameters();

                    // Load the tables:
                    LoadCorrectionTables();
                    // The checksum is read and stored for the hash but not compared with the data.
                    LoadChecksum();

                    // The reduced window must be found from the raw tables before the grid is
                    // computed, because CreateFieldCorrectionOfCorrectFormat sizes the field from
                    // it.
                    if (_ct5Parameters.FlagReducedTables == true)
                        DetermineReducedField();

                    // Compute the field correction from the tables:
                    CalcFieldCorrectionFromCorrectionTables();
                }
                catch (Exception e)
                {
                    throw new IOException(
                        $"Error reading correction file: {filename}" +
                        "\nThe following error occurred:\n", e
                    );
                }
            }

            void LoadFileHeaderAndParameters()
            {
                _logger.Info("Loading file header...");

                // Load the header
                var header = new byte[_headerSize];
                var bytesRead = br.Read(header, 0, _headerSize);
                if (bytesRead != _headerSize)
                    throw new IOException("Not enough data to read the header");

                // Kxy is stored times 1000 as an unsigned integer. A stored value of 10485760
                // gives Kxy = 10485.76 counts/mm. Zero is rejected because the field size is 2^20
                // / Kxy.
                var kxyInMilliRad = BitConverter.ToUInt32(header, 4);
                if (kxyInMilliRad == 0)
                {
                    throw new ArgumentException("Expected non zero value for parameter 'Field Calibration'.");
                }

                // Setting Kxy through the initializer also sets Kz and FieldSizeXY.
                var kxy = kxyInMilliRad * .001;
                _ct5Parameters = new Ct5Parameters
                {
                    Flag3D = (BitConverter.ToUInt32(header, 0) & 0x1) != 0,
                    FlagL0AndCosTables = (BitConverter.ToUInt32(header, 0) & 0x3) == 0x3,
                    FlagInverseTables = (BitConverter.ToInt32(header, 44) & 1) != 0,
                    FlagReducedTables = (BitConverter.ToInt32(header, 60) & 2) != 0,
                    Kxy = kxy,
                    StretchX = kxy * BitConverter.ToInt32(header, 12) / 34359738368.0,
                    StretchY = kxy * BitConverter.ToInt32(header, 16) / 34359738368.0
                };
                _ct5Parameters.CoeffA = BitConverter.ToInt32(header, 20) / 16.0;
                _ct5Parameters.CoeffB = BitConverter.ToInt32(header, 24) / 65536.0;
                _ct5Parameters.CoeffC = BitConverter.ToInt32(header, 28) / 134217728.0;
                _ct5Parameters.ParameterA = 50.0 * BitConverter.ToUInt32(header, 8);
                var tmpParameter = BitConverter.ToInt32(header, 36);
                // Offset 36 holds 10 * lens flag + correction type. For example, 19 means lens
                // with type 9, and 9 means no lens with type 9.
                _ct5Parameters.FlagLens = tmpParameter / 10 == 1;
                _ct5Parameters.CorrectionType = (uint)tmpParameter % 10;
                // The angle is stored in 1/960 units, so 21600 reads as 22.5.
                _ct5Parameters.MaxAngle = (1.0 / 960.0) * BitConverter.ToUInt32(header, 48);

                _logger.Info("File header loaded successfully.");
            }

            void LoadCorrectionTables()
            {
                _logger.Info("Loading correction tables...");
                var buffer = new byte[_tableSize];
                _ct5Tables.Clear();

                var tableCount = DetermineTableCount();
                for (var i = 0; i < tableCount; ++i)
                {
                    // Each table is exactly 257*257*4 = 264196 bytes. A short read means the file
                    // was truncated or the header flags claim more tables than are present.
                    if (br.Read(buffer, 0, _tableSize) != _tableSize)
                        throw new IOException("Not enough data in the correction file");

                    switch (i)
                    {
                        case 0:
                            ReadCountResolution(buffer, _ct5Tables.TableX);
                            break;
                        case 1:
                            ReadCountResolution(buffer, _ct5Tables.TableY);
                            break;
                        case 2:
                            ReadInverseCountResolution(buffer, _ct5Tables.TableInverseX);
                            break;
                        case 3:
                            ReadInverseCountResolution(buffer, _ct5Tables.TableInverseY);
                            break;
                        case 4:
                            ReadBitResolution(buffer, _ct5Tables.TableL0);
                            break;
                        case 5:
                            ReadBitResolution(buffer, _ct5Tables.TableCos);
                            break;
                    }
                }

                _logger.Info("Correction tables loaded successfully.");
            }

            void LoadChecksum()
            {
                var checksum = new byte[_checksumSize];
                var bytesRead = br.Read(checksum, 0, _checksumSize);
                if (bytesRead != _checksumSize)
                    throw new IOException("Not enough data to read the header");

                _ct5Checksum = BitConverter.ToUInt32(checksum, 0);
            }

            /// <summary>
            /// Process the corner columns and rows of X and Y tables to obtain all four margins.
            /// </summary>
            void DetermineReducedField()
            {
                var (firstColumn, lastColumn) = DetermineReducedFieldInXDirection();
                _ct5Parameters.FirstColumnReducedTable = firstColumn;
                _ct5Parameters.LastColumnReducedTable = lastColumn;

                var (firstRow, lastRow) = DetermineReducedFieldInYDirection();
                _ct5Parameters.FirstRowReducedTable = firstRow;
                _ct5Parameters.LastRowReducedTable = lastRow;
            }

            /// <summary>
            /// Determine the columns, within which the field correction is valid.
            /// </summary>
            (int firstColumn, int lastColumn) DetermineReducedFieldInXDirection()
            {
                int firstColumn = 0;
                int lastColumn = _itemsPerAxis - 1;
                // The outermost columns are kept as references. The window shrinks by one column
                // on each side while both neighbours still equal those references in every row,
                // which is how padded margins are recognised.
                var firstColumnContent = Enumerable.Range(0, _itemsPerAxis)
                    .Select(row => _ct5Tables.TableX[row, firstColumn]).ToArray();
                var lastColumnContent = Enumerable.Range(0, _itemsPerAxis)
                    .Select(row => _ct5Tables.TableX[row, lastColumn]).ToArray();


                var foundReducedField = false;
                // The loop stops once the span is 2 or less, so a constant table ends with a
                // window of at least 3 columns instead of collapsing.
                while (!foundReducedField && lastColumn - firstColumn > 2)
                {
                    foundReducedField = Enumerable.Range(0, _itemsPerAxis).Any(row =>
                        firstColumnContent[row] != _ct5Tables.TableX[row, firstColumn + 1] ||
                        lastColumnContent[row] != _ct5Tables.TableX[row, lastColumn - 1]
                    );
                    if (!foundReducedField)
                    {
                        firstColumn++;
                        lastColumn--;
                    }
                }

                return (firstColumn, lastColumn);
            }

            /// <summary>
            /// Determine the rows, within which the field correction is valid.
            /// </summary>
            (int firstRow, int lastRow) DetermineReducedFieldInYDirection()
            {
                int firstRow = 0;
                int lastRow = _itemsPerAxis - 1;
                var firstRowContent = Enumerable.Range(0, _itemsPerAxis)
                    .Select(column => _ct5Tables.TableY[firstRow, column]).ToArray();
                var lastRowContent = Enumerable.Range(0, _itemsPerAxis)
                    .Select(column => _ct5Tables.TableY[lastRow, column]).ToArray();


                var foundReducedField = false;
                while (!foundReducedField && lastRow - firstRow > 2)
                {
                    foundReducedField = Enumerable.Range(0, _itemsPerAxis).Any(column =>
                        firstRowContent[column] != _ct5Tables.TableY[firstRow + 1, column] ||
                        lastRowContent[column] != _ct5Tables.TableY[lastRow - 1, column]
                    );
                    if (!foundReducedField)
                    {
                        firstRow++;
                        lastRow--;
                    }
                }

                return (firstRow, lastRow);
            }


            void CalcFieldCorrectionFromCorrectionTables()
            {
                _logger.Info("Calculating field correction...");
                CreateFieldCorrectionOfCorrectFormat();
                ComputeFieldCorrection();
                _logger.Info("Field correction calculated successfully.");
            }


            #region Reading correction tables.

            /// <summary>
            /// Be aware, that the information in a Ct5 correction file is not sufficient to compute
            /// a correction table with dimensions different from 256x256. Especially, bilinear
            /// interpolation cannot be simply applied for the 'l0' and 'invCos' tables.
            /// 
            /// Create a field correction with the appropriate dimensions and field size.
            /// 
            /// </summary>
            void CreateFieldCorrectionOfCorrectFormat()
            {
                DoubleType width,
                    height; // width and height of the field in [mm]
                // The reduced width is (last - first) increments of FieldSizeXY / 256. For
                // example, columns 32..224 of a 100 mm field give 192 * 0.390625 = 75 mm.
                if (_ct5Parameters.FlagReducedTables == true)
                {
                    var sizePerIncrement = _ct5Parameters.FieldSizeXY / 256.0;
                    var (firstColumn, lastColumn) = (
                        _ct5Parameters.FirstColumnReducedTable,
                        _ct5Parameters.LastColumnReducedTable);
                    width = (lastColumn - firstColumn).Value * sizePerIncrement.x;

                    var (firstRow, lastRow) = (
                        _ct5Parameters.FirstRowReducedTable,
                        _ct5Parameters.LastRowReducedTable);
                    height = (lastRow - firstRow).Value * sizePerIncrement.y;
                }
                else
                {
                    width = _ct5Parameters.FieldSizeXY.x;
                    height = _ct5Parameters.FieldSizeXY.y;
                }


                DoubleType focalLengthOrWorkingDistance = 0.0;
                // A combined field needs the 3D flag and a positive stretch. Otherwise a single
                // layer is produced, and its Z values are computed separately on request.
                var bCombinedCorrectionField =
                    _ct5Parameters.Flag3D == true && (_ct5Parameters.StretchX > 0 || _ct5Parameters.StretchY > 0);
                if (bCombinedCorrectionField)
                {
                    // Compute the working distance:
                    var wl = -calculateDsAt(524287);
                    var wr = -calculateDsAt(-524288);
                    var r2 = Math.Min(Math.Abs(wl), Math.Abs(wr));
                    r2 = Math.Max(0.0, r2);
                    focalLengthOrWorkingDistance = 2 * r2; // Coaxial Z (maximum range on laser axis).
                    // If neither side gives a positive reach, the field falls back to one layer.
                    bCombinedCorrectionField &= r2 > 0.0;
                }


                var axesCount = _ct5Parameters.Flag3D == true
                    ? 3
                    : 2; // CX and CY are always set, a third axis only for flag3D != 0.
                // Only a combined field has depth (but not a separated one, every requested value will be calculated separately then!):
                _Correction.Create(_itemsPerAxis, _itemsPerAxis, bCombinedCorrectionField ? 17 : 1 /* Layers */,
                    1 /* Images */, axesCount);
                _Correction.FieldSizeX = width;
                _Correction.FieldSizeY = height;
                _Correction.FieldSizeZ = focalLengthOrWorkingDistance;

                if (_ct5Parameters.FlagLens == true)
                {
                    _Correction.OpticalParam.FocalLength = (double)_ct5Parameters.ParameterA;
                }
                else
                {
                    _Correction.OpticalParam.Y2Z0 = _Correction.OpticalParam.WorkingDistance =
                        (double)_ct5Parameters.ParameterA;
                }

                _Correction.MaxAngleX = (double)_ct5Parameters.MaxAngle;
                _Correction.MaxAngleY = (double)_ct5Parameters.MaxAngle;
                // This assumes LoadChecksum has already run, since the cast of a null checksum
                // would throw.
                _Correction.Hash = Convert.ToBase64String(BitConverter.GetBytes((uint)_ct5Checksum));
            }


            void ComputeFieldCorrection()
            {
                var layers = _Correction.Layers;
                // The pitch divides by (count - 1) because the outer grid points sit on the field
                // edges. A single-layer field has no Z pitch and sits at z = -FieldSizeZ / 2,
                // which is 0 when FieldSizeZ is 0.
                var incrementInmm = new dvec3(
                    x: _Correction.FieldSizeX / (_Correction.Columns - 1),
                    y: _Correction.FieldSizeY / (_Correction.Rows - 1),
                    z: (layers > 1) ? _Correction.FieldSizeZ / (layers - 1) : 0.0
                );
                var offsetInmm = new dvec3(
                    x: -.5 * _Correction.FieldSizeX,
                    y: -.5 * _Correction.FieldSizeY,
                    z: -.5 * _Correction.FieldSizeZ
                );

                for (var layerIndex = 0; layerIndex < layers; layerIndex++)
                {
                    var posZ = layerIndex * incrementInmm.z + offsetInmm.z;
                    var slPositionZ = posZ;

                    for (var rowIndex = 0; rowIndex < _Correction.Rows; rowIndex++)
                    {
                        var posY = rowIndex * incrementInmm.y + offsetInmm.y;

                        for (var columnIndex = 0; columnIndex < _Correction.Columns; columnIndex++)
                        {
                            var posX = columnIndex * incrementInmm.x + offsetInmm.x;
                            // Grid positions are in Obnelin coordinates and are converted to
                            // scanlab coordinates for the table lookup. The commands are converted
                            // back afterwards, while Z passes through unchanged.
                            var slPosition = ToScanlabPosition(new dvec2(posX, posY));

                            var axes = new double[_Correction.Axes];
                            CalculateSlAxesAt(axes, slPosition.x, slPosition.y, slPositionZ);
                            var rlAxes = ToObnelinCommand(new dvec2(axes[0], axes[1]));
                            _Correction[0, layerIndex, rowIndex, columnIndex] = rlAxes.x;
                            _Correction[1, layerIndex, rowIndex, columnIndex] = rlAxes.y;

                            if (_Correction.Axes > 2)
                            {
                                _Correction[2, layerIndex, rowIndex, columnIndex] = axes[2];
                            }
                        }
                    }
                }
            }

            #endregion
        }

        /// <summary>
        /// Convert a table of X or Y commands from the file into signed counts.
        /// </summary>
        internal static void ReadCountResolution(byte[] buffer, int[,] table)
        {
            var column = 0;
            var row = 0;
            for (var offset = 0; offset < _tableSize; offset += sizeof(ValueType))
            {
                // Stored X/Y values are unsigned with an offset of 524288, which is subtracted
                // here to give signed counts in [-524288, 524287]. Entries are row-major, 257 per
                // row.
                table[row, column] = BitConverter.ToInt32(buffer, offset) - 524288;
                if (++column >= _itemsPerAxis)
                {
                    column = 0;
                    row++;
                }
            }
        }

        /// <summary>
        /// Convert a table of inverse X or Y commands from the file into signed counts.
        /// </summary>
        internal static void ReadInverseCountResolution(byte[] buffer, int[,] table)
        {
            var column = 0;
            var row = 0;
            for (var offset = 0; offset < _tableSize; offset += sizeof(ValueType))
            {
                table[row, column] = BitConverter.ToInt32(buffer, offset) - 524288;
                if (++column >= _itemsPerAxis)
                {
                    column = 0;
                    row++;
                }
            }
        }

        /// <summary>
        /// Read a table of unsigned values ('l0' or 'cos') from the file.
        /// </summary>
        internal static void ReadBitResolution(byte[] buffer, int[,] table)
        {
            var column = 0;
            var row = 0;
            for (var offset = 0; offset < _tableSize; offset += sizeof(ValueType))
            {
                // 'l0' and 'cos' are stored without an offset, as non-negative counts.
                table[row, column] = BitConverter.ToInt32(buffer, offset);
                if (++column >= _itemsPerAxis)
                {
                    column = 0;
                    row++;
                }
            }
        }

        #endregion

        #region Section: Computation of X and Y tables

        /// <summary>
        /// Check whether the field correction can be saved as a Ct5 file.
        /// </summary>
        private void VerifySaveConditions()
        {
            // The metadata value is expected as "x,y,z". Text that cannot be parsed leaves the
            // offset at zero and is therefore accepted. Fewer than three parts would throw here.
            if (_Correction.Metadata.TryGetValue("Truncate offset [mm]", out var truncateOffsetText))
            {
                var truncateOffset = dvec3.Zero;
                var parts = truncateOffsetText.Split(',');
                if (double.TryParse(parts[0], out var offsetX) &&
                    double.TryParse(parts[1], out var offsetY) &&
                    double.TryParse(parts[2], out var offsetZ))
                    truncateOffset = new dvec3(offsetX, offsetY, offsetZ);

                if (truncateOffset != dvec3.Zero)
                    throw new InvalidOperationException(
                        "The CT5 file formatter does not support truncated fields with non-zero offset.");
            }

            // The format has a single Kxy for both axes, so only square fields can be represented.
            if (Math.Abs(_Correction.FieldSizeX - _Correction.FieldSizeY) > 1e-6)
                throw new InvalidOperationException("The CT5 file formatter does not support non-square fields.");
        }

        /// <summary>
        /// Compute the parameters and all tables from the field correction.
        /// </summary>
        private void CalculateTables()
        {
            // The first save derives all parameters. A later save keeps the fitted or loaded
            // parameters and only rescales Kxy when the field size changed. A changed size also
            // drops the reduced window, because its indices refer to the old scale.
            if (_ct5Parameters == null)
            {
                _ct5Parameters = new Ct5Parameters();
                CalculateFieldParameters();
            }
            else if (HasFieldSizeChanged())
            {
                _ct5Parameters.Kxy = 1048576.0 / _Correction.FieldSizeX;
                _ct5Parameters.FlagReducedTables = false;
                _ct5Parameters.FirstColumnReducedTable = null;
                _ct5Parameters.LastColumnReducedTable = null;
                _ct5Parameters.FirstRowReducedTable = null;
                _ct5Parameters.LastRowReducedTable = null;
            }

            // The order matters. Stretch factors come from CalculateFieldParameters, the X/Y
            // tables feed the inverse fit, and the ABC fit must exist before the L0/cos tables,
            // which call calculateDsAt.
            CalculateXYTables();
            CalculateCoefficientsABC();
            if (_ct5Parameters.FlagInverseTables == true)
                CalculateInverseTables();
            if (_Correction.Axes > 2)
                CalculateL0AndCosTables();
        }

        /// <summary>
        /// Determine whether the field size of the correction differs from the one given by the parameters.
        /// </summary>
        private bool HasFieldSizeChanged()
        {
            dvec2 fieldSize;
            if (_ct5Parameters.FlagReducedTables == true &&
                _ct5Parameters.FirstColumnReducedTable is int firstColumn &&
                _ct5Parameters.LastColumnReducedTable is int lastColumn &&
                _ct5Parameters.FirstRowReducedTable is int firstRow &&
                _ct5Parameters.LastRowReducedTable is int lastRow)
            {
                var sizePerIncrement = _ct5Parameters.FieldSizeXY / 256.0;
                // The window size is recomputed the same way as on load, so a loaded reduced field
                // that was not resized compares equal.
                fieldSize = (dvec2)new ivec2(lastColumn - firstColumn, lastRow - firstRow) * sizePerIncrement;
            }
            else
            {
                fieldSize = _ct5Parameters.FieldSizeXY;
            }

            var difference = fieldSize - new dvec2(_Correction.FieldSizeX, _Correction.FieldSizeY);
            return difference.Length > 1e-6;
        }

        /// <summary>
        /// Calculate the X and Y tables from the field correction.
        /// </summary>
        private void CalculateXYTables()
        {
            _logger.Info("Calculating X and Y tables...");
            CalculateXYTableEntries();
            if (_ct5Parameters.FlagReducedTables == true)
                FillEntriesOutsideReducedField(_ct5Tables.TableX, _ct5Tables.TableY);
            _logger.Info("X and Y tables successfully computed.");
        }

        /// <summary>
        /// Calculate the entries of the X and Y tables within the (reduced) field.
        /// </summary>
        private void CalculateXYTableEntries()
        {
            // The table pitch is FieldSizeXY / 256 and the first entry sits at -FieldSizeXY / 2,
            // so entry 256 lands on +FieldSizeXY / 2.
            var sizePerIncrement = _ct5Parameters.FieldSizeXY / 256.0;
            var offsetInmm = -0.5 * _ct5Parameters.FieldSizeXY;
            var rlCommand = new double[3];

            int firstColumn, lastColumn, firstRow, lastRow;
            if (_ct5Parameters.FlagReducedTables == true)
            {
                firstColumn = _ct5Parameters.FirstColumnReducedTable ?? 0;
                lastColumn = _ct5Parameters.LastColumnReducedTable ?? _itemsPerAxis - 1;
                firstRow = _ct5Parameters.FirstRowReducedTable ?? 0;
                lastRow = _ct5Parameters.LastRowReducedTable ?? _itemsPerAxis - 1;
            }
            else
            {
                firstColumn = 0;
                lastColumn = _itemsPerAxis - 1;
                firstRow = 0;
                lastRow = _itemsPerAxis - 1;
            }

            for (var row = firstRow; row <= lastRow; row++)
            {
                var slPositionY = row * sizePerIncrement.y + offsetInmm.y;
                for (var column = firstColumn; column <= lastColumn; column++)
                {
                    var slPositionX = column * sizePerIncrement.x + offsetInmm.x;
                    var slCommand = CalculateSlCommandAt(new dvec2(slPositionX, slPositionY));

                    int rlRow, rlColumn;
                    ToObnelin(out rlRow, out rlColumn, row, column);
                    _ct5Tables.TableX[row, column] = ConvertToCountResolution(rlRow, rlColumn, "x", slCommand.x);
                    _ct5Tables.TableY[row, column] = ConvertToCountResolution(rlRow, rlColumn, "y", slCommand.y);
                }
            }

            dvec2 CalculateSlCommandAt(dvec2 slPosition)
            {
                var stretch = new dvec2(_ct5Parameters.StretchX, _ct5Parameters.StretchY);
                // ComputeXYWithOnlyMiddleLayer is always true here, so X/Y are always taken from
                // the z = 0 plane.
                if (_Correction.Layers == 1 || ComputeXYWithOnlyMiddleLayer)
                {
                    var rlPosition = new dvec3(ToObnelinPosition(slPosition), 0.0);
                    _Correction.GetCommandAt(rlCommand, rlPosition);
                    return ToScanlabCommand(new dvec2(rlCommand[0], rlCommand[1]));
                }

                var sum = dvec2.Zero;
                var count = 0;
                for (var layer = 0; layer < _Correction.Layers; layer++)
                {
                    // Layer z runs from -FieldSizeZ / 2 to +FieldSizeZ / 2. The position is scaled
                    // by (1 - z * stretch) so each layer is sampled where the same table entry
                    // lands at that depth.
                    double z = _Correction.FieldSizeZ * (-0.5 + (float)layer / (float)(_Correction.Layers - 1));
                    var stretchedPosition = slPosition * (1.0 - z * stretch);
                    var rlPosition = new dvec3(ToObnelinPosition(stretchedPosition), z);
                    if (IsInCorrectionField(rlPosition))
                    {
                        count++;
                        _Correction.GetCommandAt(rlCommand, rlPosition);
                        sum += new dvec2(rlCommand[0], rlCommand[1]);
                    }
                }

                // Averaging needs at least one layer whose stretched position is still inside the
                // correction field.
                if (count == 0)
                    throw new InvalidOperationException(
                        "The ct5 correction entry cannot be computed: no corresponding correction table entries.");

                sum /= (double)count;
                return ToScanlabCommand(sum);
            }
        }

        /// <summary>
        /// Determine whether the given position lies within the field correction (with a small tolerance).
        /// </summary>
        private bool IsInCorrectionField(dvec3 position)
        {
            const double tolerance = 1e-6;
            var halfX = 0.5 * _Correction.FieldSizeX + tolerance;
            var halfY = 0.5 * _Correction.FieldSizeY + tolerance;
            var halfZ = 0.5 * _Correction.FieldSizeZ + tolerance;
            return -halfX <= position.x && halfX >= position.x &&
                   -halfY <= position.y && halfY >= position.y &&
                   -halfZ <= position.z && halfZ >= position.z;
        }

        /// <summary>
        /// Round the given command to counts and clamp it to the permissible range.
        /// </summary>
        private int ConvertToCountResolution(int rlRow, int rlColumn, string axisName, double value)
        {
            // Values outside the signed 20-bit range are clamped with a warning, because
            // WriteCountResolution throws on anything that does not fit after the offset.
            var res = (int)Math.Round(value);
            if (res < -524288)
            {
                _logger.Warn($"'{axisName}' = {value} at row={rlRow} column={rlColumn} is outside the permissible range");
                res = -524288;
            }
            else if (res > 524287)
            {
                _logger.Warn($"'{axisName}' = {value} at row={rlRow} column={rlColumn} is outside the permissible range");
                res = 524287;
            }

            return res;
        }

        #endregion

        #region Section: Field parameters

        /// <summary>
        /// Calculate Kxy and the stretch factors from the field correction.
        /// </summary>
        private void CalculateFieldParameters()
        {
            _logger.Info("Start calculating field parameters...");
            CalculateKxy();

            // A single layer has no depth, so there is nothing to fit the stretch against.
            if (_Correction.Layers <= 1)
            {
                _ct5Parameters.StretchX = 0.0;
                _ct5Parameters.StretchY = 0.0;
                return;
            }

            // Four sample points at ±33% of the field on each axis keep samples inside the field
            // even after stretching at the outer layers.
            IEnumerable<double> relativePositions = new[] {-0.33, 0.33};
            var slPositions = relativePositions
                .Select(n => new dvec2(n * _ct5Parameters.FieldSizeXY.x, 0.0))
                .Concat(relativePositions.Select(n => new dvec2(0.0, n * _ct5Parameters.FieldSizeXY.y)));
            var incrementZ = _Correction.FieldSizeZ / (_Correction.Layers - 1);
            var offsetZ = -0.5 * _Correction.FieldSizeZ;
            var rlCommand = new double[3];
            var rlPosition = dvec3.Zero;

            var objective = ObjectiveFunction.Value(coeffs =>
            {
                SetStretchFactors(coeffs);
                // Every objective evaluation rebuilds the full X/Y tables from the trial stretch,
                // because CalculateSlAxesAt reads the tables. This makes each step expensive.
                CalculateXYTables();

                var squaredError = 0.0;
                for (var layer = 0; layer < _Correction.Layers; layer++)
                {
                    rlPosition.z = layer * incrementZ + offsetZ;
                    foreach (var slPosition in slPositions)
                    {
                        rlPosition.xy = ToObnelinPosition(slPosition);
                        var slAxes = new double[2];
                        CalculateSlAxesAt(slAxes, slPosition.x, slPosition.y, rlPosition.z);
                        _Correction.GetCommandAt(rlCommand, rlPosition);
                        var slCommand = ToScanlabCommand(new dvec2(rlCommand[0], rlCommand[1]));

                        var error = slAxes[0] - slCommand.x;
                        squaredError += error * error;
                        error = slAxes[1] - slCommand.y;
                        squaredError += error * error;
                    }
                }

                // This is the mean squared error in counts over layers times the 4 sample points.
                squaredError /= _Correction.Layers * slPositions.Count();
                return squaredError;
            });

            // Nelder-Mead runs on the scaled parameters (stretch * 1e6), so a tolerance of 1e-4
            // means about 1e-10 in real stretch.
            var solver = new NelderMeadSimplex(1e-4, 6000);
            var initialGuess = Vector<double>.Build.Dense(2);
            InitializeStretchFactors(initialGuess);
            ScaleStretchFactors(initialGuess);

            var result = solver.FindMinimum(objective, initialGuess);
            if (result.ReasonForExit != ExitCondition.Converged)
                throw new ArithmeticException(
                    $"Failed to calculate suitable stretch factors after {result.Iterations} iterations: Reason={result.ReasonForExit}");

            // The tables are rebuilt on the next CalculateXYTables call in CalculateTables, so
            // they end up matching the final stretch.
            SetStretchFactors(result.MinimizingPoint);
            _logger.Info("Field parameters succesfully computed.");
        }

        /// <summary>
        /// Determine the scale factor Kxy from the field size.
        /// </summary>
        private void CalculateKxy()
        {
            var fieldSizeXY = Math.Min(_Correction.FieldSizeY, _Correction.FieldSizeX);
            var fieldSizeZ = _Correction.FieldSizeZ;
            // 2^20 counts span the XY field. The Z field must fit in 65536 Kz counts, and since Kz
            // = Kxy / 16 this limits Kxy to 16 * 65536 / FieldSizeZ. With FieldSizeZ = 0 the Z
            // bound is infinite, so the XY bound is used.
            var kxyForXY = 1048576.0 / fieldSizeXY;
            var kzForZ = 65536.0 / fieldSizeZ;
            _ct5Parameters.Kxy = Math.Min(kxyForXY, 16.0 * kzForZ);
        }

        private void InitializeStretchFactors(Vector<double> localCoeffs)
        {
            _ct5Parameters.StretchX = 1e-6;
            _ct5Parameters.StretchY = 1e-6;
            localCoeffs[0] = _ct5Parameters.StretchX;
            localCoeffs[1] = _ct5Parameters.StretchY;
        }

        /// <summary>
        /// Scaling by 1e6 brings stretch values near 1e-6 to order 1, so the simplex moves in all
        /// directions with similar step sizes. SetStretchFactors undoes it.
        /// </summary>
        internal static void ScaleStretchFactors(Vector<double> localCoeffs)
        {
            localCoeffs[0] *= 1e6;
            localCoeffs[1] *= 1e6;
        }

        private void SetStretchFactors(Vector<double> localCoeffs)
        {
            // Negative stretch is clamped to zero, so the optimiser cannot produce a shrinking
            // field.
            _ct5Parameters.StretchX = Math.Max(0.0, localCoeffs[0] * 1e-6);
            _ct5Parameters.StretchY = Math.Max(0.0, localCoeffs[1] * 1e-6);
        }

        #endregion

        #region Section: "A,B,C"

        /// <summary>
        /// The slightly changed function lzero(r) = -1 * laser axis coordinate of the working area of the scanhead
        /// for A=0, CoeffB=1, CoeffC=0. I.e. the negative of its inverse function.
        /// </summary>
        private double calculateDsForZeroA(double commandZ)
        {
            // From file:
            var a = _ct5Parameters.CoeffA;
            var b = _ct5Parameters.CoeffB;

            // The Z command carries 4 extra fractional bits, which is why commands are divided by
            // 16 here and multiplied by 16 in CalculateSlAxesAt.
            commandZ /= 16.0;

            var dz = (commandZ - a) / b; // dz is corrected distance, here in mm
            var dddz = dz / _ct5Parameters.Kz;

            return dddz;
        }

        /// <summary>
        /// lzero(r) = -1 * laser axis coordinate of the working area of the scanhead normalised according to the
        /// current increment scaling. kz * lzero(r) represents the real distance between SH and WP, analogous
        /// analogous to radial parameter. The value is not rounded off and can therefore become negative.
        /// It is equivalent to an inverse Z deviation, therefore it is also known as inverted Z deviation.
        /// </summary>
        private double calculateDsForReducedA(double commandZ)
        {
            // From file:
            var a = _ct5Parameters.CoeffA;
            var b = _ct5Parameters.CoeffB;
            var c = _ct5Parameters.CoeffC;


            commandZ /= 16.0;

            // This solves C*dz^2 + B*dz + (A - commandZ/16) = 0 and takes the '+' root. A negative
            // discriminant has no real distance, which is reported as double.MaxValue.
            var D = (b * b) - (4.0 * c * (a - commandZ));
            if (D < 0.0)
            {
                return double.MaxValue;
            }

            var dz = -b + Math.Sqrt(D); // dz is corrected distance, here in mm
            dz *= (.5 / c);
            return dz / _ct5Parameters.Kz;
        }

        /// <summary>
        /// Calculate the coefficients A, B and C for the Z command from the field correction.
        /// </summary>
        private void CalculateCoefficientsABC()
        {
            _logger.Info("Calculating ABC coefficients...");

            if (_Correction.Layers <= 1)
            {
                // Without depth the Z command at the field centre becomes a constant offset A,
                // with B = 1 and C = 0.
                var centerRow = _Correction.Rows / 2;
                var centerColumn = _Correction.Columns / 2;
                if (_Correction.Axes > 2)
                    _ct5Parameters.CoeffA = _Correction[2, 0, centerRow, centerColumn] / 16.0;
                else
                    _ct5Parameters.CoeffA = 0.0;
                _ct5Parameters.CoeffB = 1.0;
                _ct5Parameters.CoeffC = 0.0;
                return;
            }

            var slPitch = _ct5Parameters.FieldSizeXY / 256.0;
            var sampleSize = 3;
            // A 3x3 grid of sample points one table pitch apart starts at -1.5 pitches from the
            // centre, so the fit uses only the area around the optical axis.
            var slPositions = Enumerable.Range(0, sampleSize)
                .SelectMany(column => Enumerable.Range(0, sampleSize)
                    .Select(row => (-0.5 * sampleSize + new dvec2(column, row)) * slPitch))
                .ToArray();
            var incrementZ = _Correction.FieldSizeZ / (_Correction.Layers - 1);
            var offsetZ = -0.5 * _Correction.FieldSizeZ;
            var rlAxes = new double[3];
            var rlPosition = dvec3.Zero;

            var objective = ObjectiveFunction.Value(coeffs =>
            {
                SetCoefficientsABC(coeffs);

                var squaredError = 0.0;
                for (var layer = 0; layer < _Correction.Layers; layer++)
                {
                    rlPosition.z = layer * incrementZ + offsetZ;
                    foreach (var slPosition in slPositions)
                    {
                        var (dl, invCos) = CalculateSetpointsAt(slPosition.x, slPosition.y);
                        // This must use the same formula as CalculateSlAxesAt so the fitted
                        // coefficients reproduce the commands computed on load.
                        var wr = dl - invCos * rlPosition.z;
                        var cx = wr * _ct5Parameters.Kz;
                        var commandZ = 16.0 * (_ct5Parameters.CoeffA + _ct5Parameters.CoeffB * cx +
                                               _ct5Parameters.CoeffC * Math.Pow(cx, 2.0));

                        rlPosition.xy = ToObnelinPosition(slPosition);
                        _Correction.GetCommandAt(rlAxes, rlPosition);
                        var error = commandZ - rlAxes[2];
                        squaredError += error * error;
                    }
                }

                squaredError /= _Correction.Layers * slPositions.Length;
                return squaredError;
            });

            var solver = new NelderMeadSimplex(1e-4, 6000);
            var initialGuess = Vector<double>.Build.Dense(3);
            InitializeCoefficientsABC(initialGuess);
            // The initial guess is scaled into optimiser units, and SetCoefficientsABC maps them
            // back. A * 4e-5 * 25000 = A and C * 1e5 * 1e-5 = C, so a round trip is the identity.
            ScaleCoefficientsABC(initialGuess);

            var result = solver.FindMinimum(objective, initialGuess);
            if (result.ReasonForExit != ExitCondition.Converged)
                throw new ArithmeticException(
                    $"Failed to calculate suitable stretch factors after {result.Iterations} iterations: Reason={result.ReasonForExit}");

            SetCoefficientsABC(result.MinimizingPoint);
            _logger.Info("ABC coefficients successfully computed.");
        }

        private void InitializeCoefficientsABC(Vector<double> localCoeffs)
        {
            CalculateInitialCoefficientsABC();
            localCoeffs[0] = _ct5Parameters.CoeffA;
            localCoeffs[1] = _ct5Parameters.CoeffB;
            localCoeffs[2] = _ct5Parameters.CoeffC;
        }

        /// <summary>
        /// Fit initial values of A, B and C to the Z commands in the center of the field.
        /// </summary>
        private void CalculateInitialCoefficientsABC()
        {
            const double errorTolerance = 1e8;
            const double warningTolerance = 1e6;

            _ct5Parameters.CoeffB = 1.0;
            _ct5Parameters.CoeffC = 0.0;
            var centerRow = _Correction.Rows / 2;
            var centerColumn = _Correction.Columns / 2;
            var layers = _Correction.Layers;

            if (layers <= 1)
            {
                _ct5Parameters.CoeffA = _Correction[2, 0, centerRow, centerColumn] / 16.0;
                return;
            }

            // Three coefficients need at least three layers for the least-squares fit to be
            // determined.
            if (layers <= 2)
                throw new NotSupportedException(
                    "Calculating coefficients A, B and C for corrections with 2 layers is not supported.");

            var matrix = CreateMatrix.Dense<double>(layers, 3);
            var values = CreateVector.Dense<double>(layers);
            var incrementZ = layers > 1 ? _Correction.FieldSizeZ / (layers - 1) : 0.0;
            incrementZ *= _ct5Parameters.Kz;
            var offsetZ = -0.5 * _Correction.FieldSizeZ * _ct5Parameters.Kz;

            for (var layer = 0; layer < layers; layer++)
            {
                var z = layer * incrementZ + offsetZ;
                matrix[layer, 0] = 1.0;
                // cx is -z because deeper layers are closer on the laser axis. The evaluation
                // below uses the same sign.
                matrix[layer, 1] = -z;
                matrix[layer, 2] = z * z;
                values[layer] = _Correction[2, layer, centerRow, centerColumn] / 16.0;
            }

            // The pseudo-inverse gives the least-squares solution of the layers x 3 system.
            var coeffs = matrix.PseudoInverse() * values;
            _ct5Parameters.CoeffA = coeffs[0];
            _ct5Parameters.CoeffB = coeffs[1];
            _ct5Parameters.CoeffC = coeffs[2];

            var squaredError = 0.0;
            for (var layer = 0; layer < layers; layer++)
            {
                var z = layer * incrementZ + offsetZ;
                var cx = -z;
                var commandZ = 16.0 * (_ct5Parameters.CoeffA + _ct5Parameters.CoeffB * cx +
                                       _ct5Parameters.CoeffC * cx * cx);
                var error = commandZ - _Correction[2, layer, centerRow, centerColumn];
                squaredError += error * error;
            }

            squaredError /= layers;

            // The fit is discarded only above 1e8 mean squared counts. Between 1e6 and 1e8 it is
            // kept and logged as a warning.
            if (squaredError > errorTolerance)
            {
                _logger.Warn("The initial choice of A, B and C coefficients for the optimization routine produces residual errors too big.");
                _logger.Warn($"Coefficients: A {_ct5Parameters.CoeffA}; " + $"B {_ct5Parameters.CoeffB}; C {_ct5Parameters.CoeffC}.");
                _logger.Warn("Average squared error (tolerance):" + $"{squaredError} ({errorTolerance})");
                _logger.Warn("Default values for the coeffficients will be used instead.");
                _ct5Parameters.CoeffA = 0.0;
                _ct5Parameters.CoeffB = 1.0;
                _ct5Parameters.CoeffC = 0.0;
            }
            else if (squaredError > warningTolerance)
            {
                _logger.Warn("The initial choice of A, B and C coefficients for the optimization routine produce significant errors.");
                _logger.Warn($"Coefficients: A {_ct5Parameters.CoeffA}; " + $"B {_ct5Parameters.CoeffB}; C {_ct5Parameters.CoeffC}.");
                _logger.Warn("Average squared error (warning tolerance): " + $"{squaredError} ({warningTolerance})");
                _logger.Warn("The coefficients will still be used as initial values for the " +
                             $"optimization, as they do not exceed the blocker tolerance {errorTolerance}.");
            }
        }

        internal static void ScaleCoefficientsABC(Vector<double> localCoeffs)
        {
            localCoeffs[0] *= 4e-5;
            localCoeffs[1] *= 1.0;
            localCoeffs[2] *= 1e5;
        }

        private void SetCoefficientsABC(Vector<double> localCoeffs)
        {
            _ct5Parameters.CoeffA = localCoeffs[0] * 25000.0;
            _ct5Parameters.CoeffB = localCoeffs[1] * 1.0;
            _ct5Parameters.CoeffC = localCoeffs[2] * 1e-5;
        }

        #endregion

        #region Section: "Inverse"

        /// <summary>
        /// Calculate the inverse X and Y tables.
        /// </summary>
        private void CalculateInverseTables()
        {
            _logger.Info("Calculating Inverse X and Y tables...");
            CalculateInverseTableEntries();
            if (_ct5Parameters.FlagReducedTables == true)
                FillEntriesOutsideReducedField(_ct5Tables.TableInverseX, _ct5Tables.TableInverseY);
            _logger.Info("Inverse X and Y tables successfully computed.");
        }

        /// <summary>
        /// Approximate the inverse tables by polynomial functions and refine the entries by a local search.
        /// </summary>
        private void CalculateInverseTableEntries()
        {
            int firstColumn, lastColumn, firstRow, lastRow;
            if (_ct5Parameters.FlagReducedTables == true)
            {
                firstColumn = _ct5Parameters.FirstColumnReducedTable ?? 0;
                lastColumn = _ct5Parameters.LastColumnReducedTable ?? _itemsPerAxis - 1;
                firstRow = _ct5Parameters.FirstRowReducedTable ?? 0;
                lastRow = _ct5Parameters.LastRowReducedTable ?? _itemsPerAxis - 1;
            }
            else
            {
                firstColumn = 0;
                lastColumn = _itemsPerAxis - 1;
                firstRow = 0;
                lastRow = _itemsPerAxis - 1;
            }

            var inverseFunction = CreateInverseFunction();
            CalculateInitialInverseTables();
            RefineInverseTables();

            Func<ivec2, ivec2> CreateInverseFunction()
            {
                // This factor normalises the sum over samples taken every 4th entry before the
                // square root, giving a root-mean-square style error.
                var factor = 0.0002366863905325444;
                var sse = 0.0;

                var solver = new NelderMeadSimplex(1e-12, 50000);
                var initialGuess = Vector<double>.Build.Dense(5);

                var objectiveX = ObjectiveFunction.Value(input =>
                {
                    var inverseX = CalculateInverseSimplePolynomialFunctionX(input.AsArray());
                    sse = 0.0;
                    for (var column = firstColumn; column < lastColumn; column += 4)
                    {
                        // The expected ratio is the column's position in the field, from -0.5 at
                        // column 0 to +0.5 at column 256. The polynomial models the remainder
                        // between that position and the command ratio.
                        var expectedRatio = -0.5 + column / 256.0;
                        for (var row = firstRow; row < lastRow; row += 4)
                        {
                            var command = new dvec2(_ct5Tables.TableX[row, column], _ct5Tables.TableY[row, column]);
                            var ratio = command / 1048576.0;
                            var inverseRatio = ratio.x + inverseX(ratio);
                            sse += (expectedRatio - inverseRatio) * (expectedRatio - inverseRatio);
                        }
                    }

                    sse *= factor;
                    sse = Math.Sqrt(sse);
                    return sse;
                });
                // The same solver is reused for Y after the initial guess is cleared, so both fits
                // start from all-zero coefficients. The exit reason is not checked.
                var result = solver.FindMinimum(objectiveX, initialGuess);
                var RatioToRatioInverseX = CalculateInverseSimplePolynomialFunctionX(result.MinimizingPoint.AsArray());

                initialGuess.Clear();
                var objectiveY = ObjectiveFunction.Value(input =>
                {
                    var inverseY = CalculateInverseSimplePolynomialFunctionY(input.AsArray());
                    sse = 0.0;
                    for (var row = firstRow; row < lastRow; row += 4)
                    {
                        var expectedRatio = -0.5 + row / 256.0;
                        for (var column = firstColumn; column < lastColumn; column += 4)
                        {
                            var command = new dvec2(_ct5Tables.TableX[row, column], _ct5Tables.TableY[row, column]);
                            var ratio = command / 1048576.0;
                            var inverseRatio = ratio.y + inverseY(ratio);
                            sse += (expectedRatio - inverseRatio) * (expectedRatio - inverseRatio);
                        }
                    }

                    sse *= factor;
                    sse = Math.Sqrt(sse);
                    return sse;
                });
                result = solver.FindMinimum(objectiveY, initialGuess);
                var RatioToRatioInverseY = CalculateInverseSimplePolynomialFunctionY(result.MinimizingPoint.AsArray());

                return commands =>
                {
                    var ratio = (dvec2)commands / 1048576.0;
                    var inverseRatio = new dvec2(RatioToRatioInverseX(ratio), RatioToRatioInverseY(ratio));
                    // Ratios are scaled back by 2^20 and rounded to integer counts.
                    return (ivec2)dvec2.Round(inverseRatio * 1048576.0);
                };
            }

            void CalculateInitialInverseTables()
            {
                var command = default(ivec2);
                for (var row = firstRow; row < lastRow; row++)
                {
                    // The command at grid row r is -524288 + 4096 * r. Row 128 is 0, and row 256
                    // would be +524288, one past the signed range.
                    command.y = (int)Math.Round(-524288.0 + 1048576.0 * row / 256.0);
                    for (var column = firstColumn; column < lastColumn; column++)
                    {
                        command.x = (int)Math.Round(-524288.0 + 1048576.0 * column / 256.0);
                        var inverse = inverseFunction(command);
                        _ct5Tables.TableInverseX[row, column] = inverse.x;
                        _ct5Tables.TableInverseY[row, column] = inverse.y;
                    }
                }
            }

            void RefineInverseTables()
            {
                var command = default(ivec2);
                var position = default(ivec2);
                // The step sizes halve from 4096 counts (one table pitch) down to 1, giving a
                // coarse-to-fine pattern search that accepts any axis step that reduces the
                // distance.
                var stepSizes = new[] {4096, 2048, 1024, 512, 256, 128, 64, 32, 16, 8, 4, 2, 1};

                for (var row = firstRow; row < lastRow; row++)
                {
                    command.y = (int)Math.Round(-524288.0 + 1048576.0 * row / 256.0);
                    for (var column = firstColumn; column < lastColumn; column++)
                    {
                        command.x = (int)Math.Round(-524288.0 + 1048576.0 * column / 256.0);
                        // Inverse entries are offsets, so the searched position is the command
                        // plus the stored offset. It is converted back to an offset at the end.
                        position.x = _ct5Tables.TableInverseX[row, column] + command.x;
                        position.y = _ct5Tables.TableInverseY[row, column] + command.y;

                        // Positions outside the table have no interpolated value, and their
                        // initial offsets are kept unchanged.
                        if (!InterpolatedTableValuesAt(position, out var interpolated))
                            continue;

                        var minDistance = (interpolated - (dvec2)command).Length;
                        foreach (var stepSize in stepSizes)
                        {
                            var steps = new[]
                            {
                                new ivec2(stepSize, 0), new ivec2(-stepSize, 0),
                                new ivec2(0, stepSize), new ivec2(0, -stepSize)
                            };
                            var distance = double.MaxValue;
                            foreach (var step in steps)
                            {
                                var candidate = position + step;
                                if (!InterpolatedTableValuesAt(candidate, out var candidateValue))
                                    continue;

                                distance = Math.Min(distance, ((dvec2)command - candidateValue).Length);
                                if (distance < minDistance)
                                {
                                    minDistance = distance;
                                    position = candidate;
                                }
                            }
                        }

                        _ct5Tables.TableInverseX[row, column] = position.x - command.x;
                        _ct5Tables.TableInverseY[row, column] = position.y - command.y;
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Calculate the inverse simple polynomial function for the given coefficients.
        /// </summary>
        internal static Func<dvec2, double> CalculateInverseSimplePolynomialFunctionX(double[] coeffs)
        {
            Func<dvec2, double> RatioToRatioInverseX =
                (commands) =>
                {
                    var ratioX = commands.x;
                    var ratioY = commands.y;
                    // This is the nested (Horner-style) form of c0 + 2c1*x + 4c2*x*y + 8c4*x*y^2 +
                    // 8c3*x^3, with ratios in [-0.5, 0.5]. The powers of 2 rescale them to [-1,
                    // 1].
                    var inverseErrorX = coeffs[0] + 2.0 * ratioX * (coeffs[1] + 2.0 * ratioY * (coeffs[2] + 2.0 * coeffs[4] * ratioY) + 4.0 * coeffs[3] * ratioX * ratioX);
                    return inverseErrorX;
                };
            return RatioToRatioInverseX;
        }

        /// <summary>
        /// Calculate the inverse simple polynomial function for the given coefficients.
        /// </summary>
        internal static Func<dvec2, double> CalculateInverseSimplePolynomialFunctionY(double[] coeffs)
        {
            Func<dvec2, double> RatioToRatioInverseY =
                (commands) =>
                {
                    var ratioX = commands.x;
                    var ratioY = commands.y;
                    // The Y counterpart swaps the roles of x and y. Here coeffs[3] multiplies x^2
                    // * y and coeffs[4] multiplies y^3.
                    var inverseErrorY = coeffs[0] + 2.0 * ratioY * (coeffs[1] + 2.0 * ratioX * (coeffs[2] + 2.0 * coeffs[3] * ratioX) + 4.0 * coeffs[4] * ratioY * ratioY);
                    return inverseErrorY;
                };
            return RatioToRatioInverseY;
        }

        #region Section: "Inverse XY Tables"


        /// <summary>
        /// Find the correction command position for the given central target command position
        /// through interpolation of the closest grid points, i.e. where tables are defined.
        /// </summary>
        /// <param name="tablePositionInBits">Central position on the field in [-524288, 524287].</param>
        /// <param name="result">Position on the inverse command field</param>
        /// <returns></returns>
        private bool InterpolatedTableValuesAt(ivec2 tablePositionInBits, out dvec2 result)
        {
            // Counts in [-524288, 524288] map to grid coordinates in [0, 256]. Command 0 lands on
            // grid index 128.
            dvec2 posIn256Grid = ((dvec2)tablePositionInBits + 0.5 * 1048576) * 256 / 1048576;

            var x0 = (int)Math.Floor(posIn256Grid.x);
            var x1 = (int)Math.Ceiling(posIn256Grid.x);
            var y0 = (int)Math.Floor(posIn256Grid.y);
            var y1 = (int)Math.Ceiling(posIn256Grid.y);

            // Floor and ceiling both must stay inside 0..256. An exact hit on an integer gives x0
            // == x1 with dx = 0.
            if (x0 < 0 || x1 > 256 || y0 < 0 || y1 > 256)
            {
                result = dvec2.Zero;
                return false;
            }

            var dx = posIn256Grid.x - x0;
            var dy = posIn256Grid.y - y0;

            result.x = (1 - dy) * (_ct5Tables.TableX[y0, x0] * (1 - dx) + _ct5Tables.TableX[y0, x1] * dx) +
                          dy * (_ct5Tables.TableX[y1, x0] * (1 - dx) + _ct5Tables.TableX[y1, x1] * dx);
            result.y = (1 - dy) * (_ct5Tables.TableY[y0, x0] * (1 - dx) + _ct5Tables.TableY[y0, x1] * dx) +
                          dy * (_ct5Tables.TableY[y1, x0] * (1 - dx) + _ct5Tables.TableY[y1, x1] * dx);

            return true;
        }

        #endregion

        #region Section: Computation of L0 and Cos tables

        /// <summary>
        /// Determine the 'l0' and 'cos' tables from the already calculated field correction.
        /// 
        /// lzero(r) = -1 * laser axis coordinate of the working area of the scanhead normalised according to the
        /// current increment scaling. kz * lzero(r) represents the real distance between SH and WP, analogous
        /// analogous to radial parameter. The value is not rounded off and can therefore become negative.
        /// It is equivalent to an inverse Z deviation, therefore it is also known as inverted Z deviation.
        /// </summary>
        private void CalculateL0AndCosTables()
        {
            _logger.Info("Calculating L0 and InvCos tables...");
            _invCosEntriesOutOfRange = 0;
            if (_Correction.Layers <= 1)
            {
                CalculateL0AndCosTablesForSeparatedField();
            }
            else
            {
                CalculateL0AndCosTablesForCombinedField();
            }

            if (_invCosEntriesOutOfRange > 0)
                _logger.Warn($"{_invCosEntriesOutOfRange} 'inverse cosine' entries are outside the permissible range.");
            _logger.Info("L0 and InvCos tables succesfully computed.");
        }

        /// <summary>
        /// Calculate entries of the 'l0' and 'cos' tables for a separated field.
        /// </summary>
        private void CalculateL0AndCosTablesForSeparatedField()
        {
            for (var row = 0; row < _Correction.Rows; ++row)
            {
                for (var column = 0; column < _Correction.Columns; ++column)
                {
                    int rlRow, rlColumn;
                    ToObnelin(out rlRow, out rlColumn, row, column);
                    // A separated field has one layer, so 'l0' comes straight from the Z command
                    // and invCos is zero throughout.
                    var dl = calculateDsAt(_Correction[2, 0, rlRow, rlColumn]);
                    _ct5Tables.TableL0[row, column] = ConvertDlToCountResolution(rlRow, rlColumn, dl);
                }
            }

            Array.Clear(_ct5Tables.TableCos, 0, _ct5Tables.TableCos.Length);
        }

        /// <summary>
        /// Calculate entries of the 'l0' and 'cos' tables for a combined field.
        /// </summary>
        private void CalculateL0AndCosTablesForCombinedField()
        {
            var sizePerIncrement = _ct5Parameters.FieldSizeXY / 256.0; // size in mm of one increment
            var offsetInmm = - 0.5 * _ct5Parameters.FieldSizeXY;

            var rows = _ct5Tables.TableX.GetLength(0);
            var columns = _ct5Tables.TableX.GetLength(1);
            for (var row = 0; row < rows; ++row)
            {
                var slPositionY = row * sizePerIncrement.y + offsetInmm.y;
                for (var column = 0; column < columns; ++column)
                {
                    var slPositionX = column * sizePerIncrement.x + offsetInmm.x;
                    var (dl, invCos) = CalculateSetpointsAt(slPositionX, slPositionY);

                    int rlRow, rlColumn;
                    ToObnelin(out rlRow, out rlColumn, row, column);

                    _ct5Tables.TableL0[row, column] = ConvertDlToCountResolution(rlRow, rlColumn, dl);
                    _ct5Tables.TableCos[row, column] = ConvertInvCosToCountResolution(rlRow, rlColumn, invCos);
                }
            }
        }

        /// <summary>
        /// Convert difference distance dl to counts, i.e. 2^-20 resolution.
        /// </summary>
        /// <param name="dl">The calculated dl value</param>
        private int ConvertDlToCountResolution(int rlRow, int rlColumn, DoubleType dl)
        {
            // Truncation (not rounding) to counts, limited to the unsigned 20-bit range [0,
            // 1048575] that WriteBitResolution accepts.
            var res = (int)(dl * _ct5Parameters.Kxy);
            if (res < 0)
            {
                _logger.Warn($"'dl' = {dl} at row={rlRow} column={rlColumn} is outside the permissible range");
                res = 0;
            }
            else if (res > 1048575)
            {
                _logger.Warn($"'dl' = {dl} at row={rlRow} column={rlColumn} is outside the permissible range");
                res = 1048575;
            }

            return res;
        }

        /// <summary>
        /// Convert input to counts, i.e. 2^-20 resolution.
        /// </summary>
        /// <param name="invCos">the calculated cos value</param>
        private int ConvertInvCosToCountResolution(int rlRow, int rlColumn, DoubleType invCos)
        {
            // Values just under 1 are snapped to 1 so rounding noise does not push them below zero
            // and count as out of range.
            if (invCos < 1.0 && invCos > 0.999999)
            {
                invCos = 1.0;
            }

            // For example, invCos = 1.001 gives (0.001 * 1048575), truncated to 1048.
            var res = (int)((invCos - 1.0) * 1048575.0);
            if (res < 0)
            {
                ++_invCosEntriesOutOfRange;
                res = 0;
            }
            else if (res > 1048575)
            {
                ++_invCosEntriesOutOfRange;
                res = 1048575;
            }

            return res;
        }

        /// <summary>
        /// Calculate the dl and cos-alpha for the given target position.
        /// </summary>
        /// <returns>Tuple of dl (corrected distance) and invCos-factor</returns>
        private (DoubleType, DoubleType) CalculateSetpointsAt(DoubleType slPositionX, DoubleType slPositionY)
        {
            DoubleType dl, invCos;

            var halfZOfFieldInSLsystem = 0.5 * _Correction.FieldSizeZ;
            // minZForCalc is the lowest layer whose stretched position still lies in the field.
            // Near the field edge it rises towards the top plane.
            var minZForCalc = Math.Max(-0.5 * _Correction.FieldSizeZ,
                Math.Max((1 - 0.5 * _Correction.FieldSizeY / Math.Abs(slPositionX)) / _ct5Parameters.StretchX,
                    (1 - 0.5 * _Correction.FieldSizeX / Math.Abs(slPositionY)) / _ct5Parameters.StretchY));
            // If only the top plane is reachable, no slope can be fitted. invCos is then fixed at
            // 1 and dl is extrapolated from that plane.
            if (Math.Abs(minZForCalc - halfZOfFieldInSLsystem) < 1e-6)
            {
                // Only the top plane can be evaluated:
                const DoubleType invCosShift = 1.0;
                var xV = slPositionX * (1.0 - _ct5Parameters.StretchX * halfZOfFieldInSLsystem);
                var yV = slPositionY * (1.0 - _ct5Parameters.StretchY * halfZOfFieldInSLsystem);
                var zk = ZkAtLayerIdx(xV, yV, halfZOfFieldInSLsystem);
                invCos = invCosShift;
                dl = calculateDsAt(zk) + invCos * halfZOfFieldInSLsystem;
            }
            else
            {
                var zOffset = ZkAtLayerIdx(slPositionX, slPositionY, 0);
                dl = calculateDsAt(zOffset);

                var layerIncrementInMm = _Correction.FieldSizeZ / (_Correction.Layers - 1);

                // Compute average 'cos-alpha' ratio (dl - dl(z)) / z over the layers.
                invCos = 0.0;
                var ct = 0;
                for (var localZ = halfZOfFieldInSLsystem; localZ >= minZForCalc; localZ -= layerIncrementInMm)
                {
                    // Layers within 10 mm of the middle plane are skipped, because dividing by a
                    // small localZ would amplify noise in the slope.
                    if (Math.Abs(localZ) < 10) // Skip layers close to the middle plane
                    {
                        continue;
                    }

                    var xV = slPositionX * (1.0 - _ct5Parameters.StretchX * localZ);
                    var yV = slPositionY * (1.0 - _ct5Parameters.StretchY * localZ);

                    var zk = ZkAtLayerIdx(xV, yV, localZ);
                    var invCosi = calculateDsAt(zk);
                    // invCos is the mean slope (dl - dl(z)) / z of the axial distance over the
                    // remaining layers.
                    invCos += (dl - invCosi) / localZ;
                    ++ct;
                }

                invCos = ct > 0 ? invCos / ct : 1.0;
            }

            return (dl, invCos);
        }

        /// <summary>
        /// Query the Z command of the field correction at the given scanlab position.
        /// </summary>
        private DoubleType ZkAtLayerIdx(DoubleType slPositionX, DoubleType slPositionY, DoubleType slPositionZ)
        {
            var rlPosition = new dvec3(ToObnelinPosition(new dvec2(slPositionX, slPositionY)), slPositionZ);
            var rlAxes = new double[3];
            _Correction.GetCommandAt(rlAxes, rlPosition);
            return rlAxes[2];
        }

        #endregion


        #region Save new Ct5 file header

        /// <summary>
        /// Saves the header into a buffer. The ct5 format header has 64 bytes.
        /// See the class summary for the layout.
        /// </summary>
        private void Save_Ct5_Header(byte[] buffer, string correctionFilename)
        {
            // Flags that were not loaded from a file default from the axis count. Loaded flags are
            // kept.
            _ct5Parameters.Flag3D ??= _Correction.Axes == 3;
            _ct5Parameters.FlagL0AndCosTables ??= _Correction.Axes == 3;


            var header1 = ((_ct5Parameters.FlagL0AndCosTables == true ? 2 : 0) + (_ct5Parameters.Flag3D == true ? 1 : 0));
            Array.Copy(BitConverter.GetBytes(header1), 0, buffer, 0, 4);

            var kxyInMilliRad = _ct5Parameters.Kxy;
            // Convert.ToUInt32 rounds Kxy * 1000. A 100 mm field gives 10485760.
            Array.Copy(BitConverter.GetBytes(Convert.ToUInt32(1000.0 * kxyInMilliRad)), 0, buffer, 4, 4);

            _ct5Parameters.FlagLens ??= HasLensDistortion();

            var bForFocalLength = _ct5Parameters.FlagLens == true;
            var bForWorkingDistance = !bForFocalLength;
            if (bForFocalLength && double.IsNaN(_Correction.OpticalParam.FocalLength))
                throw new ApplicationException(
                    "The focal length must be defined (system with mounted lens).");
            if (bForWorkingDistance && double.IsNaN(_Correction.OpticalParam.Y2Z0))
                throw new ApplicationException(
                    "The parameter Y2Z0 must be defined (system without mounted lens).");

            var paramA = bForFocalLength ? _Correction.OpticalParam.FocalLength : _Correction.OpticalParam.Y2Z0;
            // The value is stored divided by 50 (times 0.02) and rounded. 163 mm is written as 3,
            // so it is read back as 150.
            Array.Copy(BitConverter.GetBytes(Convert.ToUInt32(0.02 * paramA)), 0, buffer, 8, 4);

            // The write uses UInt32 conversion, so negative stretch would throw. SetStretchFactors
            // keeps stretch non-negative.
            Array.Copy(BitConverter.GetBytes(Convert.ToUInt32((34359738368.0 / kxyInMilliRad) * _ct5Parameters.StretchX)), 0, buffer, 12, 4);
            Array.Copy(BitConverter.GetBytes(Convert.ToUInt32((34359738368.0 / kxyInMilliRad) * _ct5Parameters.StretchY)), 0, buffer, 16, 4);

            Array.Copy(BitConverter.GetBytes(Convert.ToInt32(16 * _ct5Parameters.CoeffA)), 0, buffer, 20, 4);
            Array.Copy(BitConverter.GetBytes(Convert.ToInt32(65536 * _ct5Parameters.CoeffB)), 0, buffer, 24, 4);
            Array.Copy(BitConverter.GetBytes(Convert.ToInt32(134217728 * _ct5Parameters.CoeffC)), 0, buffer, 28, 4);

            UInt32 upperBound = 9999;
            upperBound = Math.Max(2, Math.Min(upperBound, 9999));
            Array.Copy(BitConverter.GetBytes(upperBound), 0, buffer, 32, 4);

            // Lens: 1, mirror: 0
            var isLens = (uint)(bForFocalLength ? 10 : 0);
            // Type 9 is written when no type was loaded.
            _ct5Parameters.CorrectionType ??= 9u;
            var correctionType = (uint)_ct5Parameters.CorrectionType;
            Array.Copy(BitConverter.GetBytes(isLens + correctionType), 0, buffer, 36, 4);

            // Save version number 100 * Major + Minor Version
            // so that, for instance, '1' is the file format of version 0.1.0
            var majorVersion = 50000;
            var minorVersion = Assembly.GetExecutingAssembly().GetName().Version;
            // The assembly version 1.2 gives 102, and the header holds 50000 * 1000 + 102 =
            // 50000102. Only the low 4 bytes of the long are copied, which is enough because the
            // value fits in 32 bits.
            var version = (100 * minorVersion.Major + minorVersion.Minor) % 1000; // 0.1.0 => 00001 
            Array.Copy(BitConverter.GetBytes(1000L * majorVersion + version), 0, buffer, 40, 4);

            // Inverse tables flag and cylinder correction flag
            var corrInverse = (uint)(_ct5Parameters.FlagInverseTables == true ? 1 : 0);
            var corrCylinder = 0u;
            Array.Copy(BitConverter.GetBytes(corrInverse + (2 * corrCylinder)), 0, buffer, 44, 4);

            // A single angle is written, taken from MaxAngleX. At 22.5 the stored value is 21600.
            Array.Copy(BitConverter.GetBytes(Convert.ToUInt32(960.0 * _Correction.MaxAngleX)), 0, buffer, 48, 4);

            var argIdx = DetermineArgumentIndex(correctionFilename);
            Array.Copy(BitConverter.GetBytes(argIdx), 0, buffer, 52, 4);

            var truncateOffsetZ = 0.0;
            var truncatedOffsetX = 0.0;

            // Both offsets are zero, so this field always holds 0, matching the format
            // description.
            Array.Copy(BitConverter.GetBytes(Convert.ToUInt32(1000000.0 * (Math.Round(0.001 * truncateOffsetZ, 2)) +
                        1000.0 * truncatedOffsetX)), 0, buffer, 56, 4);

            // Reduced field tables
            var corrTbls = (uint)(_ct5Parameters.FlagReducedTables == true ? 2 : 0);
            Array.Copy(BitConverter.GetBytes(corrTbls), 0, buffer, 60, 4);
        }

        /// <summary>
        /// Determine if the given correction has a flat Z command over the field.
        /// </summary>
        private bool HasLensDistortion()
        {
            if (_Correction.Axes < 3)
                return true;

            var minZ = double.MaxValue;
            var maxZ = double.MinValue;

            for (var column = 0; column < _Correction.Columns; column++)
            {
                for (var row = 0; row < _Correction.Rows; row++)
                {
                    var z = _Correction[2, 0, row, column];
                    minZ = Math.Min(minZ, z);
                    maxZ = Math.Max(maxZ, z);
                }
            }

            // A spread of less than 100 counts in the first layer's Z commands is treated as flat
            // and selects the lens parameter.
            return maxZ - minZ < 100;
        }

        /// <summary>
        /// Calculate the additional info flag from the name.
        /// </summary>
        internal static int DetermineArgumentIndex(string filename)
        {
            // Filename is in the form of {2D|3D}_{accessory}-{number...}.
            filename = Path.GetFileName(filename);
            // The greedy capture takes everything up to the last '-digit' sequence.
            // "3D_AS-F-5.ct5" gives "AS-F" (103), while "3D_ASV-12.ct5" gives "ASV" (102). Names
            // that do not match give 100.
            var match = Regex.Match(filename, @"[23]D_(.+)-(\d.*)");
            if (!match.Success)
                // No default settings.
                return 100;

            var accessoryMapping = new Dictionary<string, int>
            {
                {"AS", 101}, {"ASV", 102}, {"AS-F", 103}, {"LT", 104}, {"LTM", 105}
            };
            return accessoryMapping.TryGetValue(match.Groups[1].Value, out var value) ? value : 100;
        }
        #endregion

        #region Save tables and checksum

        /// <summary>
        /// Allocate a buffer and convert the tables into byte streams.
        /// </summary>
        private byte[] CreateBufferOfTables()
        {
            var tableCount = DetermineTableCount();
            var buffer = new byte[tableCount * _tableSize];
            var masterStreamIndex = 0;

            WriteCountResolution(buffer, masterStreamIndex * _tableSize, _ct5Tables.TableX);
            masterStreamIndex = 1;
            WriteCountResolution(buffer, masterStreamIndex * _tableSize, _ct5Tables.TableY);

            if (_ct5Parameters.FlagInverseTables == true)
            {
                masterStreamIndex = 2;
                WriteInverseCountResolution(buffer, masterStreamIndex * _tableSize, _ct5Tables.TableInverseX);
                masterStreamIndex = 3;
                WriteInverseCountResolution(buffer, masterStreamIndex * _tableSize, _ct5Tables.TableInverseY);
            }
            else if (_ct5Parameters.FlagL0AndCosTables == true)
            {
                masterStreamIndex = 2;
                // The inverse slots must exist in the file layout when L0/cos follow, so they are
                // written as zeros.
                Array.Clear(buffer, masterStreamIndex * _tableSize, _tableSize);
                masterStreamIndex = 3;
                Array.Clear(buffer, masterStreamIndex * _tableSize, _tableSize);
            }

            if (_ct5Parameters.FlagL0AndCosTables == true)
            {
                masterStreamIndex = 4;
                WriteBitResolution(buffer, masterStreamIndex * _tableSize, _ct5Tables.TableL0);
                masterStreamIndex = 5;
                WriteBitResolution(buffer, masterStreamIndex * _tableSize, _ct5Tables.TableCos);
            }

            return buffer;
        }

        /// <summary>
        /// Write a table of X or Y commands as unsigned 20 bit values.
        /// </summary>
        internal static void WriteCountResolution(byte[] buffer, int index, int[,] table)
        {
            var column = 0;
            var row = 0;
            var count = _itemsPerAxis * _itemsPerAxis;
            while (--count >= 0)
            {
                // The offset maps [-524288, 524287] onto [0, 1048575]. Values outside the range
                // throw, either inside Convert.ToUInt32 for negatives or at the check below.
                var value = Convert.ToUInt32(table[row, column] + 524288);
                if (value >= 1048576u)
                    throw new OverflowException();
                Array.Copy(BitConverter.GetBytes(value), 0, buffer, index, sizeof(uint));
                index += sizeof(uint);
                if (++column >= _itemsPerAxis)
                {
                    column = 0;
                    row++;
                }
            }
        }

        /// <summary>
        /// Write a table of inverse X or Y commands.
        /// </summary>
        internal static void WriteInverseCountResolution(byte[] buffer, int index, int[,] table)
        {
            var column = 0;
            var row = 0;
            var count = _itemsPerAxis * _itemsPerAxis;
            while (--count >= 0)
            {
                // Inverse offsets are written without a range check and as signed values, unlike
                // the X/Y tables.
                var value = table[row, column] + 524288;
                Array.Copy(BitConverter.GetBytes(value), 0, buffer, index, sizeof(int));
                index += sizeof(int);
                if (++column >= _itemsPerAxis)
                {
                    column = 0;
                    row++;
                }
            }
        }

        /// <summary>
        /// Write a table of unsigned 20 bit values ('l0' or 'cos').
        /// </summary>
        internal static void WriteBitResolution(byte[] buffer, int index, int[,] table)
        {
            var column = 0;
            var row = 0;
            var count = _itemsPerAxis * _itemsPerAxis;
            while (--count >= 0)
            {
                var value = Convert.ToUInt32(table[row, column]);
                if (value >= 1048576u)
                    throw new OverflowException();
                Array.Copy(BitConverter.GetBytes(value), 0, buffer, index, sizeof(uint));
                index += sizeof(uint);
                if (++column >= _itemsPerAxis)
                {
                    column = 0;
                    row++;
                }
            }
        }

        /// <summary>
        /// Calculate the checksum for the given buffer.
        /// </summary>
        internal static uint CalculateChecksum(byte[] buffer, int offset, int count)
        {
            // Process whole 4-byte words only:
            count /= sizeof(uint);

            uint wChecksum = 0xAAAAAAAA;
            while (--count >= 0)
            {
                var uint32 = BitConverter.ToUInt32(buffer, offset);
                wChecksum ^= uint32;
                offset += sizeof(uint);
            }

            return wChecksum;
        }

        #endregion

        #region Ct5Tables

        private class Ct5Tables
        {
            /// <summary>
            /// Clear reuses the fixed 257x257 arrays. Table identities never change, so references
            /// held elsewhere stay valid.
            /// </summary>
            public void Clear()
            {
                Array.Clear(TableX, 0, TableX.Length);
                Array.Clear(TableY, 0, TableY.Length);

                Array.Clear(TableInverseX, 0, TableInverseX.Length);
                Array.Clear(TableInverseY, 0, TableInverseY.Length);

                Array.Clear(TableL0, 0, TableL0.Length);
                Array.Clear(TableCos, 0, TableCos.Length);
            }

            /// <summary>
            /// Table including the x command for the given column and row in [20 bits].
            /// </summary>
            public int[,] TableX { get; } = new int[_itemsPerAxis, _itemsPerAxis];

            /// <summary>
            /// Table including the y command for the given column and row in [20 bits].
            /// </summary>
            public int[,] TableY { get; } = new int[_itemsPerAxis, _itemsPerAxis];

            /// <summary>
            /// Table containing the inverse x command offsets.
            /// </summary>
            public int[,] TableInverseX { get; } = new int[_itemsPerAxis, _itemsPerAxis];

            /// <summary>
            /// Table containing the inverse y command offsets.
            /// </summary>
            public int[,] TableInverseY { get; } = new int[_itemsPerAxis, _itemsPerAxis];


            /// <summary>
            /// The difference distance given by laser axis coordinate of the working area of the scanhead
            /// normalised according to the current increment scaling. 'dl * kxy' represents the real distance
            /// between scanhead and working plane, analogous to ParFocalLength. The value is not rounded off and
            /// can therefore be negative.
            /// </summary>
            public int[,] TableL0 { get; } = new int[_itemsPerAxis, _itemsPerAxis];

            /// <summary>
            /// Parameter of inverse rotation of the scan system ('inverse cosine' minus one in 2^-20 resolution).
            /// </summary>
            public int[,] TableCos { get; } = new int[_itemsPerAxis, _itemsPerAxis];
        }

        #endregion

        #region Ct5Parameters

        /// <summary>
        /// Parameters stored in the header of a Ct5 file.
        /// </summary>
        private class Ct5Parameters
        {
            private double _kxy;

            /// <summary>
            /// x,y-Scale Factor in counts per mm. Setting it also sets Kz and the field size.
            /// </summary>
            public double Kxy
            {
                get => _kxy;
                set
                {
                    _kxy = value;
                    // Kz is always Kxy / 16, so every setter path keeps Kz and FieldSizeXY
                    // consistent. For example, Kxy 10485.76 gives Kz 655.36 and a field of 100 mm.
                    Kz = 0.0625 * _kxy;
                    FieldSizeXY = new dvec2(1048576 / _kxy);
                }
            }

            /// <summary>
            /// Stretch distortion in x-direction; stored as StretchX * 2^35 / Kxy.
            /// </summary>
            public double StretchX { get; set; }

            /// <summary>
            /// Stretch distortion in y-direction; stored as StretchY * 2^35 / Kxy.
            /// </summary>
            public double StretchY { get; set; }

            /// <summary>
            /// Z-Scale Factor.
            /// </summary>
            public double Kz { get; private set; }

            public dvec2 FieldSizeXY { get; private set; }

            /// <summary>
            /// Coefficient A for z-calculation.
            /// </summary>
            public double CoeffA { get; set; }

            /// <summary>
            /// Coefficient B for z-calculation.
            /// </summary>
            public double CoeffB { get; set; }

            /// <summary>
            /// Coefficient C for z-calculation.
            /// </summary>
            public double CoeffC { get; set; }

            /// <summary>
            /// Creates a 3D Correction Table. In this table there is written a z axis for each x, y value.
            /// </summary>
            public bool? Flag3D { get; set; }

            /// <summary>
            /// Creates the l0 and cos table. The l0 gives the information about the focus and the distance 
            /// to the scanner. The cos table defines the parameter of inverse rotation of the SL.
            /// </summary>
            public bool? FlagL0AndCosTables { get; set; }

            /// <summary>
            /// Creates a Lookup Table with an inverted correction.
            /// </summary>
            public bool? FlagInverseTables { get; set; }

            /// <summary>
            /// The tables are only valid within a reduced field.
            /// </summary>
            public bool? FlagReducedTables { get; set; }

            /// <summary>
            /// True for a system with mounted lens; ParameterA is then the focal length.
            /// </summary>
            public bool? FlagLens { get; set; }

            /// <summary>
            /// Correction type stored in the header.
            /// </summary>
            public uint? CorrectionType { get; set; }

            /// <summary>
            /// Maximum deflection angle, stored in 1/960 increments.
            /// </summary>
            public double? MaxAngle { get; set; }

            /// <summary>
            /// Focal length (with lens) or Y2Z0 (without lens), stored divided by 50.
            /// </summary>
            public double? ParameterA { get; set; }

            /// <summary>
            /// Only needed for reduced fields (flagReducedTables = true).
            /// Defines the reduced fields first column
            /// </summary>
            public int? FirstColumnReducedTable { get; set; }

            /// <summary>
            /// Only needed for reduced fields (flagReducedTables = true).
            /// Defines the reduced fields last column
            /// </summary>
            public int? LastColumnReducedTable { get; set; }

            /// <summary>
            /// Only needed for reduced fields (flagReducedTables = true).
            /// Defines the reduced fields first row
            /// </summary>
            public int? FirstRowReducedTable { get; set; }

            /// <summary>
            /// Only needed for reduced fields (flagReducedTables = true).
            /// Defines the reduced fields last row
            /// </summary>
            public int? LastRowReducedTable { get; set; }

            public override string ToString()
            {
                return $"Kxy={Kxy}, Kz={Kz}, FieldSize={FieldSizeXY}, SX={StretchX}, SY={StretchY}, A={CoeffA}, B={CoeffB}, C={CoeffC}";
            }
        }
        #endregion

        #region Ct5Logger

        private class Ct5Logger
        {
            private readonly ILogger _logger;

            /// <summary>
            /// Store the field correction name for event logging.
            /// </summary>
            public string FieldCorrectionName { get; set; } = string.Empty;

            public Ct5Logger()
            {
                _logger = InstanceResolver.Create<ILogger>() ?? LoggerFactory.GetLogger(nameof(Ct5Formatter));
            }

            /// <summary>
            /// Log an info message.
            /// </summary>
            public void Info(string message)
            {
                // Messages are prefixed with the file name once Load has set it. Saving does not
                // set it.
                if (string.IsNullOrEmpty(FieldCorrectionName))
                    _logger.Info(message ?? "");
                else
                    _logger.Info(FieldCorrectionName + ": " + message);
            }

            /// <summary>
            /// Log a warning.
            /// </summary>
            public void Warn(string message)
            {
                if (string.IsNullOrEmpty(FieldCorrectionName))
                    _logger.Warn(message ?? "");
                else
                    _logger.Warn(FieldCorrectionName + ": " + message);
            }

        }

        #endregion
    }

    #endregion
}
