/*
 * Builds and returns the Unity container that wires the marker API together, filling it in strict
 * order. Build first points the static instance resolver at the container and registers the JSON
 * converters. It then loads and rewrites the system, user and workspace configuration, builds
 * logging and applies the UI culture. After that it registers licensing, plugins, singleton
 * managers, serialization helpers, and the Func delegates that let consumers create objects on
 * demand. License product items are read on a background task while registration runs, and their
 * summary is logged only after that task is awaited at the end.
 */
using GlmSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Common.Serialization;
using OBNELIN.Marker.Common.VariableManager;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.Connector;
using OBNELIN.Marker.Device.Serialization;
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.Job.Executor;
using OBNELIN.Marker.Job.Executor.JobElementExecutor;
using OBNELIN.Marker.Job.Serialization;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.JobElement.Plugin;
using OBNELIN.Marker.JobElement.Serialization;
using OBNELIN.Marker.Permission;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.Filling;
using OBNELIN.Marker.VectorGraphicElement.Importer;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommandWrapper;
using OBNELIN.Shared;
using SimpleValidator;
using SkiaSharp;
using slf4net;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Threading;
using Unity;
using Unity.Injection;
using Unity.Lifetime;
using Unity.Resolution;

namespace OBNELIN.Marker.Builder
{
  /// <summary>
  /// Used once per container: each Build call replaces the container and the generic factory held
  /// in its fields.
  /// </summary>
  internal class CompositionRoot
  {
    /// <summary>
    /// Set at the start of Build. Every private helper below and the static resolver delegate read
    /// this field.
    /// </summary>
    private IUnityContainer _unityContainer;
    /// <summary>
    /// Read lazily inside the Func&lt;T&gt; registrations made by RegisterFactory, so it must be
    /// assigned before any such delegate is resolved.
    /// </summary>
    private GenericFactory _genericFactory;

