using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using GlmSharp;
using OBNELIN.SPICE3;

namespace OBNELIN.Marker.Corrections
{
    /// <summary>
    /// A scan field correction: for every grid point [axis, magnification, layer, row, column] the
    /// command, in 20 bit units (-524288 .. 524288), that puts the laser on the ideal position of
    /// that point. Axes 0..2 are X, Y and Z; a magnification, sensor and auxiliary axis follow as
    /// the optical parameters' UsedAxes name them. The file formats are read and written by the
    /// formatter that supports <see cref="CorrectionType"/>.
    /// </summary>
    public class FieldCorrection
    {
        /// <summary>
        /// Largest correction value of the 20 bit command range
        /// </summary>
        public const double MaxPower20 = 524288;

        private static readonly Func<FieldCorrection, ICorrectionFormatter>[] _formatters =
        {
            fc => new Standard16Formatter(fc),
            fc => new Fc3Formatter(fc),
            fc => new Pc3Formatter(fc),
            fc => new Ct5Formatter(fc),
            fc => new CtbFormatter(fc),
            fc => new CtiFormatter(fc),
            fc => new UcfFormatter(fc),
            fc => new Uhss16Formatter(fc),
            fc => new Uhss20Formatter(fc),
        };

        private double[,,,,] _values = new double[3, 1, 1, 0, 0];

        public FieldCorrection(CorrectionType correctionType)
        {
            CorrectionType = correctionType;
        }

        /// <summary>
        /// Loads a correction file; its extension (.fc3, .ct5, .gcd) gives the format.
        /// </summary>
        public FieldCorrection(string filename)
        {
            switch (Path.GetExtension(filename).ToLower())
            {
                case ".fc3": CorrectionType = CorrectionType.FC3; break;
                case ".ct5": CorrectionType = CorrectionType.CT5; break;
                case ".gcd": CorrectionType = CorrectionType.Standard; break;
            }
            Load(filename);
        }

        public CorrectionType CorrectionType { get; set; }

        public OpticalParameters OpticalParam { get; set; } = new OpticalParameters();

        /// <summary>
        /// The optical parameters as loaded or last saved
        /// </summary>
        public OpticalParameters InitialOpticalParameters { get; set; }

        public string Hash { get; set; }
        public string ExtraInfo { get; set; }
        public ScannerInfo ScannerInfo { get; set; }
        public Dictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();

        public int Axes => _values.GetLength(0);
        public int Magnifications => _values.GetLength(1);
        public int Layers => _values.GetLength(2);
        public int Rows => _values.GetLength(3);
        public int Columns => _values.GetLength(4);

        public int ActiveLayer { get; set; }
        public int ActiveMagnification { get; set; }

        public bool HasMagnificationAxis => OpticalParam.UsedAxes.HasFlag(SPICE3.Axes.OpticalZoom);
        public bool HasSensorAxis => OpticalParam.UsedAxes.HasFlag(SPICE3.Axes.SensorAxis);
        public bool HasAuxiliaryAxis => OpticalParam.UsedAxes.HasFlag(SPICE3.Axes.AuxiliaryAxis);

        public int AxisMagnification => 3;
        public int AxisSensor => HasMagnificationAxis ? 4 : 3;
        public int AxisAuxiliary => AxisSensor + 1;

        public double FieldSizeX
        {
            get => OpticalParam.FieldSize.X;
            set { var size = OpticalParam.FieldSize; size.X = value; OpticalParam.FieldSize = size; }
        }

        public double FieldSizeY
        {
            get => OpticalParam.FieldSize.Y;
            set { var size = OpticalParam.FieldSize; size.Y = value; OpticalParam.FieldSize = size; }
        }

        public double FieldSizeZ
        {
            get => OpticalParam.FieldSize.Z;
            set { var size = OpticalParam.FieldSize; size.Z = value; OpticalParam.FieldSize = size; }
        }

        public double MaxAngleX { get => OpticalParam.MaxAngleX; set => OpticalParam.MaxAngleX = value; }
        public double MaxAngleY { get => OpticalParam.MaxAngleY; set => OpticalParam.MaxAngleY = value; }
        public double MaxLensTravel { get => OpticalParam.MaxLensTravel; set => OpticalParam.MaxLensTravel = value; }

