/*
 * Keeps the field correction tables of the scan heads in step between files in the correction
 * directory and the engine device. A correction is staged in a temp file. SetCorrection moves it
 * to a temp ".active" file and writes it to the device at once, and StoreCorrection later promotes
 * active files to the default files that LoadCorrection and Enable read. Every load goes through
 * correctionToEngine, which disables the head, writes one table per logical head and sets a
 * per-slot valid flag. The valid flags and the lock are state shared by the single instance.
 */
using NLog;
using OBNELIN.SPICE3.Driver;
using OBNELIN.SPICE3.Utils;
using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Serialization;

namespace OBNELIN.SPICE3.RTB
{
    /// <summary>
    /// Class to control/set the field corrections
    /// </summary>
    internal class HeadCorrection
    {
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The constructor is private, so this is the only instance and the valid flags below are
        /// process-wide.
        /// </summary>
        internal static HeadCorrection Instance { get; } = new HeadCorrection();

        /// <summary>
        /// A file with this extension is renamed to the sc3 extension the first time
        /// correctionToEngine looks for it.
        /// </summary>
        private const string OldExtension = "scf";

        /// <summary>
        /// Each name and path below holds one '$' placeholder, which callers replace with
        /// ToFileIndex(head, correction) to get the file of one head/correction pair.
        /// </summary>
        private readonly string _defaultCorrectionFile;
        private readonly string _tempCorrectionFile;
        private readonly string _tempActiveCorrectionFile;
        private readonly string _defaultCorrectionFilePath;
        private readonly string _tempCorrectionFilePath;
        private readonly string _tempActiveCorrectionFilePath;

        /// <summary>
        /// Holds one flag per device correction slot, indexed through
        /// EngineSysOperations.ToDeviceCorrectionIndex. A flag is true only after a correction was
        /// written to the device without error.
        /// </summary>
        private readonly bool[] _correctionValid = new bool[4];
        /// <summary>
        /// Guards device writes and file reads. Monitor locks are reentrant, so correctionToEngine
        /// can call Enable, which may call correctionToEngine again on the same thread.
        /// </summary>
        private readonly object _lock = new();

        private HeadCorrection()
        {
            _defaultCorrectionFile = string.Format("head$Correction.{0}", "sc3");
            _tempCorrectionFile = string.Format("_tmpHeadCorrection$.{0}", "sc3");
            // Inserts ".active" after the placeholder, giving "_tmpHeadCorrection$.active.sc3", so
            // the active name keeps its single '$' for later substitution.
            _tempActiveCorrectionFile = _tempCorrectionFile.Replace("$", "$.active");
            _defaultCorrectionFilePath = Path.Combine(FileManager.FileDirs[DirectorySelector.Correction], _defaultCorrectionFile);
            _tempCorrectionFilePath = Path.Combine(FileManager.FileDirs[DirectorySelector.Correction], _tempCorrectionFile);
            _tempActiveCorrectionFilePath = Path.Combine(FileManager.FileDirs[DirectorySelector.Correction], _tempActiveCorrectionFile);
        }

        public static char ToFileIndex(int head, int correction)
        {
            // Adds the code of '0' to head + 2 * correction. For example, head 1 and correction 2
            // give 1 + 4 + 48 = 53, the character '5', so each pair maps to a single digit
            // character while the sum stays below 10.
            return (char)(head + 2 * correction + 48);
        }

        public bool IsCorrectionValid(int head, int correction)
        {
            // Both checks throw ArgumentException for an index at or above the configured limit;
            // negative indices are not checked here.
            checkHeadIndex(head);
            checkCorrectionIndex(correction);
            return _correctionValid[EngineSysOperations.ToDeviceCorrectionIndex(head, correction)];
        }

