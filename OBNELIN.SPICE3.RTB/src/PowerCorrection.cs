/*
 * Manages the power correction table held in the FPGA device pcorr, backed by three correction
 * files in the config directory: the stored default, a staging file and an active working copy.
 * SetCorrection promotes the staging file to the active copy and loads it, and LoadCorrection
 * drops the active copy and reloads the default. Both load through correctionToEngine, which
 * creates a default table when no file exists. ChangeValue edits single grid points directly in
 * the device and marks the table as changed. GetCorrection and StoreCorrection then read the
 * device back into the active copy, and StoreCorrection finally makes that copy the default,
 * keeping a backup.
 */
using OBNELIN.SPICE3.Driver;
using OBNELIN.SPICE3.Utils;
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;

namespace OBNELIN.SPICE3.RTB
{
    internal class PowerCorrection
    {
        internal static PowerCorrection Instance { get; } = new PowerCorrection();
        
        private static readonly NLog.Logger _log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Extension of older correction files, which are renamed to the current extension on load.
        /// </summary>
        private const string OldExtension = "scp";

        private readonly string _defaultCorrectionFile;
        private readonly string _tempCorrectionFile;
        private readonly string _tempActiveCorrectionFile;

        private const int _defaultBufferSize = 8192;
        private readonly string _defaultCorrectionFilePath;
        private readonly string _tempCorrectionFilePath;
        private readonly string _tempActiveCorrectionFilePath;

        /// <summary>
        /// Header of the table last opened by correctionToEngine; ChangeValue needs it for the grid
        /// size.
        /// </summary>
        private OpticalParameters _activeHeader;

        /// <summary>
        /// Set only after a successful transfer to the device; Enable refuses to switch correction
        /// on without it.
        /// </summary>
        private bool _correctionLoaded = false;
        /// <summary>
        /// Set by ChangeValue when the device holds edits not yet read back into the active file.
        /// </summary>
        private bool _correctionChanged = false;

        private PowerCorrection()
        {          
            _defaultCorrectionFile = "powerCorrection.sc3";
            _tempCorrectionFile = "_tmpPowerCorrection.sc3";
            // Yields _tmpPowerCorrection.active.sc3, the name of the active working copy.
            _tempActiveCorrectionFile = _tempCorrectionFile.Replace(".sc3", ".active.sc3");

            _defaultCorrectionFilePath = Path.Combine(FileManager.FileDirs[DirectorySelector.Config], _defaultCorrectionFile);
            _tempCorrectionFilePath = Path.Combine(FileManager.FileDirs[DirectorySelector.Config], _tempCorrectionFile);
            _tempActiveCorrectionFilePath = Path.Combine(FileManager.FileDirs[DirectorySelector.Config], _tempActiveCorrectionFile);
        }

        /// <summary>
        /// Builds a neutral table for the header, with every grid point set to 0x20000, the value
        /// ChangeValue writes for factor 1.0. Each axis has 2^layers + 1 points, so 6 layers give
        /// 65. For ZLayers -1 the shift count is masked to 31, 1 &lt;&lt; 31 is negative and
        /// Math.Max turns it into 0, so Z has a single layer.
        /// </summary>
        private void generateDefaultCorrection(OpticalParameters header)
        {
            _log.Info("Generating new default power correction table.");
            uint nx = (uint)(1 << (int)header.XLayers) + 1;
            uint ny = (uint)(1 << (int)header.YLayers) + 1;
            uint nz = (uint)Math.Max(1 << (int)header.ZLayers, 0) + 1;
            // The raw payload goes to a scratch file first and is then passed with the header to
            // CorrectionFile.Create for the default path; the scratch file is deleted afterwards.
            string tmpPath = _defaultCorrectionFilePath + ".tmp_";
            using (var fs = new FileStream(tmpPath, FileMode.Create, FileAccess.Write))
            using (var bw = new BinaryWriter(fs, System.Text.Encoding.UTF8))
            {
                for (uint z = 0; z < nz; z++)
                    for (uint y = 0; y < ny; y++)
                        for (uint x = 0; x < nx; x++)
                            bw.Write(0x20000ul);
            }
            using (var fs = new FileStream(tmpPath, FileMode.Open, FileAccess.Read))
            using (CorrectionFile.Create(_defaultCorrectionFilePath, header, fs))
            {
            }
            NativeFile.Sync(_defaultCorrectionFilePath);
            File.Delete(tmpPath);
        }