        /// <summary>
        /// Command units per micrometre in X and Y: the 20 bit range spans the field
        /// </summary>
        public double CalFactor => 2 * MaxPower20 / FieldSizeX;

        public double this[int axis, int row, int column]
        {
            get => _values[axis, ActiveMagnification, ActiveLayer, row, column];
            set => _values[axis, ActiveMagnification, ActiveLayer, row, column] = value;
        }

        public double this[int axis, int layer, int row, int column]
        {
            get => _values[axis, ActiveMagnification, layer, row, column];
            set => _values[axis, ActiveMagnification, layer, row, column] = value;
        }

        public double this[int axis, int magnification, int layer, int row, int column]
        {
            get => _values[axis, magnification, layer, row, column];
            set => _values[axis, magnification, layer, row, column] = value;
        }

        /// <summary>
        /// The commands of all axes at a grid point of the active layer and magnification (a copy)
        /// </summary>
        public double[] this[int row, int column]
        {
            get
            {
                var values = new double[Axes];
                for (int a = 0; a < Axes; a++)
                    values[a] = this[a, row, column];
                return values;
            }
        }

        /// <summary>
        /// One axis of the active layer and magnification as [row, column]
        /// </summary>
        public double[,] ToArray(int axis)
        {
            var values = new double[Rows, Columns];
            for (int r = 0; r < Rows; r++)
                for (int c = 0; c < Columns; c++)
                    values[r, c] = this[axis, r, c];
            return values;
        }

        /// <summary>
        /// Z command units per micrometre of height at height z (micrometres, the layers spanning
        /// -FieldSizeZ/2 .. FieldSizeZ/2), taken from the Z axis at the field centre between the two
        /// layers around z. Without two layers: the 20 bit range over the lens travel.
        /// </summary>
        public double GetApproximateConversionFactorZ(double z)
        {
            if (Layers < 2 || FieldSizeZ == 0 || Axes < 3)
                return 2 * MaxPower20 / MaxLensTravel;
            double spacing = FieldSizeZ / (Layers - 1);
            int layer = Math.Max(0, Math.Min(Layers - 2, (int)Math.Floor((z + FieldSizeZ / 2) / spacing)));
            int row = Rows / 2, column = Columns / 2;
            return Math.Abs(this[2, layer + 1, row, column] - this[2, layer, row, column]) / spacing;
        }

        private static double[] ToDoubles(int?[] values) => values?.Select(x => (double)x.GetValueOrDefault()).ToArray();

        /// <summary>
        /// True once a grid has been loaded or created
        /// </summary>
        public bool HasValidCorrections => Rows > 1 && Columns > 1;

        /// <summary>
        /// Field position in micrometres (x, y) of a grid point, the field centred on 0
        /// </summary>
        public double[] ToPosition(int row, int column)
            => new[] { (Columns > 1 ? column / (double)(Columns - 1) - 0.5 : 0) * FieldSizeX,
                       (Rows > 1 ? row / (double)(Rows - 1) - 0.5 : 0) * FieldSizeY };

        /// <summary>
        /// A new grid; X and Y hold the ideal positions, all other axes 0.
        /// </summary>
        public void Create(int rows, int columns, int layers, int magnifications, int axes)
        {
            _values = new double[axes, magnifications, layers, rows, columns];
            ActiveLayer = 0;
            ActiveMagnification = 0;
            for (int m = 0; m < magnifications; m++)
                for (int l = 0; l < layers; l++)
                    for (int r = 0; r < rows; r++)
                        for (int c = 0; c < columns; c++)
                        {
                            _values[0, m, l, r, c] = columns > 1 ? (2.0 * c / (columns - 1) - 1) * MaxPower20 : 0;
                            if (axes > 1) _values[1, m, l, r, c] = rows > 1 ? (2.0 * r / (rows - 1) - 1) * MaxPower20 : 0;
                        }
        }