        private void checkHeadIndex(int head)
        {
            if (head >= ScannerConfigManager.Instance.Config.HeadCount)
            {
                throw new ArgumentException($"Bad head selector for ScanHeadFormat {ScannerConfigManager.Instance.Config.HeadFormat}, must be in the range 0 to {ScannerConfigManager.Instance.Config.HeadCount - 1}, but was {head}");
            }
        }

        private void checkCorrectionIndex(int correction)
        {
            if (correction >= EngineSysOperations.MaxCorrectionsPerHead(ScannerConfigManager.Instance.Config.HeadFormat))
            {
                throw new ArgumentException($"Bad correction file selector: for ScanHeadFormat {ScannerConfigManager.Instance.Config.HeadFormat}, correction file selector must be in the range 0 to {EngineSysOperations.MaxCorrectionsPerHead(ScannerConfigManager.Instance.Config.HeadFormat) - 1}, but was {correction}");
            }
        }

        private int getLogicalHeadCount()
        {
            var headFormat = ScannerConfigManager.Instance.Config.HeadFormat;
            // Rounds the axis count up to whole groups of three: 3 axes give (2 + 3) / 3 = 1, and
            // 4 axes give 6 / 3 = 2.
            return (2 + ScannerConfig.GetAxisCount(headFormat)) / 3;//Correction head handles three axis at a time.
        }

        private void correctionToEngine(int head, int correction, string path)
        {
            lock (_lock)
            {
                checkCorrectionIndex(correction);

                // The flag is cleared first so that any failure below leaves the slot marked
                // invalid.
                _correctionValid[EngineSysOperations.ToDeviceCorrectionIndex(head, correction)] = false;
                bool enabled = IsEnabled(head, correction);
                // The head is disabled while its table is rewritten. It is enabled again at the
                // end only if it was enabled before and no exception was thrown; after an
                // exception it stays disabled.
                if (enabled) { Enable(head, false); }

                if (!File.Exists(path))
                {
                    // to be backwards compatible, check if a file with the old file extension is present
                    var oldPath = path.Replace(string.Format(".{0}", "sc3"), string.Format(".{0}", OldExtension));
                    // if the file exists, move (rename) it to the new file extension
                    if (File.Exists(oldPath))
                        File.Move(oldPath, path, true);
                    // we should now have the file with the new extension
                    if (!File.Exists(path))
                        throwNotFoundException(correction, head);
                }
               
                try
                {
                    OpticalParameters header = null;
                    using (var fileToSend = CorrectionFile.OpenRead(path))
                    {
                        header = fileToSend.Header;
                        // Sizes are compared with a tolerance of 1e-12. A mismatch only logs a
                        // warning, and the file is still loaded.
                        bool matchFieldSizeXY = Math.Abs(header.FieldSize.X - ScannerConfigManager.Instance.Config.FieldSize.X) <= 1e-12 && Math.Abs(header.FieldSize.Y - ScannerConfigManager.Instance.Config.FieldSize.Y) <= 1e-12;
                        bool matchFieldSizeZ = Math.Abs(header.FieldSize.Z - ScannerConfigManager.Instance.Config.FieldSize.Z) <= 1e-12 || (header.FieldSize.Z <= 1 + 1e-12 && ScannerConfigManager.Instance.Config.FieldSize.Z <= 1 + 1e-12); //Also accept if fieldsize z is 0, 1.0 or 1.00000000000000001
                        if (!(matchFieldSizeXY && matchFieldSizeZ))
                        {
                            _log.Warn($"Fieldsize {header.FieldSize} of the correction file does not match fieldsize in ScannerConfiguration.");
                        }

                        try
                        {
                            // Logical head i gets table i of the same file, written to head + i,
                            // so one file feeds every three-axis group of the head.
                            for (int i = 0; i < getLogicalHeadCount(); i++)
                            {
                                writeCorrection(head + i, i, correction, fileToSend);
                            }
                            _correctionValid[EngineSysOperations.ToDeviceCorrectionIndex(head, correction)] = true;
                        }
                        catch (Exception e)
                        {
                            // Every failure here, including the EBUSY case from writeCorrection,
                            // is wrapped as IOException, so the FormatException handler below only
                            // sees errors from opening the file or reading its header.
                            throw new IOException($"Error writing correction to head {head}.", e);
                        }
                    }
                }
                catch (FormatException e)
                {
                    throw new SerializationException($"Unable to read header from field correction (Head={head}, Correction={correction}), field correction file on card may be corrupt!", e);
                }
                if (enabled) Enable(head, true);
            }
        }