        /// <summary>
        /// Replaces the stored default with a neutral table and loads it.
        /// </summary>
        public void Create(OpticalParameters header)
        {
            generateDefaultCorrection(header);
            correctionToEngine(_defaultCorrectionFilePath);
        }

        /// <summary>
        /// Switching off is always allowed, but switching on needs a loaded table. The driver is
        /// only called when the hardware state differs from the request.
        /// </summary>
        internal void Enable(bool enable, int engine)
        {
            if (_correctionLoaded || !enable)
            {
                if (EngineSysOperations.Instance.IsPowerCorrectionEnabled(engine) != enable)
                {
                    EngineSysOperations.Instance.EnablePowerCorrection(enable, engine);
                }
            }
            else
            {
                throw new ArgumentException(Strings.PowerCorrectionFails);
            }
        }

        /// <summary>
        /// Each load starts by clearing _correctionLoaded, so a failed transfer leaves Enable(true)
        /// refusing until a later load succeeds.
        /// </summary>
        private void correctionToEngine(string path)
        {
            _correctionLoaded = false;
            if (!File.Exists(path))
            {
                // A missing file is first looked for under the old .scp extension and renamed.
                // Failing that, a default table is generated from the scanner field size, with 6 Z
                // layers only when Z exceeds 1.
                string oldPath = path.Replace($".{CorrectionFile.FileExtension}", $".{OldExtension}");
                if (File.Exists(oldPath))
                {
                    File.Move(oldPath, path);
                }
                if (!File.Exists(path))
                {
                    path = _defaultCorrectionFilePath;
                    generateDefaultCorrection(new OpticalParameters() { ZLayers = (LAYERS)(ScannerConfigManager.Instance.Config.FieldSize.Z > 1 ? 6 : -1), FieldSize = new Point3D(ScannerConfigManager.Instance.Config.FieldSize) });
                }
            }

            try
            {
                using (CorrectionFile correctionFile = CorrectionFile.OpenRead(path))
                {
                    _activeHeader = correctionFile.Header;
                    // Only a warning, and the load goes on. It fires when the file's field exceeds
                    // the configured one by more than 1e-12 on X or Y, or on Z when either Z is
                    // above 1.
                    if ((_activeHeader.FieldSize.X - ScannerConfigManager.Instance.Config.FieldSize.X) > 0.000000000001 ||
                        (_activeHeader.FieldSize.Y - ScannerConfigManager.Instance.Config.FieldSize.Y) > 0.000000000001 ||
                        ((_activeHeader.FieldSize.Z - ScannerConfigManager.Instance.Config.FieldSize.Z) > 0.000000000001 &&
                        (_activeHeader.FieldSize.Z > 1.000000000001 || ScannerConfigManager.Instance.Config.FieldSize.Z > 1.000000000001)))
                    {
                        _log.Warn(String.Format("Fieldsize {0} of the correction file does not match fieldsize in ScannerConfiguration.", _activeHeader.FieldSize));
                    }

                    // Both engines are switched off before the settings and payload change, and
                    // switched back on per the laser config only after a successful transfer.
                    Enable(false, 0);
                    Enable(false, 1);
                    EngineSysOperations.Instance.SetPowerCorrectionSettings(_activeHeader);
                    try
                    {
                        try
                        {
                            using (var nativefs = new NativeFileStream(Driver.Utils.HardwarePath("/dev/spice3/pcorr"), FileAccess.Write, _defaultBufferSize, false))
                            {
                                correctionFile.PayloadToStream(nativefs);
                            }
                            _correctionLoaded = true;
                            _correctionChanged = false;
                            Enable(LaserConfigManager.Instance.Config.EnablePowerCorrection, 0);
                            Enable(LaserConfigManager.Instance.Config.EnablePowerCorrection1, 1);
                        }
                        catch (IOException e)
                        {
                            // A busy device gets its own message, and the outer handler then wraps
                            // every failure, including this one, in a transfer error naming the
                            // file.
                            if (e.Message.Contains("EBUSY"))
                            {
                                throw new IOException(Strings.PowerCorrectionDeviceError, e);
                            }
                            throw;
                        }
                    }
                    catch (Exception e)
                    {
                        throw new IOException(String.Format(Strings.PowerCorrectionTransferToFpgaFailed, path), e);
                    }
                }
            }
            catch (FormatException e)
            {
                // Reached only for a FormatException raised outside the inner try, such as while
                // opening the file or reading its header, because the inner catch turns everything
                // else into an IOException.
                throw new SerializationException(Strings.PowerCorrectionHeaderError, e);
            }
        }

