/*
 * Manages per-engine laser power calibration tables of 1025 uint32 points, kept as a default file
 * and a temporary working file per engine in the config directory, and streams them to the
 * hardware devices powercal0 and powercal1. SetCalibration resamples its input to 1025 points,
 * writes the temporary file and loads it. GetCalibration reads the temporary file if present,
 * otherwise the default. StoreCalibration promotes the temporary file to default with a backup,
 * and LoadCalibration discards it and reloads the default. Every shown path to the hardware goes
 * through calibrationToEngine, which regenerates a linear default when the file it is given is
 * missing.
 */
using System;
using System.IO;
using System.Text;
using OBNELIN.SPICE3.Driver;

namespace OBNELIN.SPICE3.RTB
{
    internal class PowerCalibration
    {
        private static readonly NLog.Logger _log = NLog.LogManager.GetCurrentClassLogger();

        private const int _powerCalibrationCount = 2; // number of power engines, which have calibration files
        private static readonly string[] _defaultCalibrationFilePath = new string[_powerCalibrationCount];
        private readonly string[] _defaultCalibrationFile = new string[_powerCalibrationCount] { "powerCalibration0.bin", "powerCalibration1.bin" };

        private static readonly string[] _tempCalibrationFilePath = new string[_powerCalibrationCount];
        private readonly string[] _tempCalibrationFile = new string[_powerCalibrationCount] { "_tmpPowerCalibration0.bin", "_tmpPowerCalibration1.bin" };
        /// <summary>
        /// Points per table; each is stored as a 4-byte uint, so a valid file is exactly 4100
        /// bytes.
        /// </summary>
        private const int NumberOfDatapoints = 1025;

        // Declared after the static path arrays that the constructor fills, as static fields are initialized in declaration order.
        internal static PowerCalibration Instance { get; } = new PowerCalibration();

        /// <summary>
        /// Fills the static path arrays for engines 0 and 1 under the config directory; it runs
        /// once, when Instance is created.
        /// </summary>
        private PowerCalibration()
        {
            _defaultCalibrationFilePath[0] = Path.Combine(FileManager.FileDirs[DirectorySelector.Config], _defaultCalibrationFile[0]);
            _defaultCalibrationFilePath[1] = Path.Combine(FileManager.FileDirs[DirectorySelector.Config], _defaultCalibrationFile[1]);
            _tempCalibrationFilePath[0] = Path.Combine(FileManager.FileDirs[DirectorySelector.Config], _tempCalibrationFile[0]);
            _tempCalibrationFilePath[1] = Path.Combine(FileManager.FileDirs[DirectorySelector.Config], _tempCalibrationFile[1]);
        }

        /// <summary>
        /// Does nothing; the paths are already set by the time Instance can be used to call it.
        /// </summary>
        internal void Init()
        {
        }

        /// <summary>
        /// Overwrites the engine's default file with a linear ramp: 1024 values 0, 64, 128 … 65472,
        /// followed by a final 0xFFFF. Each value is written as a 4-byte uint because
        /// calibrationValue is declared uint.
        /// </summary>
        private void generateDefaultCalibration(int powerEngine)
        {
            _log.Info("Generating new default power calibration table.");
            using (var fs = new FileStream(_defaultCalibrationFilePath[powerEngine], FileMode.Create, FileAccess.Write))
            using (var bw = new BinaryWriter(fs))
            {
                uint calibrationValue;      // calibration value 0-0xFFFF representing a powerscale 0-1 (0-65536)
                int powerIncPerPoint = 64;
                int powerValue = 0;
                // Linear calibration of 1024 pieces
                for (int pointsLeft = NumberOfDatapoints - 1; pointsLeft > 0; pointsLeft--)
                {
                    calibrationValue = Convert.ToUInt16(powerValue);
                    bw.Write(calibrationValue);
                    powerValue += powerIncPerPoint;
                }
                // First calibration value is 0 and last is 0xFFFF independent from powerIncPerPoint
                calibrationValue = 0xFFFF;  // 0.9999847412109375
                bw.Write(calibrationValue);
            }
            // Called after the writer and stream are disposed, so the file is closed before it is
            // synced.
            NativeFile.Sync(_defaultCalibrationFilePath[powerEngine]);
        }

        /// <summary>
        /// Resets the engine to the linear default, replacing any stored default file, and loads
        /// it.
        /// </summary>
        public void Create(int powerEngine)
        {
            generateDefaultCalibration(powerEngine);
            calibrationToEngine(_defaultCalibrationFilePath[powerEngine], powerEngine);
        }

