/*
 * Collects plugin types into lookup maps and registers those maps in a Unity container, for
 * PluginFactory to use when it creates plugins. Build must run once. It first creates an empty
 * entry for each allowed base type, registers the job elements, converters and executors compiled
 * into this program, then loads plugin assemblies from the program folder and the configured
 * directories. RegisterPlugins then files each exported type under every allowed base type it
 * inherits. Afterwards the reverse map from plugin type to its metadata and base type is derived,
 * the three maps go into the container, and the version of each assembly that supplied plugin
 * types is logged.
 */
using Metadata = OBNELIN.Marker.Common.Metadata;

using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device.Camera;
using OBNELIN.Marker.Device.DistanceSensor;
using OBNELIN.Marker.Device.IlluminationController;
using OBNELIN.Marker.Device.IOController;
using OBNELIN.Marker.Device.LaserController;
using OBNELIN.Marker.Device.PositionDecoder;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.Marker.Device.SerialController;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.Job.Executor;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.JobElement.ImageProcessing;
using OBNELIN.Marker.Plugin;
using OBNELIN.Shared;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.JobElement.Plugin;
using OBNELIN.Marker.InternalPlugin.JobElements;
using OBNELIN.Marker.InternalPlugin.JobDefinitionConverters;
using OBNELIN.Marker.InternalPlugin.JobExecutors;
using OBNELIN.Marker.VectorGraphicElement;
using System;
using System.Collections.Generic;
using System.Reflection;
using Unity;
using System.IO;
using slf4net;
using System.Text;
using System.Diagnostics;
using System.Linq;
using System.Resources;

namespace OBNELIN.Marker.Builder
{
    /// <summary>
    /// Build plugins and register them in UnityContainer.
    /// </summary>
    internal class PluginBuilder : ISubBuilder
    {
        private readonly ILogger _logger;
        private readonly IConfigurationManager _configurationManager;
        private readonly ILicenseManager _licenseManager;
        /// <summary>
        /// Holds only assemblies from which at least one valid plugin type was filed; the HashSet
        /// drops repeats, and Build reads it just to log versions.
        /// </summary>
        private readonly HashSet<Assembly> _pluginAssemblies = new HashSet<Assembly>();
    
        /// <summary>
        /// Register them in UnityContainer.
        /// (ex. PluginName1 -> Type1, PluginName2 -> Type1, PluginName1 -> Type2, PluginName3 -> Type3 ...)
        /// </summary>
        private readonly IDictionary<Type, IDictionary<string, Type>> _pluginStringTypeMap;

        /// <summary>
        /// Register them in UnityContainer.
        /// (ex. Type1 -> [SystemMetadata, ToolMetadata, ...], Type2 -> [HardwareMetadata, ...], Type3 -> [ToolMetadata, ...])
        /// </summary>
        private readonly IDictionary<Type, IDictionary<Type, Metadata>> _pluginTypeMap;

        /// <summary>
        /// Register them in UnityContainer.
        /// (ex. Type1 -> Metadata1, Type2 -> MEtadata2, ...)
        /// </summary>
        private readonly IDictionary<Type, (Metadata, Type)> _pluginTypeReverseMap;
        /// <summary>
        /// Filled once by the constructor; its entries are the only keys of the two per-interface
        /// maps, and RegisterPlugins tests every plugin type against each entry in list order.
        /// </summary>
        private List<Type> _pluginInterfaceTypes;

        private readonly List<Tuple<string, bool, string>> _pluginDirectories;
        /// <summary>
        /// These files are looked up in MarkerPath even when IsSafeMode is true, so they are the
        /// only external assemblies loaded in that mode.
        /// </summary>
        private readonly List<string> _builtinPluginAssemblyFilenames = new List<string> { "OBNELIN.MarkerPlugin.dll", "OBNELIN.CalibrationPlugin.dll" };

        private readonly string _markerPath;
        /// <summary>
        /// Target framework text of this assembly, quoted in the error logged when a plugin
        /// assembly has no readable framework and no provider type.
        /// </summary>
        private readonly string _dotnetFrameWork;
        
