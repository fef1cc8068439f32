/*
 * Prism module that wires the plugin GUI into the Unity container and the shell regions.
 * RegisterTypes runs first. It pushes the configured speed and power units into application
 * resources, then registers factories, services, views, view models and named dialog pairs.
 * OnInitialized then attaches views to named regions. Several view models are resolved during
 * registration and registered as ready instances, so their dependencies must already be resolvable
 * at that point.
 */
using Microsoft.Win32;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Regions;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Interactivity.PopupWindows;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.GUI.Common.Views;
using OBNELIN.Marker.GUI.Plugin.Services;
using OBNELIN.Marker.GUI.Plugin.Views;
using OBNELIN.Shared.GUI;
using slf4net;
using System;
using System.Collections.Generic;
using System.Windows;
using Unity;



namespace OBNELIN.Marker.GUI.Plugin
{
    public class PluginModule : IModule
    {
        private readonly IUnityContainer _container;
        private readonly IRegionManager _regionManager;
        private readonly ILogger _logger;
        private readonly MarkerAPI _markerAPI;

        /// <summary>
        /// All four dependencies are injected by the container that loads the module.
        /// </summary>
        public PluginModule(IUnityContainer container, IRegionManager regionManager, ILogger logger, MarkerAPI markerAPI)
        {
            _container = container;
            _regionManager = regionManager;
            _logger = logger;
            _markerAPI = markerAPI;
        }

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // Runs before anything below is resolved, so the unit resources are already set when
            // view models are created here.
            UpdateConverter();


            // Each call of the returned Func resolves again from the container, so how long an
            // instance lives follows the registration of RampingValueViewModel.
            _container.RegisterFactory<Func<RampingValueViewModel>>(unityContainer => new Func<RampingValueViewModel>(() => _container.Resolve<RampingValueViewModel>()));
            //StatusBar
            containerRegistry.RegisterInstance(_container.Resolve<StatusBarViewModel>());
            // The status bar view model above is created right away and registered as a ready
            // instance. The view is a singleton, created on first resolution.
            containerRegistry.RegisterSingleton<StatusBarView>();

            // The map is taken once here and registered as an instance, so every consumer gets the
            // same dictionary object.
            IDictionary<Type, IDictionary<Type, Metadata>> pluginMap = _markerAPI.PluginManager.GetPluginMap();
            containerRegistry.RegisterInstance(pluginMap);

            _container.RegisterFactory<Func<PenSetViewModel>>(unityContainer => new Func<PenSetViewModel>(() => _container.Resolve<PenSetViewModel>()));
            _container.RegisterFactory<Func<MarkerPenViewModel>>(unityContainer => new Func<MarkerPenViewModel>(() => _container.Resolve<MarkerPenViewModel>()));

            // The factory is resolved once and captured by the lambda, so every call of the
            // registered Func goes through this same factory instance.
            DeviceControllerViewModelFactory factory = _container.Resolve<DeviceControllerViewModelFactory>();
            _container.RegisterFactory<Func<BaseDeviceController, DeviceControllerViewModel>>(_ => new Func<BaseDeviceController, DeviceControllerViewModel>((device => factory.Create(device))));


            // Each service is a singleton, so one instance is shared by every view model that
            // depends on it.
            containerRegistry.RegisterSingleton<JobDefinitionService>();
            containerRegistry.RegisterSingleton<MementoService>();
            containerRegistry.RegisterSingleton<SystemPenSetService>();
            containerRegistry.RegisterSingleton<SharedPenSetService>();
            containerRegistry.RegisterSingleton<PenClipboardService>();
            containerRegistry.RegisterSingleton<PenResolutionService>();
            containerRegistry.RegisterSingleton<DeviceControllerService>();
            containerRegistry.RegisterSingleton<JobElementDirectoryService>();
            containerRegistry.RegisterSingleton<PluginJsonContractResolver>();


            // Views and view models registered with RegisterSingleton are created on first
            // resolution and reused afterwards.
            containerRegistry.RegisterSingleton<JobElementDirectoryViewModel>();
            containerRegistry.RegisterSingleton<JobElementDirectoryView>();

            containerRegistry.RegisterSingleton<ConfigureDevicesViewModel>();
            containerRegistry.RegisterSingleton<ConfigureDevicesView>();

            containerRegistry.RegisterSingleton<DeviceDirectoryViewModel>();
            containerRegistry.RegisterSingleton<DeviceDirectoryView>();

            // Unlike the RegisterSingleton pairs, this view model is created now, during
            // registration.
            containerRegistry.RegisterInstance(_container.Resolve<ActiveDevicesViewModel>());
            containerRegistry.RegisterSingleton<ActiveDevicesView>();


            containerRegistry.RegisterInstance(_container.Resolve<SharedPenSetViewModel>());
            containerRegistry.RegisterSingleton<SharedPenSetView>();

            containerRegistry.RegisterSingleton<TransformationViewModel>();
            containerRegistry.RegisterSingleton<TransformationView>();

            containerRegistry.RegisterInstance(_container.Resolve<BitmapManagerViewModel>());
            containerRegistry.RegisterSingleton<BitmapManagerView>();

            containerRegistry.RegisterSingleton<TemplateManagerViewModel>();
            containerRegistry.RegisterSingleton<TemplateManagerView>();



