/*
 * A Prism module that wires the 2D renderer into the application. RegisterTypes adds factories,
 * singletons and named pairs of dialog views and view models to the container. OnInitialized runs
 * afterwards: it places the job definition view in its region and adds an application-wide
 * template for workspace view models. Both Prism's registry and the Unity container are used
 * directly. Anything resolved during RegisterTypes needs its own dependencies to be registered
 * already.
 */
using System;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Regions;
using OBNELIN.Marker.GUI.Common.Interactivity.PopupWindows;
using OBNELIN.Marker.GUI.Main.Views;
using OBNELIN.Marker.GUI.Plugin.Views;
using OBNELIN.Marker.GUI.Renderer2D.Services;
using OBNELIN.Marker.GUI.Renderer2D.Views;
using slf4net;
using Unity;

namespace OBNELIN.Marker.GUI.Renderer2D
{
	public class Renderer2DModule : IModule
	{
		private readonly IUnityContainer _container;

		private readonly IRegionManager _regionManager;

		private readonly ILogger _logger;

		public Renderer2DModule(IUnityContainer container, IRegionManager regionManager, ILogger logger)
		{
			_container = container;
			_regionManager = regionManager;
			_logger = logger;
		}

		public void RegisterTypes(IContainerRegistry containerRegistry)
		{
			// Each Func defers resolution. Consumers such as EditVariablesViewModel can therefore
			// create view models on demand, and every call resolves again from the container
			// instead of reusing one object.
			_container.RegisterFactory<Func<MainWorkspaceViewModel>>((IUnityContainer _) => new Func<MainWorkspaceViewModel>(() => _container.Resolve<MainWorkspaceViewModel>()));
			_container.RegisterFactory<Func<PenSetViewModel>>((IUnityContainer _) => new Func<PenSetViewModel>(() => _container.Resolve<PenSetViewModel>()));
			_container.RegisterFactory<Func<WorkspaceViewModel>>((IUnityContainer _) => new Func<WorkspaceViewModel>(() => _container.Resolve<WorkspaceViewModel>()));
			_container.RegisterFactory<Func<VariableViewModel>>((IUnityContainer _) => new Func<VariableViewModel>(() => _container.Resolve<VariableViewModel>()));
			containerRegistry.RegisterSingleton<JobItemHolderService>();
			// The view model is resolved right away while types are being registered, and that one
			// instance is shared from then on. This makes registration order matter for its
			// dependencies.
			containerRegistry.RegisterInstance(_container.Resolve<JobDefinitionViewModel>());
			// Registered as a singleton, so the region set up in OnInitialized and any other
			// resolver get the same view.
			containerRegistry.RegisterSingleton<JobDefinitionView>();
			containerRegistry.RegisterSingleton<JobSettingsViewModel>();
			containerRegistry.RegisterSingleton<JobSettingsView>();
			// Each dialog is a pair of names mapped from object. One name is the request itself
			// and resolves to the view. The other adds the "ViewModel" suffix and resolves to its
			// view model. One view or view model type can back several requests; ConfirmationView,
			// for example, serves four.
			containerRegistry.Register(typeof(object), typeof(JobElementSettingsViewModel), "ShowUIRequestViewModel");
			containerRegistry.Register(typeof(object), typeof(ConfirmationView), "ShowUIRequest");
			containerRegistry.Register(typeof(object), typeof(JobElementSettingsViewModel), "ShowNewJobElementUIRequestViewModel");
			containerRegistry.Register(typeof(object), typeof(ConfirmationView), "ShowNewJobElementUIRequest");
			containerRegistry.Register(typeof(object), typeof(BlockableDialogAwareViewModel), "ShowNewMetafileCommandUIRequestViewModel");
			containerRegistry.Register(typeof(object), typeof(ConfirmationView), "ShowNewMetafileCommandUIRequest");
			containerRegistry.Register(typeof(object), typeof(BlockableDialogAwareViewModel), "ShowChangePenRequestViewModel");
			containerRegistry.Register(typeof(object), typeof(ConfirmationView), "ShowChangePenRequest");
			containerRegistry.Register(typeof(object), typeof(JobSettingsViewModel), "ConfigureJobRequestViewModel");
			containerRegistry.Register(typeof(object), typeof(JobSettingsView), "ConfigureJobRequest");
			containerRegistry.Register(typeof(object), typeof(SaveTemplateViewModel), "SaveJobElementTemplateRequestViewModel");
			containerRegistry.Register(typeof(object), typeof(SaveTemplateView), "SaveJobElementTemplateRequest");
			containerRegistry.Register(typeof(object), typeof(ProjectVectorGraphicViewModel), "ProjectVectorGraphicRequestViewModel");
			containerRegistry.Register(typeof(object), typeof(ProjectVectorGraphicView), "ProjectVectorGraphicRequest");
			containerRegistry.Register(typeof(object), typeof(BitmapManagerViewModel), "ShowBitmapManagerRequestViewModel");
			containerRegistry.Register(typeof(object), typeof(BitmapManagerView), "ShowBitmapManagerRequest");
			containerRegistry.Register(typeof(object), typeof(StandAloneManagerViewModel), "ShowStandAloneManagerRequestViewModel");
			containerRegistry.Register(typeof(object), typeof(StandAloneManagerView), "ShowStandAloneManagerRequest");
			containerRegistry.Register(typeof(object), typeof(RDMLineProfilerViewModel), "ShowRDMLineProfilerManagerRequestViewModel");
			containerRegistry.Register(typeof(object), typeof(RDMLineProfilerView), "ShowRDMLineProfilerManagerRequest");
			containerRegistry.Register(typeof(object), typeof(LaserDiagnosticsViewModel), "ShowLaserDiagnosticsRequestViewModel");
			containerRegistry.Register(typeof(object), typeof(LaserDiagnosticsView), "ShowLaserDiagnosticsRequest");
			containerRegistry.Register(typeof(object), typeof(FocusFinderViewModel), "ShowFocusTesterRequestViewModel");
			containerRegistry.Register(typeof(object), typeof(FocusFinderView), "ShowFocusTesterRequest");
			containerRegistry.Register(typeof(object), typeof(ErrorHandlingViewModel), "ShowErrorHandlingRequestViewModel");
			containerRegistry.Register(typeof(object), typeof(ErrorHandlingView), "ShowErrorHandlingRequest");
			containerRegistry.Register(typeof(object), typeof(EditMultiplePensViewModel), "MassUpdateJobElementPensUIRequestViewModel");
			containerRegistry.Register(typeof(object), typeof(EditMultiplePensView), "MassUpdateJobElementPensUIRequest");
			containerRegistry.Register(typeof(object), typeof(CopySegmentViewModel), "CopySegmentRequestViewModel");
			containerRegistry.Register(typeof(object), typeof(CopySegmentView), "CopySegmentRequest");
			// This pair follows the same view and view model naming, without the "Request" word.
			containerRegistry.Register(typeof(object), typeof(MoveThumbViewModel), "MoveThumbViewModel");
			containerRegistry.Register(typeof(object), typeof(MoveThumbView), "MoveThumb");
		}

		public void OnInitialized(IContainerProvider containerProvider)
		{
			_logger.Debug($"Initializing module {GetType()}");
			// View discovery: the region creates its content when "JobRegion" is first shown.
			_regionManager.RegisterViewWithRegion("JobRegion", typeof(JobDefinitionView));
			// A job document pane shows its MainWorkspaceViewModel through the workspace view.
			System.Windows.Application.Current?.Resources.Add(new System.Windows.DataTemplateKey(typeof(MainWorkspaceViewModel)),
				new System.Windows.DataTemplate(typeof(MainWorkspaceViewModel)) { VisualTree = new System.Windows.FrameworkElementFactory(typeof(Controls.WorkspaceView)) });
		}
	}
}
