/*
 * Packs chosen configuration files and other files into one zip archive and unpacks them again.
 * Export adds user and system configuration files under their folder prefixes and other files
 * under a path built from their full path, then ends with the version entry. Import reads each
 * entry's prefix to choose its target: the user directory, the system directory, or the original
 * path rebuilt by FromEntryPath. A file that cannot be written back to its original path lands in
 * the system directory, and that path is reported. Entries with none of the three prefixes,
 * VERSION among them, are skipped on import.
 */
using System.IO;
using System.IO.Compression;
using System.Reflection;
using OBNELIN.Marker.Configuration;

namespace OBNELIN.Marker.GUI.Common.Services
{
    /// <summary>
    /// Zip layout: "user/&lt;file&gt;" and "system/&lt;file&gt;" for the configuration folders,
    /// "files/&lt;full path&gt;" for other files (the drive as the first folder on Windows) and
    /// "VERSION" with the program version.
    /// </summary>
    public class ConfigurationImportExportService : IConfigurationImportExportService
    {
        private const string UserFolder = "user/";
        private const string SystemFolder = "system/";
        private const string FilesFolder = "files/";
        private const string VersionEntry = "VERSION";

        private readonly IConfigurationManager _configurationManager;

        public ConfigurationImportExportService(MarkerAPI markerAPI)
        {
            _configurationManager = markerAPI.ConfigurationManager;
        }

        internal ConfigurationImportExportService(IConfigurationManager configurationManager)
        {
            _configurationManager = configurationManager;
        }

        public void ExportSettings(FileInfo zipFile, string[] userConfigurations, string[] systemConfigurations, string[] otherFiles)
        {
            if (zipFile.Exists)
                zipFile.Delete();
            // Deleting any existing file first lets Create mode start from an empty archive
            // instead of meeting an existing one.
            using var archive = ZipFile.Open(zipFile.FullName, ZipArchiveMode.Create);

            // Files named in the lists that this installation doesn't have are left out.
            foreach (var name in userConfigurations)
                AddIfExisting(archive, Path.Combine(_configurationManager.UserDirectory, name), UserFolder + name);
            foreach (var name in systemConfigurations)
                AddIfExisting(archive, Path.Combine(_configurationManager.SystemDirectory, name), SystemFolder + name);
            // Distinct removes repeated path strings, so the same entry name is not created twice
            // for an identical path.
            foreach (var path in otherFiles.Distinct())
                AddIfExisting(archive, path, FilesFolder + ToEntryPath(Path.GetFullPath(path)));

            // GetEntryAssembly can return null, for example under a test host; the version of this
            // library's assembly is used then.
            var version = (Assembly.GetEntryAssembly() ?? typeof(ConfigurationImportExportService).Assembly).GetName().Version;
            // The using declarations are disposed in reverse order. The writer flushes and closes
            // the entry stream before the archive itself is written out.
            using var writer = new StreamWriter(archive.CreateEntry(VersionEntry).Open());
            writer.Write(version.ToString());
        }

        public IList<string> ImportSettings(FileInfo zipFile)
        {
            var notRestored = new List<string>();
            using var archive = ZipFile.OpenRead(zipFile.FullName);
            foreach (var entry in archive.Entries)
            {
                // Only the prefix is stripped, so any subfolders inside the entry name are kept
                // below the target directory; Extract creates them.
                if (entry.FullName.StartsWith(UserFolder))
                    Extract(entry, Path.Combine(_configurationManager.UserDirectory, entry.FullName.Substring(UserFolder.Length)));
                else if (entry.FullName.StartsWith(SystemFolder))
                    Extract(entry, Path.Combine(_configurationManager.SystemDirectory, entry.FullName.Substring(SystemFolder.Length)));
                else if (entry.FullName.StartsWith(FilesFolder))
                {
                    // This reverses ToEntryPath: "C/Data/corr.txt" becomes "C:\Data\corr.txt" on
                    // Windows and "/C/Data/corr.txt" elsewhere.
                    var originalPath = FromEntryPath(entry.FullName.Substring(FilesFolder.Length));
                    try
                    {
                        Extract(entry, originalPath);
                    }
                    catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is NotSupportedException)
                    {
                        // The file is kept in the system folder, so it is not lost.
                        Extract(entry, Path.Combine(_configurationManager.SystemDirectory, entry.Name));
                        // The reported path is the original location, not the system-directory
                        // copy. Fallback copies keep only the file name, so a later entry with the
                        // same name replaces an earlier one.
                        notRestored.Add(originalPath);
                    }
                }
            }

            return notRestored;
        }

        private static void AddIfExisting(ZipArchive archive, string path, string entryName)
        {
            if (File.Exists(path))
                archive.CreateEntryFromFile(path, entryName);
        }

        private static void Extract(ZipArchiveEntry entry, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Passing true overwrites an existing file at the target, which import relies on to
            // replace current settings.
            entry.ExtractToFile(path, true);
        }

        /// <summary>
        /// The drive colon is removed, backslashes become slashes, and leading slashes are trimmed.
        /// The drive letter or the first Unix folder therefore becomes the first segment.
        /// </summary>
        private static string ToEntryPath(string fullPath) =>
            fullPath.Replace(":", string.Empty).Replace('\\', '/').TrimStart('/');

        private static string FromEntryPath(string entryPath)
        {
            // On systems whose separator is '/', the path was absolute from the root, so restoring
            // the leading slash is enough.
            if (Path.DirectorySeparatorChar == '/')
                return "/" + entryPath;
            // On Windows, the first segment is the drive letter, and the rest of the path gets
            // backslashes again.
            var separator = entryPath.IndexOf('/');
            return entryPath.Substring(0, separator) + ":\\" + entryPath.Substring(separator + 1).Replace('/', '\\');
        }
    }
}
