/*
 * Tests the configuration manager and the NLog log manager against files under a temporary folder
 * unique to each test instance. The constructor points the static InstanceResolver at Resolve, so
 * the manager's dependencies are built directly rather than through a container. Each
 * configuration test saves through one manager and reads back through a second manager over the
 * same system and user roots, so the values must have gone through files. Dispose deletes the
 * folder tree after each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.DependencyFactory;
using Xunit;

namespace OBNELIN.Marker.Host.Tests
{
    /// <summary>
    /// xUnit makes a new instance for every test, so each test gets its own _root and resolver
    /// setup, and Dispose runs after each one.
    /// </summary>
    public class ConfigurationTests : IDisposable
    {
        /// <summary>
        /// The hyphen-free Guid makes the folder name unique, so repeated or concurrent runs never
        /// share files.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "h4cfg-" + Guid.NewGuid().ToString("N"));

        public ConfigurationTests()
        {
            // The dependencies the Marker API's composition root registers for the configuration
            InstanceResolver.ResolverDelegate = x => Resolve((Type)x);
        }

        /// <summary>
        /// Types named here get the instances the composition root would hand out; any other type
        /// goes to Activator.CreateInstance with nonPublic true, which needs a parameterless
        /// constructor, public or not, and throws if there is none.
        /// </summary>
        private static object Resolve(Type type)
        {
            if (type == typeof(JsonConverter[])) return new JsonConverter[0];
            if (type == typeof(Func<ApplicationConfiguration>)) return new Func<ApplicationConfiguration>(() => new ApplicationConfiguration());
            if (type == typeof(ILogManager)) return new NLogLogManager();
            if (type == typeof(IFileHistoryManager)) return new FileHistoryManager();
            if (type == typeof(slf4net.ILogger)) return slf4net.LoggerFactory.GetLogger(nameof(ConfigurationTests));
            return Activator.CreateInstance(type, true);
        }

        /// <summary>
        /// Initialize takes the system and user roots, so two managers made here over the same
        /// _root read and write the same files, which the reload checks rely on.
        /// </summary>
        private IConfigurationManager NewManager()
        {
            var manager = new ConfigurationManager();
            manager.Initialize(Path.Combine(_root, "system"), Path.Combine(_root, "user"));
            return manager;
        }

        public void Dispose()
        {
            // Directory.Delete throws on a missing folder, so the check covers a test that never
            // created one; true deletes the whole tree.
            if (Directory.Exists(_root)) Directory.Delete(_root, true);
        }

        // ApplicationConfiguration is left out: its pen sets hold WPF colours (MarkerPen.Color), which
        // Mono cannot load. The start's first save of it makes the user's configuration folder,
        // so the tests make that folder themselves.
        private IConfigurationManager NewManagerWithFolders()
        {
            var manager = NewManager();
            Directory.CreateDirectory(Path.Combine(manager.UserDirectory, manager.ConfigurationDirectory));
            return manager;
        }

        [Fact]
        public void ConfigurationsAreSavedAndLoadedAtSystemAndUserLevel()
        {
            var manager = NewManagerWithFolders();
            manager.SaveConfiguration(new SharedConfiguration { LastUsedBitmapPath = "system.bmp" }, "Shared", ConfigurationLevel.System);
            manager.SaveConfiguration(new SharedConfiguration { LastUsedBitmapPath = "user.bmp" }, "Shared", ConfigurationLevel.User);

            // A second manager that saved nothing reads the values back, so the asserts see what
            // was written to disk.
            var reloaded = NewManager();
            Assert.Equal("OBROTOR", reloaded.AppName);
            Assert.Equal("system.bmp", reloaded.LoadConfiguration<SharedConfiguration>("Shared", ConfigurationLevel.System).LastUsedBitmapPath);
            Assert.Equal("user.bmp", reloaded.LoadConfiguration<SharedConfiguration>("Shared", ConfigurationLevel.User).LastUsedBitmapPath);
            // A name that was never saved loads as null instead of throwing or giving a default
            // object.
            Assert.Null(reloaded.LoadConfiguration<SharedConfiguration>("Other", ConfigurationLevel.User));
        }

        // Files of earlier saves hold paths with single backslashes and still load.
        [Fact]
        public void QuotesNewlinesAndTabsAreSavedAndLoadedUnchanged()
        {
            var manager = NewManagerWithFolders();
            // The value holds a backslash, a quote, a newline and a tab, each of which the JSON
            // text must escape on write and unescape on load.
            manager.SaveConfiguration(new SharedConfiguration { LastUsedBitmapPath = "C:\\logo \"A\"\n\t.bmp" }, "Shared", ConfigurationLevel.User);
            // The C# escapes leave single backslashes in the file, so the JSON text holds \d and
            // \l, which are not valid JSON escapes; the load below must still return the path
            // unchanged.
            File.WriteAllText(Path.Combine(manager.UserDirectory, manager.ConfigurationDirectory, "Old.json"), "{ \"LastUsedBitmapPath\": \"C:\\data\\logo.bmp\" }");

            var reloaded = NewManager();
            // The ?. turns a missing file into a failed equality against null rather than a
            // NullReferenceException.
            Assert.Equal("C:\\logo \"A\"\n\t.bmp", reloaded.LoadConfiguration<SharedConfiguration>("Shared", ConfigurationLevel.User)?.LastUsedBitmapPath);
            Assert.Equal("C:\\data\\logo.bmp", reloaded.LoadConfiguration<SharedConfiguration>("Old", ConfigurationLevel.User)?.LastUsedBitmapPath);
        }

        [Fact]
        public void SavingKeepsTheFormerFileInTheArchive()
        {
            var manager = NewManagerWithFolders();
            // The first save has no former file to archive; the second save archives the first, so
            // exactly one archived copy is expected.
            manager.SaveConfiguration(new SharedConfiguration(), "Shared", ConfigurationLevel.System);
            manager.SaveConfiguration(new SharedConfiguration { LastUsedBitmapPath = "new.bmp" }, "Shared", ConfigurationLevel.System);

            // The Archive folder sits beside the saved file, found by taking the directory part of
            // the file's full path.
            var archive = Path.Combine(Path.GetDirectoryName(Path.Combine(manager.SystemDirectory, manager.ConfigurationDirectory, "Shared.json")), "Archive");
            Assert.Single(Directory.GetFiles(archive, "Shared-*.json"));
        }

        // The start makes the Marker's and the customer's loggers, each with its own file; the levels of the user's
        // configuration are set later, and a level set Off silences a logger.
        [Fact]
        public void EachLoggerWritesItsOwnFileAndOffSilencesIt()
        {
            var logManager = new NLogLogManager();
            // Each logger gets its own file name under Logs in _root, so the two outputs land in
            // separate files.
            foreach (var name in new[] { "h4first", "h4second" })
                logManager.CreateLogger(name, new LoggerConfiguration { DirectoryName = "Logs", FileName = name + ".log" }, _root);
            // Enabling only Info is enough for the Info calls below to be written.
            logManager.SetLogLevels("h4first", new HashSet<LoggerLevel> { LoggerLevel.Info });
            logManager.SetLogLevels("h4second", new HashSet<LoggerLevel> { LoggerLevel.Info });
            // NLog's own LogManager is asked for the loggers by the same names, so these writes
            // test the configuration CreateLogger and SetLogLevels set up.
            NLog.LogManager.GetLogger("h4first").Info("alpha");
            NLog.LogManager.GetLogger("h4second").Info("bravo");
            // Off replaces Info for h4first only; h4second keeps its level.
            logManager.SetLogLevels("h4first", new HashSet<LoggerLevel> { LoggerLevel.Off });
            NLog.LogManager.GetLogger("h4first").Info("charlie");
            // Flush makes buffered file targets write everything before the files are read.
            NLog.LogManager.Flush();

            string Read(string name) => File.ReadAllText(Path.Combine(_root, "Logs", name + ".log"));
            Assert.Contains("alpha", Read("h4first"));
            Assert.Contains("bravo", Read("h4second"));
            // charlie was logged after the level was set to Off, so its absence shows the change
            // took effect on the live logger.
            Assert.DoesNotContain("charlie", Read("h4first"));
        }
    }
}
