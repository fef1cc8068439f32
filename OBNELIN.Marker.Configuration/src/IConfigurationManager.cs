using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace OBNELIN.Marker.Configuration
{
    /// <summary>
    /// Loads and saves the JSON configuration files of the system and the user level
    /// </summary>
    public interface IConfigurationManager
    {
        string ConfigurationDirectory { get; }
        string SystemDirectory { get; }
        string UserDirectory { get; }
        string AppName { get; }
        string CompanyName { get; }
        string SupportEmailAddress { get; }
        string MarkerDirectory { get; }
        bool IsCustomPath { get; }

        ApplicationConfiguration LoadApplicationConfiguration(ConfigurationLevel configurationLevel = ConfigurationLevel.User);
        void SaveApplicationConfiguration(ApplicationConfiguration configuration, ConfigurationLevel configurationLevel);

        IList<WorkspaceConfiguration> LoadWorkspaceConfigurations();
        void SaveWorkspaceConfigurations(IList<WorkspaceConfiguration> workspaceConfigurations);

        /// <summary>
        /// The named configuration of the level, or default(T) when there is no such file
        /// </summary>
        T LoadConfiguration<T>(string configurationName, ConfigurationLevel configurationLevel = ConfigurationLevel.User, JsonSerializerSettings jsonSerializerSettings = null, bool appendJsonExtension = true);
        void SaveConfiguration<T>(T configuration, string configurationName, ConfigurationLevel configurationLevel = ConfigurationLevel.User, JsonSerializerSettings jsonSerializerSettings = null, bool appendJsonExtension = true);
        void RemoveConfigurationFromCache(string configurationName, ConfigurationLevel configurationLevel);
    }

    /// <summary>
    /// Keeps dated copies of a file before it is overwritten
    /// </summary>
    public interface IFileHistoryManager
    {
        bool CreateFileHistory(FileInfo systemFile, int maxCountHistoryFiles = 6, string backupFolderName = "Archive");
        string LastErrorMessage { get; set; }
    }

    /// <summary>
    /// Creates the application's loggers and sets their levels
    /// </summary>
    public interface ILogManager
    {
        slf4net.ILogger CreateLogger(string name, LoggerConfiguration loggerConfiguration, string applicationDataDirectory);
        void SetLogLevels(string name, ISet<LoggerLevel> loggerLevels);
        void SetEnabled(bool isEnabled);
    }

    /// <summary>
    /// The log manager as the Marker API builds it
    /// </summary>
    public interface IInternalLogManager : ILogManager, IDisposable
    {
        Type GetLoggerFactoryType();
    }
}