        public string MarkerPath => _markerPath;

        /// <summary>
        /// Read only inside LoadAssembliesFromDirectories, so it has to be set before Build is
        /// called; when true the directory scan is skipped entirely.
        /// </summary>
        public bool IsSafeMode { get; set; }

        /// <summary>
        /// Build PluginBuilder
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="configurationManager"></param>
        public PluginBuilder(ILogger logger, IConfigurationManager configurationManager, ILicenseManager licenseManager)
        {
            _logger = logger;
            _configurationManager = configurationManager;
            _licenseManager = licenseManager;

            // Create permitted list of plugin interface types
            BuildAllowedPluginInterfaceType();

            // Register instances later in the Build function
            _pluginTypeMap = new Dictionary<Type, IDictionary<Type, Metadata>>();
            _pluginStringTypeMap = new Dictionary<Type, IDictionary<string, Type>>();
            _pluginTypeReverseMap = new Dictionary<Type, (Metadata, Type)>();
            _pluginDirectories = new List<Tuple<string, bool, string>>(); // folder, subfolders, search pattern
            _markerPath = AppContext.BaseDirectory;
            
            // The value may be null or empty if the attribute cannot be read; it is only used in
            // log and assert text.
            _dotnetFrameWork = GetDotnetFrameWork(Assembly.GetExecutingAssembly());
        }

        /// <summary>
        /// Build all needed plugins.
        /// </summary>
        /// <param name="unityContainer">Unity IoC container.</param>
        public void Build(IUnityContainer unityContainer)
        {
            // The per-interface dictionaries must exist before any registration, because
            // RegisterInternalPlugin and RegisterPlugins index them directly and would throw
            // KeyNotFoundException otherwise; calling Build a second time throws here, since the
            // keys are already present.
            foreach (var pluginInterfaceType in _pluginInterfaceTypes)
            {
                _pluginTypeMap.Add(pluginInterfaceType, new Dictionary<Type, Metadata>());
                _pluginStringTypeMap.Add(pluginInterfaceType, new Dictionary<string, Type>());
            }

            // Register Plugins in this Assembly
            RegisterInternalPlugin(typeof(BaseLoopFlow), typeof(RootJobElement));
            RegisterInternalPlugin(typeof(BaseLoopFlow), typeof(GenericFlowJobElement));
            RegisterInternalPlugin(typeof(BaseLoopFlow), typeof(JobMasterFlowJobElement));
            RegisterInternalPlugin(typeof(BaseLoopFlow), typeof(MarkableGroup));

            RegisterInternalPlugin(typeof(BaseMarkableVectorGraphic), typeof(GenericVectorGraphicJobElement));
            RegisterInternalPlugin(typeof(BaseMarkableVectorGraphic), typeof(HomePositionJobElement));

            RegisterInternalPlugin(typeof(BaseMarkOnTheFlyJobElement), typeof(MarkOnTheFlyHeadJobElement));
            RegisterInternalPlugin(typeof(BaseMarkOnTheFlyJobElement), typeof(MarkOnTheFlyTailJobElement));

            RegisterInternalPlugin(typeof(BaseAutomationJobElement), typeof(InProgressAutomation));
            RegisterInternalPlugin(typeof(BaseAutomationJobElement), typeof(JobSettingsAutomation));
            RegisterInternalPlugin(typeof(BaseAutomationJobElement), typeof(SetCorrectionFileIndexAutomation));

            // These base types come from the allowed list, so their dictionaries exist; each call
            // adds the type under exactly the base type named, whether or not it also inherits
            // others.
            RegisterInternalPlugin(typeof(BaseJobDefinitionConverter), typeof(JsonJobDefinitionConverter));
            RegisterInternalPlugin(typeof(BaseJobDefinitionConverter), typeof(JsonJobDefinitionV2Converter));
            
            RegisterInternalPlugin(typeof(BaseJobExecutor), typeof(OnHostJobExecutor));
            RegisterInternalPlugin(typeof(BaseJobExecutor), typeof(QuickJobExecutor));
            RegisterInternalPlugin(typeof(BaseJobExecutor), typeof(OnCardJobExecutor));
            RegisterInternalPlugin(typeof(BaseJobExecutor), typeof(DryJobExecutor));
            RegisterInternalPlugin(typeof(BaseJobExecutor), typeof(SimpleJobExecutor));

            // Runs after the internal registrations, so an external type whose key matches an
            // internal one is skipped by the duplicate checks in RegisterPlugins.
            LoadAssembliesFromDirectories();

            foreach (var key in _pluginTypeMap.Keys)
            {
                var dictionary = _pluginTypeMap[key];
                foreach (var pair in dictionary)
                {
                    // A type filed under several base types keeps only the first base type met
                    // while enumerating the map, and that one becomes the SourceType that
                    // PluginFactory later stamps.
                    if (_pluginTypeReverseMap.ContainsKey(pair.Key)) { continue; }

                    _pluginTypeReverseMap.Add(pair.Key, (pair.Value, key));
                }
            }

            // internal non dynamically loaded plugins
            RegisterInternalPlugin(typeof(BaseMarkableVectorGraphic), typeof(HomePositionJobElement));

            // The maps are registered as instances, so later additions to these same dictionaries
            // are seen by whoever resolves them.
            unityContainer.RegisterInstance(_pluginTypeMap);
            unityContainer.RegisterInstance(_pluginStringTypeMap);
            unityContainer.RegisterInstance(_pluginTypeReverseMap);

            var currentAssemblyFile = new FileInfo(Assembly.GetExecutingAssembly().Location);
            var pluginBasePath = currentAssemblyFile.Directory?.FullName ?? string.Empty;

            _logger.Info("Plugin versions:");
            var log = unityContainer.Resolve<ILogger>("RAYGUDECustomer");
            foreach (var asm in _pluginAssemblies)
            {
                var asmName = asm.GetName();
                // Stripping the folder of the executing assembly leaves a relative path for files
                // below it; an assembly stored elsewhere keeps its full path.
                var location = asm.Location.Replace(pluginBasePath, string.Empty);
                _logger.Info($"\t{asmName.Name}:\t{asmName.Version}\t{location}");
            }
        }

