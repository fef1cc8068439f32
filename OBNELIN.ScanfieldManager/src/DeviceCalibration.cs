/*
 * Holds a device calibration: a field size in pixels, two tables of shifts sampled evenly along
 * the horizontal and vertical axes, and temperature readings, stored as JSON through
 * Newtonsoft.Json. Correct adds to a pixel position the linearly interpolated shift from the
 * horizontal table at its X and from the vertical table at its Y. The constructor and setters keep
 * the spacing equal to the size divided by the table length minus one. GetHashCode(bool) folds the
 * sizes and table entries into an int.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace OBNELIN.ScanfieldManager
{
    [Serializable]
    public sealed class DeviceCalibrationHeader
    {
        public int Version { get; set; } = 2;

        public DateTime ModificationDate { get; set; } = DateTime.Now;
    }

    [Serializable]
    public sealed class TemperatureStatistics
    {
        public double Minimum { get; set; } = double.NaN;
        public double Maximum { get; set; } = double.NaN;
        public double Average { get; set; } = double.NaN;
    }

    // The device calibration is used to correct for drifts in the pixel positions based on their location within the field.
    // For each horizontal and vertical location in the field an amount of pixels in X and Y direction is stored as corrections.
    // Point.X is the shift in X (horizontal) direction. Point.Y is the shift in Y (vertical) direction.
    [Serializable]
    public sealed class DeviceCalibration
    {
        private double _roomTemperature = double.NaN;

        private TemperatureStatistics _axisFrontTemperature = new TemperatureStatistics();
        private TemperatureStatistics _axisRearTemperature = new TemperatureStatistics();
        private TemperatureStatistics _boxTopTemperature = new TemperatureStatistics();

        private int _sizeX;
        private int _sizeY;
        private float _gridSpacingX;
        private float _gridSpacingY;
        private PointF[] _correctionTableX;
        private PointF[] _correctionTableY;

        public double RoomTemperature { get => _roomTemperature; set => _roomTemperature = value; }
        public TemperatureStatistics AxisFrontTemperature { get => _axisFrontTemperature; set => _axisFrontTemperature = value; }
        public TemperatureStatistics AxisRearTemperature { get => _axisRearTemperature; set => _axisRearTemperature = value; }
        public TemperatureStatistics BoxTopTemperature { get => _boxTopTemperature; set => _boxTopTemperature = value; }

        public DeviceCalibrationHeader Header { get; set; } = new DeviceCalibrationHeader();
        public string SerialNumber { get; set; } = "?";

        /// <summary>
        /// Setting the size recomputes the spacing from the current column count, e.g. SizeX 1000
        /// with 11 columns gives spacing 100; with one column the divisor is 0 and the spacing is
        /// not finite.
        /// </summary>
        public int SizeX
        {
            get
            {
                return _sizeX;
            }
            set
            {
                _gridSpacingX = (float)value / (float)(Columns - 1);
                _sizeX = value;
            }
        }

        public int SizeY
        {
            get
            {
                return _sizeY;
            }
            set
            {
                _gridSpacingY = (float)value / (float)(Rows - 1);
                _sizeY = value;
            }
        }

        /// <summary>
        /// Setting the spacing rounds the size to spacing times (Columns - 1), and the spacing is
        /// then recomputed from that size, so reading it back can differ: 33.3 with 4 columns gives
        /// size 100 and spacing 33.333334.
        /// </summary>
        public float GridSpacingX
        {
            get
            {
                return _gridSpacingX;
            }
            set
            {
                SizeX = (int)Math.Round(value * (Columns - 1));
            }
        }

        public float GridSpacingY
        {
            get
            {
                return _gridSpacingY;
            }
            set
            {
                SizeY = (int)Math.Round(value * (Rows - 1));
            }
        }

        /// <summary>
        /// A new table may change Columns, so the SizeX setter is re-run with the unchanged size to
        /// refresh the spacing.
        /// </summary>
        public PointF[] CorrectionTableX
        {
            get
            {
                return _correctionTableX;
            }
            set
            {
                if (value == null) throw new ArgumentNullException(nameof(CorrectionTableX));
                _correctionTableX = value;
                SizeX = _sizeX;
            }
        }

        public PointF[] CorrectionTableY
        {
            get
            {
                return _correctionTableY;
            }
            set
            {
                if (value == null) throw new ArgumentNullException(nameof(CorrectionTableY));
                _correctionTableY = value;
                SizeY = _sizeY;
            }
        }

        /// <summary>
        /// Columns is the horizontal table length. Setting it resizes the table, keeping the
        /// leading entries and zeroing new ones, and then refreshes the spacing.
        /// </summary>
        public int Columns
        {
            get
            {
                return CorrectionTableX.Length;
            }
            set
            {
                Array.Resize(ref _correctionTableX, value);
                SizeX = _sizeX;
            }
        }

        public int Rows
        {
            get
            {
                return CorrectionTableY.Length;
            }
            set
            {
                Array.Resize(ref _correctionTableY, value);
                SizeY = _sizeY;
            }
        }

        // Check this flag to switch off device correction, e.g. to gather new calibration data.
        [JsonIgnore]
        public bool IsEnabled { get; set; } = true;
        public void Enable(bool enable) => IsEnabled = enable;

        /// <summary>
        /// Shared disabled instance with zero size and two-entry tables; Correct returns positions
        /// from it unchanged.
        /// </summary>
        public static DeviceCalibration None { get; } = new DeviceCalibration(0, 0, 2, 2) { IsEnabled = false };

        /// <summary>
        /// JSON loading builds the object here from sizeX, sizeY, columns and rows, and the
        /// remaining stored properties are then set through their setters.
        /// </summary>
        [JsonConstructor]
        public DeviceCalibration(int sizeX, int sizeY, int columns, int rows)
        {
            _sizeX = sizeX;
            _sizeY = sizeY;
            _gridSpacingX = (float)sizeX / (float)(columns - 1);
            _gridSpacingY = (float)sizeY / (float)(rows - 1);
            // Tables start zeroed. Correct needs at least two entries per table, because it always
            // reads a pair of neighbours.
            _correctionTableX = new PointF[columns];
            _correctionTableY = new PointF[rows];
        }

        public DeviceCalibration(Size size, int columns, int rows)
            : this(size.Width, size.Height, columns, rows)
        {
        }

        public DeviceCalibration()
            : this(0, 0, 2, 2)
        {
        }

        public void Clear()
        {
            Array.Clear(CorrectionTableX, 0, CorrectionTableX.Length);
            Array.Clear(CorrectionTableY, 0, CorrectionTableY.Length);
        }

        /// <summary>
        /// Interpolates between the two table entries around a fractional index. The base index is
        /// clamped to 0..Length-2, so positions outside the grid extrapolate from the end pair.
        /// E.g. idx 2.5 averages entries 2 and 3; with 11 entries, idx 11 uses entries 9 and 10
        /// with weight a = 2.
        /// </summary>
        private PointF calculateCorrectionAt(PointF[] correctionTable, float idx)
        {
            int xIdx = Math.Max(0, Math.Min((int)idx, correctionTable.Length - 2));

            float a = idx - xIdx;
            PointF a0 = correctionTable[xIdx];
            PointF a1 = correctionTable[xIdx + 1];

            PointF correctionAmount = new PointF((1 - a) * a0.X + a * a1.X, (1 - a) * a0.Y + a * a1.Y);
            return correctionAmount;
        }

        /// <summary>
        /// Both tables give a shift in X and Y, and their sums are added; e.g. with spacing 100, X
        /// 250 takes half of entries 2 and 3 of the horizontal table. A disabled calibration
        /// returns the input.
        /// </summary>
        public PointF Correct(PointF pixelPosition)
        {
            if (!IsEnabled)
                return pixelPosition;

            float idx = pixelPosition.X / GridSpacingX;
            PointF xCorrectionAmount = calculateCorrectionAt(CorrectionTableX, idx);

            idx = pixelPosition.Y / GridSpacingY;
            PointF yCorrectionAmount = calculateCorrectionAt(CorrectionTableY, idx);

            pixelPosition.X += xCorrectionAmount.X + yCorrectionAmount.X;
            pixelPosition.Y += xCorrectionAmount.Y + yCorrectionAmount.Y;
            return pixelPosition;
        }

        /// <summary>
        /// Deserialises without extra converters and returns null when the text holds a JSON null.
        /// </summary>
        public static DeviceCalibration Load(TextReader reader)
        {
            JsonSerializer jsonSerializer = new JsonSerializer();
            DeviceCalibration deviceCalibration = jsonSerializer.Deserialize(reader, typeof(DeviceCalibration)) as DeviceCalibration;
            return deviceCalibration;
        }

        public static DeviceCalibration Load(string filename)
        {
            using (var fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
            using (var sr = new StreamReader(fs))
                return Load(sr);
        }

        public void Save(TextWriter writer)
        {
            // Indented output uses PointFJsonConverter for the points. Every public property
            // except IsEnabled is written, including the derived Columns, Rows and grid spacings.
            JsonSerializer jsonSerializer = new JsonSerializer { Formatting = Formatting.Indented };
            jsonSerializer.Converters.Add(new PointFJsonConverter());
            jsonSerializer.Serialize(writer, this);
            writer.Flush();
        }

        public void Save(string filename)
        {
            // FileMode.Create overwrites an existing file.
            using (var fs = new FileStream(filename, FileMode.Create, FileAccess.Write))
            using (var sw = new StreamWriter(fs))
                Save(sw);
        }

        /// <summary>
        /// Starts from the header hash or 0, then folds in SizeX, SizeY and each X and Y of both
        /// tables, in that order, so temperatures, serial number and IsEnabled do not affect the
        /// result.
        /// </summary>
        public int GetHashCode(bool includeHeader)
        {
            int hashcode = includeHeader ? Header.GetHashCode() : 0;
            UpdateHashCode(SizeX, ref hashcode);
            UpdateHashCode(SizeY, ref hashcode);
            foreach (var p in CorrectionTableX)
            {
                UpdateHashCode(p.X, ref hashcode);
                UpdateHashCode(p.Y, ref hashcode);
            }
            foreach (var p in CorrectionTableY)
            {
                UpdateHashCode(p.X, ref hashcode);
                UpdateHashCode(p.Y, ref hashcode);
            }
            return hashcode;
        }

        private static void UpdateHashCode(int value, ref int hashcode)
        {
            hashcode = ROR(hashcode) ^ value;
        }

        /// <summary>
        /// XORs the four bytes of the float into the rotated hash, each byte shifted to its own
        /// position in an int.
        /// </summary>
        private static void UpdateHashCode(float value, ref int hashcode)
        {
            var xb = BitConverter.GetBytes(value);
            hashcode = ROR(hashcode);
            hashcode = hashcode ^ (xb[0] << 0);
            hashcode = hashcode ^ (xb[1] << 8);
            hashcode = hashcode ^ (xb[2] << 16);
            hashcode = hashcode ^ (xb[3] << 24);
        }

        internal static int ROR(int value)
        {
            uint x = (uint)value;
            uint lowest8bits = (x & 0xFF000000) >> 24;
            return (int)(x << 24) | (int)lowest8bits;
        }
    }
}