        /// <summary>
        /// A new grid sized by the optical parameters' layers, with an axis for each used axis
        /// (X, Y and Z always).
        /// </summary>
        public void Create(OpticalParameters opticalParameters)
        {
            OpticalParam = opticalParameters;
            var axes = 3;
            if (HasMagnificationAxis) axes = AxisMagnification + 1;
            if (HasSensorAxis) axes = AxisSensor + 1;
            if (HasAuxiliaryAxis) axes = AxisAuxiliary + 1;
            Create(opticalParameters.YLayers.ToLayerCount(), opticalParameters.XLayers.ToLayerCount(),
                   opticalParameters.ZLayers.ToLayerCount(), opticalParameters.MLayers.ToLayerCount(), axes);
        }

        public static FieldCorrection Create(CorrectionType correctionType, OpticalParameters opticalParameters)
        {
            var fieldCorrection = new FieldCorrection(correctionType);
            fieldCorrection.Create(opticalParameters);
            return fieldCorrection;
        }

        public static FieldCorrection Create(CorrectionType correctionType, int rows, int columns, int layers, int magnifications = 1)
        {
            var fieldCorrection = new FieldCorrection(correctionType);
            fieldCorrection.Create(rows, columns, layers, magnifications, 3);
            return fieldCorrection;
        }

        /// <summary>
        /// A copy of the correction with its own grid and optical parameters
        /// </summary>
        public static FieldCorrection Create(FieldCorrection source)
        {
            return new FieldCorrection(source.CorrectionType)
            {
                _values = (double[,,,,])source._values.Clone(),
                OpticalParam = source.OpticalParam.Clone(),
                InitialOpticalParameters = source.InitialOpticalParameters?.Clone(),
                Hash = source.Hash,
                ExtraInfo = source.ExtraInfo,
                ScannerInfo = source.ScannerInfo,
                Metadata = new Dictionary<string, string>(source.Metadata ?? new Dictionary<string, string>()),
                ActiveLayer = source.ActiveLayer,
                ActiveMagnification = source.ActiveMagnification,
            };
        }

        private ICorrectionFormatter GetFormatter()
        {
            foreach (var create in _formatters)
            {
                var formatter = create(this);
                if (formatter.SupportedTypes.Contains(CorrectionType))
                    return formatter;
            }
            throw new NotSupportedException($"No file format for correction type {CorrectionType}");
        }

        public void Load(string filename) => GetFormatter().Load(filename);

        public void Save(string filename) => GetFormatter().Save(filename);

        /// <summary>
        /// Builds the correction from measured text data
        /// </summary>
        public void Import(string filename) => GetFormatter().Import(filename);

        /// <summary>
        /// Reads the description beside a GCD file: "key=value" lines with calFactor (16 bit units
        /// per millimetre), aperture, focalLength and workingDistance in millimetres and 3d=1 for a
        /// Z axis.
        /// </summary>
        public void LoadInfo(string filename)
        {
            foreach (var line in File.ReadAllLines(filename))
            {
                var parts = line.Split('=');
                if (parts.Length < 2) continue;
                var key = parts[0].Trim().ToLower();
                if (key.Contains("name")) continue;
                double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var value);
                if (key.Contains("calfactor") && value > 0)
                {
                    var fieldSize = Math.Round(65535 / value * 100) * 10;
                    FieldSizeX = fieldSize;
                    FieldSizeY = fieldSize;
                }
                else if (key.Contains("aperture")) OpticalParam.Aperture = value * 1000;
                else if (key.Contains("focallength")) OpticalParam.FocalLength = value * 1000;
                else if (key.Contains("workingdistance")) OpticalParam.WorkingDistance = value * 1000;
                else if (key.Contains("3d") && parts[1].Trim() == "1") OpticalParam.UsedAxes |= SPICE3.Axes.XYZ;
            }
        }

        /// <summary>
        /// Corrects X and Y by measured position errors in micrometres, given on a grid over the
        /// whole field for the selected layers and magnifications.
        /// </summary>
        public void ApplyErrors(double?[,,,,] errors, int?[] layersSelected, int?[] magnificationsSelected)
            => SubtractErrors(Interpolation.InterpolateError(errors, Rows, Columns, Layers, ToDoubles(layersSelected), Magnifications, ToDoubles(magnificationsSelected)), CalFactor);