        /// <summary>
        /// Reads the current table back from the device into the active working copy, taking the
        /// grid size from the active copy's header, or else from the default file's.
        /// </summary>
        private void correctionFromEngine()
        {
            string binPath = $"{_tempActiveCorrectionFilePath}-table";
            // remove a leftover table from a previous transfer
            if (File.Exists(binPath))
            {
                File.Delete(binPath);
            }

            string correctionPath = null;
            if (File.Exists(_tempActiveCorrectionFilePath))
            {
                correctionPath = _tempActiveCorrectionFilePath;
            }
            else if (File.Exists(_defaultCorrectionFilePath))
            {
                correctionPath = _defaultCorrectionFilePath;
            }
            else
            {
                throw new FileNotFoundException(Strings.PowerCorrectionMissingTempFile);
            }
            OpticalParameters header = null; 
            using (CorrectionFile correctionFile = CorrectionFile.OpenRead(correctionPath))
            {
                header = correctionFile.Header;
            }

            // Calculate number of correction values (Layout needs to match version 1.0 of the FPGA Core)
            long length = (1 << (int)header.XLayers) + 1;
            length *= (1 << (int)header.YLayers) + 1;
            length *= Math.Max(1 << (int)header.ZLayers, 0) + 1;
            // M is the outermost dimension: 6 X and Y layers with Z and M at -1 give 65 · 65 · 1 ·
            // 1 = 4225 values.
            length *= Math.Max(1 << (int)header.MLayers, 0) + 1;
            try
            {
                using (var nativefs = new NativeFileStream(Driver.Utils.HardwarePath("/dev/spice3/pcorr"), FileAccess.Read, _defaultBufferSize, false))
                using (var fs = new FileStream(binPath, FileMode.Create, FileAccess.Write))
                {
                    // Each value is 8 bytes, read in chunks of at most 8192: 4225 values are 33800
                    // bytes, which is four full chunks and one of 1032.
                    long n = length * 8;
                    while (n > 0)
                    {
                        int size = n >= _defaultBufferSize ? _defaultBufferSize : (int)n;
                        fs.Write(nativefs.Read(size), 0, size);
                        n -= size;
                    }
                }

                // Overwrites the active working copy; any failure in this block is rethrown as a
                // transfer error naming that file.
                using (CorrectionFile.Create(_tempActiveCorrectionFilePath, header, new FileStream(binPath, FileMode.Open, FileAccess.Read))) // override active temp file
                {
                }
                File.Delete(binPath);
                _correctionChanged = false;
            }
            catch (Exception e)
            {
                throw new IOException(String.Format(Strings.PowerCorrectionTransferFromFpgaFailed, _tempActiveCorrectionFilePath), e);
            }
        }

