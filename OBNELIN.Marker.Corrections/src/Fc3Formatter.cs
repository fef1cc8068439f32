/*
 * Reads and writes Standard20 field-correction grids in two formats: a semicolon-separated text
 * export (import only) and a binary correction file (load and save). Import turns header
 * "Key:value" lines into optical parameters. It then sorts the column-named table rows and pours
 * them into the grid in magnification, Z, row, column order. Load and DoSave share one binary
 * layout: each grid cell is a 64-bit word holding three 21-bit fields offset by _minCorrection,
 * with up to three axes per table. Both build the same SHA-256-based hash, which lets a save tell
 * whether the data changed since the load. Both import paths call Create on the correction before
 * writing into its grid.
 */
using GlmSharp;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace OBNELIN.Marker.Corrections {

    /// <summary>
    /// Holds no state of its own; every method reads or writes the base class's _Correction.
    /// </summary>
    internal class Fc3Formatter : CorrectionFormatter {

        /// <summary>
        /// Offset between signed corrections and unsigned 21-bit fields: stored field = value minus
        /// this constant, so 0 is stored as 524288 and -524288 as 0.
        /// </summary>
        private const int _minCorrection = -0b10_000_000_000_000_000_000; // = -524288

        public Fc3Formatter(FieldCorrection fc) : base(fc) {
            // Only Standard20 is listed; ImportJson sends callers to Standard16 instead.
            SupportedTypes = new[] {
                CorrectionType.Standard20
            };
        }

        /// <summary>
        /// Import the correction from the specified file
        /// </summary>
        /// <exception cref="IOException">Error in reading the correction file.</exception>
        /// <param name="filename">File containing the correction data.</param>
        public override void Import(string filename) {
            // The extension check is case-insensitive because of ToLower. ".rmx" files are parsed
            // as text, ".json" always throws NotImplementedException, and any other extension
            // throws ArgumentException.
            switch (Path.GetExtension(filename).ToLower()) {
                case ".rmx": ImportRmw(filename); break;
                case ".json": ImportJson(filename); break;
                default: throw new ArgumentException("Unknown file type. This formatter supports only .json and .rmw");
            }
        }

        /// <summary>
        /// Line-driven state machine. Before the [CORRECTION_DATA] marker, lines are matched as
        /// optical-parameter keys, Info, or, once [METADATA] has been seen, free metadata pairs.
        /// The first non-comment line after the marker names the columns, and every later line is a
        /// data row. The readTable branch is tested first, so nothing after the column line is
        /// treated as header or metadata.
        /// </summary>
        private void ImportRmw(string filename) {
            var opticalParameters = new OpticalParameters();
            bool readCorrection = false,
                 readMetadata = false,
                 readTable = false;
            // Each entry pairs a grid position (x, y, z, magnification) with six axis values in
            // the fixed order x0, y0, z0, z1, e0, e1.
            List<(dvec4, double[])> correctionData = new List<(dvec4, double[])>();
            // Column indexes taken from the column-name line. A null index means the column is
            // absent and its value defaults to 0, or to 1 for the magnification coordinate.
            int? x = null, y = null, z = null, m = null,
                 ax0 = null, ay0 = null, az0 = null, az1 = null, ae0 = null, ae1 = null;
            Axes axes = 0;
            // Replaced before parsing, so metadata from an earlier import does not carry over.
            _Correction.Metadata = new Dictionary<string, string>();
            using (var file = new StreamReader(filename)) {
                while (file.ReadLine() is string line) {
                    // Comment lines are skipped in every section, including inside the table.
                    if (line.StartsWith("#")) continue;
                    
                    if (readTable) {
                        // Cells must use '.' as the decimal separator. A blank or non-numeric cell
                        // makes double.Parse throw, and a row shorter than a mapped column index
                        // throws IndexOutOfRangeException.
                        var data = line.Split(';').Select(x => double.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                        var position = new dvec4(x.HasValue ? data[x.Value] : 0,
                            y.HasValue ? data[y.Value] : 0,
                            z.HasValue ? data[z.Value] : 0,
                            m.HasValue ? data[m.Value] : 1);
                        double[] axis = new double[6];
                        int pos = 0;
                        axis[pos++] = ax0.HasValue ? data[ax0.Value] : 0;
                        axis[pos++] = ay0.HasValue ? data[ay0.Value] : 0;
                        axis[pos++] = az0.HasValue ? data[az0.Value] : 0;
                        axis[pos++] = az1.HasValue ? data[az1.Value] : 0;
                        axis[pos++] = ae0.HasValue ? data[ae0.Value] : 0;
                        axis[pos++] = ae1.HasValue ? data[ae1.Value] : 0;
                        correctionData.Add((position, axis));
                    } else if (readCorrection) {
                        // Column names are matched case-insensitively and unknown names are
                        // ignored. A repeated name keeps its last index.
                        var axisName = line.Split(';');
                        for (int i = 0; i < axisName.Length; ++i) {
                            switch (axisName[i].ToLower()) {
                                case "fieldx": x = i; break;
                                case "fieldy": y = i; break;
                                case "fieldz": z = i; break;
                                case "fieldm": m = i; break;
                                // Each present axis column also sets its Axes flag; axise0 maps to
                                // A5 and axise1 to A4.
                                case "axisx0": ax0 = i; axes |= Axes.A0; break;
                                case "axisy0": ay0 = i; axes |= Axes.A1; break;
                                case "axisz0": az0 = i; axes |= Axes.A2; break;
                                case "axisz1": az1 = i; axes |= Axes.A3; break;
                                case "axise0": ae0 = i; axes |= Axes.A5; break;
                                case "axise1": ae1 = i; axes |= Axes.A4; break;
                            }
                        }
                        // Setting readTable here means exactly one line after the marker is read
                        // as column names.
                        readTable = true;
                    } else if (line.StartsWith("InputBeamSizeFBD:") && double.TryParse(line.Split(':')[1], System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out double apertureSizeF)) {
                        opticalParameters.Aperture = apertureSizeF * 1000; // m -> mm
                    } else if (line.StartsWith("WorkingDistance:") && double.TryParse(line.Split(':')[1], System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out double workingDistance)) {
                        opticalParameters.WorkingDistance = workingDistance * 1000; // m -> mm
                    } else if (line.StartsWith("BitPerMicronZ0:") && double.TryParse(line.Split(':')[1], System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out double sza_bpm)) {
                        // Bit-per-micron and wavelength values are stored as given, without the
                        // m-to-mm scaling applied to lengths.
                        opticalParameters.BitPerMicronZ0 = sza_bpm;
                    } else if (line.StartsWith("BitPerMicronZ1:") && double.TryParse(line.Split(':')[1], System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out sza_bpm)) {
                        opticalParameters.BitPerMicronZ1 = sza_bpm;
                    } else if (line.StartsWith("BitPerMicronE0:") && double.TryParse(line.Split(':')[1], System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out sza_bpm)) {
                        opticalParameters.BitPerMicronE0 = sza_bpm;
                    } else if (line.StartsWith("BitPerMicronE1:") && double.TryParse(line.Split(':')[1], System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out sza_bpm)) {
                        opticalParameters.BitPerMicronE1 = sza_bpm;
                    } else if (line.StartsWith("Wavelength:") && double.TryParse(line.Split(':')[1], System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out double sza_wavelength)) {
                        opticalParameters.Wavelength = sza_wavelength;
                    } else if (line.StartsWith("O2X:") && double.TryParse(line.Split(':')[1], System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out double o2x)) {
                        opticalParameters.O2X = o2x * 1000; // m -> mm
                    } else if (line.StartsWith("X2Y:") && double.TryParse(line.Split(':')[1], System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out double x2y)) {
                        opticalParameters.X2Y = x2y * 1000; // m -> mm
                    } else if (line.StartsWith("Y2Z0:") && double.TryParse(line.Split(':')[1], System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out double y2z)) {
                        opticalParameters.Y2Z0 = y2z * 1000; // m -> mm
                    } else if (line.StartsWith("MaxLensTravelZ0:") && double.TryParse(line.Split(':')[1], System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out double maxLensTravel)) {
                        opticalParameters.MaxLensTravel = maxLensTravel * 1000; // m -> mm 
                    } else if (line.StartsWith("FocalLength:") && double.TryParse(line.Split(':')[1], System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out double focalLength)) {
                        opticalParameters.FocalLength = focalLength * 1000; // m -> mm
                    } else if (line.StartsWith("Info:")) {
                        // Only the text between the first and second colon is kept, and
                        // backslash-n sequences become real line breaks.
                        _Correction.ExtraInfo = line.Split(':')[1].Replace("\\n", "\n");
                    } else if (line.StartsWith("[CORRECTION_DATA]")) {
                        readCorrection = true;
                    } else if (line.StartsWith("[METADATA]")) {
                        readMetadata = true;
                    }
                    else if (readMetadata) {
                        // IndexOf returns -1 when there is no colon, so the pattern always
                        // matches. The i <= 0 test skips lines without a colon or with an empty
                        // key. The value keeps everything after the first colon, and Add throws on
                        // a repeated key.
                        if (!(line.IndexOf(":") is int i) || i <= 0) continue;
                        var key = line.Substring(0, i);
                        var value = line.Substring(i + 1);
                        _Correction.Metadata.Add(key, value);
                    }
                }
            }

            // Bounding box of all grid positions in metres; an empty table makes Max/Min throw
            // InvalidOperationException. Example: x from -0.05 to 0.05 gives size 100 mm and
            // offset 0, while x from 0 to 0.1 gives size 100 mm and offset -50 mm.
            var maxPosition = new dvec3(correctionData.Max(x => x.Item1.x), correctionData.Max(x => x.Item1.y), correctionData.Max(x => x.Item1.z));
            var minPosition = new dvec3(correctionData.Min(x => x.Item1.x), correctionData.Min(x => x.Item1.y), correctionData.Min(x => x.Item1.z));
            var size = (maxPosition - minPosition) * 1000; // m -> mm
            var offset = -(maxPosition + minPosition) * 1000 / 2; // m -> mm
            // Largest magnification coordinate; without a fieldm column every row has 1.
            var dynFacAxis = correctionData.Max(x => x.Item1.w);

            opticalParameters.HeadFormat = CorrectionFileAnalyzer.GetScanHeadFormat(false, dynFacAxis, az1.HasValue, ae1.HasValue, ae0.HasValue, 2);
            opticalParameters.UsedAxes = axes;
            opticalParameters.FieldSize = new Point3D(size.x, size.y, size.z);
            opticalParameters.FieldOffset = new Point3D(offset.x, offset.y, offset.z);
            opticalParameters.MaxMagnification = dynFacAxis;
            // Layer counts are the numbers of distinct coordinate values, which assumes a regular
            // grid: a 3 x 3 x 1 field gives 3, 3 and 1.
            opticalParameters.XLayers = correctionData.Select(x => x.Item1.x).Distinct().Count().ToLayer();
            opticalParameters.YLayers = correctionData.Select(x => x.Item1.y).Distinct().Count().ToLayer();
            opticalParameters.ZLayers = correctionData.Select(x => x.Item1.z).Distinct().Count().ToLayer();
            opticalParameters.MLayers = correctionData.Select(x => x.Item1.w).Distinct().Count().ToLayer();
            _Correction.Create(opticalParameters);

            // Guessing layer sizes
            int magnification = 0, layerZ = 0, column = 0, row = 0;
            // Rows sorted by magnification, z, y, x are walked with an odometer of indexes: column
            // (x) advances fastest and rolls over into row, layer and magnification. Example: with
            // 3 columns, the fourth sorted row lands at row 1, column 0. Only the position in the
            // sorted order picks the cell, so the table must list every grid point once.
            foreach (var data in correctionData.OrderBy(x => x.Item1.w).ThenBy(x => x.Item1.z).ThenBy(x => x.Item1.y).ThenBy(x => x.Item1.x)) {
                // The first three values (x0, y0, z0) go to axes 0 to 2 even when those columns
                // were absent and defaulted to 0.
                for (int i = 0; i < 3; ++i)
                    _Correction[i, magnification, layerZ, row, column] = data.Item2[i];

                // The optional axes take z1, e0 and e1 respectively, each only if the created
                // correction reports that axis.
                if (_Correction.HasMagnificationAxis) 
                    _Correction[_Correction.AxisMagnification, magnification, layerZ, row, column] = data.Item2[3];
                if (_Correction.HasSensorAxis)
                    _Correction[_Correction.AxisSensor, magnification, layerZ, row, column] = data.Item2[4];
                if (_Correction.HasAuxiliaryAxis)
                    _Correction[_Correction.AxisAuxiliary, magnification, layerZ, row, column] = data.Item2[5];

                if (++column < _Correction.Columns) continue;
                column = 0;
                if (++row < _Correction.Rows) continue;
                row = 0;
                if (++layerZ < _Correction.Layers) continue;
                layerZ = 0;
                // Stopping after the last magnification drops surplus rows instead of indexing
                // past the grid.
                if (++magnification >= _Correction.Magnifications) break;
            }
        }

        private void ImportJson(string filename) {
            throw new NotImplementedException("Please use CorrectionType.Standard16 for importing fc3 files");
        }


        /// <summary>
        /// Load the correction from the specified file
        /// </summary>
        /// <exception cref="IOException">Error in reading the correction file.</exception>
        /// <param name="filename">File containing the correction data.</param>
        public override void Load(string filename) {
            // Any failure inside, such as a bad header value or a short table, is rethrown as
            // IOException naming the file, with the original as the inner exception.
            try {
                using (var file = CorrectionFile.OpenRead(filename)) {
                    var head = file.Header;
                    // Grid dimensions come from the header's layer settings and fix how many
                    // 8-byte records each table must hold.
                    var Y = head.YLayers.ToLayerCount();
                    var X = head.XLayers.ToLayerCount();
                    int Z;
                    try {
                        Z = head.ZLayers.ToLayerCount();
                    } catch (ArgumentException) {
                        // ToLayerCount rejected the stored Z setting, so the file is treated as
                        // having one Z layer. The header field is overwritten too, so the header
                        // passed to Create agrees with Z.
                        Z = 1;
                    head.ZLayers = LAYERS.L_65536; // 1
                    }
                    var size = new ivec4(X, Y, Z, head.MLayers.ToLayerCount());
                    // When the header records no axes, they are inferred from the table data, and
                    // the head format is rebuilt from that result.
                    if (head.UsedAxes == Axes.None) {
                        head.UsedAxes = CorrectionFileAnalyzer.GetAxes(size, file);
                        head.HeadFormat = CorrectionFileAnalyzer.GetScanHeadFormat(false, head.MaxMagnification, head.UsedAxes.HasFlag(Axes.A3), head.UsedAxes.HasFlag(Axes.A4), head.UsedAxes.HasFlag(Axes.A5), 2);
                    }
                    _Correction.Create(head);

                    // The hash covers only the raw table bytes, not the header.
                    SHA256 sha256 = SHA256.Create();
                    byte[] hashBytes = new byte[] { };
                    for (int table = 0; table < file.TableCount; ++table) {
                        using (var bin = file.CorrectionTable(table)) {
                            byte[] value = new byte[8];
                            var hasX = table == 0 || _Correction.HasMagnificationAxis;
                            // In table 0, y goes to axis 1 and z to axis 2. Table 1 shifts these
                            // to z→3 and y→4, or to z→4 and y→5 when axis 3 is taken by the
                            // magnification axis.
                            var axisInitialPos = 2;
                            var axisFinalPos = 1;
                            if (table == 1) {
                                ++axisInitialPos;
                                axisFinalPos = 4;
                                if (_Correction.HasMagnificationAxis) {
                                    ++axisInitialPos;
                                    ++axisFinalPos;
                                }
                            }

                            // An axis is written only if its index exists. Because && binds
                            // tighter than ||, hasA2 means (three or more axes and table 0) or
                            // (axisInitialPos in range and table 1). Example: 5 axes with
                            // magnification give x→3 and z→4, and y is dropped because 5 is not
                            // below 5.
                            var hasA1 = table == 0 || (axisFinalPos < (int)_Correction.Axes && table == 1);
                            var hasA2 = _Correction.Axes >= 3 && table == 0 || (axisInitialPos < (int)_Correction.Axes && table == 1);
                            // Records are read in the same nesting DoSave writes them:
                            // magnification, Z layer, row, column, with column fastest.
                            for (int i = 0; i < _Correction.Magnifications; ++i) {
                                for (int j = 0; j < Z; ++j) {
                                    for (int k = 0; k < Y; ++k) {
                                        for (int l = 0; l < X; ++l) {
                                            int read = bin.Read(value, 0, value.Length);
                                            // A table shorter than Magnifications × Z × Y × X × 8
                                            // bytes aborts the load.
                                            if (read != value.Length) throw new IOException("Not enough data in the correction file");
                                            // Three 21-bit fields sit at bits 0, 21 and 42, each
                                            // shifted back by _minCorrection; a stored 524288
                                            // decodes to 0 and a stored 0 decodes to -524288.
                                            var d = BitConverter.ToUInt64(value, 0);
                                            var x = (int)(d & 0x1FFFFF) + _minCorrection;
                                            var y = (int)((d >> 21) & 0x1FFFFF) + _minCorrection;
                                            var z = (int)((d >> 42) & 0x1FFFFF) + _minCorrection;

                                            if (hasX) _Correction[0 + 3 * table, i, j, k, l] = x;
                                            if (hasA1) _Correction[axisFinalPos, i, j, k, l] = y;
                                            if (hasA2) _Correction[axisInitialPos, i, j, k, l] = z;

                                        }
                                    }
                                }
                            }

                            // Rewinding hashes the whole table stream from its start. The first
                            // table's digest seeds hashBytes, and each later digest is XORed in
                            // byte-reversed, the same rule DoSave uses.
                            bin.BaseStream.Position = 0;
                            if (table == 0)
                                hashBytes = sha256.ComputeHash(bin.BaseStream);
                            else {
                                var aux = sha256.ComputeHash(bin.BaseStream);
                                for (int i = 0; i < hashBytes.Length; ++i)
                                    hashBytes[i] ^= aux[hashBytes.Length - 1 - i];
                            }
                        }
                    }
                    // Resets the active view to the first layer and magnification. Optional
                    // sections fall back to empty text, an empty dictionary or null.
                    _Correction.ActiveLayer = 0;
                    _Correction.ActiveMagnification = 0;
                    _Correction.ExtraInfo = file.HasExtraInfo ? file.GetExtraInfo() : "";
                    _Correction.Metadata = file.HasMetadata ? file.GetMetadata() : new Dictionary<string, string>();
                    _Correction.ScannerInfo = file.HasScannerInfo ? file.GetScannerInfo() : null;
                    _Correction.Hash = Convert.ToBase64String(hashBytes);
                    // Snapshot of the loaded optical parameters; DoSave compares FieldOffset.Z
                    // against it to detect changes.
                    _Correction.InitialOpticalParameters = _Correction.OpticalParam.Clone();
                }
            } catch (Exception e) {
                throw new IOException($"Error reading correction file: {filename}\nThe following error occurred:\n", e);
            }
            // Runs outside the try, so its exceptions reach the caller unwrapped.
            _Correction.ConvertIdenticalL2();
        }

        protected override void DoSave(string filename) {
            int X = _Correction.Columns;
            int Y = _Correction.Rows;
            int Z = _Correction.Layers;
            var opt = _Correction.OpticalParam;
            // Field size only grows: X and Y take the larger of the stored value and the
            // correction's own size, and Z is kept.
            var fieldSize = new Point3D(Math.Max(opt.FieldSize.X, _Correction.FieldSizeX), Math.Max(opt.FieldSize.Y, _Correction.FieldSizeY), opt.FieldSize.Z);
            opt.FieldSize = fieldSize;
            // Layer settings are rewritten from the current grid size so the header matches the
            // table lengths written below.
            opt.XLayers = X.ToLayer();
            opt.YLayers = Y.ToLayer();
            opt.ZLayers = Z.ToLayer();
            try {
                List<Stream> tables = new List<Stream>();
                SHA256 sha256 = SHA256.Create();
                byte[] hashBytes = new byte[] { };
                // One table per three axes, rounded up: 3 axes give one table, and 4 to 6 axes
                // give two.
                for (int table = 0; table < Math.Ceiling((double)_Correction.Axes / 3d); ++table) {
                    // Table 1 packs the magnification axis (index 3) into x, the auxiliary axis
                    // into y and the sensor axis into z; unused fields stay 0.
                    bool hasX = table == 0 || _Correction.HasMagnificationAxis;
                    bool hasA1 = table == 0;
                    bool hasA2 = table == 0 && _Correction.Axes >= 3;
                    bool hasA4 = table == 1 && _Correction.HasSensorAxis;
                    bool hasA3 = table == 1 && _Correction.HasAuxiliaryAxis;
                    var ms = new MemoryStream();
                    // leaveOpen keeps the MemoryStream usable after the writer is disposed,
                    // because it is handed to CorrectionFile.Create later.
                    using (var bw = new BinaryWriter(ms, System.Text.Encoding.UTF8, true)) {
                        for (int m = 0; m < _Correction.Magnifications; m++)
                            for (int l = 0; l < Z; l++)
                                for (int r = 0; r < Y; r++)
                                    for (int c = 0; c < X; c++) {
                                        ulong x = 0, y = 0, z = 0;
                                        // Subtracting _minCorrection makes values unsigned, so
                                        // -524288 becomes 0 and 0 becomes 524288. Convert.ToUInt64
                                        // throws OverflowException for results that round below
                                        // zero, and results above 1048576 throw
                                        // ArithmeticException.
                                        if (hasX) x = Convert.ToUInt64(_Correction[3 * table, m, l, r, c] - _minCorrection);
                                        if (hasA1) y = Convert.ToUInt64(_Correction[1 + 3 * table, m, l, r, c] - _minCorrection);
                                        if (hasA3) y = Convert.ToUInt64(_Correction[_Correction.AxisAuxiliary, m, l, r, c] - _minCorrection);
                                        if (hasA2) z = Convert.ToUInt64(_Correction[2, m, l, r, c] - _minCorrection);
                                        if (hasA4) z = Convert.ToUInt64(_Correction[_Correction.AxisSensor, m, l, r, c] - _minCorrection);
                                        if (x > 1048576 || y > 1048576 || z > 1048576) throw new ArithmeticException();
                                        // Packs z into bits 42 to 62, y into 21 to 41 and x into 0
                                        // to 20; the 1048576 cap keeps each value inside its 21
                                        // bits.
                                        var bits = ((ulong)z << 42) | ((ulong)y << 21) | x;
                                        bw.Write(bits);
                                    }
                        // Same digest combination as Load, so reloading and saving unchanged
                        // tables reproduces the stored hash.
                        ms.Position = 0;
                        if (table == 0)
                            hashBytes = sha256.ComputeHash(ms);
                        else {
                            var aux = sha256.ComputeHash(ms);
                            for (int i = 0; i < hashBytes.Length; ++i)
                                hashBytes[i] ^= aux[hashBytes.Length - 1 - i];
                        }
                        // Rewound again so Create reads the table from its start.
                        ms.Position = 0;
                    }
                    tables.Add(ms);
                }
                var hash = Convert.ToBase64String(hashBytes);
                // A change is checked only when a hash is already recorded, such as the one Load
                // sets. Differing table bytes or a changed FieldOffset.Z add a local-time "Last
                // modification" entry and make the current state the new baseline.
                if (_Correction.Hash is string h) {
                    if (h != hash || opt.FieldOffset.Z != _Correction.InitialOpticalParameters.FieldOffset.Z) {
                        _Correction.Metadata["Last modification"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                        _Correction.Hash = hash;
                        _Correction.InitialOpticalParameters = _Correction.OpticalParam.Clone();
                    }
                }

                // All tables go out together with the header, extra info, scanner info and
                // metadata; the using block disposes the file at once.
                using (var file = CorrectionFile.Create(filename, opt, tables, true, _Correction.ExtraInfo, _Correction.ScannerInfo, _Correction.Metadata)) { }
            } catch (Exception e) {
                // Failures, including the range check above, are rethrown as IOException with the
                // inner message appended.
                throw new IOException($"Error writing correction file: {filename}\nThe following error occurred:\n{e.Message}", e);
            }
        }
    }

}
