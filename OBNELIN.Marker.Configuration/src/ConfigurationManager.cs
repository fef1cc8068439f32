/*
 * Loads and saves the application's JSON configuration files for two levels, a machine-wide system
 * directory and a per-user directory, and caches what it reads. Initialize must run before any
 * load or save: it fixes the two root directories, builds the file paths, the cache and the locks,
 * and reads or creates the branding file. LoadApplicationConfiguration reads the system file once
 * and fills blank user fields from it. The generic LoadConfiguration and SaveConfiguration handle
 * any named file and share one cache keyed by name and level. Before a file is overwritten, a
 * history copy is requested.
 */
using System.IO;
using System.Linq;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.DependencyFactory;
using System;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Newtonsoft.Json.Serialization;

namespace OBNELIN.Marker.Configuration
{
    /// <summary>
    /// Adjusts Json.NET contracts for workspace files: MotfSettings can be set when reading, and
    /// the Enable flag of its settings is never written.
    /// </summary>
    internal class ConfigurationContractResolver : DefaultContractResolver
    {
        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            var properties = base.CreateProperties(type, memberSerialization);
            // Also matches subclasses. The name check uses the JSON property name, so a renamed
            // property would not be made writable.
            if (typeof(WorkspaceConfiguration).IsAssignableFrom( type)) {
                foreach (var item in properties) {
                    if(item.PropertyName != nameof(WorkspaceConfiguration.MotfSettings)) continue;
                    else item.Writable = true;
                }
            }
            return properties;
        }

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var jsonProperty = base.CreateProperty(member, memberSerialization);
            var type = member.DeclaringType;
            // The check is on the declaring type, so an Enable member declared elsewhere keeps its
            // normal behaviour. ShouldSerialize only affects writing, so Enable is still read from
            // files that contain it.
            if (typeof(WorkspaceConfiguration.MarkOntheFlySettings).IsAssignableFrom(type)) {
                if(jsonProperty.PropertyName == nameof(WorkspaceConfiguration.MarkOntheFlySettings.Enable))
                jsonProperty.ShouldSerialize = _ => false;
            }
            return jsonProperty;
        }

    }

    internal class ConfigurationManager : IConfigurationManager
    {
        /// <summary>
        /// Ends in a backslash so that the user configuration directory can be built by plain
        /// string concatenation in LoadApplicationConfiguration.
        /// </summary>
        internal const string ConfigurationSubDirectory = "Configurations\\";
        private string _systemFilePath;
        private string _userFilePath;
        private string _configurationFileName;
        /// <summary>
        /// Guards SaveApplicationConfiguration only. The generic load, save and cache methods use
        /// _fileConfigLock, so the two paths do not block each other.
        /// </summary>
        private object _fileLock;
        private object _fileConfigLock;

        private ApplicationConfiguration _userConfiguration;
        private ApplicationConfiguration _systemConfiguration;
        /// <summary>
        /// Holds the object last loaded or saved for each configuration name and level. The same
        /// instance is handed back to every caller.
        /// </summary>
        private Dictionary<(string, ConfigurationLevel), object> _configurationMap;

        private JsonConverter[] _jsonConverters;
        private Func<ApplicationConfiguration> _applicationConfigurationFactory;
        private ILogManager _logManager;
        private IFileHistoryManager _fileHistoryManager;
        private ConfigurationContractResolver _contractResolver;

        public string ConfigurationDirectory { get; private set; }
        public string SystemDirectory { get; private set; }
        public string UserDirectory { get; private set; }

        public string AppName { get; private set; }
        public string CompanyName { get; private set; }
        public string SupportEmailAddress { get; private set; }

        public string MarkerDirectory { get; internal set; }
        public bool IsCustomPath { get; internal set; }

        /// <summary>
        /// Only resolves dependencies. The cache, the locks and the paths stay null until
        /// Initialize runs.
        /// </summary>
        public ConfigurationManager()
        {
            InjectDependencies();
        }

        /// <summary>
        /// Calling this again replaces the cache and the locks, which drops every cached
        /// configuration.
        /// </summary>
        public void Initialize(string systemDirectory, string userDirectory)
        {
            ConfigurationDirectory = ConfigurationSubDirectory;
            _configurationMap = new Dictionary<(string, ConfigurationLevel), object>();
            _configurationFileName = "System.json";
            _fileLock = new object();
            _fileConfigLock = new object();

            var entryAssembly = Assembly.GetEntryAssembly();
            if (entryAssembly != null)
            {
                var company = ((AssemblyCompanyAttribute) entryAssembly.GetCustomAttributes(typeof(AssemblyCompanyAttribute)).FirstOrDefault())?.Company;

                if (!string.IsNullOrWhiteSpace(company))
                    company = Regex.Replace(company, @"\s(gmbh)", string.Empty, RegexOptions.IgnoreCase);

                var product = ((AssemblyProductAttribute) entryAssembly.GetCustomAttributes(typeof(AssemblyProductAttribute)).FirstOrDefault())?.Product ?? entryAssembly.GetName().Name ?? "";

                // With company "Foo" and product "Bar 2!", this gives "Foo\Bar 2!", and the next
                // line trims it to "Foo\Bar 2". With an empty company, only the product is used.
                var subFolder = (string.IsNullOrWhiteSpace(company) || company == "Microsoft" ? string.Empty : company + @"\") + product;
                subFolder = Regex.Replace(subFolder, @"[^a-zA-Z0-9_./\\ ]+", "", RegexOptions.Compiled);

                var commonAppdatas = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                var localAppdatas = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

                SystemDirectory = Path.Combine(commonAppdatas, subFolder);
                UserDirectory = Path.Combine(localAppdatas, subFolder);
            }

            // Explicit arguments override the derived folders. If there is no entry assembly, both
            // must be given, because Path.GetFullPath below would otherwise receive null and
            // throw.
            if (!string.IsNullOrWhiteSpace(systemDirectory))
            {
                SystemDirectory = systemDirectory;
                IsCustomPath = true;
            }

            if (!string.IsNullOrWhiteSpace(userDirectory))
            {
                UserDirectory = userDirectory;
                IsCustomPath = true;
            }

            // Path must end with / for being recognized as directory 
            SystemDirectory = NormalizePath(Path.GetFullPath(SystemDirectory));
            UserDirectory = NormalizePath(Path.GetFullPath(UserDirectory));

            // Both roots end in a separator at this point, for example
            // "<system>\Configurations\System.json".
            _systemFilePath = Path.Combine(SystemDirectory, ConfigurationDirectory, _configurationFileName);
            _userFilePath = Path.Combine(UserDirectory, ConfigurationDirectory, _configurationFileName);

            var brandPath = Path.Combine(SystemDirectory , ConfigurationDirectory, "Branding.json");
            var brandFileInfo = new FileInfo(brandPath);
            // A missing branding file is created once with default values. If creating it fails,
            // the failure is ignored, and the File.Exists check below then skips reading.
            if (!brandFileInfo.Exists)
            {
                try
                {
                    if (brandFileInfo.Directory != null && !brandFileInfo.Directory.Exists)
                    {
                        CreateDirectoryWithPermission(brandFileInfo.Directory.FullName);
                    }

                    var brandDictionary = new Dictionary<string, string>()
                    {
                        {nameof(AppName), "OBROTOR"},
                        {nameof(CompanyName), "OBNELIN GmbH"},
                        {nameof(SupportEmailAddress), "" }
                    };
                    File.WriteAllText(brandPath, JsonConvert.SerializeObject(brandDictionary, Formatting.Indented));
                }
                catch (Exception e)
                {

                }
            }
            if (File.Exists(brandPath))
            {
                var deserializedBrand = JsonConvert.DeserializeObject<Dictionary<string,string>>(File.ReadAllText(brandPath));
                // Keys that are absent leave the matching property at its previous value, which is
                // null after construction.
                if (deserializedBrand.TryGetValue(nameof(AppName), out string appName))
                    AppName = appName;
                if (deserializedBrand.TryGetValue(nameof(CompanyName), out string companyName))
                    CompanyName = companyName;
                if (deserializedBrand.TryGetValue(nameof(SupportEmailAddress), out string supportEmail))
                    SupportEmailAddress = supportEmail;
            }
        }

        private void InjectDependencies()
        {
            _jsonConverters = InstanceResolver.Create<JsonConverter[]>();
            _applicationConfigurationFactory = InstanceResolver.Create<Func<ApplicationConfiguration>>();
            _logManager = InstanceResolver.Create<ILogManager>();
            _fileHistoryManager = InstanceResolver.Create<IFileHistoryManager>();
            _contractResolver = InstanceResolver.Create<ConfigurationContractResolver>();
        }
        
        /// <summary>
        /// The system configuration is read once and then reused. InitializeDefault and the system
        /// ConfigurationDirectory are reapplied on every call, whichever level is requested.
        /// </summary>
        public ApplicationConfiguration LoadApplicationConfiguration(ConfigurationLevel configurationLevel = ConfigurationLevel.User)
        {
            if (_systemConfiguration == null)
                _systemConfiguration = Deserialize(_systemFilePath) ?? _applicationConfigurationFactory();

            _systemConfiguration.InitializeDefault(SystemDirectory);
            _systemConfiguration.ConfigurationDirectory = Path.Combine(SystemDirectory, ConfigurationDirectory);

            // Returning here leaves the user configuration unloaded, so the merge below runs on
            // the first user-level call only.
            if (configurationLevel == ConfigurationLevel.System)
                return _systemConfiguration;

            // Once cached, the user object is returned as it is, even if the system configuration
            // has been replaced since then.
            if (_userConfiguration != null)
                return _userConfiguration;

            _userConfiguration = Deserialize(_userFilePath) ?? _applicationConfigurationFactory();
            _userConfiguration.ConfigurationDirectory = UserDirectory + ConfigurationDirectory;
            if (string.IsNullOrWhiteSpace(_userConfiguration.ApplicationDataDirectory))
                _userConfiguration.ApplicationDataDirectory = _systemConfiguration.ApplicationDataDirectory;

            if (string.IsNullOrWhiteSpace(_userConfiguration.LoggerConfiguration.FileName))
                _userConfiguration.LoggerConfiguration.FileName = _systemConfiguration.LoggerConfiguration.FileName;

            // Log levels are inherited only when the user set is empty. A non-empty user set
            // replaces the system levels completely instead of extending them.
            if (_userConfiguration.LoggerConfiguration.Levels.Count == 0)
                _userConfiguration.LoggerConfiguration.Levels.UnionWith(_systemConfiguration.LoggerConfiguration.Levels);

            // These logger settings are nullable, so only values the user file leaves null take
            // the system value.
            _userConfiguration.LoggerConfiguration.ArchiveOldFileOnStartup ??= _systemConfiguration.LoggerConfiguration.ArchiveOldFileOnStartup;
            _userConfiguration.LoggerConfiguration.DeleteOldFileOnStartup ??= _systemConfiguration.LoggerConfiguration.DeleteOldFileOnStartup;
            _userConfiguration.LoggerConfiguration.MaxArchiveFiles ??= _systemConfiguration.LoggerConfiguration.MaxArchiveFiles;
            _userConfiguration.LoggerConfiguration.ArchiveAboveSize ??= _systemConfiguration.LoggerConfiguration.ArchiveAboveSize;
            _userConfiguration.LoggerConfiguration.Layout ??= _systemConfiguration.LoggerConfiguration.Layout;

            if (string.IsNullOrWhiteSpace(_userConfiguration.Language))
                _userConfiguration.Language = _systemConfiguration.Language;

            // This is always copied from the system configuration, so a user file cannot change
            // it.
            _userConfiguration.UseCustomerLogging = _systemConfiguration.UseCustomerLogging;
            return _userConfiguration;
        }
        /// <summary>
        /// Stored machine-wide as WorkspaceConfiguration.json. No settings are passed, so the
        /// contract resolver applies and Enable is left out of the file.
        /// </summary>
        public void SaveWorkspaceConfigurations(IList<WorkspaceConfiguration> workspaceConfigurations) =>
            SaveConfiguration(workspaceConfigurations, nameof(WorkspaceConfiguration), ConfigurationLevel.System, null, true);
        /// <summary>
        /// A missing file gives an empty list instead of null. A cached list is returned as the
        /// same instance.
        /// </summary>
        public IList<WorkspaceConfiguration> LoadWorkspaceConfigurations() =>
            LoadConfiguration<List<WorkspaceConfiguration>>(nameof(WorkspaceConfiguration), ConfigurationLevel.System, null, true) ?? new List<WorkspaceConfiguration>();

        public void SaveApplicationConfiguration(ApplicationConfiguration configuration, ConfigurationLevel configurationLevel)
        {
            lock (_fileLock) {
                var fullPath = (configurationLevel == ConfigurationLevel.System ? SystemDirectory : UserDirectory) ?? "";
                // This is plain concatenation, so ApplicationDataDirectory must end in a separator
                // for the log folder to be placed inside it.
                var logDirectory = configuration.ApplicationDataDirectory + configuration.LoggerConfiguration.DirectoryName;

                CreateDirectoryWithPermission(fullPath);
                CreateDirectoryWithPermission(configuration.ConfigurationDirectory);
                CreateDirectoryWithPermission(logDirectory);

                // The target file comes from the paths built in Initialize, not from
                // configuration.ConfigurationDirectory.
                var fi = new FileInfo(configurationLevel == ConfigurationLevel.System ? _systemFilePath : _userFilePath);

                // A failed history copy is only printed, and the save still goes ahead.
                if (!_fileHistoryManager.CreateFileHistory(fi))
                {
                    Console.WriteLine(_fileHistoryManager.LastErrorMessage);
                }

                try {
                    // Only the converters are passed here. The contract resolver used by the
                    // generic save is not applied to this file.
                    string json = JsonConvert.SerializeObject(configuration, Formatting.Indented, _jsonConverters);
                    // FileMode.Create truncates an existing file. Encoding.UTF8 writes a byte
                    // order mark at the start, which File.ReadAllText recognises when the file is
                    // read back.
                    using (var stream = new FileStream(fi.FullName, FileMode.Create)) {
                        using (var writer = new StreamWriter(stream, Encoding.UTF8, 1024, true)) {
                            writer.Write(json);
                        }
                    }
                }
                catch (Exception ex) {
                    throw new ApplicationException("There is an error creating the configuration file", ex);
                }

                // The cached object is replaced only after a successful write. A failed write has
                // already thrown above.
                switch (configurationLevel) {
                    case ConfigurationLevel.System:
                        _systemConfiguration = configuration;
                        break;
                    case ConfigurationLevel.User:
                        _userConfiguration = configuration;
                        break;
                }

                // Only user-level saves push the log levels to the running log manager.
                if (configurationLevel == ConfigurationLevel.User)
                    _logManager.SetLogLevels("OBNELINMarker", configuration.LoggerConfiguration.Levels);
            }

        }

        /// <summary>
        /// A blank path is skipped. Directory.Exists is false for it, so no access rule is
        /// attempted either. An existing directory gets the rule added again on each call.
        /// </summary>
        internal static void CreateDirectoryWithPermission(string path)
        {
            if(!string.IsNullOrWhiteSpace(path) && !Directory.Exists(path))
                Directory.CreateDirectory(path);
            if (Directory.Exists(path)) GrantAccess(path);

        }

        /// <summary>
        /// Returns null when the file is missing or cannot be read, so callers fall back to the
        /// configuration factory.
        /// </summary>
        private ApplicationConfiguration Deserialize(string filePath)
        {
            ApplicationConfiguration configuration = null;
            if (File.Exists(filePath)) {
                try {
                    configuration = LoadConfiguration<ApplicationConfiguration>(filePath);
                }
                catch { }
            }
            return configuration;
        }


        private static void GrantAccess(string fullPath)
        {
            try
            {
                var dInfo = new DirectoryInfo(fullPath);
                var dSecurity = dInfo.GetAccessControl();
                // Grants full control to the world SID. The rule is inherited by files and
                // subfolders. NoPropagateInherit limits it to direct children and keeps it from
                // spreading further down. Any failure leaves the directory unchanged.
                dSecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.FullControl, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
                dInfo.SetAccessControl(dSecurity);
            }
            catch {}
        }

        /// <summary>
        /// A cache hit returns the stored object without reading the disk, and the passed settings
        /// are ignored. A read that fails is cached as default until RemoveConfigurationFromCache
        /// is called.
        /// </summary>
        public T LoadConfiguration<T>(string configurationName, ConfigurationLevel configurationLevel, JsonSerializerSettings jsonSerializerSettings, bool appendJsonExtension)
        {
            lock (_fileConfigLock) {
                if (_configurationMap.ContainsKey((configurationName, configurationLevel)))
                    return (T)_configurationMap[(configurationName, configurationLevel)];

                var rootPath = (configurationLevel == ConfigurationLevel.System ? SystemDirectory : UserDirectory) ?? "";
                // Name "WorkspaceConfiguration" with the extension flag set gives
                // "<root>\Configurations\WorkspaceConfiguration.json".
                var configurationFullPath = Path.Combine(rootPath, ConfigurationDirectory, (appendJsonExtension ? configurationName + ".json" : configurationName));    

                // A missing file is not cached, so a later call checks the disk again.
                if (!File.Exists(configurationFullPath))
                {
                    return default(T);
                }

                var configuration = LoadConfiguration<T>(configurationFullPath, jsonSerializerSettings);
                _configurationMap[(configurationName, configurationLevel)] = configuration;

                return (T)_configurationMap[(configurationName, configurationLevel)];
            }
        }

        /// <summary>
        /// Does not create the Configurations folder, so the write throws if the folder is missing.
        /// History and serialization run outside the lock.
        /// </summary>
        public void SaveConfiguration<T>(T configuration, string configurationName, ConfigurationLevel configurationLevel, JsonSerializerSettings jsonSerializerSettings, bool appendJsonExtension)
        {
            var rootPath = (configurationLevel == ConfigurationLevel.System ? SystemDirectory : UserDirectory) ?? "";
            var configurationFullPath = Path.Combine(rootPath, ConfigurationDirectory, (appendJsonExtension ? configurationName + ".json" : configurationName));

            var configFI = new FileInfo(configurationFullPath);
            if (!_fileHistoryManager.CreateFileHistory(configFI))
            {
                Console.WriteLine(_fileHistoryManager.LastErrorMessage);
            }
            var json = JsonConvert.SerializeObject(configuration, Formatting.Indented, jsonSerializerSettings ?? new JsonSerializerSettings
            {
                PreserveReferencesHandling = PreserveReferencesHandling.None,
                Converters = _jsonConverters,
                ContractResolver = _contractResolver
            });

            lock (_fileConfigLock) {
                // The caller's own instance is cached, so later changes to it are seen by loaders.
                // The cache is set before the write, so a failing write still leaves the new
                // object cached.
                _configurationMap[(configurationName, configurationLevel)] = configuration;
                File.WriteAllText(configurationFullPath, json);
            }
        }

        /// <summary>
        /// Forces the next LoadConfiguration with this key to read the file again. A key that is
        /// not present is ignored.
        /// </summary>
        public void RemoveConfigurationFromCache(string configurationName, ConfigurationLevel configurationLevel)
        {
            lock (_fileConfigLock) {
                if (_configurationMap.ContainsKey((configurationName, configurationLevel)))
                    _configurationMap.Remove((configurationName, configurationLevel));
            }
        }

        /// <summary>
        /// "C:\data" becomes "C:\data\", and a path that already ends in the separator is returned
        /// unchanged. Only DirectorySeparatorChar is checked, so a trailing '/' still gets a
        /// separator added.
        /// </summary>
        internal static string NormalizePath(string path)
        {
            if (path == null)
                return string.Empty;

            if (!path.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                path += Path.DirectorySeparatorChar.ToString();
            }

            return path;
        }

        /// <summary>
        /// Uses the same default settings as SaveConfiguration, so MotfSettings can be set when
        /// reading. Any error, including a missing file or JSON that is still invalid after repair,
        /// yields default.
        /// </summary>
        private T LoadConfiguration<T>(string configurationFullPath, JsonSerializerSettings jsonSerializerSettings = null)
        {
            try {
                var json = File.ReadAllText(configurationFullPath); 
                // Files written with collapsed backslashes (C:\data) are no valid JSON; only for them
                // is every backslash doubled before parsing, as such files were always read.
                try {
                    JToken.Parse(json);
                }
                catch (JsonReaderException) {
                    json = json.Replace(@"\", @"\\");
                }
                var result = JsonConvert.DeserializeObject<T>(json,jsonSerializerSettings ?? new JsonSerializerSettings
                {
                    PreserveReferencesHandling = PreserveReferencesHandling.None,
                    Converters = _jsonConverters,
                    ContractResolver = _contractResolver
                });
                return result;
            }
            catch (Exception) {
                return default(T);
            }
        }
    }
}
