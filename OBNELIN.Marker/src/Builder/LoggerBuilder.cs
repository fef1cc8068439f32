/*
 * Sets up logging: the constructor gets an internal log manager, and Build resolves the logger
 * factory type it names from the container, installs it as slf4net's global factory, registers the
 * main logger, then registers a named customer logger.
 */
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using slf4net;
using System.Collections.Generic;
using Unity;
using static OBNELIN.Marker.Configuration.LoggerLevel;
using InstanceResolver = OBNELIN.Marker.DependencyFactory.InstanceResolver;

namespace OBNELIN.Marker.Builder
{
   internal class LoggerBuilder
   {
      private IInternalLogManager _logManager;

      public LoggerBuilder()
      {
         InjectDependencies();
      }

      private void InjectDependencies()
      {
         _logManager = InstanceResolver.Create<IInternalLogManager>();
      }

      public void Build(IUnityContainer unityContainer, ApplicationConfiguration userConfiguration)
      {
         var factory = (ILoggerFactory)unityContainer.Resolve(_logManager.GetLoggerFactoryType());
         var resolver = new SimpleFactoryResolver(factory);

         // The resolver is installed before any logger is created here, so slf4net's static
         // LoggerFactory already hands out the resolved factory.
         LoggerFactory.SetFactoryResolver(resolver);

         var markerLogger = _logManager.CreateLogger("OBNELINMarker", userConfiguration.LoggerConfiguration, userConfiguration.ApplicationDataDirectory);

         // Registered without a name, so the container returns it by default for the logger's
         // declared type.
         unityContainer.RegisterInstance(markerLogger);

         CreateCustomerLogger(unityContainer, userConfiguration);
      }

      private void CreateCustomerLogger(IUnityContainer unityContainer, ApplicationConfiguration userConfiguration)
      {
         ILogger customerLogger = null;

         if (userConfiguration.UseCustomerLogging)
         {
            // Shares the main log's directory but uses a fixed file name, keeps old files at
            // startup, archives above 10 * 1024 * 1024 = 10,485,760 bytes with up to 30 archives,
            // and records only Info, Warn and Error.
            var loggerConfiguration = new LoggerConfiguration
            {
               DirectoryName = userConfiguration.LoggerConfiguration.DirectoryName,
               FileName = "OBROTOR_Customer.log",
               ArchiveOldFileOnStartup = false,
               DeleteOldFileOnStartup = false,
               MaxArchiveFiles = 30,
               ArchiveAboveSize = 10 * 1024 * 1024,
               Layout = new EscapedText("${longdate:universalTime=false}\t${level}\t${message}"),
               Levels = new HashSet<LoggerLevel> { Info, Warn, Error }
            };

            customerLogger = _logManager.CreateLogger("RAYGUDECustomer", loggerConfiguration, userConfiguration.ApplicationDataDirectory);
         }

         // The named registration is made on both paths, with null when customer logging is off.
         unityContainer.RegisterInstance("RAYGUDECustomer", customerLogger);
      }

      /// <summary>
      /// Minimal IFactoryResolver that gives slf4net the one factory it was built with.
      /// </summary>
      public class SimpleFactoryResolver : IFactoryResolver
      {
         private readonly ILoggerFactory _factory;

         public SimpleFactoryResolver(ILoggerFactory factory)
         {
            _factory = factory;
         }

         public ILoggerFactory GetFactory()
               => _factory;
      }
   }
}