        /// <summary>
        /// Falls back to a freshly generated default when path does not exist, even if path named
        /// the temporary file.
        /// </summary>
        private void calibrationToEngine(string path, int powerEngine)
        {
            if (!File.Exists(path))
            {
                generateDefaultCalibration(powerEngine);
                path = _defaultCalibrationFilePath[powerEngine];
            }

            // Calibration is switched off during the transfer and switched back on afterwards only
            // if it was on before; an exception from the checks below leaves it off.
            bool wasEnabled = EngineSysOperations.Instance.IsPowerCalibrationEnabled(powerEngine);
            if (wasEnabled)
            {
                EngineSysOperations.Instance.EnablePowerCalibration(false, powerEngine);
            }

            const int fileSize = 1025 * 4;  // 1025 data points as uint32 format = 4100 bytes size
            FileInfo powerCalibrationFile = new(path);
            // Only the length is checked here; value ranges are checked point by point while
            // writing.
            if (powerCalibrationFile.Length != fileSize)
            {
                throw new FormatException(String.Format(Strings.PowerCalibrationSizeError,
                    path, powerCalibrationFile.Length, fileSize));
            }

            byte[] powercalibrationValues = File.ReadAllBytes(path);

            using (var nativefs = new NativeFileStream(
                Path.Combine(Driver.Utils.HardwarePath("/dev/spice3"), $"powercal{powerEngine}"),
                FileAccess.Write, 1024))
            {
                // Each word pairs a point with the signed difference to its successor, so 1024
                // words are written and the 1025th point is sent only as the difference in the
                // last word.
                uint previousValue = BitConverter.ToUInt32(powercalibrationValues, 0);

                for (int i = 1; i < NumberOfDatapoints; i++)
                {
                    // A value of exactly 0x10000 is accepted and clamped to 0xFFFF. Anything
                    // larger aborts, possibly after earlier words have already been written to the
                    // device.
                    if (previousValue == 0x10000)
                    {
                        // repair corrupt calibration file
                        previousValue = 0xFFFF;
                    }
                    else if (previousValue > 0x10000)
                    {
                        throw new ArgumentException(String.Format(Strings.PowerCalibrationIndividualValueTooLarge,
                            path, i - 1, previousValue, 0x10000));
                    }

                    uint nextValue = BitConverter.ToUInt32(powercalibrationValues, i * 4);
                    // The uint subtraction wraps and the cast restores the sign: next 100 and
                    // previous 200 give -100. The difference must fit in 16 signed bits.
                    int change = (int)(nextValue - previousValue);
                    if (Math.Abs(change) > short.MaxValue)
                    {
                        throw new ArgumentException(String.Format(Strings.PowerCalibrationChangeValueTooBig,
                            path, i - 1, i, change, short.MaxValue));
                    }

                    //(4Byte value), changeValue;prevValue ,prevValueLSB...prevValueMSB
                    uint writeValue = (uint)(((change) & 0xFFFF) << 16);
                    // The upper 16 bits hold the difference in two's complement and the lower 16
                    // bits hold the current point, which is at most 0xFFFF after the checks above.
                    // Previous 64 and next 128 give 0x00400040.
                    writeValue |= previousValue;
                    nativefs.Write(BitConverter.GetBytes(writeValue), 0, 4);

                    previousValue = nextValue;
                }
            }

            if (wasEnabled)
            {
                EngineSysOperations.Instance.EnablePowerCalibration(wasEnabled, powerEngine);
            }
        }

        /// <summary>
        /// Returns the temporary table if one exists, else the default. The file length is not
        /// checked, so a short file ends in an EndOfStreamException from ReadUInt32.
        /// </summary>
        internal uint[] GetCalibration(int powerEngine)
        {
            string filePath = File.Exists(_tempCalibrationFilePath[powerEngine]) ? _tempCalibrationFilePath[powerEngine] : _defaultCalibrationFilePath[powerEngine];

            uint[] calibrationValues = new uint[NumberOfDatapoints];
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                var br = new BinaryReader(fs);
                for (int i = 0; i < calibrationValues.Length; i++)
                {
                    calibrationValues[i] = br.ReadUInt32();
                }
            }
            return calibrationValues;
        }

