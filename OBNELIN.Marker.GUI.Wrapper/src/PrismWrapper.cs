/*
 * Builds and starts the WPF application on Prism with Unity around a MarkerAPI instance.
 * Initialize creates MarkerAPI if none was injected, moves legacy GUI settings into the shared
 * configurations at user and system level, and then hands control to Prism's startup sequence,
 * which calls the overrides below. RegisterTypes registers MarkerAPI services and starts loading
 * permissions on a background task, while ConfigureModuleCatalog adds three modules in dependency
 * order. OnInitialized initializes the main view model, loads custom UI plugins when licensed,
 * waits for the permission task and publishes its result. The task and _isValidPermission link
 * RegisterTypes to OnInitialized, so RegisterTypes must run first.
 */
using MahApps.Metro.Controls.Dialogs;

using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Unity;

using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Permission;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.GUI.Common.Views;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Main;
using OBNELIN.Marker.GUI.Main.Views;
using OBNELIN.Marker.GUI.Plugin;
using OBNELIN.Marker.GUI.Plugin.Services;
using OBNELIN.Marker.GUI.Plugin.Views;
using OBNELIN.Marker.GUI.Renderer2D;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Permission;
using OBNELIN.Shared;
using OBNELIN.Shared.GUI;

using slf4net;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace OBNELIN.Marker.GUI.Wrapper
{
	/// <summary>
	/// The Application main class.
	/// </summary>
	/// <seealso cref="PrismBootstrapper" />
	public class PrismWrapper : ObrotorPrismApplicationBase
	{
		/// <summary>
		/// Comes either from the constructor or from Initialize; it is registered as a container
		/// instance and disposed in OnExit.
		/// </summary>
		private MarkerAPI _markerAPI;
		/// <summary>
		/// Written by the background permission task and read in OnInitialized only after
		/// _loadPermissionTask.Wait(), which orders the write before the read.
		/// </summary>
		private bool _isValidPermission;
		/// <summary>
		/// Started in RegisterTypes and awaited in OnInitialized, so RegisterTypes must have run
		/// before OnInitialized.
		/// </summary>
		private Task _loadPermissionTask;
		/// <summary>
		/// Target framework name of this assembly, quoted in plugin load error messages.
		/// </summary>
		private string _dotnetFrameWork = string.Empty;

		public PrismWrapper()
		{
		}

		/// <summary>
		/// With a supplied MarkerAPI, Initialize skips construction, so SystemDirectory,
		/// UserDirectory and IsSafeMode are not passed to it.
		/// </summary>
		public PrismWrapper(MarkerAPI markerAPI)
		{
			_markerAPI = markerAPI;
		}

		protected override void Initialize()
		{
			// SystemDirectory and UserDirectory are the values set by OnStartup.
			if (_markerAPI == null)
				_markerAPI = new MarkerAPI(SystemDirectory, UserDirectory, IsSafeMode);
			_dotnetFrameWork = GetDotnetFrameWork(Assembly.GetExecutingAssembly());

			#region Merging

			#region Merging User Configs
			// A null result is treated as a first run, so a fresh configuration with IsFirstRun
			// true is used.
			GuiConfiguration configUser = _markerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui", ConfigurationLevel.User, null, true);
			if (configUser == null)
				configUser = new GuiConfiguration() { IsFirstRun = true };
			else
				configUser.IsFirstRun = false;
			// The user-level language is read here only for the log line.
			string lang = _markerAPI.ConfigurationManager.LoadApplicationConfiguration(ConfigurationLevel.User).Language;
			_markerAPI.Logger.Info($"MarkerAPI is loaded in OBROTOR GUI with culture {lang}.");
			SharedConfiguration userSharedConfig = _markerAPI.ConfigurationManager.LoadConfiguration<SharedConfiguration>("Shared", ConfigurationLevel.User, null, true) ?? new SharedConfiguration();
			// (Re)save with inerted GuiConfiguration to prevent loss of settings, when one of the user sessions is killed by updater in MarkerAPI
			MigrateGuiConfigurations(configUser, userSharedConfig);
			// Saving both right after migration stores the moved settings in Shared and the
			// emptied fields in Gui, so the next start finds nothing left to move.
			_markerAPI.ConfigurationManager.SaveConfiguration(configUser, "Gui", ConfigurationLevel.User);
			_markerAPI.ConfigurationManager.SaveConfiguration(userSharedConfig, "Shared", ConfigurationLevel.User);
			#endregion

			#region Merging System User Configs
			// Repeats the user-level sequence for the system level.
			GuiConfiguration configSystem = _markerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui", ConfigurationLevel.System, null, true);
			if (configSystem == null)
				configSystem = new GuiConfiguration() { IsFirstRun = true };
			else
				configSystem.IsFirstRun = false;
			SharedConfiguration systemSharedConfig = _markerAPI.ConfigurationManager.LoadConfiguration<SharedConfiguration>("Shared", ConfigurationLevel.System, null, true) ?? new SharedConfiguration();
			// (Re)save with inerted GuiConfiguration to prevent loss of settings, when one of the user sessions is killed by updater in MarkerAPI
			MigrateGuiConfigurations(configSystem, systemSharedConfig);
			_markerAPI.ConfigurationManager.SaveConfiguration(configSystem, "Gui", ConfigurationLevel.System);
			_markerAPI.ConfigurationManager.SaveConfiguration(systemSharedConfig, "Shared", ConfigurationLevel.System);
			
			// Only the system-level value sets the global decimal places used by the converter.
			DecimalPlacesInStringFormatConverter.DecimalPlaces = configSystem.DecimalPlaces;
			#endregion

			#endregion Merging

			// Clears the container that ContainerLocator holds before base.Initialize creates and
			// sets a new one.
			ContainerLocator.ResetContainer();

			base.Initialize();
		}

		protected override void RegisterTypes(IContainerRegistry containerRegistry)
		{
			//Register MahApps Services
			containerRegistry.Register<IDialogCoordinator, DialogCoordinator>();

			//Inster instances
			containerRegistry.RegisterInstance(_markerAPI);
			containerRegistry.RegisterInstance(_markerAPI.Logger);
			containerRegistry.RegisterInstance(_markerAPI.TemplateManager);

			// Rewrites the stored system configuration, so the forced type persists beyond this
			// run and is seen by OnInitialized, which reloads the system configuration.
			if (ShouldForceLocalAuthenticationType)
			{
				ApplicationConfiguration appConfig = _markerAPI.ConfigurationManager.LoadApplicationConfiguration(ConfigurationLevel.System);
				appConfig.AuthenticationType = AuthenticationType.Obrotor;
				_markerAPI.ConfigurationManager.SaveApplicationConfiguration(appConfig, ConfigurationLevel.System);
			}

			// Resolved now and then registered as an instance, so every later resolve gets this
			// same object with the values set below.
			var timeService = Container.Resolve<OneTimeConfigurationService>();
			containerRegistry.RegisterInstance(timeService);

			timeService.Language = _markerAPI.ConfigurationManager.LoadApplicationConfiguration(ConfigurationLevel.User).Language;
			timeService.AuthenticationType = _markerAPI.ConfigurationManager.LoadApplicationConfiguration(ConfigurationLevel.System).AuthenticationType;
			// Reads the Gui configuration again, after Initialize saved it, to take the speed
			// unit.
			timeService.SpeedUnit = _markerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui", ConfigurationLevel.User, null, true).Units.Speed;


			// Same pattern: the instance used by the task below is the one later resolves receive.
			ObrotorPermissionManager permissionManager = Container.Resolve<ObrotorPermissionManager>();
			containerRegistry.RegisterInstance(permissionManager);

			_markerAPI.Logger.Debug("Initializing permission.");
			// Runs on TaskScheduler, TaskScheduler.Current at construction unless replaced, so
			// startup goes on with module configuration while permissions load; ShouldIgnoreDomain
			// is read when the task runs.
			_loadPermissionTask = Task.Factory.StartNew(() =>
			{
				_isValidPermission = permissionManager.LoadPermission(ShouldIgnoreDomain);
				permissionManager.SavePermission();
			}, CancellationToken.None, TaskCreationOptions.AttachedToParent, TaskScheduler);
		}

		/// <summary>
		/// Registers the GUI modules in the catalog and then initializes them.
		/// </summary>
		protected override void ConfigureModuleCatalog(Prism.Modularity.IModuleCatalog moduleCatalog)
		{
			base.ConfigureModuleCatalog(moduleCatalog);

			#region Construct modules
			Type customModuleType = typeof(PluginModule);
			Type renderer2dModuleType = typeof(Renderer2DModule);
			Type mainModuleType = typeof(MainModule);
			List<Prism.Modularity.ModuleInfo> allModules = new List<Prism.Modularity.ModuleInfo>(3);
			// Modules are named by type name and DependsOn refers to those names, so PluginModule
			// comes first, Renderer2DModule next and MainModule last.
			allModules.Add(new Prism.Modularity.ModuleInfo() { ModuleName = customModuleType.Name, ModuleType = customModuleType.AssemblyQualifiedName });
			allModules.Add(new Prism.Modularity.ModuleInfo() { ModuleName = renderer2dModuleType.Name, ModuleType = renderer2dModuleType.AssemblyQualifiedName, DependsOn = new System.Collections.ObjectModel.Collection<string>() { customModuleType.Name } });
			allModules.Add(new Prism.Modularity.ModuleInfo() { ModuleName = mainModuleType.Name, ModuleType = mainModuleType.AssemblyQualifiedName, DependsOn = new System.Collections.ObjectModel.Collection<string>() { renderer2dModuleType.Name, customModuleType.Name } });
			foreach (var module in allModules)
				moduleCatalog.AddModule(module);
			#endregion

			// Initializes the catalogued modules with their dependencies resolved.
			InitializeModules();
		}

		protected override void ConfigureViewModelLocator()
		{
			base.ConfigureViewModelLocator();

			//If viewType has a custom view model type, override the default type
			ViewModelLocationProvider.SetDefaultViewTypeToViewModelTypeResolver(viewType =>
			{
				// These views are mapped by hand because the naming rule below would look for
				// MenubarViewModel and StatusBarViewModel in the views' own namespace.
				if (viewType == typeof(MenubarView))
					return typeof(ToolbarViewModel);
				if (viewType == typeof(StatusBarView))
					return typeof(StatusBarViewModel);

				// Naming rule: a view type "A.B.FooView" in assembly X gives "A.B.FooViewModel,
				// X".
				var viewName = viewType.FullName;
				var viewAssemblyName = viewType.GetTypeInfo().Assembly.FullName;
				var viewModelName = $"{viewName}Model, {viewAssemblyName}";

				var viewModelType = Type.GetType(viewModelName);
				if (viewModelType == null)
				{
					// The second attempt matches assemblies already in the AppDomain by full name,
					// covering plugin assemblies that LoadCustomUI loaded through
					// Assembly.LoadFrom.
					viewModelType = Type.GetType(viewModelName, name => { return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(z => z.FullName == name.FullName); }, null, false);
				}
				if (viewModelType == null)
				{
					// Subclass hook, used only when both lookups by name fail.
					viewModelType = ResolveCustomViewModel(viewType);
				}
				return viewModelType;
			});
		}

		protected virtual Type ResolveCustomViewModel(Type viewType)
		{
			// Null means no view model type was found for the view.
			return null;
		}

		protected override void OnInitialized()
		{
			var vm = Container.Resolve<MainViewModel>();
			// Files is filled by the host before startup.
			vm.Initialize(Files);
			#region CustomUIs
			//Load custom UIs only if license enabled
			if (!IsSafeMode)
			{
				// Safe mode skips plugin scanning entirely; otherwise the CustomUst license
				// feature decides.
				if (_markerAPI.LicenseManager.IsFeatureEnabled(LicenseFeature.CustomUst))
					LoadCustomUI();
				else
					_markerAPI.Logger.Warn("GUI license is not found. Custom UI plugins are not loaded.");
			}
			#endregion CustomUIs

			#region Check main menu and tool bar custom ui extensions

			// Refreshed after LoadCustomUI so the tool bar reads the filled singleton
			// CustomUIService list.
			var toolbarViewModel = Container.Resolve<ToolbarViewModel>();
			toolbarViewModel.RefreshCustomUIs();

			#endregion

			base.OnInitialized();
			_markerAPI.Logger.Info("GUI is initialized.");
			#region Initialize Permission
			// The system configuration is read before waiting, so it includes any authentication
			// type forced in RegisterTypes.
			ApplicationConfiguration appConfig = _markerAPI.ConfigurationManager.LoadApplicationConfiguration(ConfigurationLevel.System);
			var eventAggregator = Container.Resolve<IEventAggregator>();
			_markerAPI.Logger.Debug("Waiting for permission initialization.");
			// Blocks until the background load ends; an exception from the task is rethrown here
			// inside an AggregateException.
			_loadPermissionTask.Wait();
			_markerAPI.Logger.Debug("Permission is initialized.");
			// Subscribers receive the result of LoadPermission.
			eventAggregator.GetEvent<InitializePermissionEvent>().Publish(_isValidPermission);
			if (appConfig.AuthenticationType == AuthenticationType.Obrotor)
				eventAggregator.GetEvent<LoginObrotorEvent>().Publish();
			#endregion
			// The settings import and the start-up settings take effect after a restart: the GUI
			// starts again and this one ends.
			eventAggregator.GetEvent<RestartObrotorEvent>().Subscribe(() =>
			{
				// Starts the entry assembly's executable again before shutting this instance down.
				Process.Start(Assembly.GetEntryAssembly().Location);
				Application.Current.Shutdown();
			}, ThreadOption.UIThread);
		}

		/// <summary>
		/// Disposes the device controller first, then MarkerAPI, then the container that owns the
		/// resolved services; the null checks allow a call before the container exists.
		/// </summary>
		public void OnExit()
		{
			Container?.Resolve<DeviceControllerService>()?.Dispose();
			_markerAPI?.Dispose();
			Container?.GetContainer().Dispose();
		}

		/// <summary>
		/// Moves GUI-level settings into the shared configuration and empties them on the GUI side,
		/// which marks them as migrated.
		/// </summary>
		private void MigrateGuiConfigurations(GuiConfiguration guiConfiguration, SharedConfiguration sharedConfiguration)
		{
			#region Merge GUI stuffs

			if (!string.IsNullOrWhiteSpace(guiConfiguration.LastUsedBitmapPath))
			{
				sharedConfiguration.LastUsedBitmapPath = guiConfiguration.LastUsedBitmapPath;
				guiConfiguration.LastUsedBitmapPath = string.Empty;
			}

			// int.MinValue marks tolerances as already moved; for example, NumOfPoints 5 copies
			// all tolerances across and then sets the marker.
			if (guiConfiguration.Tolerances.NumOfPoints != int.MinValue)
			{
				sharedConfiguration.Tolerances.CopyFrom(guiConfiguration.Tolerances);
				guiConfiguration.Tolerances.NumOfPoints = int.MinValue;
			}

			// The shared list is replaced only when the GUI list has entries; an empty GUI list
			// leaves the shared one unchanged.
			if (guiConfiguration.LastUsedStrokeFonts.Any())
				sharedConfiguration.LastUsedStrokeFonts.Clear();

			foreach (string lastSelectedStrokeFont in guiConfiguration.LastUsedStrokeFonts)
				sharedConfiguration.LastUsedStrokeFonts.Add(lastSelectedStrokeFont);
			guiConfiguration.LastUsedStrokeFonts.Clear();

			if (guiConfiguration.LastUsedTrueTypeFonts.Any())
				sharedConfiguration.LastUsedTrueTypeFonts.Clear();

			foreach (string lastSelectedTrueTypeFont in guiConfiguration.LastUsedTrueTypeFonts)
				sharedConfiguration.LastUsedTrueTypeFonts.Add(lastSelectedTrueTypeFont);
			guiConfiguration.LastUsedTrueTypeFonts.Clear();

			if (guiConfiguration.StandAloneConfigurations.Any())
				sharedConfiguration.StandAloneConfigurations.Clear();

			// Each setting is copied into a new instance; the shared dictionary was cleared first
			// and the source keys are unique, so Add meets no duplicate key.
			foreach (KeyValuePair<string, StandAloneCardSettings> cardSetting in guiConfiguration.StandAloneConfigurations)
				sharedConfiguration.StandAloneConfigurations.Add(cardSetting.Key, new StandAloneCardSettings().CopyFrom(cardSetting.Value));
			guiConfiguration.StandAloneConfigurations.Clear();

			#endregion
		}

		/// <summary>
		/// Scans the Plugins and CustomUIs folders for plugin assemblies and adds the custom UIs
		/// they provide to CustomUIService.
		/// </summary>
		private void LoadCustomUI()
		{
			AppDomain currentDomain = AppDomain.CurrentDomain;
			var loadedAssemblies = currentDomain.GetAssemblies();
			HashSet<string> loadedAssemblyNames = new HashSet<string>();
			// Seeded with the assemblies already loaded so that a plugin present in the AppDomain
			// is reused rather than loaded again.
			foreach (string name in loadedAssemblies.Select(x => x.FullName).ToList())
				loadedAssemblyNames.Add(name);
			List<Assembly> possibleCustomUIAssemblies = new List<Assembly>();
			var customUIService = Container.Resolve<CustomUIService>();

			// Check assemblies in 'plugins' and 'crutomuis' folders.
			var directoryList = new List<string>
			{
				Path.Combine(_markerAPI.ConfigurationManager.MarkerDirectory, @"Plugins\"),
				Path.Combine(_markerAPI.ConfigurationManager.MarkerDirectory, @"CustomUIs\")
			};
			// Paths are logged relative to MarkerDirectory.
			_markerAPI.Logger.Debug($"Scanning for custom UIs in \"{string.Join(", ", directoryList.Select(x => x.Replace(_markerAPI.ConfigurationManager.MarkerDirectory, "") ?? ""))}\"");
			foreach (var customUIDirectoryPath in directoryList)
			{
				if (!Directory.Exists(customUIDirectoryPath))
				{
					if(!string.IsNullOrWhiteSpace(customUIDirectoryPath))
						_markerAPI.Logger.Debug($"Custom UI directory '{customUIDirectoryPath}' does not exist.");
					continue;
				}

				// Matches, in all subfolders, every .dll whose name contains "Plugin".
				List<string> customUIAssemblyPaths = Directory.GetFiles(customUIDirectoryPath, @"*Plugin*.dll", SearchOption.AllDirectories).ToList();
				foreach (var customUIAssemblyPath in customUIAssemblyPaths)
				{
					try
					{
						var filePath = customUIAssemblyPath;
						// Reads the assembly identity without loading it; a file that is not a
						// .NET assembly throws and is skipped by the catch below.
						var fileName = AssemblyName.GetAssemblyName(filePath).FullName;

						// Add returns false for a known name; only an assembly loaded before the
						// scan is found in the snapshot, so a duplicate from this scan falls
						// through to LoadFrom.
						if (!loadedAssemblyNames.Add(fileName))
						{
							var loadedAssembly = loadedAssemblies.FirstOrDefault(x => x.FullName == fileName);
							if (loadedAssembly != null)
							{
								possibleCustomUIAssemblies.Add(loadedAssembly);
								continue;
							}
						}

						var asm = Assembly.LoadFrom(filePath);
						loadedAssemblyNames.Add(fileName);
						// Keeps the list free of duplicates when the same assembly sits in both
						// folders.
						if (possibleCustomUIAssemblies.All(a => a.FullName != asm.FullName))
							possibleCustomUIAssemblies.Add(asm);
					}
					catch (Exception)
					{
						continue;
					}
				}
			}

			IList<Assembly> localAssemblies = possibleCustomUIAssemblies;
			// Used only to shorten assembly paths in log messages.
			string appRoot = new FileInfo(Assembly.GetExecutingAssembly().Location).Directory?.FullName ?? string.Empty;
			List<string> loadedAssemblyPaths = new List<string>();

			foreach (Assembly assembly in localAssemblies)
			{
				if (assembly == null)
					continue;
				try
				{
					string assemblyName = assembly.GetName().Name;
					string relativeName = assembly.Location.Replace(appRoot, string.Empty);
					// Satellite resource assemblies carry no providers and are skipped.
					if (assemblyName.EndsWith("resources"))
						continue;

					string assemblyDotnetFramework = GetDotnetFrameWork(assembly);
					string assemblyFullName = assembly.FullName;

					// Provider types follow the assembly name: "Foo.Plugin" gives
					// "Foo.Plugin.PluginsProvider" and "Foo.Plugin.CustomUIsProvider", each
					// qualified by the assembly's full name.
					string currentCustomProvider = assemblyName + ".PluginsProvider";

					string currentProviderTypeFullName = currentCustomProvider + ", " + assemblyFullName;
					string customUIProviderTypeFullName = assemblyName + ".CustomUIsProvider" + ", " + assemblyFullName;

					_markerAPI.Logger.Trace($"Custom UI: try load type {customUIProviderTypeFullName} from assembly {relativeName}");

					Type customUIsProviderType = Type.GetType(customUIProviderTypeFullName) ??
								 Type.GetType(customUIProviderTypeFullName, name => { return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(z => z.FullName == name.FullName); }, null, false);

					Type currentCustomProviderType = Type.GetType(currentProviderTypeFullName) ??
								 Type.GetType(currentProviderTypeFullName, name => { return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(z => z.FullName == name.FullName); }, null, false);

					// The provider needs a public parameterless constructor; each entry's key is
					// its view type name without a trailing "View", so "LaserView" becomes
					// "Laser".
					if (customUIsProviderType != null)
					{
						ICustomUIsProvider provider = Activator.CreateInstance(customUIsProviderType) as ICustomUIsProvider;
						if (provider != null)
						{
							var uiPluginTypes = provider.CustomUITypes;
							customUIService.CustomUIs.AddRange(uiPluginTypes.Select(x => (Regex.Replace(x.Item2.Name, "View$", string.Empty) ?? "", x.Item1, x.Item2, x.Item3)));
							loadedAssemblyPaths.Add(relativeName);
						}
					}
					else if (currentCustomProviderType == null)
					{
						// A null or empty framework name adds the framework this GUI needs to the
						// message; Debug.Assert interrupts only debug builds.
						if (string.IsNullOrEmpty(assemblyDotnetFramework))
						{
							_markerAPI.Logger.Error($"Custom UI: can't load plugin assembly type: {customUIProviderTypeFullName}. Plugin should be build with {_dotnetFrameWork}!");
							Debug.Assert(false, $"Can't load {relativeName}!\nWrong .net framework? {_dotnetFrameWork} is needed!");
						}
						else
							_markerAPI.Logger.Error($"Custom UI: can't load plugin assembly type: {customUIProviderTypeFullName}.");
					}
				}
				catch (Exception e)
				{
					// A failure in one assembly is logged and the loop goes on with the next.
					_markerAPI.Logger.Error($"Custom UI: Error loading {assembly.FullName}, Exception: {e}");
				}
			}
			_markerAPI.Logger.Info($"Custom UI loaded assemblies: {string.Join(", ", loadedAssemblyPaths)}");
		}

		/// <summary>
		/// Returns the value of the first named argument of the assembly's
		/// TargetFrameworkAttribute, or an empty string when that value is null.
		/// </summary>
		private string GetDotnetFrameWork(Assembly assembly)
		{
			try
			{
				CustomAttributeData targetFrameworkAttribData = assembly.CustomAttributes.FirstOrDefault(a => a.AttributeType == typeof(TargetFrameworkAttribute));
				if (targetFrameworkAttribData != null)
					return targetFrameworkAttribData.NamedArguments?[0].TypedValue.Value?.ToString() ?? string.Empty;
			}
			catch
			{
			}
			// Null when the attribute is absent or reading it throws, for example when it has no
			// named arguments.
			return null;
		}
	}
}
