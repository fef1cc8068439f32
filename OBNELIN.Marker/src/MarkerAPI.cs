/*
 * Builds a dependency-injection container from the given system and user directories and exposes
 * the manager services resolved from it as properties. The constructor widens the thread pool
 * first, then Build resolves each manager once. Later calls create undo/redo managers or add a
 * dialog automation service to the same container, which Dispose releases.
 */
using OBNELIN.Marker.Builder;
using OBNELIN.Marker.Common.VariableManager;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.JobElement.Plugin;
using OBNELIN.Marker.Permission;
using OBNELIN.Marker.UndoRedo;
using OBNELIN.Shared;
using slf4net;
using System;
using System.Threading;
using Unity;
using Unity.Resolution;

namespace OBNELIN.Marker
{
    public class MarkerAPI : IDisposable
    {
        public IJobManager JobManager { get; private set; }
        public IJobElementManager JobElementManager { get; private set; }
        public IDeviceManager DeviceManager { get; private set; }
        public IPluginManager PluginManager { get; private set; }
        public IConfigurationManager ConfigurationManager { get; private set; }
        public ITemplateManager TemplateManager { get; private set; }
        public IVariableManager VariableManager { get; private set; }
        public IPermissionManager PermissionManager { get; private set; }
        public ILicenseManager LicenseManager { get; private set; }
        public ILogger Logger { get; private set; }
        public ILogManager LogManager { get; private set; }


        /// <summary>
        /// Stays null if CompositionRoot.Build throws before assignment.
        /// </summary>
        private IUnityContainer _unityContainer;


        internal IUnityContainer Container { get; private set; }

        public MarkerAPI(string systemDirectory, string userDirectory, bool isSafeMode)
        {
            ThreadPool.GetMinThreads(out int minWorkerThreads, out int minCompletionPortThreads);
            // Only the worker minimum is multiplied, so the pool can start that many worker
            // threads on demand before it throttles new ones; a minimum of 8 becomes 1024, while
            // the completion-port minimum is unchanged.
            ThreadPool.SetMinThreads(minWorkerThreads * 128, minCompletionPortThreads);

            Build(systemDirectory, userDirectory, isSafeMode);
        }

        public MarkerAPI(string systemDirectory, string userDirectory) : this(systemDirectory, userDirectory, false)
        {
        }

        /// <summary>
        /// Empty strings for both directories are passed straight on to CompositionRoot.
        /// </summary>
        public MarkerAPI() : this(string.Empty, string.Empty)
        {
        }

        private void Build(string systemDirectory, string userDirectory, bool isSafeMode)
        {
            var compositionRoot = new CompositionRoot();
            _unityContainer = compositionRoot.Build(systemDirectory, userDirectory, isSafeMode);
            // Registering this instance before resolving any manager lets components that depend
            // on MarkerAPI receive this same object.
            _unityContainer.RegisterInstance(this);
            Container = _unityContainer;

            // Logging services are resolved ahead of the managers; only Build sets these
            // properties.
            Logger = _unityContainer.Resolve<ILogger>();
            LogManager = _unityContainer.Resolve<ILogManager>();

            JobManager = _unityContainer.Resolve<IJobManager>();
            JobElementManager = _unityContainer.Resolve<IJobElementManager>();
            DeviceManager = _unityContainer.Resolve<IDeviceManager>();
            PluginManager = _unityContainer.Resolve<IPluginManager>();
            ConfigurationManager = _unityContainer.Resolve<IConfigurationManager>();
            TemplateManager = _unityContainer.Resolve<ITemplateManager>();
            VariableManager = _unityContainer.Resolve<IVariableManager>();
            PermissionManager = _unityContainer.Resolve<IPermissionManager>();
            LicenseManager = _unityContainer.Resolve<ILicenseManager>();
        }

        public IUndoRedoManager<T> CreateUndoRedoManager<T>()
        {
            // The concrete UndoRedoManager<T> is resolved, so its constructor dependencies come
            // from the same registrations.
            IUndoRedoManager<T> undoRedoManager = _unityContainer.Resolve<UndoRedoManager<T>>();
            return undoRedoManager;
        }

        public void RegisterDialogAutomationService(IDialogAutomationService dialogAutomationService)
        {
            // Components constructed before this call did not have this service injected.
            _unityContainer.RegisterInstance(typeof(IDialogAutomationService), dialogAutomationService);
        }

        public void Dispose()
        {
            // The null check covers a finalizer running after the constructor threw.
            _unityContainer?.Dispose();
        }

        ~MarkerAPI()
        {

            Dispose();
        }
    }
}
