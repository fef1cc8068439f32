using System;
using System.IO;
using System.Threading.Tasks;
using OBNELIN.Marker.Job;

namespace OBNELIN.Marker
{
    /// <summary>
    /// Creates and writes jobs for a program that holds no MarkerAPI of its own: one API, made on
    /// first use, serves every call.
    /// </summary>
    public static class JobSettingsUtil
    {
        private static readonly Lazy<MarkerAPI> _markerAPI = new Lazy<MarkerAPI>(() => new MarkerAPI());

        public static JobDefinition CreateNew() => _markerAPI.Value.JobManager.CreateNewJob("New job");

        /// <summary>
        /// Writes the job in the JSON job format (the one of .rg files), creating the file's folder.
        /// </summary>
        public static Task WriteToJsonFile(JobDefinition jobDefinition, string filePath) => Task.Run(() =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath)));
            using (var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                _markerAPI.Value.JobManager.ExportJob(jobDefinition, stream, "rg");
        });
    }
}
