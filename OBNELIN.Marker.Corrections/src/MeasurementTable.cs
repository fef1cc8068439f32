/*
 * Holds a five-dimensional grid of correction data, indexed by axis, magnification, layer, row and
 * column, and moves it between text files, callers and derived error views. Create and Load
 * allocate the grid, and ImportList builds a three-axis grid from scattered measurements by plane
 * interpolation. The readers then return a slice, subtract the ideal grid position from
 * GetExpectedAt, or set to null the cells that FieldParameter places outside the field or that
 * MaskedCells holds. ActiveMagnification and ActiveLayer pick the slice used by the shorter
 * accessors, and by Load when it keeps the existing table. FieldParameter must be set before any
 * method that computes an expected position or checks the field. Save writes the format Load
 * reads, including the column-head line that tells Load where row and column sit.
 */
using GlmSharp;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace OBNELIN.Marker.Corrections
{
    public class MeasurementTable
    {
        /// <summary>
        /// Axis size allocated by Create and Load; axes 0 to 2 hold X, Y and Z, and Load fills axes
        /// 3 and 4 from the two optional trailing numbers of a data line.
        /// </summary>
        private const int _supportedAxes = 5;

        /// <summary>
        /// Kind of data a table holds; it selects the neutral value in Reset and the header text in
        /// Save, and Load parses it from the "Type:" line.
        /// </summary>
        public enum MeasurementType
        {
            Error,
            Edit,
            Offset,
            Scale,
            Focus,
            DeltaFocus,
            Power,

            // Further names the multi point editor uses for the same tables
            Errors = Error,
            MarkerCalibration = Error,
            Absolute = Focus,
            Absolut = Focus,
            Z_Lines = DeltaFocus,
            Stack25 = DeltaFocus,
        }

        /// <summary>
        /// Must be set before Reset for position types, before GetExpectedAt and before every field
        /// check; Load also writes sub-field settings into it.
        /// </summary>
        public FieldParameter FieldParameter { get; set; }
        /// <summary>
        /// Filled by Load from a "Selected layers:" line, or spread evenly over
        /// FieldParameter.Layers when the file has several layers and no such line; Save writes it
        /// back with null entries as 0.
        /// </summary>
        public int?[] LayersSelected { get; private set; }
        public int?[] MagnificationsSelected { get; private set; }
        /// <summary>
        /// Keyed by (column, row) only, not by layer or magnification; Load adds each cell that a
        /// file leaves out, and Save, GetStatistics and the nullable readers skip these cells or
        /// set them to null.
        /// </summary>
        public HashSet<(int column, int row)> MaskedCells { get; private set; } = new HashSet<(int column, int row)>();

        private int _activeLayer;
        private int _activeMagnification;
        /// <summary>
        /// Dimension order is axis, magnification, layer, row, column; null until Create, Load,
        /// ImportList or SetData assigns it, and every size property below reads its length from
        /// here.
        /// </summary>
        private double[,,,,] _values;
        private MeasurementType _type;

        /// <summary>
        /// These throw NullReferenceException while no grid has been assigned.
        /// </summary>
        public int Axes { get { return _values.GetLength(0); } }
        public int Magnifications { get { return _values.GetLength(1); } }
        public int Layers { get { return _values.GetLength(2); } }
        public int Rows { get { return _values.GetLength(3); } }
        public int Columns { get { return _values.GetLength(4); } }
        /// <summary>
        /// No range check here: an index past the grid surfaces later as IndexOutOfRangeException
        /// in the accessors that use it.
        /// </summary>
        public int ActiveLayer { get { return _activeLayer; } set { if (_activeLayer != value) _activeLayer = value; } }
        public int ActiveMagnification { get { return _activeMagnification; } set { if (_activeMagnification != value) _activeMagnification = value; } }

        /// <summary>
        /// Copies one magnification and layer slice. The row and column counts come from data[0],
        /// so every axis array must be at least that size and fit the grid; axes beyond Axes or
        /// beyond data.Length are left untouched.
        /// </summary>
        public void SetData(int magnification, int layer, double[][,] data)
        {
            for (int axis = 0; axis < Math.Min(data.Length, Axes); axis++)
            {
                for (int i = 0; i < data[0].GetLength(0); i++)
                {
                    for (int j = 0; j < data[0].GetLength(1); j++)
                        _values[axis, magnification, layer, i, j] = data[axis][i, j];
                }
            }
        }

        /// <summary>
        /// Stores the caller's array itself, so later changes on either side are shared, and Axes
        /// and the other sizes follow its shape.
        /// </summary>
        public void SetData(double[,,,,] data) => _values = data;

        public MeasurementType Type
        {
            get => _type;
            // TypeChanged fires only on a real change and after the new value is stored, so a
            // handler reading Type sees the new kind.
            set
            {
                var changed = _type != value;
                _type = value;
                if (changed) TypeChanged?.Invoke();
            }
        }
        public Action TypeChanged { get; set; }

        /// <summary>
        /// Allocates the grid for all five axes and fills it through Reset, which needs
        /// FieldParameter set unless type is Scale or Power.
        /// </summary>
        public void Create(int rows, int columns, int layers, int magnifications, int?[] layersSelected, int?[] magnificationsSelected, MeasurementType type)
        {
            _values = new double[_supportedAxes, magnifications, layers, rows, columns];
            LayersSelected = layersSelected;
            MagnificationsSelected = magnificationsSelected;
            // This can raise TypeChanged before Reset runs, so a handler at that moment sees an
            // all-zero grid.
            Type = type;
            Reset();
        }

        /// <summary>
        /// Puts every point back to its neutral value: 1.0 for a Scale or Power table, the ideal grid
        /// position otherwise, and clears all masks.
        /// </summary>
        public void Reset()
        {
            if (_values == null)
                return;

            // Scale and Power tables hold multipliers, so their neutral value is 1 on every axis;
            // the other kinds hold positions, where neutral means the ideal grid point, which is 0
            // on axes 2 to 4.
            var isScalingFactor = Type == MeasurementType.Scale || Type == MeasurementType.Power;

            for (int m = 0; m < Magnifications; m++)
                for (int l = 0; l < Layers; l++)
                    for (int axis = 0; axis < Axes; axis++)
                        for (int row = 0; row < Rows; row++)
                            for (int column = 0; column < Columns; column++)
                                _values[axis, m, l, row, column] = isScalingFactor ? 1.0 : GetExpectedAt(axis, row, column);
            MaskedCells.Clear();
        }

        /// <summary>
        /// Returns a copy of the active magnification and layer slice as five separate
        /// row-by-column arrays; when the grid has fewer axes, as after ImportList, the extra
        /// arrays stay zero.
        /// </summary>
        public double[][,] GetValues()
        {
            var data = new double[][,] { new double[Rows, Columns], new double[Rows, Columns], new double[Rows, Columns], new double[Rows, Columns], new double[Rows, Columns] };
            for (int axis = 0; axis < Axes; axis++)
            {
                for (int row = 0; row < Rows; row++)
                {
                    for (int column = 0; column < Columns; column++)
                        data[axis][row, column] = _values[axis, _activeMagnification, _activeLayer, row, column];
                }
            }
            return data;
        }

        /// <summary>
        /// Ideal position of a grid point, centred on zero and spanning the sub-field size: with
        /// Columns = 5 and SubFieldSizeX = 100, columns 0, 2 and 4 give -50, 0 and 50. Y follows
        /// rows the same way, and every other axis expects 0.
        /// </summary>
        private double GetExpectedAt(int axis, int row, int column)
        {
            var expected = axis switch

            {
                0 => (column / (double)(Columns - 1) - 0.5) * FieldParameter.SubFieldSizeX,
                1 => (row / (double)(Rows - 1) - 0.5) * FieldParameter.SubFieldSizeY,
                2 => 0.0,
                _ => 0.0
            };
            return expected;
        }

        /// <summary>
        /// Error is the stored value minus the ideal position, so 51 stored at column 4 of the grid
        /// above gives 1; for axes 2 and up it is the stored value itself. This overload uses the
        /// active magnification and layer, and the next one uses only the active magnification.
        /// </summary>
        public double GetErrorAt(int axis, int row, int column) => GetErrorAt(axis, _activeMagnification, _activeLayer, row, column);
        public double GetErrorAt(int axis, int layer, int row, int column)
        {
            var value = _values[axis, _activeMagnification, layer, row, column];
            var expected = GetExpectedAt(axis, row, column);
            return value - expected;
        }
        public double GetErrorAt(int axis, int magnification, int layer, int row, int column)
        {
            var value = _values[axis, magnification, layer, row, column];
            var expected = GetExpectedAt(axis, row, column);
            return value - expected;
        }
        /// <summary>
        /// Error vector over all axes at one cell of the active slice.
        /// </summary>
        public double[] GetErrorAt(int row, int column)
        {
            var error = new double[Axes];
            for (int axis = 0; axis < Axes; axis++)
                error[axis] = GetErrorAt(axis, row, column);
            return error;
        }
        /// <summary>
        /// Crops to the window FieldParameter.GetTruncatedGridPointCount reports, with start as its
        /// first cell and start + limit as its exclusive end. Output indices are relative to start,
        /// and cells outside the field or masked are null on every axis.
        /// </summary>
        public double?[,,,,] GetNullableErrors()
        {
            var limit = FieldParameter.GetTruncatedGridPointCount(Columns, Rows, out var start);
            var end = start + limit;
            var errors = new double?[Axes, Magnifications, Layers, limit.y, limit.x];
            for (var row = start.y; row < end.y; row++)
            {
                for (var column = start.x; column < end.x; column++)
                {
                    var valid = FieldParameter.IsInsideField(column, row, Columns, Rows) && !MaskedCells.Contains((column, row));
                    for (var m = 0; m < Magnifications; m++)
                    {
                        for (var l = 0; l < Layers; l++)
                        {
                            for (var axis = 0; axis < Axes; axis++)
                            {
                                errors[axis, m, l, row - start.y, column - start.x] = valid ? GetErrorAt(axis, m, l, row, column) : null;
                            }
                        }
                    }
                }
            }
            return errors;
        }


        /// <summary>
        /// Full-size error grid with no field or mask filtering; the order of the loops does not
        /// affect the result.
        /// </summary>
        public double[,,,,] GetErrors()
        {
            var errors = new double[Axes, Magnifications, Layers, Rows, Columns];
            for (int magnification = Magnifications; --magnification >= 0;)
            {
                for (int layer = Layers; --layer >= 0;)
                {
                    for (int row = Rows; --row >= 0;)
                    {
                        for (int column = Columns; --column >= 0;)
                        {
                            for (int axis = 0; axis < Axes; axis++)
                            {
                                errors[axis, magnification, layer, row, column] = GetErrorAt(axis, magnification, layer, row, column);
                            }
                        }
                    }
                }
            }
            return errors;
        }

        /// <summary>
        /// Raw stored values, not errors, set to null outside the field; unlike GetNullableErrors
        /// it neither crops nor applies MaskedCells.
        /// </summary>
        public double?[,,,,] GetValues3D()
        {
            var values = new double?[Axes, Magnifications, Layers, Rows, Columns];
            for (var row = Rows; --row >= 0;)
            {
                for (var column = Columns; --column >= 0;)
                {
                    var valid = FieldParameter.IsInsideField(column, row, Columns, Rows);
                    for (var m = Magnifications; --m >= 0;)
                    {
                        for (var l = Layers; --l >= 0;)
                        {
                            for (var axis = 0; axis < Axes; axis++)
                            {
                                values[axis, m, l, row, column] = valid ? _values[axis, m, l, row, column] : null;
                            }
                        }
                    }
                }
            }
            return values;
        }

        /// <summary>
        /// Copies axes 0 and 1 as stored, with no expected position subtracted; for a Power table
        /// these are the two channel factors that Save writes.
        /// </summary>
        public double[,,,,] GetPowerErrors()
        {
            var errors = new double[2, Magnifications, Layers, Rows, Columns];
            for (int row = Rows; --row >= 0;)
            {
                for (int column = Columns; --column >= 0;)
                {
                    for (int magnification = Magnifications; --magnification >= 0;)
                    {
                        for (int layer = Layers; --layer >= 0;)
                        {
                            for (int axis = 2; --axis >= 0;)
                            {
                                errors[axis, magnification, layer, row, column] = _values[axis, magnification, layer, row, column];
                            }
                        }
                    }
                }
            }
            return errors;
        }
        /// <summary>
        /// Same two axes as GetPowerErrors, with cells outside the field or in MaskedCells set to
        /// null.
        /// </summary>
        public double?[,,,,] GetNullablePowerErrors()
        {
            var powerErrors = new double?[2, Magnifications, Layers, Rows, Columns];
            for (int row = Rows; --row >= 0;)
            {
                for (int column = Columns; --column >= 0;)
                {
                    var valid = FieldParameter.IsInsideField(column, row, Columns, Rows) && !MaskedCells.Contains((column, row));
                    for (int magnification = Magnifications; --magnification >= 0;)
                    {
                        for (int layer = Layers; --layer >= 0;)
                        {
                            for (int axis = 2; --axis >= 0;)
                            {
                                powerErrors[axis, magnification, layer, row, column] = valid ? _values[axis, magnification, layer, row, column] : null;
                            }
                        }
                    }
                }
            }
            return powerErrors;
        }

        /// <summary>
        /// Reads a table written by Save or by hand. Header lines set the type, the selections and
        /// the field geometry; the column-head line sets where row and column sit; every other
        /// non-comment line is one grid point. With keepTable, the points go into the active
        /// magnification and layer of the existing grid, whose row and column counts must match,
        /// and the stored selections are kept.
        /// </summary>
        public void Load(string path, bool keepTable = false)
        {
            // Count of numbers before the first value on a data line. 2 means row and column only;
            // the column-head line adds one for a layer column and one for a magnification column,
            // so a header written by Save gives 4.
            var columnOffset = 2;
            var data = new List<double[]>();

            if (!keepTable)
            {
                LayersSelected = null;
                MagnificationsSelected = null;
            }
            var dataType = MeasurementType.Error;

            using (var reader = new StreamReader(path))
            {
                var dotNet = CultureInfo.InvariantCulture;
                var lineNumber = 0;
                // Set only after a FieldSize line that matches FieldParameter. Until then
                // SubFieldSize, SubFieldOffset and IsCircularField lines are not applied; since
                // Save writes them starting with ';', they fall through to the comment skip below.
                var checkFieldSize = false;
                while (true)
                {
                    var line = reader.ReadLine();
                    if (line == null)
                    {
                        break;
                    }
                    lineNumber++;
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }
                    // Matching is a case-insensitive substring test, so each header keyword may
                    // appear anywhere in its line.
                    if (line.ToLower().Contains("type:"))
                    {
                        var type = line.Substring(line.IndexOf(':') + 1);
                        // Text that names no member falls back to Error, and alias names such as
                        // Absolute map to the member that shares their value. The result is
                        // applied only after the whole file is read.
                        if (!Enum.TryParse(type, out dataType))
                            dataType = MeasurementType.Error;
                    }
                    else if (line.ToLower().Contains("selected layers:") && !keepTable)
                    {
                        var val = 0.0;
                        var sArray = Regex.Split(line, @"[,; \t]+");
                        // Splitting on commas, semicolons, spaces and tabs leaves the label words
                        // as tokens that fail to parse and are dropped, so "; Selected layers:
                        // 10\t5\t0" yields 10, 5, 0. The out variable works because Where and
                        // Select run element by element, so val still holds the number just parsed
                        // when Select reads it; the int cast truncates fractions.
                        LayersSelected = sArray.Where(n => double.TryParse(n, NumberStyles.Number, dotNet, out val)).Select(n => (int?)(int)val).ToArray();
                    }
                    else if ((line.ToLower().Contains("selected magnifications:") || line.ToLower().Contains("selected magnitudes:")) && !keepTable)
                    {
                        var val = 0.0;
                        var sArray = Regex.Split(line, @"[,; \t]+");
                        MagnificationsSelected = sArray.Where(n => double.TryParse(n, NumberStyles.Number, dotNet, out val)).Select(n => (int?)(int)val).ToArray();
                    }
                    else if (checkFieldSize && line.ToLower().Contains("subfieldsize:"))
                    {
                        var val = 0.0;
                        var sArray = Regex.Split(line, @"[,; \t]+");
                        var size = sArray.Where(n => double.TryParse(n, NumberStyles.Number, dotNet, out val)).Select(_ => val).ToList();
                        // At least two numbers are needed; the first is X and the second is Y, and
                        // any further numbers are ignored.
                        if (size.Count >= 2)
                        {
                            FieldParameter.SubFieldSizeX = size[0];
                            FieldParameter.SubFieldSizeY = size[1];
                            FieldParameter.UseSubField = true;
                        }
                    }
                    else if (line.ToLower().Contains("fieldsize:") && !(line.ToLower().Contains("subfieldsize:")))
                    {
                        var val = 0.0;
                        var sArray = Regex.Split(line, @"[,; \t]+");
                        var size = sArray.Where(n => double.TryParse(n, NumberStyles.Number, dotNet, out val)).Select(_ => val).ToList();
                        if (size.Count >= 2)
                        {
                            checkFieldSize = true;
                            // A table whose field differs from FieldParameter is refused here,
                            // before any data line is stored, so the grid itself is not yet
                            // touched.
                            if (size[0] != FieldParameter.FieldSizeX || size[1] != FieldParameter.FieldSizeY)
                            {
                                checkFieldSize = false;
                                throw new InvalidDataException($"Field size of loaded table ({size[0]} x {size[1]}) doesn't match field size of the correction file ({FieldParameter.FieldSizeX} x {FieldParameter.FieldSizeY}).");
                            }
                        }
                    }
                    else if (checkFieldSize && line.ToLower().Contains("subfieldoffset:"))
                    {
                        var val = 0.0;
                        var sArray = Regex.Split(line, @"[,; \t]+");
                        var offset = sArray.Where(n => double.TryParse(n, NumberStyles.Number, dotNet, out val)).Select(_ => val).ToList();
                        if (offset.Count >= 2)
                        {
                            FieldParameter.OffsetX = offset[0];
                            FieldParameter.OffsetY = offset[1];
                            FieldParameter.UseSubField = true;
                        }
                    }
                    else if (checkFieldSize && line.ToLower().Contains("iscircularfield:"))
                    {
                        var type = line.Substring(line.IndexOf(':') + 1);
                        if (bool.TryParse(type, out var isCircularField))
                        {
                            FieldParameter.IsCircularField = isCircularField;
                            FieldParameter.UseSubField = true;
                        }
                    }
                    else
                    {
                        // The column-head line, such as "; Magnification []\tLayer []\tRow []..."
                        // from Save, is recognized by ';' together with '[]'. The layer and
                        // magnification words each add one leading column, and then the line is
                        // skipped as a comment below.
                        if (line.ToLower().Contains(";") && line.ToLower().Contains("[]"))
                        {
                            if (line.ToLower().Contains("layer"))
                                columnOffset++;
                            if (line.ToLower().Contains("magnification") || line.ToLower().Contains("magnitude"))
                                columnOffset++;
                        }

                        // Blank lines were skipped above, so line has a first character here.
                        if (line[0] == '#' || line[0] == ';')
                        {
                            continue;
                        }
                        try
                        {
                            var val = double.NaN;
                            var sArray = Regex.Split(line, @"[,; \t]+");
                            // Non-numeric tokens are dropped, so stray labels on a data line shift
                            // no value; NaN is only the starting value of val.
                            var parsed = sArray.Where(n => double.TryParse(n, NumberStyles.Float, dotNet, out val)).Select(n => val).ToArray();
                            // Row, column, X and Y are the minimum. With columnOffset 4 a line
                            // needs six numbers, and a shorter line fails below with
                            // IndexOutOfRangeException, which the catch wraps just like this
                            // exception.
                            if (parsed.Length < 4)
                                throw new FormatException("Expected format is: [magnification,] [layer,] <row&gt;, &lt;column&gt;, &lt;actual X&gt;, &lt;actual Y, <actualZ>");
                            // Convert.ToInt32 rounds to the nearest integer with ties to even, so
                            // 2.5 reads as row 2.
                            int row = Convert.ToInt32(parsed[columnOffset - 2]);
                            int column = Convert.ToInt32(parsed[columnOffset - 1]);
                            int layer = columnOffset >= 3 ? Convert.ToInt32(parsed[columnOffset - 3]) : 0;
                            int magnification = columnOffset >= 4 ? Convert.ToInt32(parsed[columnOffset - 4]) : 0;
                            if (!(row >= 0 && column >= 0 && layer >= 0) || magnification < 0)
                                throw new ArgumentException($"Invalid magnification / layer / row / column {magnification} / {layer} / {row} / {column}: they must not be negative");
                            // Each index may run from 0 to 256, which allows up to 257 rows,
                            // columns, layers or magnifications.
                            if (!(row < 257 && column < 257 && layer < 257) || !(magnification < 257))
                                throw new ArgumentException($"Invalid magnification / layer / row / column {magnification} / {layer} / {row} / {column}: they must not exceed the limit of 256 / 256 / 256 / 256");
                            double dx = parsed[columnOffset];
                            double dy = parsed[columnOffset + 1];
                            double dz = 0.0;
                            // Z and the two extra axes are optional and default to 0; with
                            // columnOffset 4 they are the 7th, 8th and 9th numbers.
                            if (parsed.Length > columnOffset + 2)
                                dz = parsed[columnOffset + 2];
                            double h = parsed.Length > columnOffset + 3 ? parsed[columnOffset + 3] : 0.0;
                            double f = parsed.Length > columnOffset + 4 ? parsed[columnOffset + 4] : 0.0;
                            // Stored as magnification, layer, row, column and then the five axis
                            // values, so the sizing below can count distinct values at each index
                            // position.
                            data.Add(new double[] { magnification, layer, row, column, dx, dy, dz, h, f });
                        }
                        catch (Exception ex)
                        {
                            // Every failure on a data line, including the range checks above, is
                            // rethrown as FormatException with the line text and line number,
                            // keeping the original as the inner exception.
                            throw new FormatException($"Error parsing the following line: '{line}'\nLine number {lineNumber} in file '{path}'", ex);
                        }
                    }
                }
            }
            Type = dataType;

            // The distinct counts become the grid sizes while the raw indices address the grid, so
            // indices in the file are expected to run from 0 without gaps: rows 0 to 16 give 17
            // rows.
            var magnificationCount = data.Select(item => item[0]).Distinct().Count();
            var layerCount = data.Select(item => item[1]).Distinct().Count();
            var rows = data.Select(item => item[2]).Distinct().Count();
            var columns = data.Select(item => item[3]).Distinct().Count();

            if (keepTable && (rows != Rows || columns != Columns))
                throw new ArgumentException("The dimension of the loaded table differs from the current measurement table.");




            // Without a selection line, the chosen layers are spread evenly from the last layer of
            // FieldParameter down to 0: with FieldParameter.Layers = 11 and three layers in the
            // file, i = 0, 1 and 2 give 10, 5 and 0. A single layer leaves the selection null.
            if (LayersSelected == null && layerCount > 1)
            {
                LayersSelected = new int?[layerCount];
                for (int i = 0; i < layerCount; i++)
                    LayersSelected[i] = Convert.ToInt32((FieldParameter.Layers - 1.0) / (layerCount - 1) * (layerCount - i - 1.0));
            }
            // Same even spread, taken over FieldParameter.Magnifications.
            if (MagnificationsSelected == null && magnificationCount > 1)
            {
                MagnificationsSelected = new int?[magnificationCount];
                for (int i = 0; i < magnificationCount; i++)
                    MagnificationsSelected[i] = Convert.ToInt32((FieldParameter.Magnifications - 1.0) / (magnificationCount - 1) * (magnificationCount - i - 1.0));
            }


            // Records which cells the file supplied, indexed by the file's own magnification and
            // layer even when keepTable redirects the values.
            var valueSet = new bool[magnificationCount, layerCount, rows, columns];
            // With keepTable the existing grid is reused, and its other slices stay as they were.
            if (!keepTable)
                _values = new double[_supportedAxes, magnificationCount, layerCount, rows, columns];

            foreach (var item in data)
            {
                var values = new[] { item[4], item[5], item[6], item.Length > 7 ? item[7] : 0.0, item.Length > 8 ? item[8] : 0.0 };
                var layer = keepTable ? ActiveLayer : (int)item[1];
                var magnification = keepTable ? ActiveMagnification : (int)item[0];
                for (int axis = 0; axis < _supportedAxes; axis++)
                {
                    _values[axis, magnification, layer, (int)item[2], (int)item[3]] = values[axis];
                }
                valueSet[(int)item[0], (int)item[1], (int)item[2], (int)item[3]] = true;
            }

            // A cell missing from the file in any magnification or layer is masked for all of
            // them, since MaskedCells has no layer key. Its values are reset to the ideal
            // position, so its errors read zero.
            MaskedCells.Clear();
            for (int m = 0; m < valueSet.GetLength(0); m++)
            {
                for (int l = 0; l < valueSet.GetLength(1); l++)
                {
                    for (int r = 0; r < valueSet.GetLength(2); r++)
                    {
                        for (int c = 0; c < valueSet.GetLength(3); c++)
                            if (!valueSet[m, l, r, c])
                            {
                                MaskedCells.Add((c, r));
                                for (int a = 0; a < _supportedAxes; a++)
                                    _values[a, keepTable ? ActiveMagnification : m, keepTable ? ActiveLayer : l, r, c] = GetExpectedAt(a, r, c);
                            }
                    }
                }
            }
        }

        /// <summary>
        /// Fills axes 0 and 1 of a cell the file did not supply. It walks from that cell toward the
        /// grid centre until it finds a supplied cell, then shifts that cell's X and Y by the grid
        /// step times the index distance. Each step moves along whichever axis is farther from the
        /// centre, X on ties: with Rows = 5 (centre 2), a walk from x = 4, y = 0 goes to (3, 0),
        /// then (3, 1), then (2, 1).
        /// </summary>
        private void EstimatePoint(int magnification, int layer, int row, int column, bool[,,,] valueSet)
        {
            var x = column;
            var y = row;
            // The centre index comes from Rows and serves both axes.
            var center = (Rows - 1) / 2;
            while (!valueSet[magnification, layer, y, x])
            {
                if (Math.Abs(x - center) >= Math.Abs(y - center))
                {
                    if (x > center)
                        x--;
                    else if (x < center)
                        x++;
                }
                else
                {
                    if (y > center)
                        y--;
                    else if (y < center)
                        y++;
                }

                // Reaching the centre ends the search even when the centre cell itself was not
                // supplied; in that case the check below writes nothing.
                if (y == center && x == center)
                {
                    break;
                }
            }

            if (valueSet[magnification, layer, y, x])
            {
                // The grid step is the field size over Columns - 1 intervals: FieldSizeX = 100 and
                // Columns = 5 give 25 per column.
                _values[0, magnification, layer, row, column] = _values[0, magnification, layer, y, x] + (column - x) * FieldParameter.FieldSizeX / (Columns - 1);
                _values[1, magnification, layer, row, column] = _values[1, magnification, layer, y, x] + (row - y) * FieldParameter.FieldSizeY / (Rows - 1);
            }
        }

        /// <summary>
        /// Writes the table in the format Load reads. Comment lines start with '#' and header lines
        /// with ';', followed by one line per in-field, unmasked cell giving magnification, layer,
        /// row, column and every axis value, tab-separated in invariant culture.
        /// </summary>
        public void Save(string path)
        {
            // Type must be Error, Offset, Edit, Scale or Power, because these maps have no entry
            // for the other kinds and indexing them with one throws KeyNotFoundException.
            var fcHeaderType = new Dictionary<MeasurementType, string>
            {
                [MeasurementType.Error] = "# The data contained herein describes the actual positions where the laser fired\n# All units (except for row and column etc) are in microns",
                [MeasurementType.Offset] = "# The data contained herein describes the offset to be added to the correction values.\n# All units (except for row and column etc) are in bit",
                [MeasurementType.Edit] = "# The data contained herein describes the correction value to be set.\n# Units (except for row and column etc) are in degree for x/y und µm for z",
                [MeasurementType.Scale] = "# The data contained herein describes the scale applied to the correction values.\n# Scale of 1 equals original value",
                [MeasurementType.Power] = "# The data contained herein describes the factor applied to the power correction values.\n# Factor of 1 equals original value"
            };
            var fcHeaderValues = new Dictionary<MeasurementType, string>
            {
                [MeasurementType.Error] = "# ActualX/Y/Z: the position where the laser truly fired",
                [MeasurementType.Offset] = "# OffsetX/Y/Z: bit offset",
                [MeasurementType.Edit] = "# GalvoX/Y/Z: galvo position [°/µm] to set",
                [MeasurementType.Scale] = "# ScaleX/Y/Z: multiplier",
                [MeasurementType.Power] = "# Channel0/1: multiplier",
            };

            // Each head starts with ';' and contains '[]', 'Magnification' and 'Layer', which is
            // how Load learns that four index columns come before the values.
            var fcColumHeads = new Dictionary<MeasurementType, string>
            {
                [MeasurementType.Error] = "; Magnification []\tLayer []\tRow []\tColumn []\tActualX [um]\tActualY [um]\tActualZ [um]",
                [MeasurementType.Offset] = "; Magnification []\tLayer []\tRow []\tColumn []\tOffsetX [bit]\tOffsetY [bit]\tOffsetZ [bit]",
                [MeasurementType.Edit] = "; Magnification []\tLayer []\tRow []\tColumn []\tGalvoX [°]\tGalvoY [°]\tGalvoZ [µm]",
                [MeasurementType.Scale] = "; Magnification []\tLayer []\tRow []\tColumn []\tScaleX []\tScaleY []\tScaleZ []",
                [MeasurementType.Power] = "; Magnification []\tLayer []\tRow []\tColumn []\tChannel0 []\tChannel1 []"
            };

            var enUS = CultureInfo.InvariantCulture;
            using (var writer = new StreamWriter(path, false))
            {
                writer.WriteLine("# Multipoint FieldCorrection File");
                writer.WriteLine(fcHeaderType[Type]);
                writer.WriteLine();
                writer.WriteLine("# Each line lists one data point consisting of");
                writer.WriteLine("# [Magnification/Layer/]Row/Column: the position where the data point is expected expressed as [magnification/layer/]row/column");
                writer.WriteLine(fcHeaderValues[Type]);
                writer.WriteLine("# Empty lines and lines that begin with '#' are ignored");
                writer.WriteLine("# The fields can be separated by <space>, <tab> or <semicolon>");
                writer.WriteLine("# The floating point values must use '.' as the decimal point");
                writer.WriteLine();
                writer.WriteLine($"; Type: {Type}");
                // Load compares these two numbers with FieldParameter and refuses the file if they
                // differ.
                writer.WriteLine("; FieldSize: " + FieldParameter.FieldSizeX.ToString(enUS) + "\t" + FieldParameter.FieldSizeY.ToString(enUS));
                // The sub-field block is written only for custom or circular fields that use it.
                // It comes after the FieldSize line, which is the order Load needs in order to
                // apply it.
                if ((FieldParameter.IsCustomField || FieldParameter.IsCircularField) && FieldParameter.UseSubField)
                {
                    writer.WriteLine("; SubFieldSize:\t" + FieldParameter.SubFieldSizeX.ToString(enUS) + "\t" + FieldParameter.SubFieldSizeY.ToString(enUS));
                    writer.WriteLine("; SubFieldOffset:\t" + FieldParameter.OffsetX.ToString(enUS) + "\t" + FieldParameter.OffsetY.ToString(enUS));
                    writer.WriteLine($"; IsCircularField:\t{FieldParameter.IsCircularField}");
                    writer.WriteLine();
                }
                if (LayersSelected != null)
                    writer.WriteLine("; Selected layers: " + string.Join("\t", LayersSelected.Select(x => x.GetValueOrDefault().ToString(enUS))));
                if (MagnificationsSelected != null)
                    writer.WriteLine("; Selected magnifications: " + string.Join("\t", MagnificationsSelected.Select(x => x.GetValueOrDefault().ToString(enUS))));
                if (LayersSelected != null || MagnificationsSelected != null)
                    writer.WriteLine();
                writer.WriteLine(fcColumHeads[Type]);
                for (int magnification = 0; magnification < Magnifications; magnification++)
                {
                    for (int layer = 0; layer < Layers; layer++)
                    {
                        for (int row = 0; row < Rows; row++)
                        {
                            for (int column = 0; column < Columns; column++)
                            {
                                // Skipped cells are left out of the file, so Load masks them again
                                // when reading it back.
                                if (!FieldParameter.IsInsideField(column, row, Columns, Rows) || MaskedCells.Contains((column, row)))
                                    continue;
                                writer.Write(magnification.ToString(enUS) + "\t" + layer.ToString(enUS) + "\t" + row.ToString(enUS) + "\t" + column.ToString(enUS));
                                // Writes every axis, five for a grid from Create or Load, whatever
                                // number of value names the column head lists.
                                for (int axis = 0; axis < Axes; axis++)
                                    writer.Write("\t" + _values[axis, magnification, layer, row, column].ToString(enUS));
                                writer.WriteLine();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Mean and maximum length of the X/Y deviation from the ideal position over every
        /// in-field, unmasked cell of all magnifications and layers; axes 2 to 4 are ignored. A
        /// point 3 off in X and 4 off in Y counts as 5. With no counted cell the average is 0/0,
        /// which is NaN, and the maximum stays double.MinValue.
        /// </summary>
        public void GetStatistics(out double averagError, out double maxError)
        {
            var avgErrorLaser = 0.0;
            var actualCount = 0;
            double _maxError = double.MinValue;
            for (int m = 0; m < Magnifications; m++)
            {
                for (int l = 0; l < Layers; l++)
                {
                    for (int row = 0; row < Rows; row++)
                    {
                        for (int column = 0; column < Columns; column++)
                        {
                            if (!FieldParameter.IsInsideField(column, row, Columns, Rows) || MaskedCells.Contains((column, row)))
                                continue;
                            actualCount++;
                            var expected = new dvec2(GetExpectedAt(0, row, column), GetExpectedAt(1, row, column));
                            var actual = new dvec2(_values[0, m, l, row, column], _values[1, m, l, row, column]);
                            var diff = expected - actual;
                            var diffLength = diff.Length;
                            avgErrorLaser += diffLength;
                            _maxError = Math.Max(_maxError, diffLength);
                        }
                    }
                }
            }
            averagError = avgErrorLaser / actualCount;
            maxError = _maxError;
        }

        /// <summary>
        /// Builds an Error table with three axes on a rows-by-columns grid from scattered
        /// measurements, each of which gives an expected and an actual position. For every grid
        /// point it fits planes through the X and Y deviations of the three nearest non-collinear
        /// measurements, then adds the plane values at that point to the point's ideal position.
        /// The existing grid is replaced, while MaskedCells and the selections are left unchanged.
        /// </summary>
        public void ImportList(string path, int rows, int columns)
        {
            // Type is set first, so TypeChanged handlers run before the file is read, even if
            // reading then fails.
            Type = MeasurementType.Error;

            var valuesList = new List<(dvec3 expected, dvec3 actual, int layer, int magnification)>();
            int lineNumber;
            using (var reader = new StreamReader(path))
            {
                lineNumber = 0;
                var columnOffset = 0;
                var zActual = 0.0;
                // Layer and magnification persist across lines, so a line with 5 or 6 numbers
                // takes the values of the last 7- or 8-number line before it, or 0 if there was
                // none.
                var layer = 0;
                var magnification = 0;
                while (true)
                {
                    var line = reader.ReadLine();
                    if (line == null)
                    {
                        break;
                    }
                    lineNumber++;
                    if (string.IsNullOrWhiteSpace(line) || (line[0] == ';') || (line[0] == '#'))
                    {
                        continue;
                    }
                    try
                    {
                        var val = double.NaN;
                        var input = Regex.Split(line, @"[,; \t]+").Where(n => double.TryParse(n, NumberStyles.Float, CultureInfo.InvariantCulture, out val)).Select(n => val).ToArray();
                        // The count of numbers picks the layout: 5 is expected XYZ plus actual XY,
                        // 6 adds actual Z, 7 puts a layer first, and 8 puts a magnification and a
                        // layer first. columnOffset is how many index numbers come before expected
                        // X.
                        switch (input.Length)
                        {
                            case 5:
                                columnOffset = 0;
                                zActual = 0.0;
                                break;
                            case 6:
                                columnOffset = 0;
                                zActual = input[5];
                                break;
                            case 7:
                                columnOffset = 1;
                                zActual = input[6];
                                layer = (int)input[0];
                                break;
                            case 8:
                                columnOffset = 2;
                                zActual = input[7];
                                magnification = (int)input[0];
                                layer = (int)input[1];
                                break;
                            default:
                                throw new FormatException("Supported formats are: <expected X>, <expected Y>, <expected Z>, <actual X>, <actual Y>\n<expected X>, <expected Y>, <expected Z>, <actual X>, <actual Y>, <actual Z>\n<layer>, <expected X>, <expected Y>, <expected Z>, <actual X>, <actual Y>, <actual Z>\n<magnification>, <layer>, <expected X>, <expected Y>, <expected Z>, <actual X>, <actual Y>, <actual Z>");
                        }

                        // Actual Z defaults to 0 for five numbers, so such lines pass the check
                        // below only when expected Z is also within 1e-6 of 0.
                        var item = (new dvec3(input[columnOffset], input[1 + columnOffset], input[2 + columnOffset]), new dvec3(input[3 + columnOffset], input[4 + columnOffset], zActual), layer, magnification);

                        if (Math.Abs(item.Item1.z - item.Item2.z) > 1E-6)
                            throw new NotImplementedException("Importing measurements with actual Z != expected Z is not supported yet.");

                        // Duplicates are checked only within the same layer and magnification, so
                        // the same position may appear once in each.
                        if (valuesList.Any(x => x.expected == item.Item1 && x.layer == layer && x.magnification == magnification))
                            throw new ArgumentException($"Duplicate expected position: {item.Item1}");
                        valuesList.Add(item);
                    }
                    catch (Exception ex)
                    {
                        throw new FormatException($"Error parsing the following line: '{line}'\nLine number {lineNumber} in file '{path}'", ex);
                    }
                }
            }

            var axesCount = 3;
            var layerCount = valuesList.Select(x => x.layer).Distinct().Count();
            var magnificationCount = valuesList.Select(x => x.magnification).Distinct().Count();
            // Assigning _values first makes Rows and Columns below equal the rows and columns
            // arguments.
            _values = new double[axesCount, magnificationCount, layerCount, rows, columns];
            // Layers and magnifications are visited from 0 up to their distinct counts, so their
            // labels in the file are expected to run from 0 without gaps.
            for (var magnification = 0; magnification < magnificationCount; magnification++)
            {
                for (var layer = 0; layer < layerCount; layer++)
                {
                    // Each slice needs at least three measurements, since the nearest three are
                    // indexed below; fewer raise IndexOutOfRangeException.
                    var values = valuesList.Where(x => x.layer == layer && x.magnification == magnification).ToList();
                    for (var row = 0; row < Rows; row++)
                    {
                        for (var column = 0; column < Columns; column++)
                        {
                            // Ideal grid point from GetExpectedAt, so FieldParameter must be set
                            // here.
                            var expected = new dvec3(GetExpectedAt(0, row, column), GetExpectedAt(1, row, column), GetExpectedAt(2, row, column));
                            var valuesSorted = new List<((dvec3 expected, dvec3 actual, int layer, int magnification), double)>();
                            foreach (var val in values)
                            {
                                // Squared distance gives the same order as distance without a
                                // square root; List.Sort is unstable, so equally distant
                                // measurements keep no guaranteed order.
                                var distance = (val.expected - expected).LengthSqr;
                                valuesSorted.Add((val, distance));
                            }
                            valuesSorted.Sort((x, y) => x.Item2.CompareTo(y.Item2));
                            var closest = valuesSorted.Take(3).ToArray();

                            var p0 = closest[0].Item1.expected;
                            var p1 = closest[1].Item1.expected;

                            // While the three picks lie on one line in X/Y, the third is swapped
                            // for the next-nearest measurement. delta is twice the triangle area
                            // of their expected points: 0 for (0,0), (1,0), (2,0), and 1 for
                            // (0,0), (1,0), (0,1).
                            var pi = 3;
                            for (; pi < values.Count; pi++)
                            {
                                var pk = closest[2].Item1.expected;
                                var delta = Math.Abs((p0.y - p1.y) * (p0.x - pk.x) - (p0.y - pk.y) * (p0.x - p1.x));
                                if (!(delta <= 1E-9))
                                    break;
                                else
                                    closest[2] = valuesSorted[pi];
                            }

                            // Each deviation is actual minus expected. planeX uses (expected x,
                            // expected y, deviation x) as its three points, and planeY does the
                            // same with deviation y.
                            var deltaActual = closest.Select(x => x.Item1.actual - x.Item1.expected).ToArray();
                            var planeX = Plane(new dvec3(closest[0].Item1.expected.xy, deltaActual[0].x), new dvec3(closest[1].Item1.expected.xy, deltaActual[1].x), new dvec3(closest[2].Item1.expected.xy, deltaActual[2].x));
                            var planeY = Plane(new dvec3(closest[0].Item1.expected.xy, deltaActual[0].y), new dvec3(closest[1].Item1.expected.xy, deltaActual[1].y), new dvec3(closest[2].Item1.expected.xy, deltaActual[2].y));

                            var errorX = Error(expected.xy, planeX);
                            var errorY = Error(expected.xy, planeY);
                            // If every candidate stayed collinear, the plane normal is zero and
                            // Error divides 0 by 0, giving NaN, which ends the import with
                            // NotFiniteNumberException.
                            if (double.IsNaN(errorX) || double.IsNaN(errorY))
                                throw new NotFiniteNumberException();
                            // The interpolated deviations are added to the ideal grid point, so
                            // the table stores estimated actual positions as Load does for an
                            // Error table; Z stays at its ideal value of 0.
                            var finalErrors = new dvec3(errorX, errorY, 0) + expected;

                            for (var axis = 0; axis < axesCount; axis++)
                                _values[axis, magnification, layer, row, column] = finalErrors[axis];
                        }
                    }
                }
            }
        }

        //Plane formula to right
        internal static dvec4 Plane(dvec3 p0, dvec3 p1, dvec3 p2)
        {
            // Returns the plane through three points as (normal, d), with normal·p + d = 0 for
            // each of them: for (0,0,1), (1,0,2) and (0,1,3) the normal is (-1,-2,1) and d is -1.
            var v01 = p1 - p0;
            var v02 = p2 - p0;
            var n = dvec3.Cross(v01, v02);
            var d = -dvec3.Dot(n, p0);
            return new dvec4(n, d);
        }

        //Error X or Y at Positon
        internal static double Error(dvec2 postion, dvec4 plane)
        {
            // Solves for the height t at which the vertical line through (x, y) meets the plane, t
            // = -(a·x + b·y + d) / c. For the plane above at position (1,1) this is -(-1 - 2 - 1)
            // / 1 = 4, which matches z = 1 + x + 2y. A plane with c = 0 yields an infinite or NaN
            // result.
            var intersection = new dvec3(postion, 0);
            var ray = new dvec3(0, 0, 1);
            var t = -dvec4.Dot(new dvec4(intersection, 1), plane) / dvec3.Dot(ray, plane.xyz);
            return t * ray.z;
        }
    }
}