        private void writeCorrection(int logicalHead, int table, int correction, CorrectionFile cf)
        {
            // The header settings go to the engine before the table data is streamed to the device
            // node named "fcorr" plus the device index.
            EngineSysOperations.Instance.SetFieldCorrectionSettings(logicalHead, correction, cf.Header, ScannerConfigManager.Instance.Config.HeadFormat);
            string filePath = Path.Combine(Driver.Utils.HardwarePath("/dev/spice3"), $"fcorr{EngineSysOperations.ToDeviceCorrectionIndex(logicalHead, correction)}");
            try
            {
                using (var data = new NativeFileStream(filePath, FileAccess.Write, 8192))
                {
                    cf.PayloadToStream(data, table);
                }
            }
            catch (IOException ex)
            {
                // The busy case is recognized only by "EBUSY" in the message text; any other IO
                // error is rethrown unchanged.
                if (ex.Message.Contains("EBUSY"))
                {
                    throw new IOException("Error writing correction to device because there is still an execution ongoing!", ex);
                }
                throw;
            }
        }

        internal void Reset()
        {
            // Temp files are deleted before the flags are cleared, so later loads fall back to the
            // default files.
            removeTempFiles();
            Invalidate();
        }

        internal void Invalidate()
        {
            // Clears all four slots whatever the head format.
            for (int i = 0; i < 4; i++) _correctionValid[i] = false;
        }

        private void removeTempFiles()
        {
            // Covers two heads and four corrections regardless of the configured head count.
            for (int head = 0; head < 2; ++head)
                for (int correction = 0; correction < 4; ++correction)
                    RemoveTempFile(head, correction);
        }

        internal void RemoveTempFile(int head, int correction)
        {
            var tempPath = _tempCorrectionFilePath.Replace('$', ToFileIndex(head, correction));
            if (File.Exists(tempPath)) File.Delete(tempPath);

            tempPath = _tempActiveCorrectionFilePath.Replace('$', ToFileIndex(head, correction));
            if (File.Exists(tempPath)) File.Delete(tempPath);
        }

        internal void Delete(int head, int correction)
        {
            RemoveTempFile(head, correction);

            var setupPath = _defaultCorrectionFilePath.Replace('$', ToFileIndex(head, correction));
            if (File.Exists(setupPath)) File.Delete(setupPath);

            // Only in-range indices reach ToDeviceCorrectionIndex. Unlike IsCorrectionValid, an
            // out-of-range pair does not throw here; its files are just removed.
            if (head < ScannerConfigManager.Instance.Config.HeadCount
                && correction < EngineSysOperations.MaxCorrectionsPerHead(ScannerConfigManager.Instance.Config.HeadFormat))
            {
                _correctionValid[EngineSysOperations.ToDeviceCorrectionIndex(head, correction)] = false;
            }
        }

        internal bool IsEnabled(int head, int correction)
        {
            bool enabled = false;
            // Returns true if any logical head of the group reports the correction enabled; the ||
            // skips further engine queries after the first true.
            for (int i = 0; i < getLogicalHeadCount(); i++)
            {
                enabled = enabled || EngineSysOperations.Instance.IsFieldCorrectionEnabled(head + i, correction, ScannerConfigManager.Instance.Config.HeadFormat);
            }

            return enabled;
        }

