using System.IO;

namespace OBNELIN.Marker.GUI.Common.Services
{
    /// <summary>
    /// Backs the configuration up into one zip file and restores it from there.
    /// </summary>
    public interface IConfigurationImportExportService
    {
        /// <summary>
        /// Writes the named files of the user and the system configuration folder, the other files
        /// (correction files, given by full path) and the program version into the zip file.
        /// </summary>
        void ExportSettings(FileInfo zipFile, string[] userConfigurations, string[] systemConfigurations, string[] otherFiles);

        /// <summary>
        /// Puts the files of the zip file back in place. Returns the other files that could not be
        /// written to their original location.
        /// </summary>
        IList<string> ImportSettings(FileInfo zipFile);
    }
}