    /// <summary>
    /// systemDirectory and userDirectory go to ConfigurationManager.Initialize, and isSafeMode is
    /// passed to the plugin builder. Returns the same container it filled.
    /// </summary>
    public IUnityContainer Build(string systemDirectory, string userDirectory, bool isSafeMode)
    {
      _unityContainer = new UnityContainer();
      // Returns null for an interface or abstract type that has no registration, instead of
      // letting Unity throw. Concrete types always go to Resolve, since Unity can build
      // unregistered concrete classes. The argument is cast to Type, so any other object throws.
      // The lambda reads the field, so a later Build redirects it to the new container.
      InstanceResolver.ResolverDelegate = (Func<object, object>) (x =>
      {
        if ((((Type) x).IsInterface || ((Type) x).IsAbstract) && !_unityContainer.IsRegistered(x as Type))
          return null;
        return _unityContainer.Resolve(x as Type);
      });
      // Makes legacy code-page encodings such as Windows-1252 available through
      // Encoding.GetEncoding on .NET Core and later.
      Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
      // These converters are in the container before ConfigurationManager is resolved and any
      // configuration is loaded below.
      RegisterJsonConverter<OneLinerArrayJsonConverter>();
      RegisterJsonConverter<PenSetJsonConverter>();
      RegisterJsonConverter<MarkerPenJsonConverter>();
      RegisterJsonConverter<ApplicationConfigurationJsonConverter>();
      RegisterJsonConverter<FillingProfileJsonConverter>();
      RegisterJsonConverter<FacetsJsonConverter>();
      RegisterJsonConverter<TolerantEnumJsonConverter>();
      RegisterJsonConverter<WorkspaceConfigurationConverter>();
      RegisterJsonConverter<MarkOntheFlySettingsConverter>();
      RegisterJsonConverter<MarkOnTheFlyProfileConverter>();
      RegisterJsonConverter<EscapedTextJsonConverter>();
      _genericFactory = _unityContainer.Resolve<GenericFactory>();
      this.RegisterFactory<ApplicationConfiguration>();
      // The factory is resolved once, and every Func<Type, BaseFillingProfile> handed out is a new
      // delegate bound to this same instance.
      FillingProfileFactory fillingProfileFactory = _unityContainer.Resolve<FillingProfileFactory>();
      _unityContainer.RegisterFactory(typeof (Func<Type, BaseFillingProfile>), _ => new Func<Type, BaseFillingProfile>(fillingProfileFactory.Create));
      // The concrete log manager is a container-lifetime singleton, and both logging interfaces
      // are mapped to it.
      _unityContainer.RegisterType<NLogLogManager>(new ContainerControlledLifetimeManager());
      _unityContainer.RegisterType<ILogManager, NLogLogManager>();
      _unityContainer.RegisterType<IInternalLogManager, NLogLogManager>();
      _unityContainer.RegisterType<IFileHistoryManager, FileHistoryManager>();
      // Resolved as the concrete class because Initialize and, later, MarkerDirectory are not on
      // the interface. Initialize runs before the instance is registered or used to load anything.
      IConfigurationManager instance = _unityContainer.Resolve<ConfigurationManager>();
      ((ConfigurationManager) instance).Initialize(systemDirectory, userDirectory);
      _unityContainer.RegisterInstance(instance);
      // Each level is loaded and written straight back, system before user, so the stored files
      // match what the loader returned. The user configuration is kept for the logger, the
      // language and nothing else.
      ApplicationConfiguration systemApplicationConfiguration = instance.LoadApplicationConfiguration(ConfigurationLevel.System);
      instance.SaveApplicationConfiguration(systemApplicationConfiguration, ConfigurationLevel.System);
      ApplicationConfiguration userApplicationConfiguration = instance.LoadApplicationConfiguration(ConfigurationLevel.User);
      instance.SaveApplicationConfiguration(userApplicationConfiguration, ConfigurationLevel.User);
      // A null result becomes an empty list, so SaveWorkspaceConfigurations always receives a
      // non-null list. The two ToList calls each make a copy.
      IList<WorkspaceConfiguration> source = instance.LoadWorkspaceConfigurations();
      List<WorkspaceConfiguration> workspaceConfigurationList;
      if (source == null)
      {
        workspaceConfigurationList = null;
      }
      else
      {
        IEnumerable<WorkspaceConfiguration> enumerable = source.ToList<WorkspaceConfiguration>();
        workspaceConfigurationList = enumerable != null ? enumerable.ToList<WorkspaceConfiguration>() : (List<WorkspaceConfiguration>) null;
      }
      if (workspaceConfigurationList == null)
        workspaceConfigurationList = new List<WorkspaceConfiguration>();
      List<WorkspaceConfiguration> list = workspaceConfigurationList;
      instance.SaveWorkspaceConfigurations(list);
      // Logging is configured from the user configuration here, so the ILogger resolved next is
      // the configured one. Failures before this point are not caught by the handler below.
      this._unityContainer.Resolve<LoggerBuilder>().Build(_unityContainer, userApplicationConfiguration);
      ILogger logger = this._unityContainer.Resolve<ILogger>();
      // Looked up by a fixed name and used with ?. below, so a null logger only skips the startup
      // message.
      ILogger customerLogger = LoggerFactory.GetLogger("RAYGUDECustomer");
      try
      {
        string language = userApplicationConfiguration.Language;
        logger.Info("MarkerAPI is loading with culture " + language + ".");
        logger.Info("Building composition root.");
        // A blank language leaves the culture unchanged. An unknown name makes
        // CultureInfo.GetCultureInfo throw CultureNotFoundException, which the catch logs and
        // rethrows.
        if (!string.IsNullOrWhiteSpace(language))
        {
          SetCurrentCulture(language);
          // Sets the UI culture on this thread immediately and again when the current thread's
          // dispatcher runs the queued call.
          Dispatcher.CurrentDispatcher.InvokeAsync((Action) (() => SetCurrentCulture(language)));
        }
        // Registered as an instance so every later ILicenseManager resolution shares this object.
        // The licence server is set only when the system configuration names one.
        LicenseManager licenceManager = _unityContainer.Resolve<LicenseManager>();
        _unityContainer.RegisterInstance<ILicenseManager>(licenceManager);
        if (!string.IsNullOrWhiteSpace(systemApplicationConfiguration.LicenceServer))
          licenceManager.SetLicenceServer(systemApplicationConfiguration.LicenceServer);
        // Version can be null, in which case the version line is skipped but the customer message
        // still shows empty parentheses.
        string version = typeof (MarkerAPI).Assembly.GetName().Version?.ToString();
        if (!string.IsNullOrWhiteSpace(version))
          logger.Info("Version: " + version);
        customerLogger?.Info("Application: OBROTOR (" + version + ") started");
        string frameworkDescription = RuntimeInformation.FrameworkDescription;
        // The lazy prefix stops at the first digit, and the group captures from there to the end.
        // For example, ".NET 6.0.5" gives "6.0.5". With no digit, the group fails and Value is an
        // empty string.
        string frameworkVersion = Regex.Match(frameworkDescription, ".*?(\\d.*)$").Groups[1].Value;
        // The WPF rendering tier is kept in the high word, so shifting right by 16 yields 0, 1 or
        // 2.
        logger.Info($"Architecture: {Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE")}, OS: {Environment.OSVersion} {(Environment.Is64BitOperatingSystem ? "64 bit" : "32 bit")}, Framework: {frameworkVersion}, IntPtrSize: {IntPtr.Size}, Render capability tier: {RenderCapability.Tier >> 16}");
        List<string> licenseTexts = new List<string>();
        // Runs concurrently with the registrations below. licenseTexts is written only by this
        // task and read only after Wait, so the list is never accessed from two threads at once.
        // An exception here surfaces as an AggregateException at Wait and reaches the catch.
        Task licenseHandling = Task.Factory.StartNew((Action) (() =>
        {
          List<ProductItem> productItems = licenceManager.GetProductItems(LicenceProduct.Marker).ToList<ProductItem>();
          // Produces one line per distinct serial number, listing every feature of items with that
          // serial. For example, items (A, F1), (A, F2), (B, F1) give "Serial number: A, Features:
          // F1, F2" and "Serial number: B, Features: F1".
          using (IEnumerator<string> enumerator = productItems.Select<ProductItem, string>((Func<ProductItem, string>) (x => x.SerialNumber)).Distinct<string>().GetEnumerator())
          {
            while (enumerator.MoveNext())
            {
              string serialNumber = enumerator.Current;
              licenseTexts.Add(string.Format("{0} {1}, {2} {3}", (object) "Serial number:", (object) serialNumber, (object) "Features:", (object) string.Join(", ", productItems.Where<ProductItem>((Func<ProductItem, bool>) (x => x.SerialNumber == serialNumber)).Select<ProductItem, LicenseFeature>((Func<ProductItem, LicenseFeature>) (x => x.Feature)))));
            }
          }
        }));
        logger.Info("System folder: " + instance.SystemDirectory + ", User folder: " + instance.UserDirectory);
        // IsSafeMode must be set before Build runs. Only after Build is MarkerPath copied into the
        // configuration manager.
        PluginBuilder pluginBuilder = this._unityContainer.Resolve<PluginBuilder>();
        pluginBuilder.IsSafeMode = isSafeMode;
        pluginBuilder.Build(_unityContainer);
        ((ConfigurationManager) instance).MarkerDirectory = pluginBuilder.MarkerPath;
        // The bitmap manager is transient. The managers that follow are container-lifetime
        // singletons, so every resolution shares one instance.
        _unityContainer.RegisterType<IBitmapManager, BitmapManager>();
        _unityContainer.RegisterType<JobsValidator>(new ContainerControlledLifetimeManager());
        _unityContainer.RegisterType<IJobManager, JobManager>(new ContainerControlledLifetimeManager());
        _unityContainer.RegisterType<IJobElementManager, JobElementManager>(new ContainerControlledLifetimeManager());
        _unityContainer.RegisterType<IDeviceManager, DeviceManager>(new ContainerControlledLifetimeManager());
        _unityContainer.RegisterType<IPluginManager, PluginManager>(new ContainerControlledLifetimeManager());
        _unityContainer.RegisterType<ITemplateManager, TemplateManager>(new ContainerControlledLifetimeManager());
        _unityContainer.RegisterType<IVariableManager, VariableManager>(new ContainerControlledLifetimeManager());
        _unityContainer.RegisterType<IPermissionManager, InternalPermissionManager>(new ContainerControlledLifetimeManager());
        // Registered under their own base types rather than JsonConverter, so they stay separate
        // from the general converter group.
        this.RegisterFreshJobElementJsonConverter<FreshFlowJobElementJsonConverter>();
        this.RegisterFreshJobElementJsonConverter<FreshMarkableVectorGraphicJsonConverter>();
        this.RegisterFreshJobElementJsonConverter<FreshMarkableBitmapGraphicJsonConverter>();
        this.RegisterFreshJobElementJsonConverter<FreshImageProcessingAutomationJsonConverter>();
        this.RegisterFreshJobElementJsonConverter<FreshDefaultJobElementJsonConverter>();
        this.RegisterInstantiatedJobElementJsonConverter<InstantiatedFlowJobElementJsonConverter>();
        this.RegisterInstantiatedJobElementJsonConverter<InstantiatedMarkableVectorGraphicJsonConverter>();
        this.RegisterInstantiatedJobElementJsonConverter<InstantiatedMarkableBitmapGraphicJsonConverter>();
        this.RegisterInstantiatedJobElementJsonConverter<InstantiatedImageProcessingAutomationJsonConverter>();
        this.RegisterInstantiatedJobElementJsonConverter<InstantiatedDefaultJobElementJsonConverter>();
        this.RegisterJsonConverter<VectorGraphicEngineJsonConverter>();
        this.RegisterJsonConverter<VectorGraphicTextLayerJsonConverter>();
        this.RegisterJsonConverter<MetafileCommandJsonConverter>();
        this.RegisterJsonConverter<TupleJsonConverter<dvec3?, dvec3?>>();
        this.RegisterJsonConverter<BitmapManagerJsonConverter>();
        this.RegisterJsonConverter<TextGeneratorJsonConverter>();
        this.RegisterJsonConverter<BarcodeProfileJsonConverter>();
        this.RegisterJsonConverter<JobElementTemplateJsonConverter>();
        this.RegisterJsonConverter<MarkableConfigurationConverter>();
        // Registered by concrete type only, with no name and no base-type mapping, so they join
        // none of the converter groups.
        _unityContainer.RegisterType<JobDefinitionJsonConverter>(new ContainerControlledLifetimeManager());
        _unityContainer.RegisterType<DeviceControllerJsonConverter>(new ContainerControlledLifetimeManager());
        // Transient, so each resolution creates a new JsonReferenceResolver; a
        // Func<IReferenceResolver> is also registered further down.
        _unityContainer.RegisterType<IReferenceResolver, JsonReferenceResolver>();
        _unityContainer.RegisterType<JobDefinitionJsonContractResolver>(new ContainerControlledLifetimeManager());
        _unityContainer.RegisterType<JobElementJsonContractResolver>(new ContainerControlledLifetimeManager());
        _unityContainer.RegisterType<JobElementIgnoreLayerJsonContractResolver>(new ContainerControlledLifetimeManager());
        _unityContainer.RegisterType<JobElementIgnorePathJsonContractResolver>(new ContainerControlledLifetimeManager());
        _unityContainer.RegisterType<JobElementIgnoreFacetJsonContractResolver>(new ContainerControlledLifetimeManager());
        // Runs after all contract resolvers above are registered and receives the container
        // itself.
        this._unityContainer.Resolve<JobDefinitionConverterBuilder>().Build(_unityContainer);
        _unityContainer.RegisterType<DeviceConfigurationJsonContractResolver>(new ContainerControlledLifetimeManager());
        _unityContainer.RegisterType<BaseDeviceConfigurationConverter, JsonDeviceConfigurationConverter>(new ContainerControlledLifetimeManager());
        _unityContainer.RegisterType<TextGenerator>(new ContainerControlledLifetimeManager());
        _unityContainer.RegisterType<SvgImporter>(new ContainerControlledLifetimeManager());
        _unityContainer.RegisterType<VectorGraphicRenderer>(new ContainerControlledLifetimeManager());
        // The abstract engine and layer types map to their internal classes with a new instance
        // per resolution. The Func factories registered below create them through the generic
        // factory.
        _unityContainer.RegisterType<VectorGraphicEngine, InternalVectorGraphicEngine>();
        _unityContainer.RegisterType<VectorGraphicLayer, InternalVectorGraphicLayer>();
        _unityContainer.RegisterType<VectorGraphicTextLayer, InternalVectorGraphicTextLayer>();
        _unityContainer.RegisterType<IFillingManager, FillingManager>();
        _unityContainer.RegisterType<DeviceCoordinator>(new ContainerControlledLifetimeManager());
        // Unity otherwise picks the constructor with the most parameters. The empty
        // InjectionConstructor forces the parameterless one for SerialPort and Validator.
        _unityContainer.RegisterType<SerialPort>(new InjectionMember[1]
        {
          new InjectionConstructor(new object[0])
        });
        _unityContainer.RegisterType<Validator>(new InjectionMember[1]
        {
          new InjectionConstructor(new object[0])
        });
        // Each factory class is resolved once. Its Create method is then exposed as a Func
        // registration, so each resolve of that Func type yields a new delegate over the same
        // factory instance.
        PluginFactory pluginFactory = this._unityContainer.Resolve<PluginFactory>();
        _unityContainer.RegisterFactory(typeof (Func<Type, BasePlugin>), _ => new Func<Type, BasePlugin>(pluginFactory.Create));
        MetafileCommandFactory metafileCommandFactory = this._unityContainer.Resolve<MetafileCommandFactory>();
        _unityContainer.RegisterFactory(typeof (Func<Type, BaseMetafileCommand>), _ => new Func<Type, BaseMetafileCommand>(metafileCommandFactory.Create));
        MetafileCommandWrapperFactory commandWrapperFactory = this._unityContainer.Resolve<MetafileCommandWrapperFactory>();
        _unityContainer.RegisterFactory(typeof (Func<BaseMetafileCommand, Func<dvec3, SKPoint>, BaseMetafileCommandWrapper>), _ => new Func<BaseMetafileCommand, Func<dvec3, SKPoint>, BaseMetafileCommandWrapper>(commandWrapperFactory.Create));
        JobDefinitionFactory jobDefinitionFactory = this._unityContainer.Resolve<JobDefinitionFactory>();
        _unityContainer.RegisterFactory(typeof (Func<string, JobDefinition>), _ => new Func<string, JobDefinition>(jobDefinitionFactory.Create));
        // One factory backs two delegates: one builds an executor from a profile, the other builds
        // a profile from a type.
        JobExecutorFactory jobExecutorFactory = this._unityContainer.Resolve<JobExecutorFactory>();
        _unityContainer.RegisterFactory(typeof (Func<BaseJobExecutorProfile, BaseJobExecutor>), _ => new Func<BaseJobExecutorProfile, BaseJobExecutor>(jobExecutorFactory.Create));
        _unityContainer.RegisterFactory(typeof (Func<Type, BaseJobExecutorProfile>), _ => new Func<Type, BaseJobExecutorProfile>(jobExecutorFactory.CreateProfile));
        JobElementExecutorFactory elementExecutorFactory = this._unityContainer.Resolve<JobElementExecutorFactory>();
        _unityContainer.RegisterFactory(typeof (Func<Type, BaseJobElementExecutor>), _ => new Func<Type, BaseJobElementExecutor>(elementExecutorFactory.Create));
        FillerFactory fillerFactory = this._unityContainer.Resolve<FillerFactory>();
        _unityContainer.RegisterFactory(typeof (Func<BaseFillingProfile, BaseFiller>), _ => new Func<BaseFillingProfile, BaseFiller>(fillerFactory.Create));
        MarkableConfigurationFactory configurationFactory = this._unityContainer.Resolve<MarkableConfigurationFactory>();
        _unityContainer.RegisterFactory(typeof (Func<Type, MarkableConfiguration>), _ => new Func<Type, MarkableConfiguration>(configurationFactory.Create));
        StrokeFontFactory strokeFontFactory = this._unityContainer.Resolve<StrokeFontFactory>();
        _unityContainer.RegisterFactory(typeof (Func<string, string, string, StrokeFont>), _ => new Func<string, string, string, StrokeFont>(strokeFontFactory.Create));
        VectorGraphicPathFactory vectorGraphicPathFactory = this._unityContainer.Resolve<VectorGraphicPathFactory>();
        _unityContainer.RegisterFactory(typeof (Func<bool, VectorGraphicPath>), _ => new Func<bool, VectorGraphicPath>(vectorGraphicPathFactory.Create));
        DeviceConnectorFactory connectorFactory = this._unityContainer.Resolve<DeviceConnectorFactory>();
        _unityContainer.RegisterFactory(typeof (Func<Type, BaseDeviceConnector>), _ => new Func<Type, BaseDeviceConnector>(connectorFactory.Create));
        // Each call adds a Func<T> whose invocation goes through the shared generic factory for
        // that type.
        this.RegisterFactory<CommonMarkableJobElement>();
        this.RegisterFactory<CommonFlowJobElement>();
        this.RegisterFactory<MarkableConfiguration>();
        this.RegisterFactory<GenericVectorGraphicJobElement>();
        this.RegisterFactory<MarkOnTheFlyHeadJobElement>();
        this.RegisterFactory<MarkOnTheFlyTailJobElement>();
        this.RegisterFactory<VectorGraphicEngine>();
        this.RegisterFactory<IReferenceResolver>();
        this.RegisterFactory<VectorGraphicLayer>();
        this.RegisterFactory<VectorGraphicTextLayer>();
        this.RegisterFactory<CadImporter>();
        this.RegisterFactory<VectorGraphicElementTiler>();
        // Blocks until the license task finishes, so the license lines are logged after all
        // registrations and any task failure is raised here.
        licenseHandling.Wait();
        foreach (string text in licenseTexts)
          logger.Info(text);
        logger.Debug("Done building composition root.");
      }
      catch (Exception ex)
      {
        logger.Error("Critical exception on building composition root:");
        logger.Error(ex.GetAllMessages());
        logger.Error(ex.GetAllStackTraces());
        throw;
      }
      return this._unityContainer;
    }