        internal bool IsEnabled(int head)
        {
            bool enabled = false;
            for (int i = 0; i < getLogicalHeadCount(); i++)
            {
                enabled = enabled || EngineSysOperations.Instance.IsFieldCorrectionEnabled(head + i);
            }

            return enabled;
        }

        internal bool Exists(int head, int correction)
        {
            // A valid slot counts as existing even if no file is left; otherwise an active temp
            // file or the default file is enough. IsCorrectionValid still throws for bad indices
            // before any file is checked.
            if (IsCorrectionValid(head, correction)) return true;
            var fileIndex = ToFileIndex(head, correction);
            string tempActivePath = _tempActiveCorrectionFilePath.Replace('$', fileIndex);
            string defaultPath = _defaultCorrectionFilePath.Replace('$', fileIndex);
            try
            {
                if (File.Exists(tempActivePath) || File.Exists(defaultPath))
                {
                    return true;
                }
            }
            catch { }

            return false;
        }

        internal void Enable(int head, bool enable)
        {
            // When enabling, every correction of the head whose slot is not valid is loaded first,
            // preferring the active temp file over the default file.
            if (enable)
            {
                var headFormat = ScannerConfigManager.Instance.Config.HeadFormat;
                for (int corrIdx = 0; corrIdx < EngineSysOperations.MaxCorrectionsPerHead(headFormat); corrIdx++)
                {
                    if (!_correctionValid[EngineSysOperations.ToDeviceCorrectionIndex(head, corrIdx)])
                    {

                        var fileIndex = ToFileIndex(head, corrIdx);
                        string tempActivePath = _tempActiveCorrectionFilePath.Replace('$', fileIndex);
                        string defaultPath = _defaultCorrectionFilePath.Replace('$', fileIndex);
                        try
                        {
                            if (File.Exists(tempActivePath))
                            {
                                correctionToEngine(head, corrIdx, tempActivePath);
                            }
                            else if (File.Exists(defaultPath))
                            {
                                correctionToEngine(head, corrIdx, defaultPath);
                            }
                            else if (EngineSysOperations.Instance.GetSelectedFieldCorrection(head) == corrIdx)
                            {
                                throwNotFoundException(corrIdx, head);
                            }
                        }
                        catch (IOException ex)
                        {
                            // When the IOException wraps an ArgumentException and the correction
                            // is not the selected one, the correction is skipped, so one bad
                            // unselected file does not block enabling. For the selected
                            // correction, or any other IOException, the error propagates and the
                            // head is not enabled.
                            if (ex.InnerException != null && ex.InnerException.GetType() == typeof(ArgumentException) && EngineSysOperations.Instance.GetSelectedFieldCorrection(head) != corrIdx)
                            {
                                //ArgumentException can be caused by a bad field correction file. Corrctions that are not selected should not be enabled by default.
#pragma warning disable CA1508
                                continue;//If its not the selected correction, we wont enable it by default.
#pragma warning restore CA1508
                            }
                            else
                            {
                                throw;
                            }
                        }
                    }
                }
            }
            // Changes engine state only on the logical heads whose current state differs from the
            // request. When enable is false, this loop is all the method does.
            for (int i = 0; i < getLogicalHeadCount(); ++i)
            {
                if (EngineSysOperations.Instance.IsFieldCorrectionEnabled(head + i) != enable)
                {
                    EngineSysOperations.Instance.EnableFieldCorrection(head + i, enable);
                }
            }
        }

        internal void LoadCorrection()
        {
            // Because temp files are removed first, only default files are loaded, and any active
            // temp file not yet stored is deleted.
            removeTempFiles();
            var headFormat = ScannerConfigManager.Instance.Config.HeadFormat;
            var noOfHeads = ScannerConfigManager.Instance.Config.HeadCount;
            for (int head = 0; head < noOfHeads; ++head)
            {
                for (int correction = 0; correction < EngineSysOperations.MaxCorrectionsPerHead(headFormat); ++correction)
                {
                    // A disabled head is skipped entirely, so its corrections stay invalid until
                    // Enable loads them.
                    if (IsEnabled(head))
                    {
                        var path = _defaultCorrectionFilePath.Replace('$', ToFileIndex(head, correction));
                        if (File.Exists(path))
                        {
                            correctionToEngine(head, correction, path);
                        }
                        else if (EngineSysOperations.Instance.GetSelectedFieldCorrection(head) == correction)
                        {
                            throwNotFoundException(correction, head);
                        }
                    }
                }
            }
        }

