using System.Reflection;
using MahApps.Metro.Controls.Dialogs;
using OBNELIN.Marker.GUI.Common.Permission;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.GUI.Main;
using OBNELIN.Marker.GUI.Plugin;
using OBNELIN.Marker.GUI.Plugin.Views;
using OBNELIN.Marker.GUI.Renderer2D;
using OBNELIN.Marker.GUI.Wrapper;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Device;
using OBNELIN.Shared;
using Prism.Ioc;
using Prism.Unity;
using slf4net;
using Unity;
using Xunit;

namespace OBNELIN.Marker.GUI.Wrapper.Tests
{
    // The views are WPF types, which Mono can't load, and the modules' RegisterTypes name them, so
    // only the bootstrapper's own registrations run here; the view models' constructors are
    // followed as Unity follows them, without building anything.
    public class StartUpRegistrationTests
    {
        private sealed class StartUp : PrismWrapper
        {
            public void RegisterRequired(IContainerRegistry containerRegistry) => RegisterRequiredTypes(containerRegistry);
        }

        // What PrismWrapper.RegisterTypes and the modules register (instances made from the Marker
        // API, the plug-in map, the device view model factory).
        private static readonly Type[] RegisteredByWrapperAndModules =
        {
            typeof(MarkerAPI), typeof(ILogger), typeof(ITemplateManager), typeof(IDialogCoordinator), typeof(OneTimeConfigurationService),
            typeof(ObrotorPermissionManager), typeof(IConfigurationImportExportService), typeof(IDictionary<Type, IDictionary<Type, Metadata>>),
            typeof(Func<BaseDeviceController, DeviceControllerViewModel>),
        };

        /// <summary>The types of a constructor chain that Unity could not build: unregistered interfaces, abstract classes and values.</summary>
        private static IEnumerable<string> Unresolvable(Type type, IUnityContainer container, HashSet<Type> seen, string path)
        {
            path += " > " + type.Name;
            if (!seen.Add(type) || RegisteredByWrapperAndModules.Contains(type))
                return Enumerable.Empty<string>();
            var registration = container.Registrations.FirstOrDefault(x => x.RegisteredType == type && x.Name == null);
            if (registration != null)
                return registration.MappedToType == type || registration.MappedToType == null ? Enumerable.Empty<string>() : Unresolvable(registration.MappedToType, container, seen, path);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Func<>))
                return Unresolvable(type.GetGenericArguments()[0], container, seen, path);
            ConstructorInfo constructor;
            try
            {
                constructor = type.GetConstructors().OrderByDescending(x => x.GetParameters().Length).FirstOrDefault();
            }
            catch (TypeLoadException)
            {
                // A class with WPF fields (ObrotorDialogService): Mono can't load it, so it is followed no further.
                return Enumerable.Empty<string>();
            }
            if (type.IsInterface || type.IsAbstract || type.IsValueType || type == typeof(string) || constructor == null)
                return new[] { path };
            return constructor.GetParameters().SelectMany(x => Unresolvable(x.ParameterType, container, seen, path)).ToList();
        }

        [Fact]
        public void EveryViewModelOfTheGuiResolvesWithTheStartUpRegistrations()
        {
            var container = new UnityContainerExtension();
            new StartUp().RegisterRequired(container);

            var viewModels = new[] { typeof(PluginModule), typeof(Renderer2DModule), typeof(MainModule) }
                .Select(x => x.Assembly)
                .SelectMany(x => { try { return x.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
                .Where(x => x.IsPublic && !x.IsAbstract && x.Name.EndsWith("ViewModel"))
                .ToList();
            var unresolvable = viewModels.SelectMany(x => Unresolvable(x, container.Instance, new HashSet<Type>(), "")).ToList();

            Assert.Contains(typeof(SharedPenSetViewModel), viewModels);
            Assert.Empty(unresolvable);
            // The custom UIs the start loads reach the main view and the tool bar.
            Assert.Same(container.Resolve<CustomUIService>(), container.Resolve<CustomUIService>());
        }
    }
}