        /// <summary>
        /// Sets one grid point directly in the device, in every M layer; the change reaches a file
        /// only through GetCorrection or StoreCorrection.
        /// </summary>
        internal void ChangeValue(Point3D position, double factor)
        {
            if (_activeHeader == null)
            {
                throw new IOException(Strings.PowerCorrectionNotLoaded);
            }
            if (factor < 0)
            {
                throw new ArgumentException(Strings.PowerCorrectionInvalidPowerFactorOB);
            }

            // Calculate index (Layout needs to match version 1.0 of the FPGA Core)
            int nx = (1 << (int)_activeHeader.XLayers) + 1;
            int ny = (1 << (int)_activeHeader.YLayers) + 1;
            int nz = Math.Max(1 << (int)_activeHeader.ZLayers, 0) + 1;
            int nm = Math.Max(1 << (int)_activeHeader.MLayers, 0) + 1;


            Point3D fieldSize = ScannerConfigManager.Instance.Config.FieldSize;

            // Positions span -size/2 to +size/2 and map onto indices 0 to n-1: with size 100 and
            // 65 points, X = 0 gives 32, -50 gives 0 and 50 gives 64.
            int indexX = (int)Math.Round((position.X + 0.5 * fieldSize.X) / fieldSize.X * (nx - 1));
            int indexY = (int)Math.Round((position.Y + 0.5 * fieldSize.Y) / fieldSize.Y * (ny - 1));
            int indexZ = (int)Math.Round((position.Z + 0.5 * fieldSize.Z) / fieldSize.Z * (nz - 1));


            // Any position that rounds outside the grid is rejected before the device is opened.
            if (indexX < 0 || indexY < 0 || indexZ < 0 || indexX >= nx || indexY >= ny || indexZ >= nz)
            {
                throw new ArgumentException(String.Format(Strings.PowerCorrectionNotInField, position, fieldSize.ToString()));
            }

            try
            {
                using (var nativefs = new NativeFileStream(Driver.Utils.HardwarePath("/dev/spice3/pcorr"), FileAccess.Write, _defaultBufferSize, true))    // Do a read-write cycle
                {
                    // A factor of 1.0 becomes 0x20000, the neutral value of a generated table; the
                    // fractional part of the product is truncated.
                    ulong writeValue = (ulong)(factor * 0x20000);
                    long mStep = nx * ny * nz * 8;    // Outer dimension
                    // Byte offset in X-fastest order at 8 bytes per value: indexX 32 and indexY 10
                    // with nx 65 give (32 + 650) · 8 = 5456.
                    long pos = (indexX + indexY * nx + indexZ * nx * ny) * 8;
                    for (int m = 0; m < nm; m++)
                    {
                        nativefs.Seek(m * mStep + pos, SeekOrigin.Begin);
                        nativefs.Write(writeValue);
                    }
                }
                // Marks the device as newer than the active file.
                _correctionChanged = true;
            }
            catch (Exception e)
            {
                throw new IOException(Strings.PowerCorrectionTransferToFpgaFailed2, e);
            }
        }

        /// <summary>
        /// The staging file is consumed: it replaces any active copy and is loaded. Without it
        /// nothing changes and an IOException is thrown.
        /// </summary>
        internal void SetCorrection()
        {
            if (File.Exists(_tempCorrectionFilePath))
            {
                File.Move(_tempCorrectionFilePath, _tempActiveCorrectionFilePath, true);
                correctionToEngine(_tempActiveCorrectionFilePath);
            }
            else
            {
                throw new IOException(Strings.PowerCorrectionUnableToSet);
            }
        }

        /// <summary>
        /// Drops the active copy and reloads the default; a successful load also clears
        /// _correctionChanged, so edits made only in the device are discarded.
        /// </summary>
        internal void LoadCorrection()
        {
            if (File.Exists(_tempActiveCorrectionFilePath))
            {
                File.Delete(_tempActiveCorrectionFilePath);
            }

            correctionToEngine(_defaultCorrectionFilePath);
        }

        /// <summary>
        /// Device edits are read back first so the stored default includes them; without an active
        /// copy nothing is stored.
        /// </summary>
        internal void StoreCorrection()
        {
            if (_correctionChanged)
            {
                correctionFromEngine();
            }

            if (File.Exists(_tempActiveCorrectionFilePath))
            {
                NativeFile.RenameWithBackup(_tempActiveCorrectionFilePath, _defaultCorrectionFilePath, $"{_defaultCorrectionFilePath}.bak");
                _log.Info($"Stored {nameof(PowerCorrection)} in '{_defaultCorrectionFilePath}'.");
            }
        }


        /// <summary>
        /// Only syncs the device table into the active file when it has changed; nothing is
        /// returned.
        /// </summary>
        internal void GetCorrection()
        {
            if (_correctionChanged)
            {
                correctionFromEngine();
            }
        }

        /// <summary>
        /// Reads the header from the active copy if present, else from the default, without
        /// touching the device.
        /// </summary>
        internal OpticalParameters GetHeader()
        {
            OpticalParameters header = null;
            string filePath = _defaultCorrectionFilePath;
            if (File.Exists(_tempActiveCorrectionFilePath))
            {
                filePath = _tempActiveCorrectionFilePath;
            }

            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException(String.Format(Strings.PowerCorrectionConfigDoesNotExist));
            }

            using (CorrectionFile correction = CorrectionFile.OpenRead(filePath))
            {
                header = correction.Header;
            }

            return header;
        }
    }
}