        internal void StoreCorrection()
        {
            lock (_lock)
            {
                int noOfHeads = ScannerConfigManager.Instance.Config.HeadCount;
                var headFormat = ScannerConfigManager.Instance.Config.HeadFormat;
                for (int head = 0; head < noOfHeads; ++head)
                {
                    for (int correction = 0; correction < EngineSysOperations.MaxCorrectionsPerHead(headFormat); ++correction)
                    {
                        var fileIndex = ToFileIndex(head, correction);
                        var tempPath = _tempActiveCorrectionFilePath.Replace('$', fileIndex);
                        if (File.Exists(tempPath))
                        {
                            var toAutoLoadPath = _defaultCorrectionFilePath.Replace('$', fileIndex);
                            // The existing default file is kept at the ".bak" path before the
                            // active file replaces it.
                            NativeFile.RenameWithBackup(tempPath, toAutoLoadPath, string.Format("{0}.bak", toAutoLoadPath));
                            _log.Info("Stored {0} in '{1}'.", "HeadCorrection", toAutoLoadPath);
                        }
                    }
                }
            }
        }

        internal void SetCorrection(int head, int correction, bool backup = false)
        {
            checkCorrectionIndex(correction);

            // The staging file for this pair must exist. It is moved over the active temp file and
            // then written to the device; without a staging file, a FileNotFoundException is
            // thrown.
            var cardPath = _tempCorrectionFilePath.Replace('$', ToFileIndex(head, correction));
            var path = _tempActiveCorrectionFilePath.Replace('$', ToFileIndex(head, correction));
            if (File.Exists(cardPath))
            {
                // With backup set, the previous active file is kept as ".old" instead of being
                // overwritten.
                if (backup && File.Exists(path))
                {
                    File.Move(path, path + ".old", true);
                }

                File.Move(cardPath, path, true);
                correctionToEngine(head, correction, path);
                return;
            }
            throwNotFoundException(correction, head);
        }

        internal string GetTempCorrectionFilePath(int head, int correction)
        {
            return _tempActiveCorrectionFilePath.Replace('$', ToFileIndex(head, correction));
        }

        internal OpticalParameters GetOpticalParameters(int head, int correction)
        {
            lock (_lock)
            {
                checkCorrectionIndex(correction);
                OpticalParameters header = null;
                
                var fileIndex = ToFileIndex(head, correction);
                var path = _defaultCorrectionFilePath.Replace('$', fileIndex);
                string tempActivePath = _tempActiveCorrectionFilePath.Replace('$', fileIndex);
                if (File.Exists(tempActivePath))//still valid but not yet written to file (e.g. after executing an execution)
                {
                    path = tempActivePath;
                }

                if (!File.Exists(path))
                {
                    throwNotFoundException(correction, head);
                }

                //No validity check to make sure someone can gather the optical parameters of a file smoothly
                using (var correctionFile = CorrectionFile.OpenRead(path))
                {
                    header = correctionFile.Header;
                }
                // Only the header is read; nothing is sent to the device and the valid flags are
                // left unchanged.
                return header;
            }
        }

        private void throwNotFoundException(int correction, int head)
        {
            // Always throws, so callers use it as the end of any path where a needed file is
            // missing.
            throw new FileNotFoundException($"Selected field correction file {correction} for head {head} not found on the card. Please send a correction file to the card before enabling it.");
        }
    }
}
