/*
 * Reads and writes 65 by 65 galvo correction tables for the Standard16 type. Import parses a text
 * table: header keys before the first "start" line, then one numeric row per point. It infers the
 * table layout from the header keys and the column count, and sizes the shared _Correction grid.
 * It sets the optical parameters and then writes the points into the grid in sorted order. Load
 * and DoSave are inverse binary routines: each point is three 16-bit words, stored as offsets from
 * an evenly spaced nominal grid.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.Utils;
using static OBNELIN.Marker.Corrections.CorrectionFileAnalyzer;

[assembly: AssemblyVersion("2.28.1.0")]

namespace OBNELIN.Marker.Corrections
{
    /// <summary>
    /// Fills the FieldCorrection passed to the base class. Import may change its type to Standard20
    /// when the text table has Z positions.
    /// </summary>
    internal class Standard16Formatter : CorrectionFormatter
    {
        /// <summary>
        /// Starts at 3; Import lowers it to 2 without lens columns, sets 4 for magnification tables
        /// and 5 to 7 for extensions, then raises it to at least 3. Load always reads three words
        /// per point.
        /// </summary>
        private int _axes = 3;
        /// <summary>
        /// Grid size that the binary format requires in both directions. Load creates this size and
        /// DoSave refuses any other.
        /// </summary>
        private readonly int _itemsPerAxis = 65;

        /// <summary>
        /// Both counts are overwritten by Import from the number of distinct Z positions and
        /// magnification values.
        /// </summary>
        private int _maxLayers = 17;
        private int _maxMagnifications = 1;

        /// <summary>
        /// Import picks the layout from the "extensionaxis" and "4d" header keys, or else from the
        /// column count of the first data row.
        /// </summary>
        private enum TxzStructure
        {
            gcdWithoutZ,
            gcdWithZ,
            fc3,
            fc3Magnification,
            fc3MagnificationX,
            fc3X,
            Extension
        }

        public Standard16Formatter(FieldCorrection fc)
            : base(fc)
        {
            SupportedTypes = new[] { CorrectionType.Standard16 };
        }

        /// <summary>
        /// Data rows are only accepted after a line starting with "start". Earlier lines are
        /// "key:value" headers matched in lower case. Numeric headers that are missing keep NaN,
        /// but a present value that fails to parse becomes 0, because TryParse writes 0 on failure.
        /// </summary>
        public override void Import(string filename)
        {
            var parser = new TxzStandardParser(_Correction);
            var lines = new List<double[]>();
            var items = new List<Txz>();

            var aperture = double.NaN;
            var focalLength = double.NaN;
            var maxLensTravel = double.NaN;
            var maxGalvoAngle = double.NaN;
            var o2X = double.NaN;
            var x2Y = double.NaN;
            var y2Z = double.NaN;
            var workingDist = double.NaN;
            var fieldOffsetZ = 0.0;
            bool isFocusShifter = false;
            TxzStructure structure = TxzStructure.gcdWithoutZ;
            Axes usedAxes = Axes.X | Axes.Y;
            using (var sr = new StreamReader(filename))
            {
                // Stays -1 until the first "start" line and only increases after that, so headers
                // are read only before it and cnt is 0 only for the first data row.
                var cnt = -1;
                while (true)
                {
                    var lin = sr.ReadLine();
                    if (lin == null) break;

                    if (lin.ToLower().StartsWith("start")) cnt++;
                    else if (cnt < 0)
                    {
                        var parameters = lin.ToLower().Split(':');
                        switch (parameters[0])
                        {
                            case "aperture":
                                Double.TryParse(parameters[1], NumberStyles.Float, CultureInfo.InvariantCulture, out aperture);
                                break;
                            case "focallength":
                                Double.TryParse(parameters[1], NumberStyles.Float, CultureInfo.InvariantCulture, out focalLength);
                                break;
                            case "maxlenstravel":
                                Double.TryParse(parameters[1], NumberStyles.Float, CultureInfo.InvariantCulture, out maxLensTravel);
                                break;
                            case "xymaxgalvoangles":
                                Double.TryParse(parameters[1], NumberStyles.Float, CultureInfo.InvariantCulture, out maxGalvoAngle);
                                break;
                            case "objtox":
                                double.TryParse(parameters[1], NumberStyles.Float, CultureInfo.InvariantCulture, out o2X);
                                break;
                            case "xtoy":
                                double.TryParse(parameters[1], NumberStyles.Float, CultureInfo.InvariantCulture, out x2Y);
                                break;
                            case "yrad":
                                double.TryParse(parameters[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y2Z);
                                break;
                            case "workingdistance":
                                Double.TryParse(parameters[1], NumberStyles.Float, CultureInfo.InvariantCulture, out workingDist);
                                break;
                            case "focusshifter":
                                isFocusShifter = parameters[1].Trim() == "1";
                                break;
                            case "extensionaxis":
                                if (parameters[1].Trim() == "1")
                                {
                                    structure = TxzStructure.Extension;
                                    usedAxes |= Axes.Auxiliary2;
                                }
                                break;
                            case "4d":
                                if (parameters[1].Trim() == "1") structure = TxzStructure.fc3Magnification;
                                break;
                            case "info":
                                // Reads the text from the original-case line, not the lower-cased
                                // one, and turns literal backslash-n pairs into real newlines.
                                if (lin.Length > "Info:".Length) _Correction.ExtraInfo = lin.Substring("Info:".Length).Trim().Replace("\\n", "\n");
                                break;
                        }
                    }
                    else
                    {
                        var value = 0.0;
                        // The Where and Select lambdas share the captured value. Deferred LINQ
                        // runs TryParse and then the projection per token, so each number is read
                        // right after it is parsed. Non-numeric tokens are dropped.
                        var lineContent = Regex.Split(lin, @"[ \t]+").Where(n => Double.TryParse(n, NumberStyles.Float, CultureInfo.InvariantCulture, out value)).Select(n => value).ToArray();
                        // Rows with fewer than four numbers are skipped and do not advance cnt.
                        if (lineContent.Length < 4) continue;
                        // Gives the parser the first data row, which sets the field size from its
                        // first and third numbers.
                        if (cnt == 0) parser.FirstItems = lineContent;

                        lines.Add(lineContent);
                        cnt++;
                    }
                }
            }

            // With no header override, a Z column is assumed when the first row has 5 columns, or
            // 7 or more.
            if (structure == TxzStructure.gcdWithoutZ && (lines[0].Length == 5 || lines[0].Length >= 7)) structure = TxzStructure.fc3;

            var hasZ = lines[0].Length == 5 || lines[0].Length >= 7;
            // Example: a 7-column row sets both hasZ and has4D. A 4-column row sets neither, so
            // _axes drops to 2 and extra ends up empty.
            var has4D = lines[0].Length == 6 || lines[0].Length == 7;

            if (!has4D) _axes = 2;
            if (structure == TxzStructure.fc3Magnification) _axes = 4;

            var indexLens1 = 5;
            // Lens 2 is the last column, except in magnification tables where it is column 7. Aux1
            // (column 9) is only read for those tables.
            var indexLens2 = structure != TxzStructure.fc3Magnification ? lines[0].Length - 1 : 7;

            var indexAux1 = 9;
            var extra = new double[_axes - 2];
            // Highest lens reading times 1000, given to the parser as the maximum lens position
            // and used for the focus-shifter offset.
            if (_axes > 2) extra[0] = lines.Max(item => item[indexLens1]) * 1000;
            if (_axes > 3) extra[1] = lines.Max(item => item[indexLens2]) * 1000;

            // Grid size comes from distinct values: columns from column 2 and rows from column 0.
            // This assumes every point of a full grid appears exactly once.
            var maxColumns = lines.Select(item => item[2]).Distinct().Count();
            var maxRows = lines.Select(item => item[0]).Distinct().Count();
            _maxLayers = hasZ ? lines.Select(item => item[4]).Distinct().Count() : 1;

            {
                if (structure != TxzStructure.Extension)
                {
                    // Feeds the raw columns to the Txz constructor in the order 0, 2, 1, 3. Values
                    // a layout lacks are passed as NaN.
                    foreach (var line in lines)
                        items.Add(new Txz(line[0],
                                          line[2],
                                          line[1],
                                          line[3],
                                          hasZ ? line[4] : double.NaN,
                                          (_axes > 3) ? line[indexAux1] : double.NaN,
                                          (_axes > 2) ? line[indexLens1] : double.NaN,
                                          (_axes > 3) ? line[indexLens2] : double.NaN,
                                          double.NaN));
                }
                else
                {
                    // Extension tables only keep position and column 5; the other axes are
                    // restored from the existing correction later.
                    foreach (var line in lines)
                        items.Add(new Txz { PositionX = line[0], PositionY = line[2], PositionZ = hasZ ? line[4] : Double.NaN, LensCamera = line[5] });
                }
            }
            

            _maxMagnifications = structure == TxzStructure.fc3Magnification ? items.Select(item => item.Magnification).Distinct().Count() : 1;
            // Ratio of the largest to the smallest magnification. Example: values 1.0 and 2.5 give
            // 2.5.
            var magnification = structure == TxzStructure.fc3Magnification ? items.Max(item => item.Magnification) / items.Min(item => item.Magnification) : 1;

            // Field extent is the span of positions times 1000. Example: X from -50 to 50 gives
            // 100000.
            var sizeX = (items.Max(item => item.PositionX) - items.Min(item => item.PositionX)) * 1000;
            var sizeY = (items.Max(item => item.PositionY) - items.Min(item => item.PositionY)) * 1000;
            var sizeZ = 0.0;

            if (hasZ)
            {
                _Correction.CorrectionType = CorrectionType.Standard20;

                var minZ = items.Min(item => item.PositionZ) * 1000;
                var maxZ = items.Max(item => item.PositionZ) * 1000;
                sizeZ = Math.Abs(maxZ - minZ);
                // Centres the Z range. Example: Z from -2 to 4 gives minZ -2000, maxZ 4000, sizeZ
                // 6000 and fieldOffsetZ -1000.
                fieldOffsetZ = (maxZ + minZ) / -2;
            }

            if (!Double.IsNaN(maxLensTravel)) _Correction.MaxLensTravel = maxLensTravel * 1000;

            // Two-column tables still get a third axis in the grid; Load and DoSave also work with
            // three axes.
            _axes = Math.Max(_axes, 3);

            var generateCorrectionFile = new FieldCorrection(CorrectionType.Standard20);

            if (structure != TxzStructure.Extension)
            {
                // Re-creating the grid must happen before the indexed writes below.
                _Correction.Create(maxColumns, maxRows, _maxLayers, _maxMagnifications, _axes);
                if (_maxLayers > 1) usedAxes |= Axes.Z;
                // The auxiliary axis is only flagged when magnification varies and LensZ2 takes
                // more than one value.
                if (magnification > 1 && items.Select(x => x.LensZ2).Distinct().Count() > 1) usedAxes |= Axes.Auxiliary;

                var headFormat = GetScanHeadFormat(false, magnification, usedAxes.HasFlag(Axes.Auxiliary), usedAxes.HasFlag(Axes.Auxiliary1), usedAxes.HasFlag(Axes.Auxiliary2), 2);

                _Correction.OpticalParam = new OpticalParameters
                {
                    FieldSize = new Point3D(sizeX, sizeY, sizeZ),
                    FocalLength = focalLength * 1000,
                    MaxAngleX = !double.IsNaN(maxGalvoAngle) ? (maxGalvoAngle * Math.PI / 180.0) : _Correction.OpticalParam.MaxAngleX,
                    MaxAngleY = !double.IsNaN(maxGalvoAngle) ? (maxGalvoAngle * Math.PI / 180.0) : _Correction.OpticalParam.MaxAngleY,
                    MaxLensTravel = _Correction.MaxLensTravel,
                    O2X = o2X * 1000,
                    X2Y = x2Y * 1000,
                    Y2Z0 = y2Z * 1000,
                    WorkingDistance = workingDist * 1000,
                    Aperture = aperture * 1000,
                    FieldOffset = new Point3D(0, 0, fieldOffsetZ),
                    XLayers = maxRows.ToLayer(),
                    YLayers = maxColumns.ToLayer(),
                    ZLayers = _maxLayers.ToLayer(),
                    MLayers = _maxMagnifications.ToLayer(),
                    HeadFormat = headFormat,
                    MaxMagnification = magnification,
                    UsedAxes = usedAxes
                };
            }
            else
            {
                // Built from the current correction before _Correction is re-created. Its
                // dimensions drive the interpolation below, and its axes are copied back
                // afterwards.
                generateCorrectionFile = FieldCorrection.Create(_Correction);

                // Adds whichever of the two auxiliary masks is not yet set, and flags the matching
                // axis as used.
                if (_Correction.OpticalParam.HeadFormat.HasFlag(ScanHeadFormat.ACMask2))
                {
                    _Correction.OpticalParam.HeadFormat |= ScanHeadFormat.ACMask1;
                    _Correction.OpticalParam.UsedAxes |= Axes.Auxiliary1;
                }
                else
                {
                    _Correction.OpticalParam.HeadFormat |= ScanHeadFormat.ACMask2;
                    _Correction.OpticalParam.UsedAxes |= Axes.Auxiliary2;
                }

                if (_Correction.OpticalParam.HeadFormat == ScanHeadFormat.ProjectiveCorrection_FClass) _Correction.OpticalParam.HeadFormat = ScanHeadFormat.ProjectiveCorrection_FClass2; // change from 101 to 98

                _Correction.OpticalParam.XLayers = maxRows.ToLayer();
                _Correction.OpticalParam.YLayers = maxColumns.ToLayer();
                _Correction.OpticalParam.ZLayers = _maxLayers.ToLayer();
                _Correction.OpticalParam.MLayers = _maxMagnifications.ToLayer();

                // Axis count comes from the earlier correction's head format: 5 if the ACMask4
                // bits are set, else 4, plus one for each of ACMask1 and ACMask2 that is set.
                _axes = (generateCorrectionFile.OpticalParam.HeadFormat & ScanHeadFormat.ACMask4) != 0 ? 5 : 4;

                if ((generateCorrectionFile.OpticalParam.HeadFormat & ScanHeadFormat.ACMask1) != 0) _axes++;
                if ((generateCorrectionFile.OpticalParam.HeadFormat & ScanHeadFormat.ACMask2) != 0) _axes++;
                // Layer counts are set on OpticalParam before Create is called with the new axis
                // count.
                _Correction.Create(maxColumns, maxRows, _maxLayers, _maxMagnifications, _axes);
            }

            var xOffset = 0.0;
            if (isFocusShifter)
            {
                var zLensTravel = 0.0;

                // When a Z = 0 plane exists, the lens travel is the smallest lens reading at the
                // origin. Otherwise it is interpolated linearly at Z = 0 between the nearest
                // positive and negative Z planes on the axis.
                if (items.Where(item => item.PositionZ == 0).Select(item => item.PositionZ).Any())
                    zLensTravel = items.Where(item => item.PositionZ == 0 && item.PositionX == 0 && item.PositionY == 0).Select(item => item.LensZ1).Min() * 1000;
                else
                {
                    var z0PlusMinus = items.Where(item => item.PositionX == 0 && item.PositionY == 0).Select(item => item.PositionZ).Distinct().ToList();
                    var z0Plus = Double.MaxValue;
                    var z0Minus = Double.MinValue;

                    foreach (var z in z0PlusMinus)
                    {
                        if (z > 0 && z < z0Plus) z0Plus = z;
                        if (z < 0 && z > z0Minus) z0Minus = z;
                    }

                    var z30Plus = items.Where(item => item.PositionZ == z0Plus && item.PositionX == 0 && item.PositionY == 0).Select(item => item.LensZ1).First();
                    var z30Minus = items.Where(item => item.PositionZ == z0Minus && item.PositionX == 0 && item.PositionY == 0).Select(item => item.LensZ1).First();

                    // Example: planes at +1 and -1 with lens readings 0.6 and 0.4 give (0.6 - 0.2
                    // * 1 / 2) * 1000 = 500.
                    zLensTravel = (z30Plus - (z30Plus - z30Minus) * z0Plus / (z0Plus + Math.Abs(z0Minus))) * 1000;
                }

                // Passed to every Convert call as the spacing offset.
                xOffset = extra[0] - _Correction.MaxLensTravel / 2 - zLensTravel;
            }

            var rowIndex = 0;
            var columnIndex = 0;
            var magnificationIndex = 0;
            var layerIndex = 0;
            // Sort keys must match the index rollover below: X advances the column fastest, then Y
            // the row, then Z the layer, then the magnification.
            foreach (var item in items.OrderBy(x => x.Magnification).ThenBy(x => x.PositionZ).ThenBy(x => x.PositionY).ThenBy(x => x.PositionX))
            {
                var line = parser.Convert(item, extra, xOffset);

                if (structure != TxzStructure.Extension)
                {
                    // Non-extension layouts write every converted value; extension layouts write
                    // only value 4.
                    for (var axis = 0; axis < _axes; axis++) _Correction[axis, magnificationIndex, layerIndex, rowIndex, columnIndex] = line[axis];
                }
                else
                {
                    // Value 4 goes to the auxiliary axis if there is one, otherwise to the sensor
                    // axis.
                    if (_Correction.HasAuxiliaryAxis) _Correction[_Correction.AxisAuxiliary, magnificationIndex, layerIndex, rowIndex, columnIndex] = line[4];
                    else _Correction[_Correction.AxisSensor, magnificationIndex, layerIndex, rowIndex, columnIndex] = line[4];
                }

                if (++columnIndex >= _Correction.Columns)
                {
                    columnIndex = 0;
                    if (++rowIndex >= _Correction.Rows)
                    {
                        rowIndex = 0;
                        if (++layerIndex >= _Correction.Layers)
                        {
                            layerIndex = 0;
                            // Stops once the last magnification is full, so any points beyond the
                            // grid are ignored.
                            if (++magnificationIndex >= _Correction.Magnifications) break;
                        }
                    }
                }
            }

            if (structure == TxzStructure.Extension)
            {
                // Resizes the imported grid to the earlier correction's dimensions. The copy loop
                // then restores axes below generateCorrectionFile.Axes, so only the higher axis
                // indices keep the imported values.
                Interpolation.InterpolateFieldCorrection(_Correction, generateCorrectionFile.Rows, generateCorrectionFile.Columns, generateCorrectionFile.Layers, generateCorrectionFile.Magnifications);
                for (var magnificationIndex1 = 0; magnificationIndex1 < generateCorrectionFile.Magnifications; magnificationIndex1++)
                    for (var layerIndex1 = 0; layerIndex1 < generateCorrectionFile.Layers; layerIndex1++)
                        for (var rowIndex1 = 0; rowIndex1 < generateCorrectionFile.Rows; rowIndex1++)
                            for (var columnIndex1 = 0; columnIndex1 < generateCorrectionFile.Columns; columnIndex1++)
                                for (var axisIndex = 0; axisIndex < generateCorrectionFile.Axes; axisIndex++) _Correction[axisIndex, magnificationIndex1, layerIndex1, rowIndex1, columnIndex1] = generateCorrectionFile[axisIndex, magnificationIndex1, layerIndex1, rowIndex1, columnIndex1];
            }

            // Marks Z as used, even without Z layers, when the first corner and the centre differ
            // by more than 1 on axis 2. Example: 0 and 2.5 differ by 2.5.
            if (!_Correction.OpticalParam.UsedAxes.HasFlag(Axes.Z) && Math.Abs(_Correction[2, 0, 0, 0, 0] - _Correction[2, 0, 0, (_Correction.Rows - 1) / 2, (_Correction.Columns - 1) / 2]) > 1) _Correction.OpticalParam.UsedAxes |= Axes.Z;
        }

        /// <summary>
        /// Reads raw binary into a 65 by 65 grid with three axes and ignores _axes.
        /// </summary>
        public override void Load(string filename)
        {
            _Correction.Create(_itemsPerAxis, _itemsPerAxis, 1, 1, 3);

            using (var fileStream = File.OpenRead(filename))
            using (var br = new BinaryReader(fileStream))
            {
                // 1048576 / 64 = 16384 per step. Nominal positions run from -524288 (index 0) to
                // +524288 (index 64).
                var deltaX = 1048576 / (_Correction.Columns - 1);
                var deltaY = 1048576 / (_Correction.Rows - 1);

                try
                {
                    // One row is 65 points times three words times 2 bytes, or 390 bytes.
                    var lineData = new byte[3 * _Correction.Columns * 2];
                    for (var row = 0; row < _Correction.Rows; row++)
                    {
                        var valY = row * deltaY - 524288;
                        var chr = br.Read(lineData, 0, lineData.Length);
                        // A short read throws here, and the catch below wraps it again with the
                        // file name.
                        if (chr != lineData.Length) throw new IOException("Not enough data in the correction file");

                        var index = 0;
                        // Columns are stored from the last to the first. Each point is stored as
                        // Z, X, Y.
                        for (var col = _Correction.Columns - 1; col >= 0; col--)
                        {
                            var valX = col * deltaX - 524288;
                            _Correction[2, row, col] = ((BitConverter.ToUInt16(lineData, index)) * 16.0) - 524288;
                            index += 2;
                            // X is a signed offset, negated and scaled by 16, from the nominal
                            // column position. Example: word 10 in column 64 gives -160 + 524288 =
                            // 524128.
                            _Correction[0, row, col] = ((BitConverter.ToInt16(lineData, index)) * 16.0) * -1 + valX;
                            index += 2;
                            _Correction[1, row, col] = ((BitConverter.ToInt16(lineData, index)) * 16.0) + valY;
                            index += 2;
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new IOException("Error reading correction file: " + filename + "\nThe following error occurred:\n", ex);
                }
            }
        }

        /// <summary>
        /// Inverse of Load: it subtracts the nominal grid position and divides by 16.
        /// </summary>
        protected override void DoSave(string filename)
        {
            if (_Correction.Rows != _itemsPerAxis || _Correction.Columns != _itemsPerAxis) throw (new InvalidOperationException("Error writing correction file: " + filename + "\nThe GCD file format requires 65 rows and 65 columns."));
            using (var fileStream = File.Open(filename, FileMode.Create))
            using (var br = new BinaryWriter(fileStream))
            {
                var deltaX = 1048576 / (_Correction.Columns - 1);
                var deltaY = 1048576 / (_Correction.Rows - 1);

                var hasZ = _Correction.Axes > 2;
                var lineData = new byte[3 * _Correction.Columns * 2]; // {X, Y, Z} * lines * word[2 Byte]
                for (var row = 0; row < _Correction.Rows; row++)
                {
                    var valY = row * deltaY - 524288;

                    var j = 0;
                    for (var col = _Correction.Columns - 1; col >= 0; col--)
                    {
                        var valX = col * deltaX - 524288;

                        // Convert.ToInt16 rounds to the nearest value and throws OverflowException
                        // when a scaled offset falls outside the Int16 range. Example: 524128 in
                        // column 64 gives (524128 - 524288) / -16 = 10.
                        var x = Convert.ToInt16((_Correction[0, row, col] - valX) / -16);
                        var y = Convert.ToInt16((_Correction[1, row, col] - valY) / 16);
                        // Z is floored and stored unsigned. A correction without a third axis
                        // writes 0.
                        var z = hasZ ? Convert.ToUInt16(Math.Floor((_Correction[2, row, col] + 524288) / 16)) : (ushort)0;

                        Array.Copy(BitConverter.GetBytes(z), 0, lineData, j, 2); // 00, 01: z
                        j += 2;
                        Array.Copy(BitConverter.GetBytes(x), 0, lineData, j, 2); // 02, 03: x
                        j += 2;
                        Array.Copy(BitConverter.GetBytes(y), 0, lineData, j, 2); // 04, 05: y                
                        j += 2;
                    }
                    br.Write(lineData);
                }
            }
        }
    }
}
