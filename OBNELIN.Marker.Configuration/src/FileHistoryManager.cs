/*
 * Keeps a capped set of timestamped copies of a file in an archive folder beside it.
 * CreateFileHistory first moves older copies from the file's own directory into that folder. It
 * then sorts the archived names, deletes the oldest when the cap is reached, and adds a copy of
 * the current file unless it matches the newest copy byte for byte. FileCompare does that byte
 * check, and LastErrorMessage keeps the message of a failed comparison or copy.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace OBNELIN.Marker.Configuration
{
    internal class FileHistoryManager : IFileHistoryManager
    {
        public bool CreateFileHistory(FileInfo systemFile, int maxCountHistoryFiles = 6, string backupFolderName = "Archive")
        {
            var extension = systemFile.Extension;
            var fileName = Path.GetFileNameWithoutExtension(systemFile.FullName);            
            var backupFolder = Path.Combine(systemFile.Directory?.FullName ?? string.Empty, backupFolderName);
            // For "jobs.json" this matches "jobs-*.json" in both the parent directory and the
            // archive folder.
            var searchPattern = fileName + @"-*" + extension;

            var OldBackUpFiles = Directory.GetFiles(systemFile.Directory?.FullName ?? string.Empty, searchPattern, SearchOption.TopDirectoryOnly);

            ConfigurationManager.CreateDirectoryWithPermission(backupFolder);

            // Move old backup files from parent directory to the sub directory
            foreach (var backUpFile in OldBackUpFiles)
            {
                // Only names with eight digits right after the dash are moved, so "jobs-old.json"
                // stays where it is.
                if (!Regex.IsMatch(Path.GetFileNameWithoutExtension(backUpFile), "^" + fileName + @"-\d{8}"))
                {
                    continue;
                }
                var fileNameHistory = Path.Combine(backupFolder, Path.GetFileName(backUpFile));

                try
                {
                    File.Move(backUpFile, fileNameHistory);
                }
                catch { }
            }

            // Get file names sorted at ascending order
            var backUpFiles = Directory.GetFiles(backupFolder, searchPattern, SearchOption.TopDirectoryOnly);
            // The base name is fixed and the timestamp is zero-padded, so name order is time
            // order: the first entry is the oldest and the last is the newest.
            Array.Sort(backUpFiles);

            // Delete the oldest file
            if ((backUpFiles.Length >= maxCountHistoryFiles))
            {
                // At most one file is removed per call, even when more than the cap exist.
                try
                {
                    File.Delete(backUpFiles[0]);
                }
                catch { }
            }

            // Create a backup only when the current file exists
            if (systemFile.Exists)
            {
                try
                {
                    // Do not create the archive file if the last archived file and the new archive file are the same
                    if (backUpFiles.Length != 0)
                    {
                        // The newest copy is compared, so an unchanged file adds no duplicate.
                        var lastBackupfile = backUpFiles[backUpFiles.Length-1];
                        if (FileCompare(lastBackupfile,systemFile.FullName))
                        {
                            return true;
                        }
                    }

                    // Microsecond precision keeps names unique between calls, and the overwrite
                    // flag covers a clash.
                    var fileNameDateTime = string.Format("{0}-{1:yyyyMMdd-HHmmss-ffffff}{2}", fileName, DateTime.Now, extension);
                    var fileNameHistory = Path.Combine(backupFolder, fileNameDateTime);
                    File.Copy(systemFile.FullName, fileNameHistory, true);
                }
                catch (Exception se)
                {
                    // Failures here return false, while failed moves and deletes above are
                    // silently ignored.
                    LastErrorMessage = se.Message;
                    return false;
                }
            }
            return true;
        }

        private bool FileCompare(string file1, string file2)
        {
            // The same path counts as equal without reading either file.
            if (file1 == file2)
            {
                return true;
            }

            int file1byte;
            int file2byte;

            var fs1 = new FileStream(file1, FileMode.Open);
            var fs2 = new FileStream(file2, FileMode.Open);
            if (fs1.Length != fs2.Length)
            {
                fs1.Close();
                fs2.Close();
                return false;
            }

            // The lengths are equal, so both streams reach -1 at the same time unless a byte
            // differs first.
            do
            {
                file1byte = fs1.ReadByte();
                file2byte = fs2.ReadByte();
            }
            while ((file1byte == file2byte) && (file1byte != -1));
            fs1.Close();
            fs2.Close();

            return ((file1byte - file2byte) == 0);
        }

        public string LastErrorMessage { get; set; } = string.Empty;
    }
}