        /// <summary>
        /// Files a type compiled into this program under one base type. The string map always gets
        /// the key, but the type map, and so the reverse map, gets it only when the type carries
        /// PluginMetadataAttribute. Display text comes from the assembly's plugin resources when
        /// present and not blank; otherwise the attribute's text is used.
        /// </summary>
        private void RegisterInternalPlugin(Type pluginInterfaceType, Type type)
        {
            // Returns early when the type is already in the type map for this base type; a type
            // without the attribute is never put there, so this check cannot stop it.
            if (_pluginTypeMap[pluginInterfaceType].ContainsKey(type)) { return; }

            // Key format is "Namespace.Type, AssemblyName", for example "A.B.Foo, A.B";
            // RegisterPlugins builds the same format, which lets its ContainsKey test detect a
            // clash.
            var key = type.FullName + ", " + type.Assembly.GetName().Name;
            var metadata = type.GetCustomAttribute<PluginMetadataAttribute>();

            var assemblyName = type.Assembly.GetName().Name;
            // For an assembly named X the base name is "X.Properties.X.PluginResources".
            var resourceManager = new ResourceManager($"{assemblyName}.Properties.{assemblyName}.PluginResources", type.Assembly);
            bool hasResources = false;
            try
            {
                // ResourceManager.GetString throws MissingManifestResourceException when no
                // resource set with that base name exists, but returns null for an unknown key in
                // an existing one, so this probe only tests whether the resource set is there.
                resourceManager.GetString("dummyKey");
                hasResources = true;
            }
            catch (Exception)
            {
                // no resource available
            }

            if (metadata != null)
            {
                var newMetadata = metadata.PluginTypeMetadata;
                // Type and SourceType are written onto the metadata object that the attribute's
                // PluginTypeMetadata property returns.
                newMetadata.Type = key;
                newMetadata.SourceType = pluginInterfaceType.FullName;

                var shortLabel = string.Empty;
                var description = string.Empty;
                if (hasResources)
                {
                    shortLabel = resourceManager.GetString(type.FullName + "_ShortLabel");
                    description = resourceManager.GetString(type.FullName + "_Description");
                }

                // Blank or missing resource strings fall back to the attribute's text, so a
                // resource entry overrides the attribute only when it has content.
                if (string.IsNullOrWhiteSpace(shortLabel)) { shortLabel = metadata.PluginTypeMetadata.ShortLabel; }
                if (string.IsNullOrWhiteSpace(description)) { description = metadata.PluginTypeMetadata.Description; }

                newMetadata.ShortLabel = shortLabel;
                newMetadata.Description = description;

                _pluginTypeMap[pluginInterfaceType].Add(type, newMetadata);
            }

            // Runs even without metadata, so such a type can be looked up by its key string but
            // has no entry in the reverse map.
            _pluginStringTypeMap[pluginInterfaceType].Add(key, type);
        }