        /// <summary>
        /// Accepts any non-empty length. 1025 values are used as given, a single value fills every
        /// point, and other lengths are treated as evenly spaced samples over points 0–1024 and
        /// linearly interpolated.
        /// </summary>
        internal void SetCalibration(uint[] calibrationValues, int powerEngine)
        {
            if (calibrationValues.Length == 0)
            {
                throw new ArgumentException("Empty array", nameof(calibrationValues));
            }
            if (calibrationValues.Length != NumberOfDatapoints)
            {
                uint[] interpolatedCalibration = new uint[NumberOfDatapoints];

                if (calibrationValues.Length == 1)
                {
                    Array.Fill(interpolatedCalibration, calibrationValues[0]);
                }
                else
                {
                    // assuming calibration values exist for even spaced powerscales from 0-100% (example: 25, 50, 75, 125, i.e 3 values)
                    double stepsize = (calibrationValues.Length - 1) / 1024.0;

                    int datapointIndex = 0; // index of interpolated Calibration data points
                    int caliIndex = 0;      // index of calibrationValues data point before value to be interpolated
                    uint value = calibrationValues[caliIndex];
                    while (datapointIndex < NumberOfDatapoints)
                    {
                        int nextCaliIndex, nextDatapointIndex; // calculate index after loop iteration
                        // With fewer inputs than points, each pass spans one input interval: with
                        // 3 inputs the first pass fills points 0–512 and the second fills
                        // 513–1024.
                        if (stepsize < 1)   // count of calibrationValues smaller than NumberOfDatapoints
                        {
                            // add next equally spaced datapoint in calibrationValues to be interpolated
                            nextCaliIndex = Math.Min(caliIndex + 1, calibrationValues.Length - 1);
                            // determine one following datapoint in interpolatedCalibration
                            // where calibrationValue should match calibrationValues datapoint in one iteration per loop
                            nextDatapointIndex = Math.Min((int)Math.Round(nextCaliIndex / stepsize), NumberOfDatapoints - 1);
                        }
                        else // count of calibrationValues equal or bigger than NumberOfDatapoints
                        {
                            // determine one following datapoint in not yet interpolated datapoints of calibrationValues
                            // where calibrationValue should match calibrationValues datapoint in one iteration per loop
                            nextDatapointIndex = datapointIndex + 1;
                            // chose next datapoint or last
                            nextCaliIndex = Math.Min((int)Math.Round(nextDatapointIndex * stepsize), calibrationValues.Length - 1);
                        }
                        uint newValue = calibrationValues[nextCaliIndex];

                        // value change per not interpolated value
                        double interpolateStep = ((double)newValue - value) / (nextCaliIndex - caliIndex);

                        // Results are capped at 0x10000 and rounded; with inputs 0, 0x8000 and
                        // 0x10000, point 256 gets 0.5 · 0x8000 = 0x4000.
                        for (; datapointIndex <= nextDatapointIndex && datapointIndex < NumberOfDatapoints; datapointIndex++)
                        {
                            // do the interpolation based on calibrationValues
                            interpolatedCalibration[datapointIndex] = (uint)(Math.Round(Math.Min(interpolateStep * (stepsize * datapointIndex - caliIndex) + value, 0x10000)));
                        }

                        // The input just reached becomes the anchor for the next interval.
                        caliIndex = nextCaliIndex;
                        value = newValue;
                    }
                }

                calibrationValues = interpolatedCalibration;
            }

            // Only the temporary file is written here; the default file stays untouched until
            // StoreCalibration.
            using (var fs = new FileStream(_tempCalibrationFilePath[powerEngine], FileMode.Create))
            {
                var bw = new BinaryWriter(fs);
                foreach (uint value in calibrationValues)
                {
                    bw.Write(value);
                }
            }

            // The new table becomes active on the engine at once.
            calibrationToEngine(_tempCalibrationFilePath[powerEngine], powerEngine);
        }

        /// <summary>
        /// Discards unsaved changes by deleting the temporary file, then reloads the default, which
        /// is generated if it is absent.
        /// </summary>
        internal void LoadCalibration(int powerEngine)
        {
            if (File.Exists(_tempCalibrationFilePath[powerEngine]))
            {
                File.Delete(_tempCalibrationFilePath[powerEngine]);
            }

            calibrationToEngine(_defaultCalibrationFilePath[powerEngine], powerEngine);
        }

        /// <summary>
        /// Does nothing when there is no temporary table; otherwise the current default is kept as
        /// .bak while the temporary file replaces it.
        /// </summary>
        internal void StoreCalibration(int powerEngine)
        {
            if (File.Exists(_tempCalibrationFilePath[powerEngine]))
            {
                NativeFile.RenameWithBackup(_tempCalibrationFilePath[powerEngine], _defaultCalibrationFilePath[powerEngine], $"{_defaultCalibrationFilePath[powerEngine]}.bak");
                _log.Info($"Stored {nameof(PowerCalibration)} in '{_defaultCalibrationFilePath[powerEngine]}'.");
            }
        }
    }
}