        /// <summary>
        /// As above, for errors measured on the sub field from bottomLeft to topRight
        /// </summary>
        public void ApplyErrors(dvec2 bottomLeft, dvec2 topRight, double?[,,,,] errors, int?[] layersSelected, int?[] magnificationsSelected)
            => SubtractErrors(Interpolation.InterpolateError(errors, Rows, Columns, Layers, ToDoubles(layersSelected), Magnifications, ToDoubles(magnificationsSelected),
                                                             bottomLeft, topRight, new dvec2(FieldSizeX, FieldSizeY)), CalFactor);

        private void SubtractErrors(double[,,,,] errors, double unitsPerMicron)
        {
            int axes = Math.Min(2, errors.GetLength(0));
            for (int axis = 0; axis < axes; axis++)
                for (int m = 0; m < Magnifications; m++)
                    for (int l = 0; l < Layers; l++)
                        for (int r = 0; r < Rows; r++)
                            for (int c = 0; c < Columns; c++)
                                _values[axis, m, l, r, c] -= errors[axis, m, l, r, c] * unitsPerMicron;
        }

        /// <summary>
        /// Adds offsets given in command units to every axis they have values for (X, Y, Z ...),
        /// on the whole field or on the sub field from bottomLeft to topRight.
        /// </summary>
        public void ApplyBitErrors(double?[,,,,] errors, int?[] layersSelected, int?[] magnificationsSelected, dvec2? bottomLeft, dvec2? topRight)
        {
            var interpolated = Interpolation.InterpolateError(errors, Rows, Columns, Layers, ToDoubles(layersSelected), Magnifications, ToDoubles(magnificationsSelected),
                                                              bottomLeft, topRight, bottomLeft.HasValue ? new dvec2(FieldSizeX, FieldSizeY) : (dvec2?)null);
            int axes = Math.Min(Axes, interpolated.GetLength(0));
            for (int axis = 0; axis < axes; axis++)
                for (int m = 0; m < Magnifications; m++)
                    for (int l = 0; l < Layers; l++)
                        for (int r = 0; r < Rows; r++)
                            for (int c = 0; c < Columns; c++)
                                _values[axis, m, l, r, c] += interpolated[axis, m, l, r, c];
        }

        /// <summary>
        /// Scales a power correction by measured factors (1 = no change), each channel by its own;
        /// a result above 4 is set to 4. True when a value had to be limited.
        /// </summary>
        public bool ApplyPowerErrors(double?[,,,,] powerErrors)
        {
            if (powerErrors == null || powerErrors.Length == 0) return false;
            var factors = Interpolation.InterpolatePowerError(powerErrors, Rows, Columns, Layers, Magnifications);
            int axes = Math.Min(Axes, factors.GetLength(0));
            var limited = false;
            for (int axis = 0; axis < axes; axis++)
                for (int m = 0; m < Magnifications; m++)
                    for (int l = 0; l < Layers; l++)
                        for (int r = 0; r < Rows; r++)
                            for (int c = 0; c < Columns; c++)
                            {
                                _values[axis, m, l, r, c] *= factors[axis, m, l, r, c];
                                if (_values[axis, m, l, r, c] > 4) { _values[axis, m, l, r, c] = 4; limited = true; }
                            }
            return limited;
        }

        /// <summary>
        /// True when a value lies outside the 20 bit command range
        /// </summary>
        public bool ExceedsLimit() => _values.Cast<double>().Any(v => Math.Abs(v) > MaxPower20);

        /// <summary>
        /// Limits every value to the 20 bit command range
        /// </summary>
        public void ClipCorrections()
        {
            for (int a = 0; a < Axes; a++)
                for (int m = 0; m < Magnifications; m++)
                    for (int l = 0; l < Layers; l++)
                        for (int r = 0; r < Rows; r++)
                            for (int c = 0; c < Columns; c++)
                                _values[a, m, l, r, c] = Math.Max(-MaxPower20, Math.Min(MaxPower20, _values[a, m, l, r, c]));
        }