            // Dialog pairs are registered as object under a name. Each view name here has its view
            // model under the same name with ViewModel added. Only this pen set pair is shared,
            // and its view model already exists at this point.
            containerRegistry.RegisterInstance(typeof(object), _container.Resolve<SharedSystemPenSetViewModel>(), "ShowPenSetUIRequestViewModel");
            containerRegistry.RegisterSingleton(typeof(object), typeof(SharedSystemPenSetView), "ShowPenSetUIRequest");

            // Plain Register is transient, so each resolution gives a fresh view and view model
            // without state left over from earlier use.
            containerRegistry.Register(typeof(object), typeof(PastePensConflictViewModel), "ShowPastePensConflictRequestViewModel");
            containerRegistry.Register(typeof(object), typeof(PastePensConflictView), "ShowPastePensConflictRequest");

            containerRegistry.Register(typeof(object), typeof(CopyPenSetViewModel), "ShowCopyPenSetRequestViewModel");
            containerRegistry.Register(typeof(object), typeof(CopyPenSetView), "ShowCopyPenSetRequest");

            containerRegistry.Register(typeof(object), typeof(EditMultiplePensViewModel), "MassUpdatePensUIRequestViewModel");
            containerRegistry.Register(typeof(object), typeof(EditMultiplePensView), "MassUpdatePensUIRequest");

            containerRegistry.Register(typeof(object), typeof(ActiveDevicesConfirmationViewModel), "ShowDeviceUIRequestViewModel");
            // The general ConfirmationView is paired here with a view model specific to active
            // devices.
            containerRegistry.Register(typeof(object), typeof(ConfirmationView), "ShowDeviceUIRequest");

            containerRegistry.Register(typeof(object), typeof(UndoRedoConfirmationViewModel), "ShowUndoRedoConfirmationViewModel");
            containerRegistry.Register(typeof(object), typeof(UndoRedoConfirmationView), "ShowUndoRedoConfirmation");
             //Added for ramping segment modification 

            containerRegistry.Register(typeof(object), typeof(EditAllRampingSegmentsViewModel), "EditRampingSegmentsViewModel");
            // The view model above is the EditAllRampingSegmentsViewModel class, filed under the
            // key EditRampingSegmentsViewModel. Lookups go by the key, not the class name.
            containerRegistry.Register(typeof(object), typeof(EditRampingSegmentsView), "EditRampingSegments");

            // Opened by the job tree for a bitmap element's power mapping.
            containerRegistry.Register(typeof(object), typeof(PowerMappingViewModel), "PowerMappingViewModel");
            containerRegistry.Register(typeof(object), typeof(PowerMappingView), "PowerMapping");
        }

        /// <summary>
        /// Fills in settings that XAML cannot pass to the converter's constructor, and sets the
        /// unit label and number format resources.
        /// </summary>
        private void UpdateConverter()
        {
            // The configuration is read before Application.Current is checked, so it is loaded
            // even when no WPF application exists.
            var gc = _markerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui");
            //Because of the XAML initilization. we cannot use the parameterized contructor in the XAML. Therefore, we update the parameters here after it is done.
            if (Application.Current?.TryFindResource("SpeedConverter") is ScaleConverter speedConverter)
            {
                // Meters per second uses Scale 1 and three decimals. Millimeters per second uses
                // Scale 1000 and no decimals, matching 1 m = 1000 mm. Any other SpeedUnit value
                // changes nothing.
                switch (gc.Units.Speed)
                {
                    case SpeedUnit.MetersPerSecond:
                        speedConverter.Scale = 1e0;
                        Application.Current.Resources["SpeedUnit"] = "[m/s]";
                        Application.Current.Resources["SpeedStringFormat"] = "N3";

                        break;
                    case SpeedUnit.MillimeterPerSecond:
                        speedConverter.Scale = 1000.0;
                        Application.Current.Resources["SpeedUnit"] = "[mm/s]";
                        Application.Current.Resources["SpeedStringFormat"] = "N0";
                        break;
                }
            }

            if (Application.Current != null)
                Application.Current.Resources["PowerUnit"] = gc.Units.Power == PowerUnit.Watt ? "[W]" : "[%]";

        }
        /// <summary>
        /// Prism calls this after type registration. Each view type is resolved when its region is
        /// created, so the singleton views give the same instance every time.
        /// </summary>
        public void OnInitialized(IContainerProvider containerProvider)
        {
            _logger.Debug($"Initializing module {GetType()}");

            _regionManager.RegisterViewWithRegion("JobElementRegion", typeof(JobElementDirectoryView));
            _regionManager.RegisterViewWithRegion("DeviceDirectoryRegion", typeof(DeviceDirectoryView));
            _regionManager.RegisterViewWithRegion("ActiveDevicesRegion", typeof(ActiveDevicesView));
            _regionManager.RegisterViewWithRegion("PensRegion", typeof(SharedPenSetView));
            _regionManager.RegisterViewWithRegion("TransformationRegion", typeof(TransformationView));
            _regionManager.RegisterViewWithRegion("TemplateManagerRegion", typeof(TemplateManagerView));
            _regionManager.RegisterViewWithRegion("StatusBarRegion", typeof(StatusBarView));
        }


    }
}
