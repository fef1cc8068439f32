// Stand-in for Prism.Modularity (Prism is not served by a registry): modules named in a catalog,
// created through the container and initialized once each, after the modules they depend on.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Prism.Ioc;

namespace Prism.Modularity
{
    public interface IModule
    {
        void RegisterTypes(IContainerRegistry containerRegistry);

        void OnInitialized(IContainerProvider containerProvider);
    }

    public enum ModuleState
    {
        NotStarted,
        Initialized,
    }

    public class ModuleInfo
    {
        public string ModuleName { get; set; }

        /// <summary>Assembly-qualified name of the module's type.</summary>
        public string ModuleType { get; set; }

        public Collection<string> DependsOn { get; set; } = new Collection<string>();

        public ModuleState State { get; set; }
    }

    public interface IModuleCatalog
    {
        IEnumerable<ModuleInfo> Modules { get; }

        IModuleCatalog AddModule(ModuleInfo moduleInfo);
    }

    public class ModuleCatalog : IModuleCatalog
    {
        private readonly List<ModuleInfo> _modules = new List<ModuleInfo>();

        public IEnumerable<ModuleInfo> Modules => _modules;

        public IModuleCatalog AddModule(ModuleInfo moduleInfo)
        {
            _modules.Add(moduleInfo);
            return this;
        }
    }

    public interface IModuleManager
    {
        void Run();
    }

    /// <summary>
    /// Initializes every module of the catalog not yet initialized: a module's dependencies first;
    /// a dependency that is not in the catalog, or a cycle, throws.
    /// </summary>
    public class ModuleManager : IModuleManager
    {
        private readonly IModuleCatalog _catalog;
        private readonly IContainerExtension _container;

        public ModuleManager(IContainerExtension container, IModuleCatalog catalog)
        {
            _container = container;
            _catalog = catalog;
        }

        public void Run()
        {
            var visiting = new HashSet<string>();
            foreach (var module in _catalog.Modules.ToList())
                Initialize(module, visiting);
        }

        private void Initialize(ModuleInfo moduleInfo, HashSet<string> visiting)
        {
            if (moduleInfo.State == ModuleState.Initialized) return;
            if (!visiting.Add(moduleInfo.ModuleName))
                throw new InvalidOperationException($"Module '{moduleInfo.ModuleName}' depends on itself.");
            foreach (var name in moduleInfo.DependsOn ?? new Collection<string>())
            {
                var dependency = _catalog.Modules.FirstOrDefault(m => m.ModuleName == name)
                                 ?? throw new InvalidOperationException($"Module '{moduleInfo.ModuleName}' depends on '{name}', which is not in the catalog.");
                Initialize(dependency, visiting);
            }
            var type = Type.GetType(moduleInfo.ModuleType, true);
            var module = (IModule)_container.Resolve(type);
            module.RegisterTypes(_container);
            module.OnInitialized(_container);
            moduleInfo.State = ModuleState.Initialized;
            visiting.Remove(moduleInfo.ModuleName);
        }
    }
}
