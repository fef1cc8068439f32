/*
 * Tests two GUI services. MementoService groups several mementos into one undo step.
 * ConfigurationImportExportService writes user settings, system settings and extra files into one
 * zip and restores them. FolderConfigurationManager gives the export service a system folder and a
 * user folder under a fresh temporary root; only its directory properties work, and its load and
 * save methods throw NotSupportedException. xUnit disposes each test's instance, which deletes
 * that root.
 */
using System.IO;
using System.IO.Compression;
using Newtonsoft.Json;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.UndoRedo;
using Xunit;

namespace OBNELIN.Marker.GUI.Common.Tests
{
    public class GuiCommonServiceTests : IDisposable
    {
        /// <summary>
        /// Unique per instance; xUnit makes a new instance for each test and calls Dispose after
        /// it.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "h21-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // The compound memento test never creates the root, so the folder may be missing.
            if (Directory.Exists(_root))
                Directory.Delete(_root, true);
        }

        // Undo of one editor operation takes back all its changes, last first; redo puts them back in order.
        [Fact]
        public void CompoundMementoUndoesLastFirstAndRedoesInOrder()
        {
            var log = new List<string>();
            var manager = new UndoRedoManager<JobDefinition>();
            var mementos = new List<IMemento<JobDefinition>> { new LogMemento("a", log), new LogMemento("b", log) };

            // The before and after actions are logged around each undo and redo, so the log shows
            // where they run relative to the mementos.
            new MementoService().AddCompoundMemento(manager, mementos, "two changes", () => log.Add("before"), () => log.Add("after"));
            // LogMemento ignores its target, so null is passed.
            manager.Undo(null);
            manager.Redo(null);

            // The compound step undoes b before a and redoes a before b, and each pass is framed
            // by the before and after actions.
            Assert.Equal(new[] { "before", "undo b", "undo a", "after", "before", "redo a", "redo b", "after" }, log);
            // One redo uses up the only redoable step.
            Assert.False(manager.CanRedo);
        }

        // Settings are backed up into one zip and restored; a correction file whose folder is gone is kept in the system folder and reported.
        [Fact]
        public void ExportedSettingsAreRestoredAndUnrestorableFilesReported()
        {
            var configurationManager = new FolderConfigurationManager(Path.Combine(_root, "system"), Path.Combine(_root, "user"));
            File.WriteAllText(Path.Combine(configurationManager.UserDirectory, "Gui.json"), "user gui");
            File.WriteAllText(Path.Combine(configurationManager.SystemDirectory, "Devices.json"), "devices");
            var correctionFolder = Directory.CreateDirectory(Path.Combine(_root, "corrections")).FullName;
            var correctionFile = Path.Combine(correctionFolder, "head.ct5");
            File.WriteAllText(correctionFile, "correction");
            var zipFile = new FileInfo(Path.Combine(_root, "backup.zip"));
            var service = new ConfigurationImportExportService(configurationManager);

            // Layout.xml is listed but never written, and the expected entries show it is left out
            // of the zip.
            service.ExportSettings(zipFile, new[] { "Gui.json", "Layout.xml" }, new[] { "Devices.json" }, new[] { correctionFile });

            // Entries come in a fixed order: user files, system files, extra files under files/,
            // then VERSION. An extra file's full path becomes relative, with backslashes turned to
            // slashes, the drive colon dropped and the leading slash removed. For example,
            // /tmp/h21-x/corrections/head.ct5 becomes files/tmp/h21-x/corrections/head.ct5.
            using (var archive = ZipFile.OpenRead(zipFile.FullName))
                Assert.Equal(new[] { "user/Gui.json", "system/Devices.json", "files/" + correctionFile.Replace('\\', '/').Replace(":", "").TrimStart('/'), "VERSION" },
                    archive.Entries.Select(x => x.FullName));

            // Changes the saved state: the user file is overwritten, the system file deleted, and
            // the correction folder replaced by a file of the same name, so the correction file
            // cannot go back to its path.
            File.WriteAllText(Path.Combine(configurationManager.UserDirectory, "Gui.json"), "changed");
            File.Delete(Path.Combine(configurationManager.SystemDirectory, "Devices.json"));
            Directory.Delete(correctionFolder, true);
            File.WriteAllText(correctionFolder, "a file where the folder was");

            // Returns the original paths of the extra files it could not put back.
            var notRestored = service.ImportSettings(zipFile);

            Assert.Equal("user gui", File.ReadAllText(Path.Combine(configurationManager.UserDirectory, "Gui.json")));
            Assert.Equal("devices", File.ReadAllText(Path.Combine(configurationManager.SystemDirectory, "Devices.json")));
            Assert.Equal(new[] { correctionFile }, notRestored);
            // The unrestorable correction file is written into the system folder under its own
            // file name instead.
            Assert.Equal("correction", File.ReadAllText(Path.Combine(configurationManager.SystemDirectory, "head.ct5")));
        }

        /// <summary>
        /// Logs "undo" on odd calls and "redo" on even calls, and returns itself as the inverse, so
        /// one object serves both directions.
        /// </summary>
        private class LogMemento : IMemento<JobDefinition>
        {
            private readonly string _name;
            private readonly List<string> _log;
            private bool _isUndone;

            public LogMemento(string name, List<string> log)
            {
                _name = name;
                _log = log;
            }

            public IMemento<JobDefinition> Restore(JobDefinition target)
            {
                _log.Add((_isUndone ? "redo " : "undo ") + _name);
                _isUndone = !_isUndone;
                return this;
            }

            public long GetWeight() => 1;

            public void Dispose()
            {
            }
        }

        /// <summary>
        /// Backs only the folders the services need; ConfigurationDirectory and MarkerDirectory
        /// both point at the system folder.
        /// </summary>
        private class FolderConfigurationManager : IConfigurationManager
        {
            public FolderConfigurationManager(string systemDirectory, string userDirectory)
            {
                SystemDirectory = Directory.CreateDirectory(systemDirectory).FullName;
                UserDirectory = Directory.CreateDirectory(userDirectory).FullName;
            }

            public string ConfigurationDirectory => SystemDirectory;
            public string SystemDirectory { get; }
            public string UserDirectory { get; }
            public string AppName => "test";
            public string CompanyName => "test";
            public string SupportEmailAddress => string.Empty;
            public string MarkerDirectory => SystemDirectory;
            public bool IsCustomPath => true;
            public ApplicationConfiguration LoadApplicationConfiguration(ConfigurationLevel configurationLevel = ConfigurationLevel.User) => throw new NotSupportedException();
            public void SaveApplicationConfiguration(ApplicationConfiguration configuration, ConfigurationLevel configurationLevel) => throw new NotSupportedException();
            public IList<WorkspaceConfiguration> LoadWorkspaceConfigurations() => throw new NotSupportedException();
            public void SaveWorkspaceConfigurations(IList<WorkspaceConfiguration> workspaceConfigurations) => throw new NotSupportedException();
            public T LoadConfiguration<T>(string configurationName, ConfigurationLevel configurationLevel, JsonSerializerSettings jsonSerializerSettings = null, bool appendJsonExtension = true) => throw new NotSupportedException();
            public void SaveConfiguration<T>(T configuration, string configurationName, ConfigurationLevel configurationLevel, JsonSerializerSettings jsonSerializerSettings = null, bool appendJsonExtension = true) => throw new NotSupportedException();
            public void RemoveConfigurationFromCache(string configurationName, ConfigurationLevel configurationLevel) => throw new NotSupportedException();
        }
    }
}