        /// <summary>
        /// Create pluginInterface Type List.
        /// Only this list can be converted to PluginMetadata.
        /// </summary>
        private void BuildAllowedPluginInterfaceType()
        {
            var typeList = new List<Type>
            {
                // Scene 
                typeof(BaseJobExecutor),
                typeof(BaseLoopFlow),
                typeof(BaseMarkableVectorGraphic),
                typeof(BaseMarkableBitmapGraphic),
                typeof(BaseImageProcessingAutomation),
                typeof(BaseAutomationJobElement),
                typeof(BaseMarkOnTheFlyJobElement),

                // Device
                typeof(BaseScanController),
                typeof(BaseLaserController),
                typeof(BaseIOController),
                typeof(BaseSerialController),
                typeof(BaseScanHead),
                typeof(BasePositionDecoder),
                typeof(BaseCamera),
                typeof(BaseIlluminationController),

                // Json
                typeof(BaseJobDefinitionConverter),

                // ImageProcessing
                typeof(BaseImageProcessingElement),

                // DistanceSensor
                typeof(BaseDistanceSensor)
            };

            // Order in this list sets the order in which RegisterPlugins tries base types for each
            // plugin type.
            _pluginInterfaceTypes = typeList;
        }

        /// <summary>
        /// Scans the executable root and all known plugin directories (from configuration) for plugin assemblies 
        /// and tries to load them.
        /// And registers their Plugins in the corresponding Maps.
        /// </summary>
        private void LoadAssembliesFromDirectories()
        {
            _logger.Debug("Scanning for builtin plugins in \"" + _markerPath + "\"");

            // Snapshot of the assemblies already loaded; files whose full name appears here are
            // reused, not loaded again.
            var loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();
            var loadedAssemblyNames = new HashSet<string>(loadedAssemblies.Select(x => x.FullName).ToList());
            
            List<Assembly> possiblePluginAssemblies = new List<Assembly>();

            // The built-in assemblies are looked up directly in MarkerPath; a missing file is
            // skipped. Unlike the directory scan below, an exception from TryAddAssembly here is
            // not caught, so it leaves Build.
            foreach (var filename in _builtinPluginAssemblyFilenames)
            {
                var filePath = Path.Combine(_markerPath, filename);
                if (File.Exists(filePath))
                {
                    var assemblyName = AssemblyName.GetAssemblyName(filePath);
                    var fullName = assemblyName.FullName;
                    // An assembly already in the process is reused as it is, so it is added as a
                    // candidate without checking its name for "plugin".
                    if (loadedAssemblyNames.Contains(fullName))
                    {
                        var assembly = loadedAssemblies.FirstOrDefault(x => x.FullName == fullName);
                        if (assembly != null)
                            possiblePluginAssemblies.Add(assembly);

                        continue;
                    }

                    TryAddAssembly(filePath);
                }
            }

            if (!IsSafeMode)
            {
                // Cleared so that each scan starts from the list built just below.
                _pluginDirectories.Clear();

                var binDir = Path.Combine(_markerPath, "Plugins\\");

                // With the SDK feature, every DLL whose name matches "*Plugin*" in MarkerPath,
                // plus all DLLs anywhere under the Plugins and Bin folders, is loaded; without it
                // only the fixed file names below, all in the Plugins folder, are tried.
                if (_licenseManager.IsFeatureEnabled(LicenseFeature.SDK))
                {
                    _pluginDirectories.Add(Tuple.Create(_markerPath, false, "OBNELIN.SPICE3LogImporter.dll"));
                    _pluginDirectories.Add(Tuple.Create(_markerPath, false, "*Plugin*.dll"));
                    _pluginDirectories.Add(Tuple.Create(binDir, true, "*.dll"));
                    _pluginDirectories.Add(Tuple.Create(Path.Combine(_markerPath, "Bin\\"), true, "*.dll"));
                }
                else
                {
                    // The _pluginDirectories here is just for configure these files directly.
                    // We should recognize these file just as dynamically able plugin.
                    _pluginDirectories.Add(Tuple.Create(binDir, false, "OBNELIN.Marker.BatteryPlugin.dll"));
                    _pluginDirectories.Add(Tuple.Create(binDir, false, "OBNELIN.Marker.CamerasPlugin.dll"));
                    _pluginDirectories.Add(Tuple.Create(binDir, false, "OBNELIN.Marker.DistanceSensorPlugin.dll"));
                    _pluginDirectories.Add(Tuple.Create(binDir, false, "OBNELIN.Marker.DistanceSensorPlugin.Protos.dll"));
                    _pluginDirectories.Add(Tuple.Create(binDir, false, "OBNELIN.Marker.ImageProcessingPlugin.dll"));
                    _pluginDirectories.Add(Tuple.Create(binDir, false, "OBNELIN.Marker.SolarWaferPlugin.dll"));
                    _pluginDirectories.Add(Tuple.Create(binDir, false, "OBNELIN.SPICE3LogImporter.dll"));
                    _logger.Warn("SDK license is not found. Custom plugins are not loaded.");
                }

                // Logs each entry as its folder, relative to MarkerPath, followed by the search
                // pattern.
                _logger.Debug("Scanning for extra plugins in \"" + string.Join(", ", _pluginDirectories.Select(x => x.Item1.Replace(_markerPath, "") + x.Item3)) + "\"");

                foreach (var (path, subfolders, searchPattern) in _pluginDirectories)
                {
                    if (!Directory.Exists(path))
                    {
                        // A missing folder whose path contains "Bin" is skipped without a warning.
                        if (!string.IsNullOrWhiteSpace(path) && !path.Contains("Bin"))
                            _logger.Warn("Plugin directory '" + path + "' does not exist.");

                        continue;
                    }

                    // The Boolean in each tuple chooses whether subfolders are searched as well.
                    var searchOption = subfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                    var filePaths = Directory.GetFiles(path, searchPattern, searchOption).ToList();
                    foreach (var filePath in filePaths)
                    {
                        // A file that fails to load is skipped, so one faulty or non-.NET DLL does
                        // not stop the scan of the remaining files.
                        try
                        {
                            TryAddAssembly(filePath);
                        }
                        catch (Exception)
                        {
                            // Don't care
                        }
                    }
                }
            }

            // Records the file's assembly name, loads the file unless an assembly with that name
            // is already present, and adds it as a candidate for plugin search only when its file
            // name passes the check below. Files that fail the check are still loaded, so they can
            // serve as dependencies of plugins.
            void TryAddAssembly(string filePath)
            {
                var assemblyName = AssemblyName.GetAssemblyName(filePath);
                var fullName = assemblyName.FullName;
                // Lower-casing makes the name test below case-insensitive.
                var shortName = Path.GetFileNameWithoutExtension(filePath).ToLower();

                // For example "OBNELIN.Foo.dll" or "MyPluginX.dll" qualify. Any other library
                // found is still loaded, so dependencies are available, but it is not searched for
                // plugins.
                var isLikelyPlugin = shortName.Contains("plugin") || shortName.StartsWith("obnelin.");

                // HashSet.Add returns false when the name is already known. If it was in the
                // starting snapshot, that loaded assembly is reused; if an earlier call in this
                // scan added it, the lookup finds nothing and the file is loaded again, with the
                // All check below keeping the candidate list free of a repeat.
                if (!loadedAssemblyNames.Add(fullName))
                {
                    var assembly = loadedAssemblies.FirstOrDefault(x => x.FullName == fullName);
                    if (assembly != null)
                    {
                        if (isLikelyPlugin)
                            possiblePluginAssemblies.Add(assembly);

                        return;
                    }
                }

                // Assembly.LoadFrom throws for a file that is not a loadable .NET assembly; the
                // directory loop catches that.
                var asm = Assembly.LoadFrom(filePath);
                loadedAssemblyNames.Add(fullName);

                if (isLikelyPlugin && possiblePluginAssemblies.All(a => a.FullName != asm.FullName))
                  possiblePluginAssemblies.Add(asm);
            }

            // Candidates are examined in the order they were added: the built-in files first, then
            // the directory hits.
            RegisterPlugins(possiblePluginAssemblies);
        }

