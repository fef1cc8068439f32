using System;
using System.IO;
using Newtonsoft.Json;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.DependencyFactory;
using Xunit;

namespace OBNELIN.Marker.Host.Tests
{
    public class ConfigurationTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "h4cfg-" + Guid.NewGuid().ToString("N"));

        public ConfigurationTests()
        {
            // The dependencies the Marker API's composition root registers for the configuration
            InstanceResolver.ResolverDelegate = x => Resolve((Type)x);
        }

        private static object Resolve(Type type)
        {
            if (type == typeof(JsonConverter[])) return new JsonConverter[0];
            if (type == typeof(Func<ApplicationConfiguration>)) return new Func<ApplicationConfiguration>(() => new ApplicationConfiguration());
            if (type == typeof(ILogManager)) return new NLogLogManager();
            if (type == typeof(IFileHistoryManager)) return new FileHistoryManager();
            return Activator.CreateInstance(type, true);
        }

        private ConfigurationManager NewManager()
        {
            var manager = new ConfigurationManager();
            manager.Initialize(Path.Combine(_root, "system"), Path.Combine(_root, "user"));
            return manager;
        }

        public void Dispose()
        {
            if (Directory.Exists(_root)) Directory.Delete(_root, true);
        }

        [Fact]
        public void ConfigurationsAreSavedAndLoadedAtSystemAndUserLevel()
        {
            var manager = NewManager();
            var system = manager.LoadApplicationConfiguration(ConfigurationLevel.System);
            system.Language = "de";
            system.LicenceServer = "127.0.0.1";
            manager.SaveApplicationConfiguration(system, ConfigurationLevel.System);
            var user = manager.LoadApplicationConfiguration(ConfigurationLevel.User);
            user.DefaultJobFile = "job.json";
            manager.SaveApplicationConfiguration(user, ConfigurationLevel.User);
            manager.SaveConfiguration(new SharedConfiguration { LastUsedBitmapPath = "logo.bmp" }, "Shared", ConfigurationLevel.User);

            var reloaded = NewManager();
            Assert.Equal("127.0.0.1", reloaded.LoadApplicationConfiguration(ConfigurationLevel.System).LicenceServer);
            var reloadedUser = reloaded.LoadApplicationConfiguration(ConfigurationLevel.User);
            Assert.Equal("job.json", reloadedUser.DefaultJobFile);
            Assert.Equal("de", reloadedUser.Language);
            Assert.Equal("logo.bmp", reloaded.LoadConfiguration<SharedConfiguration>("Shared", ConfigurationLevel.User).LastUsedBitmapPath);
            Assert.Null(reloaded.LoadConfiguration<SharedConfiguration>("Shared", ConfigurationLevel.System));
        }

        [Fact]
        public void SavingKeepsTheFormerFileInTheArchive()
        {
            var manager = NewManager();
            var system = manager.LoadApplicationConfiguration(ConfigurationLevel.System);
            manager.SaveApplicationConfiguration(system, ConfigurationLevel.System);
            system.Language = "fr";
            manager.SaveApplicationConfiguration(system, ConfigurationLevel.System);

            var archive = Path.Combine(Path.GetDirectoryName(Path.Combine(manager.SystemDirectory, manager.ConfigurationDirectory, "System.json")), "Archive");
            Assert.Single(Directory.GetFiles(archive, "System-*.json"));
        }
    }
}
