/*
 * Buffers configuration changes so they can be pushed out together: config objects keyed by their
 * runtime type along with their managers, plus per-head sets of field corrections to delete or
 * set. Apply hands each buffered config to its manager. A scanner config with pending correction
 * work follows a special sequence: deletions first, then the config set with field correction
 * disabled, then the corrections set, the original flags restored and the config set again, and
 * finally an optional store. If anything fails on the first pass, Apply runs over every type a
 * second time, and exceptions in that pass propagate.
 */
using System;
using System.Collections.Generic;

using NLog;

namespace OBNELIN.SPICE3.RTB {
  internal class ConfigurationBuffer {

    internal bool StoreCorrection { get; set; }
    internal bool ContainsDeleteCorrections { get => _deleteCorrections.Count > 0; }
    internal bool ContainsCorrections { get => _corrections.Count > 0; }
    internal bool ContainsScannerConfig { get => _configurations.ContainsKey(typeof(ScannerConfig)); }

    private readonly Dictionary<int, HashSet<int>> _deleteCorrections = new Dictionary<int, HashSet<int>>();

    internal readonly Dictionary<int, HashSet<int>> _corrections = new Dictionary<int, HashSet<int>>();

    private readonly Dictionary<Type, IConfig> _configurations = new Dictionary<Type, IConfig>();

    private readonly Dictionary<Type, IConfigManager> _manager = new Dictionary<Type, IConfigManager>();

    private readonly Logger _log;

    internal ConfigurationBuffer() {
      _log = LogManager.GetLogger(GetType().FullName);
    }

    /// <summary>
    /// The retry pass applies every buffered type again, not just those that failed. The buffer is
    /// not cleared here; callers use Clear.
    /// </summary>
    internal void Apply() {
      bool tryAgain = false;
      foreach (Type t in _configurations.Keys) {
        try {
          applyConfig(t);
        } catch (Exception e) {
          tryAgain = true;
          _log.Warn(e, "Applying " + t.Name + " for the first time failed. Trying again!");
        }
      }
      if (tryAgain) {
        foreach (Type t in _configurations.Keys) {
          applyConfig(t);
        }
      }
    }

    private void applyConfig(Type t) {
      IConfig config = _configurations[t];
      IConfigManager manager = _manager[t];
      // Takes the correction path only for a non-null ScannerConfig, and only when deletions,
      // corrections or a store are pending; anything else goes straight to its manager.
      if (config != null && config.GetType() == typeof(ScannerConfig) && (_corrections.Count > 0 || _deleteCorrections.Count > 0 || StoreCorrection)) {
        deleteCorrections();
        applyCorrections((ScannerConfig)config, manager);
        storeCorrections();
      } else
        manager.SetAndUpgradeConfig(config);
    }

    private void deleteCorrections() {
      Exception deleteException = null;
      // Iterating over copies allows removal during the loop. Every deletion is attempted, the
      // last failure is rethrown at the end, and the sets are emptied regardless, so failed
      // deletions are not retried.
      foreach (int effector in new List<int>(_deleteCorrections.Keys)) {
        foreach (int correction in new List<int>(_deleteCorrections[effector])) {
          try {
            HeadCorrection.Instance.Delete(effector, correction);
            _deleteCorrections[effector].Remove(correction);
          } catch (Exception e) {
            _log.Error(e, $"Unable to delete correction {effector}/{correction}!");
            deleteException = e;
          }
        }
        _deleteCorrections.Remove(effector);
      }
      _deleteCorrections.Clear();
      if (deleteException != null)
        throw deleteException;
    }

    private void applyCorrections(ScannerConfig sc, IConfigManager cm) {
      // Records each head's field-correction flag so it can be restored after the corrections are
      // set.
      bool[] original = new bool[sc.Heads.Length];
      for (int i = 0; i < sc.Heads.Length; ++i) {
        //switch correction off to not overwrite correction!
        original[i] = sc.Heads[i].EnableFieldCorrection;
        sc.Heads[i].EnableFieldCorrection = false;
      }
      // Setting the config with correction disabled keeps this call from overwriting the
      // correction.
      cm.SetAndUpgradeConfig(sc);

      //switch correction on but only AFTER the config is set!
      try {
        Exception applyException = null;
        // Failures are handled as for deletions: all corrections are attempted, the buffer is
        // emptied, and the last exception is rethrown.
        foreach (int effector in new List<int>(_corrections.Keys)) {
          foreach (int correction in new List<int>(_corrections[effector])) {
            try {
              HeadCorrection.Instance.SetCorrection(effector, correction);
              _corrections[effector].Remove(correction);
            } catch (Exception e) {
              _log.Error(e, $"Unable to apply correction {effector}/{correction}!");
              applyException = e;
            }
          }
          _corrections.Remove(effector);
        }
        _corrections.Clear();
        if (applyException != null)
          throw applyException;
      } finally {
        // The flags are restored even on failure, but the second set below only runs if no
        // exception occurred.
        for (int i = 0; i < sc.Heads.Length; ++i) {
          sc.Heads[i].EnableFieldCorrection = original[i];
        }
      }
      cm.SetAndUpgradeConfig(sc);
    }

    private void storeCorrections() {
      // Stores at most once per request, then resets the flag.
      if (StoreCorrection) {
        HeadCorrection.Instance.StoreCorrection();
        StoreCorrection = false;
      }
    }

    /// <summary>
    /// A later config of the same runtime type replaces the earlier config and its manager.
    /// </summary>
    internal void Add(IConfig config, IConfigManager manager) {
      Type t = config.GetType();
      if (_configurations.ContainsKey(t)) {
        _configurations[t] = config;
        _manager[t] = manager;
      } else {
        _configurations.Add(t, config);
        _manager.Add(t, manager);
      }
    }

    /// <summary>
    /// Repeated requests for the same head and correction collapse into one entry.
    /// </summary>
    internal void Delete(int head, int correction) {
      if (_deleteCorrections.ContainsKey(head)) {
        if (!_deleteCorrections[head].Contains(correction))
          _deleteCorrections[head].Add(correction);
      } else {
        _deleteCorrections.Add(head, new HashSet<int>());
        _deleteCorrections[head].Add(correction);
      }
    }

    internal void Add(int head, int correction) {
      if (_corrections.ContainsKey(head)) {
        if (!_corrections[head].Contains(correction))
          _corrections[head].Add(correction);
      } else {
        _corrections.Add(head, new HashSet<int>());
        _corrections[head].Add(correction);
      }
    }

    /// <summary>
    /// Discards every pending config, manager and correction, and cancels any requested store.
    /// </summary>
    internal void Clear() {
      _configurations.Clear();
      _corrections.Clear();
      _deleteCorrections.Clear();
      _manager.Clear();
      StoreCorrection = false;
    }
  }
}