        /// <summary>
        /// Fills command[axis] with the correction at a field position in micrometres (centred on
        /// the field, Z across FieldSizeZ), interpolated linearly between the grid points of the
        /// active magnification.
        /// </summary>
        public void GetCommandAt(double[] command, dvec3 position)
        {
            double Index(double value, double size, int count)
                => count < 2 || size <= 0 ? 0 : Math.Max(0, Math.Min(count - 1, (value / size + 0.5) * (count - 1)));

            var x = Index(position.x, FieldSizeX, Columns);
            var y = Index(position.y, FieldSizeY, Rows);
            var z = Index(position.z, FieldSizeZ, Layers);
            int c0 = Math.Min((int)x, Columns - 1), r0 = Math.Min((int)y, Rows - 1), l0 = Math.Min((int)z, Layers - 1);
            int c1 = Math.Min(c0 + 1, Columns - 1), r1 = Math.Min(r0 + 1, Rows - 1), l1 = Math.Min(l0 + 1, Layers - 1);
            double fx = x - c0, fy = y - r0, fz = z - l0;
            for (int axis = 0; axis < Math.Min(command.Length, Axes); axis++)
            {
                double At(int l, int r, int c) => _values[axis, ActiveMagnification, l, r, c];
                double Plane(int l) => (At(l, r0, c0) * (1 - fx) + At(l, r0, c1) * fx) * (1 - fy) + (At(l, r1, c0) * (1 - fx) + At(l, r1, c1) * fx) * fy;
                command[axis] = Plane(l0) * (1 - fz) + Plane(l1) * fz;
            }
        }

        /// <summary>
        /// Replaces the values by data[axis, magnification, layer, row, column] of the same grid size;
        /// axes the data lacks stay as they are.
        /// </summary>
        public void SetCommands(double[,,,,] data)
        {
            for (int a = 0; a < Math.Min(Axes, data.GetLength(0)); a++)
                for (int m = 0; m < Magnifications; m++)
                    for (int l = 0; l < Layers; l++)
                        for (int r = 0; r < Rows; r++)
                            for (int c = 0; c < Columns; c++)
                                _values[a, m, l, r, c] = data[a, m, l, r, c];
        }

        /// <summary>
        /// Resamples the correction onto a grid of the given size over the same field
        /// </summary>
        public void Interpolate(int rows, int columns, int layers, int magnifications)
            => Interpolation.InterpolateFieldCorrection(this, rows, columns, layers, magnifications);

        /// <summary>
        /// Keeps one layer: the correction becomes 2D
        /// </summary>
        public void ConvertTo2D(int layer)
        {
            var values = new double[Axes, Magnifications, 1, Rows, Columns];
            for (int a = 0; a < Axes; a++)
                for (int m = 0; m < Magnifications; m++)
                    for (int r = 0; r < Rows; r++)
                        for (int c = 0; c < Columns; c++)
                            values[a, m, 0, r, c] = _values[a, m, layer, r, c];
            _values = values;
            ActiveLayer = 0;
            OpticalParam.ZLayers = 1.ToLayer();
            OpticalParam.UsedAxes &= ~SPICE3.Axes.ZAxis;
        }

        /// <summary>
        /// Moves the field by offsets[0], offsets[1] micrometres in X and Y
        /// </summary>
        public void ApplyOffset(double[] offsets) => ApplyTransformation(0, new dvec2(1, 1), new dvec2(offsets[0], offsets[1]));

        /// <summary>
        /// Scales the field about its centre
        /// </summary>
        public void ApplyScale(double scaleX, double scaleY) => ApplyTransformation(0, new dvec2(scaleX, scaleY), dvec2.Zero);

        /// <summary>
        /// Turns the field about its centre by angle (radians, counter-clockwise)
        /// </summary>
        public void ApplyRotation(double angle) => ApplyTransformation(angle, new dvec2(1, 1), dvec2.Zero);

