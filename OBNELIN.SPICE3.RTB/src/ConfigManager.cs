/*
 * Provides a generic base for a configuration of type T that is kept as a JSON file in the
 * spice3APP directory. LoadConfig reads the file with DataContractJsonSerializer; when that fails
 * or the version check rejects it, registered older-format converters are tried, and as a last
 * resort factory defaults are used. A missing file is replaced by defaults, which are also written
 * to disk. Assigning Config is handed to ConfigurationUpdater while an update is active; otherwise
 * the value is version-checked, stored, and, once Init has finished, verified and applied by the
 * subclass, reverting to the previous value if that fails. StoreConfig writes to a temporary file
 * and then renames it over the real path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;

using NLog;
using OBNELIN.SPICE3.Driver;
using OBNELIN.SPICE3.RTB.DeprecatedConfig;

namespace OBNELIN.SPICE3.RTB {


  public abstract class ConfigManager<T> : IConfigManager
         where T : class, IConfig, new() {
    /// <summary>
    /// Named after the concrete subclass, so log lines show which configuration they concern.
    /// </summary>
    protected NLog.Logger log { get; }
    protected bool _IsInitialized { get; private set; }

    /// <summary>
    /// Each read first calls the RefreshConfig hook, which does nothing unless a subclass overrides
    /// it.
    /// </summary>
    public T Config {
      get {
        RefreshConfig();
        return _config;
      }
      set {
        if (ConfigurationUpdater.Instance.UpdateActive)
          ConfigurationUpdater.Instance.DeferConfiguration(value, this);
        else
          ((IConfigManager)this).SetAndUpgradeConfig(value);
      }
    }
    IConfig IConfigManager.Config => Config;

    /// <summary>
    /// Tried in the order they were added; the first one that qualifies and loads without error
    /// wins.
    /// </summary>
    private readonly List<OldConfig> _ConverterConfigs = new List<OldConfig>();
    private readonly string _absolutePath;
    /// <summary>
    /// Volatile so other threads see the newest reference after a swap in SetAndUpgradeConfig.
    /// </summary>
    protected volatile T _config;

    protected abstract void ApplyConfig();
    public ConfigManager(string fileName) {
      _IsInitialized = false;
      log = LogManager.GetLogger(GetType().FullName);
      _absolutePath = Path.Combine(FileManager.FileDirs[DirectorySelector.spice3APP], fileName);
    }

    protected virtual T InitializeConfig() {
      return new T();
    }
    protected virtual void RefreshConfig() { }


    /// <summary>
    /// _IsInitialized stays false while ResetToDefaults runs, so the initial load only stores the
    /// config without calling Verify or ApplyConfig; assignments made after this point are applied.
    /// </summary>
    public virtual void Init() {
      _IsInitialized = false;
      ResetToDefaults();
      _IsInitialized = true;
    }

    public void AddConverterConfig(OldConfig oldConfig) {
      _ConverterConfigs.Add(oldConfig);
    }

    public virtual void ResetToDefaults() {
      LoadConfig();
    }

    public virtual bool Verify() {
      return true;
    }

    /// <summary>
    /// Skips converters whose version is below fileVersion; with the default of -1, every converter
    /// with a version of at least -1 qualifies. Example: a file at 2.00 with converters 1.00 and
    /// 3.00 skips 1.00 and tries 3.00. A converter that throws is logged and the next one is tried;
    /// if none succeeds, ApplicationException is thrown.
    /// </summary>
    private T loadWithOldConfig(int fileVersion = -1) {
      string errorMessage;
      foreach (OldConfig oldConfig in _ConverterConfigs) {
        try {
          if (oldConfig.GetConfigVersion() >= fileVersion) {
            errorMessage = $"Attempting to load config file {_absolutePath} for {typeof(T).Name} using version {oldConfig.GetConfigVersion():0.00}";
            log.Info(errorMessage);
            T newConfig = InitializeConfig();
            using (FileStream fs = File.Open(_absolutePath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
              DataContractJsonSerializer jsonSer = new DataContractJsonSerializer(oldConfig.GetType());
              // The file is read as the converter's type, and that object's Convert fills a fresh
              // default T.
              OldConfig loadedConfig = (OldConfig)Convert.ChangeType(jsonSer.ReadObject(fs), oldConfig.GetType());
              loadedConfig.Convert(newConfig);
            }
            return newConfig;
          }
        } catch (Exception e) {
          errorMessage = $"Error loading config file {_absolutePath} for {typeof(T).Name} using version {oldConfig.GetConfigVersion():0.00}";
          log.Error(e, errorMessage);
          continue;
        }
      }
      errorMessage = $"Deserializing {_absolutePath} for {typeof(T).Name} failed. Could not successfully load with any of the previous versions.";
      throw new ApplicationException(errorMessage);
    }

    void IConfigManager.SetAndUpgradeConfig(IConfig config) {
      // A config of the wrong type becomes null here; calling VersionChecker on null then throws,
      // and the catch below falls back to defaults.
      SetAndUpgradeConfig(config as T);
    }

    private void SetAndUpgradeConfig(T config) {
      T upgradedConfig = config;
      T oldConfig = _config;
      try {
        // Only an exception matters here; the returned bool is ignored.
        upgradedConfig.VersionChecker();
      } catch (Exception ex) {
        string errMsg;
        if (ex.GetType() == typeof(VersionMismatchException)) {
          errMsg = $"Stored config file {this._absolutePath} for {typeof(T).Name} is version {upgradedConfig.GetConfigVersion():0.00}. " +
            $"This firmware supports version <= {((IConfig)Activator.CreateInstance(upgradedConfig.GetType())).GetConfigVersion():0.00}. Either update the firmware, or remove the config file manually. " +
            $"Using default config values without changing stored config. Please overwrite the config";
        } else {
          errMsg = $"Loading {this._absolutePath} for {typeof(T).Name} failed. Using default config values without changing stored config. Please overwrite the config";
        }
        log.Error(ex, errMsg);
        upgradedConfig = InitializeConfig();
      }
      _config = upgradedConfig;
      // Before Init completes, the value is stored but neither verified nor applied.
      if (!_IsInitialized)
        return;
      try {
        if (!Verify())
          throw new ArgumentException("Config could not be applied because verification failed!");
        ApplyConfig();

      } catch (Exception ex) {
        // Falls back to a new default if there was no previous config; the restored value is
        // applied and the original exception is rethrown, unless this ApplyConfig call itself
        // throws, in which case its exception propagates instead.
        _config = oldConfig ?? InitializeConfig();
        string errMsg = $"Applying new configuration failed with an exception, reverting to previous configuration. Error was: {ex}";
        log.Error(ex, errMsg);
        ApplyConfig();
        throw;
      }
    }

    public virtual void LoadConfig() {
      try {
        if (!File.Exists(_absolutePath)) {
          log.Warn("{0} not found, using factory default instead.", _absolutePath);
          // Assignments through Config take the setter's path, so they may be deferred or applied.
          Config = InitializeConfig();
          StoreConfig();
        } else {
          try {
            using (FileStream fs = File.Open(_absolutePath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
              DataContractJsonSerializer jsonSer = new DataContractJsonSerializer(typeof(T));
              if (!(jsonSer.ReadObject(fs) is T deserializedConfig)) {
                throw new NullReferenceException("Config data could not be de-serialized!");
              }
              // When VersionChecker returns false, the older converters are tried, starting from
              // the version stored in the file.
              Config = deserializedConfig.VersionChecker() ? deserializedConfig : loadWithOldConfig(deserializedConfig.GetConfigVersion());
            }
          } catch (Exception e) {
            string err = $"Deserializing {_absolutePath} for {typeof(T).Name} failed. Attempting to load with older version(s).";
            log.Error(e, err);
            // Any failure above, including one raised while applying through the setter, retries
            // with every converter regardless of version.
            Config = loadWithOldConfig();
          }
          log.Debug("{0}, Version: {1:0.00}", _absolutePath, Config.GetConfigVersion());
        }
      } catch (Exception e) {
        string err = $"Deserializing {_absolutePath} for {typeof(T).Name} failed. Using default config values without changing stored config. Please overwrite the config.";
        log.Error(e, err);
        // The file on disk is left untouched; only the in-memory config becomes the default.
        Config = InitializeConfig();
      }
    }

    public virtual void StoreConfig() {
      try {
        log.Info("Storing {0} in '{1}', Version: {2}", typeof(T).Name, _absolutePath, this._config.GetConfigVersion());
        string tempFileName = _absolutePath + ".tmp";
        using (FileStream fs = File.Open(tempFileName, FileMode.Create)) {
          T tmpSer = this._config;
          // Reflection on T's direct base type stamps the live _config object with the current
          // version before writing. If that base type has no ConfigVersion property, the null
          // result throws and the failure surfaces as an IOException.
          tmpSer.GetType().BaseType.GetProperty("ConfigVersion",
                                                              System.Reflection.BindingFlags.Instance |
                                                              System.Reflection.BindingFlags.Public |
                                                              System.Reflection.BindingFlags.NonPublic)
                                                              .SetValue(tmpSer, new T().GetConfigVersion());
          DataContractJsonSerializer jsonSer = new DataContractJsonSerializer(typeof(T));
          jsonSer.WriteObject(fs, tmpSer);
        }
        // The real file is only replaced once the temporary file exists and is non-empty.
        if (!File.Exists(tempFileName)) {
          throw new FileNotFoundException(tempFileName);
        }
        FileInfo fi = new FileInfo(tempFileName);
        if (fi.Length <= 0) {
          throw new Exception($"File is empty: {tempFileName}");
        }
        // The temporary file is renamed onto the real path, with the .bak name passed for the
        // previous file.
        NativeFile.RenameWithBackup(oldFileName: tempFileName, newFileName: _absolutePath, $"{_absolutePath}.bak");
        log.Info("Stored {0} in '{1}', Version: {2}", typeof(T).Name, this._absolutePath, this._config.GetConfigVersion());
      } catch (Exception e) {
        // Every failure is rethrown as an IOException that carries the original exception as its
        // inner exception.
        throw new IOException($"Unable to serialize {_absolutePath} to disk.", e);
      }
    }
  }
}