        /// <summary>
        /// Looks in each candidate assembly for a type named
        /// "&lt;AssemblyName&gt;.PluginsProvider", creates it, and files every type it lists under
        /// each allowed base type that the type inherits. Any exception while handling one assembly
        /// is logged and the loop moves on to the next one; entries already added for that assembly
        /// stay in the maps.
        /// </summary>
        private void RegisterPlugins(IList<Assembly> localAssemblies)
        {
            // Used only to shorten assembly paths in log messages.
            var currentAssemblyFile = new FileInfo(Assembly.GetExecutingAssembly().Location);
            var pluginBasePath = currentAssemblyFile.Directory?.FullName ?? string.Empty;

            foreach (var assembly in localAssemblies)
            {
                if (assembly == null)
                {
                    continue;
                }

                try
                {
                    var assemblyName = assembly.GetName().Name;
                    var location = assembly.Location.Replace(pluginBasePath, string.Empty);

                    // Forbidden assembly.
                    if (assemblyName.EndsWith("resources") 
                        || assemblyName.Equals("OBNELIN.Marker.GUI.Plugin")
                        || assemblyName.Equals("OBNELIN.Marker.InternalPlugin") 
                        || assemblyName.Equals("OBNELIN.Marker.Plugin")) 
                    { 
                        // Satellite assemblies, whose names end in "resources", and the three
                        // named assemblies are never searched for plugins.
                        continue; 
                    }

                    var resourceManager = new ResourceManager($"{assemblyName}.Properties.{assemblyName}.PluginResources", assembly);
                    bool hasResources = false;
                    try
                    {
                        // Same resource probe as in RegisterInternalPlugin: a throw means the
                        // assembly has no plugin resources, so every label and description will
                        // come from the attributes.
                        resourceManager.GetString("dummyKey");
                        hasResources = true;
                    }
                    catch (Exception)
                    {
                        _logger.Trace($"Plugin: no plugin resource is available in assembly {assemblyName}");
                    }

                    // A null or empty result means the framework attribute could not be read;
                    // below, that changes which error is logged.
                    var assemblyFrameworkVersion = GetDotnetFrameWork(assembly);
                    var assemblyFullName = assembly.FullName;

                    // For assembly X the two types looked up are "X.PluginsProvider" and
                    // "X.CustomUIsProvider", each qualified with the assembly's full name.
                    var pluginsProviderTypeName = $"{assemblyName}.PluginsProvider";
                    var pluginsProviderTypeFullName = $"{pluginsProviderTypeName}, {assemblyFullName}";

                    var uiProviderTypeName = $"{assemblyName}.CustomUIsProvider";
                    var uiProviderTypeFullName = $"{uiProviderTypeName}, {assemblyFullName}";

                    _logger.Trace($"Plugin: try load type {pluginsProviderTypeFullName} from assembly {location}");
                    var pluginsProviderType = GetTypeByName(pluginsProviderTypeFullName);
                    var uiProviderType = GetTypeByName(uiProviderTypeFullName);
                    
                    IEnumerable<Type> allPluginTypes = new List<Type>();
                    // An assembly that has only a CustomUIsProvider supplies no plugin types here
                    // and logs no error.
                    if (pluginsProviderType is not null)
                    {
                        // The provider is created through its parameterless constructor; its
                        // PluginTypes sequence is the only source of plugin types for this
                        // assembly.
                        var pluginsProvider = Activator.CreateInstance(pluginsProviderType) as IPluginsProvider;
                        allPluginTypes = allPluginTypes.Concat(pluginsProvider.PluginTypes);
                        _logger.Trace($"Plugin: loaded assembly {location}");
                    }
                    else if (uiProviderType is null)
                    {   
                        // An error is logged only when both provider types are missing; with no
                        // framework text the message names the framework this program needs, and
                        // debug builds also stop at the assert.
                        if (string.IsNullOrEmpty(assemblyFrameworkVersion))
                        {
                            _logger.Error($"Plugin: can't load assembly type: {pluginsProviderTypeFullName}. Plugin should be build with {_dotnetFrameWork}!");
                            Debug.Assert(false, $"Can't load {location}!\nWrong .net framework? {_dotnetFrameWork} is needed!");
                        }
                        else
                        {
                            _logger.Error($"Plugin: can't load assembly type: {pluginsProviderTypeFullName}.");
                        }
                    }

                    // Groups accepted type names by namespace, only for the trace message after
                    // the loop.
                    var pluginTypeToAssemblyTypeNames = new Dictionary<string, List<string>>();

                    foreach (var pluginType in allPluginTypes)
                    {
                        var metadata = pluginType.GetCustomAttribute<PluginMetadataAttribute>();
                        // A listed type is accepted only if it is a class derived from BasePlugin
                        // whose attribute has a non-blank ShortLabel; other types are logged and
                        // skipped.
                        if (!(pluginType.IsClass && typeof(BasePlugin).IsAssignableFrom(pluginType)) 
                            || string.IsNullOrWhiteSpace(metadata?.PluginTypeMetadata.ShortLabel))
                        {
                            Debug.Assert(false, $"Can't load plugin type {pluginType} !{assembly.Location}");
                            _logger.Warn($"Can't load plugin type {pluginType} !{assembly.Location}");
                            continue;
                        }

                        var pluginTypeToAssemblyTypeName = pluginTypeToAssemblyTypeNames.TryGetValue(pluginType.Namespace, out var pluginTypeToAssemblyTypeNameValues)
                            ? pluginTypeToAssemblyTypeNameValues
                            : new List<string>();

                        pluginTypeToAssemblyTypeName.Add(pluginType.Name);
                        pluginTypeToAssemblyTypeNames[pluginType.Namespace] = pluginTypeToAssemblyTypeName;

                        // The assembly is recorded for the version log only once it has supplied a
                        // type that passed the check above.
                        _pluginAssemblies.Add(assembly);

                        var key = $"{pluginType.FullName}, {pluginType.Assembly.GetName().Name}";

                        foreach (var pluginInterfaceType in _pluginInterfaceTypes)
                        {
                            // Only the first item of the InheritsFrom result is used, as the test
                            // of whether pluginType inherits from the base type.
                            var isPluginType = pluginType.InheritsFrom(pluginInterfaceType).Item1;      // is inherited

                            // Special case : Make sure not to include IAutomation plugins that are treated as ImageProcessing plugins.
                            if (isPluginType && pluginInterfaceType == typeof(BaseAutomationJobElement)
                                && pluginType.InheritsFrom(typeof(BaseImageProcessingAutomation)).Item1)
                            {
                                continue;
                            }

                            // Skips the base type when pluginType does not inherit from it, when
                            // the same key string is already filed there (for example by an
                            // internal registration), or when the type object itself is already
                            // present.
                            if (!(isPluginType && !_pluginStringTypeMap[pluginInterfaceType].ContainsKey(key))
                                || _pluginTypeMap[pluginInterfaceType].ContainsKey(pluginType))
                            {
                                continue;
                            }

                            var shortLabel = string.Empty;
                            var description = string.Empty;
                            if (hasResources)
                            {
                                shortLabel = resourceManager.GetString(pluginType.FullName + "_ShortLabel");
                                description = resourceManager.GetString(pluginType.FullName + "_Description");
                            }

                            // As in RegisterInternalPlugin, resource text wins only when not
                            // blank; otherwise the attribute's text is kept.
                            if (string.IsNullOrWhiteSpace(shortLabel)) { shortLabel = metadata.PluginTypeMetadata.ShortLabel; }
                            if (string.IsNullOrWhiteSpace(description)) { description = metadata.PluginTypeMetadata.Description; }

                            // A new Metadata object is built for each base type, so one type filed
                            // under two base types gets two objects that differ in SourceType.
                            var pluginMetadata = new Metadata
                            {
                                ShortLabel = shortLabel,
                                Description = description,
                                Type = key,
                                SourceType = pluginInterfaceType.FullName,
                                MasterIconFolder = _configurationManager.SystemDirectory,
                                Icon = metadata.PluginTypeMetadata.Icon
                            };

                            // Both maps are written together, so for external plugins every key in
                            // the type map also has its key string in the string map.
                            _pluginTypeMap[pluginInterfaceType].Add(pluginType, pluginMetadata);
                            _pluginStringTypeMap[pluginInterfaceType].Add(key, pluginType);
                        }
                    }

                    foreach (var entry in pluginTypeToAssemblyTypeNames)
                        _logger.Trace($"Found types {string.Join(", ", entry.Value)} in assembly {assembly.GetName().Name}, namespace {entry.Key}.");
                    
                }
                catch (Exception exception)
                {
                    // The full exception, stack trace included, goes to a warning; the assembly's
                    // remaining types are not processed.
                    _logger.Warn($"Plugin: Error loading {assembly.FullName}, Exception: {exception}");
                }
            }
        }