    /// <summary>
    /// Converters in the general group are registered under JsonConverter. Unity's ResolveAll
    /// returns named registrations such as these.
    /// </summary>
    private void RegisterJsonConverter<T>(InjectionMember injectionConstructor = null) where T : JsonConverter
    {
      this.DoRegisterJsonConverter<JsonConverter, T>(injectionConstructor);
    }

    private void RegisterFreshJobElementJsonConverter<T>(InjectionMember injectionConstructor = null) where T : BaseFreshJobElementJsonConverter
    {
      this.DoRegisterJsonConverter<BaseFreshJobElementJsonConverter, T>(injectionConstructor);
    }

    private void RegisterInstantiatedJobElementJsonConverter<T>(InjectionMember injectionConstructor = null) where T : BaseInstantiatedJobElementJsonConverter
    {
      this.DoRegisterJsonConverter<BaseInstantiatedJobElementJsonConverter, T>(injectionConstructor);
    }

    /// <summary>
    /// The name is Type.ToString of the implementation, the full name including generic arguments.
    /// Converters sharing a group therefore do not overwrite each other, while registering the same
    /// type twice replaces the earlier entry. Each registration is a container-lifetime singleton,
    /// with the optional injection member passed through when given.
    /// </summary>
    private void DoRegisterJsonConverter<TGroup, TInstance>(InjectionMember injectionConstructor = null) where TInstance : TGroup
    {
      if (injectionConstructor != null)
        _unityContainer.RegisterType<TGroup, TInstance>(typeof (TInstance).ToString(), new ContainerControlledLifetimeManager(), injectionConstructor);
      else
        _unityContainer.RegisterType<TGroup, TInstance>(typeof (TInstance).ToString(), new ContainerControlledLifetimeManager());
    }

    /// <summary>
    /// The delegate is bound to _genericFactory.Create&lt;T&gt; when a Func&lt;T&gt; is resolved,
    /// not when this registration is made.
    /// </summary>
    private void RegisterFactory<T>()
    {
      _unityContainer.RegisterFactory(typeof (Func<T>), _ => new Func<T>(_genericFactory.Create<T>));
    }

    /// <summary>
    /// Only the UI culture changes, so culture-dependent formatting on CurrentCulture is left as it
    /// was. The default value also applies to threads that have not set their own UI culture.
    /// </summary>
    private void SetCurrentCulture(string language)
    {
      CultureInfo cultureInfo = CultureInfo.GetCultureInfo(language);
      CultureInfo.CurrentUICulture = cultureInfo;
      CultureInfo.DefaultThreadCurrentUICulture = cultureInfo;
    }
  }
}
