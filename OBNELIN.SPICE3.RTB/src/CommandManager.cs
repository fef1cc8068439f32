/*
 * Acts as a shared hub for command state: the list manager, font manager, list executor and four
 * named card-variable collections (booleans, integers, mark counters and signals). The integer
 * collection is seeded with the predefined error-code variable both at construction and after
 * every reset. ResetToDefaults returns the whole system to defaults in a fixed sequence under a
 * private lock. InitStandAlone loads a stand-alone list, an optional error list and their
 * sub-lists, then loads every variable collection. SignalMonitor is the object that waiting
 * threads block on and that WakeupSignalsWithError pulses.
 */
using System;
using System.Threading;

using NLog;

using OBNELIN.SPICE3.Driver;
using OBNELIN.SPICE3.RTB.ListCommand;

namespace OBNELIN.SPICE3.RTB {

  internal class CommandManager {
    /// <summary>
    /// Created once when the type is first used; callers reach the shared state through this
    /// property.
    /// </summary>
    internal static CommandManager Instance { get; } = new CommandManager();
    private static readonly Logger _log = LogManager.GetCurrentClassLogger();

    private readonly object _lock = new object();

    internal readonly ListManager listManager = new ListManager();
    internal readonly FontManager fontManager = new FontManager();
    internal readonly ListExecutor listExecutor = ListExecutor.Instance;
    internal readonly CardVariableCollection<CardVariable<bool>, bool> BooleanVariables = new CardVariableCollection<CardVariable<bool>, bool>("boolean");
    internal readonly CardVariableCollection<CardVariable<int>, int> IntegerVariables = new CardVariableCollection<CardVariable<int>, int>("integer");
    internal readonly CardVariableCollection<CardVariable<int>, int> MarkCounters = new CardVariableCollection<CardVariable<int>, int>("markCounter");
    internal readonly CardVariableCollection<ExtendedCardVariable<bool>, bool> Signals = new CardVariableCollection<ExtendedCardVariable<bool>, bool>("signal");

    /// <summary>
    /// Plain lock object; threads wait on it, and it is pulsed under lock in
    /// WakeupSignalsWithError.
    /// </summary>
    internal readonly object SignalMonitor = new object();

    /// <summary>
    /// Set when an abort wakes the threads waiting on SignalMonitor.
    /// </summary>
    internal bool SignalError;

    public CommandManager() {
      InitPredefinedVariables();
    }
    /// <summary>
    /// Keyed by SystemConfigManager.ErrorCodeVariableHash and starting at 0; ResetToDefaults calls
    /// this again after clearing the collections so the variable is always present.
    /// </summary>
    public void InitPredefinedVariables() {
      IntegerVariables.TryAdd(SystemConfigManager.ErrorCodeVariableHash, new CardVariable<int>(PredefinedVariables.ErrorCodeVariableName, 0));
    }

    internal void ResetToDefaults() {
      // TryEnter does not wait: if another thread is already resetting, this call returns at once
      // and performs no reset.
      if (!Monitor.TryEnter(_lock))
        return;
      try {
        // Pending configuration updates are flushed and list execution is aborted, with blocking
        // requested and errors suppressed, before any subsystem is reset.
        ConfigurationUpdater.Instance.Flush();
        listExecutor.AbortExecutionAndReset(block: true, suppressErrors: true);
        MotfSysOperations.Instance.ResetToDefaults();
        QuadratureDecoderSysOperations.Instance.ResetToDefaults();
        PortSysOperations.Instance.ResetToDefaults();
        EngineSysOperations.Instance.ResetToDefaults();
        SystemClock.ResetToDefaults();

        listManager.ResetToDefaults();
        fontManager.ResetToDefaults();
        BooleanVariables.Clear();
        IntegerVariables.Clear();
        MarkCounters.Clear();
        Signals.Clear();
        // The Clear calls above also removed the error-code variable, so it is added back here.
        InitPredefinedVariables();

        SystemConfigManager.Instance.ResetToDefaults();

        HeadCorrection.Instance.Reset();

        MotfConfigManager.Instance.ResetToDefaults();
        ScannerConfigManager.Instance.ResetToDefaults();

        PowerCorrection.Instance.LoadCorrection();
        // Power calibration is reloaded separately for index 0 and index 1.
        PowerCalibration.Instance.LoadCalibration(0);
        PowerCalibration.Instance.LoadCalibration(1);

        LaserConfigManager.Instance.ResetToDefaults();
        GpioConfigManager.Instance.ResetToDefaults();
        QuadratureDecoderConfigManager.Instance.ResetToDefaults();
        EventConfigManager.Instance.ResetToDefaults();
        SpiConfigManager.Instance.ResetToDefaults();
        AdapterBoardManager.Instance.ExecuteAdapterBoardExtensions();

        ProcessVariableManager.Instance.ResetToDefaults();
        MotorManager.Instance.ResetToDefaults();
        MotorConfigManager.Instance.ResetToDefaults();
        MotorVariableManager.Instance.ResetToDefaults();

        // Forces a blocking full garbage collection, so the reset does not return until the
        // collection has finished.
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true);
      } finally {
        Monitor.Exit(_lock);
      }
    }

    /// <summary>
    /// A negative errorList, or one equal to standAloneList, means there is no separate error list;
    /// for example, (3, 5) loads lists 3 and 5 and passes 5 on, while (3, 3) or (3, -1) loads only
    /// list 3 and passes null.
    /// </summary>
    internal void InitStandAlone(int standAloneList, int errorList) {
      listManager.Load(standAloneList);
      if (standAloneList != errorList && errorList >= 0)
        listManager.Load(errorList);
      // Reads the stand-alone list through the indexer and discards the result; only the access
      // itself takes place.
      _ = listManager[standAloneList];
      int cnt = listManager.LoadAllSubLists(standAloneList, standAloneList == errorList || errorList < 0 ? null : errorList);
      _log.Warn($"Loaded {cnt} lists for stand-alone mode!");
      BooleanVariables.LoadAll();
      IntegerVariables.LoadAll();
      MarkCounters.LoadAll();
      Signals.LoadAll();
    }

    /// <summary>
    /// Monitor.PulseAll may only be called while holding SignalMonitor, hence the lock; every
    /// waiting thread is woken, and SignalError is not changed here.
    /// </summary>
    internal void WakeupSignalsWithError() {
      lock (SignalMonitor) {
        Monitor.PulseAll(SignalMonitor);
      }
    }
  }
}