        /// <summary>
        /// Returns the value of the first named argument of the assembly's
        /// TargetFrameworkAttribute. It returns an empty string when that value is null, and null
        /// when the assembly is null, has no such attribute, or reading it throws (for example when
        /// the attribute has no named arguments, so index 0 is out of range).
        /// </summary>
        private string GetDotnetFrameWork(Assembly assembly)
        {
            try
            {
                var targetFrameworkAttribute = assembly?.CustomAttributes.FirstOrDefault(a => a.AttributeType == typeof(System.Runtime.Versioning.TargetFrameworkAttribute));
                if (targetFrameworkAttribute != null)
                {
                    return targetFrameworkAttribute?.NamedArguments?[0].TypedValue.Value?.ToString() ?? string.Empty;
                }
            }
            catch 
            {
            }
            return null;
        }

        /// <summary>
        /// Resolves an assembly-qualified type name and returns null when it cannot be found.
        /// </summary>
        internal static Type GetTypeByName(string pluginsProviderTypeFullName)
        {
            // The plain lookup may miss an assembly that was loaded from a file path by LoadFrom.
            var pluginsProviderType = Type.GetType(pluginsProviderTypeFullName);
            if (pluginsProviderType == null)
            {
                // The fallback resolves the assembly part by matching its full display name
                // against the assemblies already loaded in the current AppDomain; a null type
                // resolver keeps the default lookup of the type within it, and false suppresses
                // exceptions, so an unknown name yields null.
                pluginsProviderType = Type.GetType(
                    pluginsProviderTypeFullName,
                    (name) => AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(z => z.FullName == name.FullName),
                    null,
                    false);
            }

            return pluginsProviderType;
        }
    }
}