        /// <summary>
        /// Scales one axis (0 X, 1 Y) by a factor that runs linearly from scaleNear at the first
        /// grid line of the other axis to scaleFar at its last
        /// </summary>
        public void ApplyTrapezoid(double scaleNear, double scaleFar, int axis)
        {
            for (int m = 0; m < Magnifications; m++)
                for (int l = 0; l < Layers; l++)
                    for (int r = 0; r < Rows; r++)
                        for (int c = 0; c < Columns; c++)
                        {
                            double t = axis == 0 ? r / (double)Math.Max(1, Rows - 1) : c / (double)Math.Max(1, Columns - 1);
                            _values[axis, m, l, r, c] *= scaleNear + (scaleFar - scaleNear) * t;
                        }
        }

        /// <summary>
        /// Scales, then turns (radians) and moves (micrometres) the X/Y commands of every grid point
        /// </summary>
        public void ApplyTransformation(double rotation, dvec2 scale, dvec2 translation)
        {
            double cos = Math.Cos(rotation), sin = Math.Sin(rotation);
            var offset = translation * CalFactor;
            for (int m = 0; m < Magnifications; m++)
                for (int l = 0; l < Layers; l++)
                    for (int r = 0; r < Rows; r++)
                        for (int c = 0; c < Columns; c++)
                        {
                            double x = _values[0, m, l, r, c] * scale.x, y = _values[1, m, l, r, c] * scale.y;
                            _values[0, m, l, r, c] = x * cos - y * sin + offset.x;
                            _values[1, m, l, r, c] = x * sin + y * cos + offset.y;
                        }
        }

        /// <summary>
        /// Lowest and highest command of an axis along the line from start to end (field positions
        /// in micrometres), sampled at the grid spacing. A point outside the field (in Z only for a
        /// 3D correction) throws
        /// OutOfFieldException with the failing axis in Data["axis"].
        /// </summary>
        public void GetLineZRange(dvec3 start, dvec3 end, out double rangeFrom, out double rangeTo, int axis)
        {
            var size = new dvec3(FieldSizeX, FieldSizeY, FieldSizeZ);
            var spacing = size / new dvec3(Math.Max(1, Columns - 1), Math.Max(1, Rows - 1), Math.Max(1, Layers - 1));
            var steps = 1;
            for (int i = 0; i < 3; i++)
                if (spacing[i] > 0) steps = Math.Max(steps, (int)Math.Ceiling(Math.Abs(end[i] - start[i]) / spacing[i]));
            rangeFrom = double.MaxValue;
            rangeTo = double.MinValue;
            var command = new double[Axes];
            for (int step = 0; step <= steps; step++)
            {
                var position = start + (end - start) * (step / (double)steps);
                for (int i = 0; i < (Layers > 1 ? 3 : 2); i++)
                {
                    if (Math.Abs(position[i]) > size[i] / 2 + 1e-6)
                    {
                        var ex = new OutOfFieldException($"Position {position} is outside the correction field on axis {i}");
                        ex.Data["axis"] = i;
                        throw ex;
                    }
                }
                GetCommandAt(command, position);
                rangeFrom = Math.Min(rangeFrom, command[axis]);
                rangeTo = Math.Max(rangeTo, command[axis]);
            }
        }

        /// <summary>
        /// A grid of two identical layers holds a 2D correction: it is reduced to one layer.
        /// </summary>
        public void ConvertIdenticalL2()
        {
            if (Layers != 2) return;
            for (int a = 0; a < Axes; a++)
                for (int m = 0; m < Magnifications; m++)
                    for (int r = 0; r < Rows; r++)
                        for (int c = 0; c < Columns; c++)
                            if (_values[a, m, 0, r, c] != _values[a, m, 1, r, c]) return;
            var values = new double[Axes, Magnifications, 1, Rows, Columns];
            for (int a = 0; a < Axes; a++)
                for (int m = 0; m < Magnifications; m++)
                    for (int r = 0; r < Rows; r++)
                        for (int c = 0; c < Columns; c++)
                            values[a, m, 0, r, c] = _values[a, m, 0, r, c];
            _values = values;
            ActiveLayer = 0;
            OpticalParam.ZLayers = 1.ToLayer();
        }
    }
}
