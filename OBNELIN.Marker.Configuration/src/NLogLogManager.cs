/*
 * Builds NLog-backed loggers behind the slf4net abstraction and lets callers change their levels,
 * pause logging and shut it down. CreateLogger builds a rolling, zip-archiving file target, or a
 * null target when no file name is configured. It wraps that target in an async wrapper registered
 * under the logger name, installs level rules through DoSetLogLevels and returns the slf4net
 * logger of that name. SetLogLevels runs DoSetLogLevels against the global NLog configuration.
 * Every method here reads and changes that global state, so all instances share it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using NLog;
using NLog.Config;
using NLog.Targets;
using NLog.Targets.Wrappers;
using slf4net;
using slf4net.NLog;
using OBNELIN.Marker.Assets;
using NLog.Layouts;
using NLog.Common;

namespace OBNELIN.Marker.Configuration
{
  internal class NLogLogManager : IInternalLogManager
  {
    public const string ApplicationLoggerName = "OBNELINMarker";

    /// <summary>
    /// Translates each LoggerLevel to the matching NLog level; a level missing from this map makes
    /// DoSetLogLevels throw KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<LoggerLevel, NLog.LogLevel> _logLevelMap;
    public NLogLogManager()
    {
      _logLevelMap = new Dictionary<LoggerLevel, NLog.LogLevel>
      {
        { LoggerLevel.Off, NLog.LogLevel.Off },
        { LoggerLevel.Info, NLog.LogLevel.Info },
        { LoggerLevel.Warn, NLog.LogLevel.Warn },
        { LoggerLevel.Error, NLog.LogLevel.Error },
        { LoggerLevel.Debug, NLog.LogLevel.Debug },
        { LoggerLevel.Trace, NLog.LogLevel.Trace },
      };

      // NLog's own diagnostics go to this relative path at Trace level, so the file lands in the
      // process's current working directory.
      InternalLogger.LogFile = "NLogInternal.log";
      InternalLogger.LogLevel = NLog.LogLevel.Trace;
    }

    public Type GetLoggerFactoryType() => typeof(NLogLoggerFactory);

    public slf4net.ILogger CreateLogger(string name, LoggerConfiguration loggerConfiguration, string applicationDataDirectory)
    {
      // Reuses the global configuration when one exists, so repeated CreateLogger calls add their
      // targets to the same object.
      var config = LogManager.Configuration ?? new LoggingConfiguration();

      Target fileTarget = null;

      // create file target
      if (!string.IsNullOrWhiteSpace(loggerConfiguration.FileName))
      {
        // A null applicationDataDirectory becomes empty, which leaves the logs directory relative
        // to the working directory.
        var logsDirectory = Path.Combine(applicationDataDirectory ?? string.Empty,
                                         loggerConfiguration.DirectoryName);
        var logFileName = Path.Combine(logsDirectory, loggerConfiguration.FileName);

        // create archive directory
        var logArchiveDirectory = Path.Combine(logsDirectory, CommonStrings.logArchiveDirName);
        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(logArchiveDirectory);

        // archive filename must include the extension of the log file
        var logFileNameWithoutExtension = Path.GetFileNameWithoutExtension(loggerConfiguration.FileName);
        // With Date numbering, {#} is replaced by a timestamp in ArchiveDateFormat, so FileName
        // "marker.log" gives archives named marker-yyyyMMddHHmmss.zip in the archive folder.
        var archiveNameFormat = Path.Combine(logArchiveDirectory, logFileNameWithoutExtension + "-{#}.zip");
        
        // Unset configuration values fall back to a 10,000,000-byte archive threshold, ten kept
        // archives, no deletion, and archiving of the previous file at startup.
        fileTarget = new FileTarget
        {
          Layout =
              "${longdate:universalTime=false}" +
              "\t${level}" +
              "\t${callsite:className=True:includeSourcePath=False:methodName=False:includeNamespace=False:padding=-25:fixedLength=True}" +
              "\t${callsite:className=False:includeSourcePath=False:methodName=True:includeNamespace=False:padding=-25:fixedLength=True}" +
              "\t${threadid}" +
              "\t${message}" +
              "\t${exception:format=@}",
          Encoding = Encoding.UTF8,
          FileName = logFileName,
          Name = loggerConfiguration.FileName,

          EnableArchiveFileCompression = true,
          ArchiveAboveSize = loggerConfiguration.ArchiveAboveSize ?? 10000000L,
          MaxArchiveFiles = loggerConfiguration.MaxArchiveFiles ?? 10,
          ArchiveFileName = archiveNameFormat,
          ArchiveNumbering = ArchiveNumberingMode.Date,
          ArchiveDateFormat = "yyyyMMddHHmmss",

          ConcurrentWrites = false,
          DeleteOldFileOnStartup = loggerConfiguration.DeleteOldFileOnStartup ?? false,
          ArchiveOldFileOnStartup = loggerConfiguration.ArchiveOldFileOnStartup ?? true,
        };
      }

      // create null target if no file target exists
      fileTarget ??= new NullTarget();

      // create async wrapper for file target
      var fileWrapper = new AsyncTargetWrapper(fileTarget) { Name = name };

      // add wrapper target to configuration
      config.AddTarget(name, fileWrapper);

      // set log level and apply config to existing loggers
      DoSetLogLevels(name, loggerConfiguration.Levels, config);

      // When a global configuration already existed, config is that same object and has already
      // been changed in place; only a new configuration gets installed here.
      NLog.LogManager.Configuration ??= config;

      // Pushes the new targets and rules to loggers that were already handed out.
      LogManager.ReconfigExistingLoggers();

      // create abstraction logger
      return LoggerFactory.GetLogger(name);
    }

    /// <summary>
    /// NLog is only reconfigured when DoSetLogLevels actually replaced rules for the name.
    /// </summary>
    public void SetLogLevels(string name, ISet<LoggerLevel> loggerLevels)
    {
      // reconfigure existing loggers if needed
      if (!DoSetLogLevels(name, loggerLevels)) return;

      LogManager.ReconfigExistingLoggers();
    }

    /// <summary>
    /// Returns true when a target named name got new rules. Example: rules for Info and Error exist
    /// and {Error, Info} is requested, so the sets match, nothing changes and false is returned. On
    /// the first call from CreateLogger no rule targets the new wrapper, so any non-empty request
    /// differs and adds rules, while an empty request matches and adds none.
    /// </summary>
    private bool DoSetLogLevels(string name, ISet<LoggerLevel> loggerLevels, LoggingConfiguration config = null)
    {
      // Writes pending async messages before their targets and rules are removed below.
      LogManager.Flush();

      config ??= LogManager.Configuration;

      // With no configuration yet there is nothing to change.
      if (config == null) return false;

      var wrappers = config.ConfiguredNamedTargets;

      var reconfigExistingLoggers = false;

      foreach (var wrapper in wrappers.Where(wrapper => wrapper.Name == name))
      {
        // create a list with all specified levels
        var logLevels = config.LoggingRules
                              .Where(rule => rule.Targets.Contains(wrapper))
                              .SelectMany(x => x.Levels)
                              .ToHashSet();

        // check wether specified levels are different from existing ones, if not: continue
        if (logLevels.SetEquals(loggerLevels.Select(x => _logLevelMap[x]).ToHashSet())) continue;

        // if the configured levels are not equal to the ones specified, we need to remove the rule in order
        // to be able to change it
        config.LoggingRules
              .Where(rule => rule.Targets.Contains(wrapper))
              .ToList()
              .ForEach(rule => config.LoggingRules.Remove(rule));

        config.RemoveTarget(wrapper.Name);

        // set logLevels on wrapper
        if (loggerLevels.All(x => x == LoggerLevel.Off))
          config.AddRule(NLog.LogLevel.Off, NLog.LogLevel.Off, wrapper, wrapper.Name);
        else
        {
          // Each level gets its own rule with equal minimum and maximum, so only the listed levels
          // pass: {Info, Error} logs Info and Error but not Warn. An empty set takes the Off
          // branch above, because All is true when there are no elements.
          foreach(var level in loggerLevels)
          {
            config.AddRule(_logLevelMap[level], _logLevelMap[level], wrapper, wrapper.Name);
          }  
        }
          

        reconfigExistingLoggers = true;
      }

      return reconfigExistingLoggers;
}

    /// <summary>
    /// NLog counts suspend and resume calls, so logging returns only after as many enables as
    /// disables. The switch is global, not per logger.
    /// </summary>
    public void SetEnabled(bool isEnabled)
    {
      if (isEnabled) LogManager.ResumeLogging();
      else LogManager.SuspendLogging();
    }

    /// <summary>
    /// Shuts down NLog for the whole process, flushing and closing every target, including those of
    /// other loggers.
    /// </summary>
    public void Dispose()
    {
      LogManager.Shutdown();
    }
  }
}
