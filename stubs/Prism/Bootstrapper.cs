// Stand-in for Prism's WPF bootstrapper and Prism.Unity's PrismBootstrapper (Prism is not served
// by a registry): Run creates the container, registers the framework's services and the
// application's types, fills the module catalog, creates the shell, initializes the modules,
// then calls OnInitialized.
using System.Windows;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Mvvm;
using Prism.Regions;

namespace Prism
{
    /// <summary>
    /// Runs Prism's start-up order, but registers only the module catalog, event aggregator, region
    /// manager and module manager, where Prism registers more framework services, such as the
    /// dialog service. It also does not autowire the shell's view model, attach the region manager
    /// to the shell, or configure region adapters and behaviors.
    /// </summary>
    public abstract class PrismBootstrapperBase
    {
        private IContainerExtension _containerExtension;
        private IModuleCatalog _moduleCatalog;

        protected IContainerProvider Container => _containerExtension;

        protected DependencyObject Shell { get; set; }

        public void Run()
        {
            Initialize();
            OnInitialized();
        }

        protected virtual void Initialize()
        {
            ConfigureViewModelLocator();
            ContainerLocator.SetContainerExtension(CreateContainerExtension);
            _containerExtension = ContainerLocator.Current;
            _moduleCatalog = CreateModuleCatalog();
            RegisterRequiredTypes(_containerExtension);
            RegisterTypes(_containerExtension);
            _containerExtension.FinalizeExtension();
            ConfigureModuleCatalog(_moduleCatalog);
            var shell = CreateShell();
            if (shell != null)
            {
                InitializeShell(shell);
            }
            InitializeModules();
        }

        protected virtual void ConfigureViewModelLocator()
        {
            ViewModelLocationProvider.SetDefaultViewModelFactory((view, type) => Container.Resolve(type));
        }

        protected abstract IContainerExtension CreateContainerExtension();

        protected virtual IModuleCatalog CreateModuleCatalog() => new ModuleCatalog();

        protected virtual void RegisterRequiredTypes(IContainerRegistry containerRegistry)
        {
            containerRegistry.RegisterInstance(_moduleCatalog);
            containerRegistry.RegisterSingleton<IEventAggregator, EventAggregator>();
            containerRegistry.RegisterSingleton<IRegionManager, RegionManager>();
            containerRegistry.RegisterSingleton<IModuleManager, ModuleManager>();
        }

        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

        protected virtual void ConfigureModuleCatalog(IModuleCatalog moduleCatalog)
        {
        }

        protected abstract DependencyObject CreateShell();

        protected virtual void InitializeShell(DependencyObject shell)
        {
            Shell = shell;
        }

        /// <summary>
        /// Initializes the catalog's modules that are not initialized yet; may be called more than once.
        /// </summary>
        protected virtual void InitializeModules()
        {
            Container.Resolve<IModuleManager>().Run();
        }

        protected virtual void OnInitialized()
        {
            if (Shell is Window window)
                window.Show();
        }
    }
}

namespace Prism.Unity
{
    public abstract class PrismBootstrapper : PrismBootstrapperBase
    {
        protected override IContainerExtension CreateContainerExtension() => new UnityContainerExtension();
    }
}
