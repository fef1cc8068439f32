/*
 * Registers the main part of the GUI with Prism and Unity and then fills its screen regions. Prism
 * calls RegisterTypes first, which sets up services, shared view models, factory delegates and the
 * named dialogs. OnInitialized then places the menu, tool bar, main and marking views into their
 * regions. Each dialog needs two registrations, one for its view and one for its view model, and
 * RegisterDialog keeps the two names in step.
 */
using System;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Regions;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.GUI.Main.ViewModels;
using OBNELIN.Marker.GUI.Main.Views;
using OBNELIN.Marker.GUI.Plugin.Views;
using slf4net;
using Unity;

namespace OBNELIN.Marker.GUI.Main
{
    /// <summary>
    /// The GUI's main module, loaded after the plug-in and 2D renderer modules: the main view, menu,
    /// tool bar and marking panes, and the dialogs of this part.
    /// </summary>
    public class MainModule : IModule
    {
        /// <summary>
        /// The Unity container itself is kept because factory registrations such as RegisterFactory
        /// are made on it directly rather than through the Prism registry.
        /// </summary>
        private readonly IUnityContainer _container;
        private readonly IRegionManager _regionManager;
        private readonly ILogger _logger;

        public MainModule(IUnityContainer container, IRegionManager regionManager, ILogger logger)
        {
            _container = container;
            _regionManager = regionManager;
            _logger = logger;
        }

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            containerRegistry.Register<IConfigurationImportExportService, ConfigurationImportExportService>();

            // One main view model: the wrapper initializes the instance the main view shows.
            containerRegistry.RegisterSingleton<MainViewModel>();
            // These are singletons, so every consumer that resolves one of these view models gets
            // the same instance and sees the same state.
            containerRegistry.RegisterSingleton<ToolbarViewModel>();
            containerRegistry.RegisterSingleton<MarkingViewModel>();
            containerRegistry.RegisterSingleton<PreferencesViewModel>();

            // Consumers take a Func and resolve the view model only when they call it, not when
            // they are constructed; the lambda resolves from the captured _container.
            _container.RegisterFactory<Func<PermissionViewModel>>(_ => new Func<PermissionViewModel>(() => _container.Resolve<PermissionViewModel>()));
            _container.RegisterFactory<Func<RoleOperationsViewModel>>(_ => new Func<RoleOperationsViewModel>(() => _container.Resolve<RoleOperationsViewModel>()));

            // Dialogs: the view under its name, the view model under the name + "ViewModel".
            containerRegistry.Register(typeof(object), typeof(BaseDialogAwareViewModel), "GeneralDialogViewModel");
            RegisterDialog<PermissionManagerView, PermissionManagerViewModel>(containerRegistry, "PermissionManager");
            RegisterDialog<ExportSettingsView, ExportSettingsViewModel>(containerRegistry, "ExportSettings");
            RegisterDialog<ImportSettingsView, ImportSettingsViewModel>(containerRegistry, "ImportSettings");
            RegisterDialog<WorkspaceConfigurationView, WorkspaceConfigurationViewModel>(containerRegistry, "WorkspaceConfiguration");
            RegisterDialog<MarkingShortcutsView, MarkingShortcutsViewModel>(containerRegistry, "MarkingShortcuts");
            RegisterDialog<MissingScanControllerAssignmentView, MissingScanControllerAssignmentViewModel>(containerRegistry, "MissingScanControllerAssignment");
            RegisterDialog<JobsValidationView, JobsValidationViewModel>(containerRegistry, "JobsValidation");
            RegisterDialog<LoginView, LoginViewModel>(containerRegistry, "Login");
            // The device configuration: the plug-in module's view, a new one each time, on its own view model.
            _container.RegisterFactory<object>("ConfigureDevices", container => new ConfigureDevicesView { DataContext = container.Resolve<ConfigureDevicesViewModel>() });
            // The generic view model registered under this name only completes the naming pair;
            // the view's real DataContext comes from the factory above.
            containerRegistry.Register(typeof(object), typeof(BaseDialogAwareViewModel), "ConfigureDevicesViewModel");
        }

        public void OnInitialized(IContainerProvider containerProvider)
        {
            _logger.Debug($"Initializing module {GetType()}");

            // Prism builds each view when its named region appears, and each region receives
            // exactly one view here.
            _regionManager.RegisterViewWithRegion("MenuRegion", typeof(MenubarView));
            _regionManager.RegisterViewWithRegion("ToolbarRegion", typeof(ToolbarView));
            _regionManager.RegisterViewWithRegion("MainRegion", typeof(MainView));
            _regionManager.RegisterViewWithRegion("MarkingRegion", typeof(MarkingView));
        }

        /// <summary>
        /// Pairs a view and its view model by name; for example, "Login" resolves LoginView and
        /// "LoginViewModel" resolves LoginViewModel. Both are registered as object, so they can
        /// only be looked up by these names.
        /// </summary>
        private static void RegisterDialog<TView, TViewModel>(IContainerRegistry containerRegistry, string name)
        {
            containerRegistry.Register(typeof(object), typeof(TView), name);
            containerRegistry.Register(typeof(object), typeof(TViewModel), name + "ViewModel");
        }
    }
}
