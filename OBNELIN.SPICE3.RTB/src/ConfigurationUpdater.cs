/*
 * Gathers configuration and head-correction changes during an update window, then applies them
 * together when the window closes. Each change goes into two parallel buffers: one holds the
 * requested values, the other holds what the manager held at deferral time. On deactivation the
 * deferred buffer is applied. If that fails, backup correction files are restored, head
 * corrections are invalidated and the previous buffer is applied, then an AggregateException is
 * thrown. Flush runs however deactivation ends, so a failed update still leaves the updater idle.
 */
using JetBrains.Annotations;
using NLog;
using System;
using System.Net;

namespace OBNELIN.SPICE3.RTB;

[PublicAPI]
internal class ConfigurationUpdater
{
    private readonly Logger _log;

    /// <summary>
    /// Holds the host that opened the current update; Flush resets it to null, and activating with
    /// a null host also leaves it null.
    /// </summary>
    internal IPEndPoint EndPoint { get; private set; } // can be null!

    public bool UpdateActive
    {
        get { return _updateActive; }
    }

    /// <summary>
    /// Values to apply when the update ends; every Defer method adds the same entry to both
    /// buffers.
    /// </summary>
    private readonly ConfigurationBuffer _deferredConfigurations = new();
    /// <summary>
    /// Rollback values: the manager's Config read at deferral time, or the same head/correction
    /// entries for corrections.
    /// </summary>
    private readonly ConfigurationBuffer _previousConfigurations = new();
    private bool _updateActive;

    private ConfigurationUpdater()
    {
        _log = LogManager.GetLogger(GetType().FullName);
    }

    /// <summary>
    /// Opens (activate true) or closes (false) the update window; activation only records state,
    /// while deactivation does the apply, cleanup and rollback work.
    /// </summary>
    internal void ActivateUpdate(bool activate, IPEndPoint host) // null should only be allowed for deactivation requests
    {
        if (activate)
        {
            if (_updateActive) throw new ArgumentException($"ConfigurationUpdate is already active! Nesting BeginUpdate calls is not allowed! " +
                                                           $"ConfigurationUpdate was activated by {EndPoint}");
            _updateActive = true;
            EndPoint = host;
        }
        else
        {
            if (!_updateActive) throw new ArgumentException("ConfigurationUpdate is not active! Disabling is not possible!");
            // The host match is enforced only when both sides are non-null, so a null host can
            // close an update opened by any connection.
            if (host != null && EndPoint != null && !host.Equals(EndPoint)) throw new ArgumentException($"ConfigurationUpdate must be deactivated by the same connection that activated it! " +
                                                                                                        $"Activated by {EndPoint} can not be deactivated by {host}");
            try
            {
                Exception innerEx = null;
                try
                {
                    // Any correction change without a deferred scanner config adds the current
                    // scanner config to both buffers, so Apply re-applies it after the
                    // corrections.
                    if ((_deferredConfigurations.ContainsCorrections || _deferredConfigurations.ContainsDeleteCorrections || _deferredConfigurations.StoreCorrection) && !_deferredConfigurations.ContainsScannerConfig)
                    {
                        // update the ScanHeadFormat (in case the corrections for extra axes = heads changed)
                        _deferredConfigurations.Add(ScannerConfigManager.Instance.Config, ScannerConfigManager.Instance);
                        _previousConfigurations.Add(ScannerConfigManager.Instance.Config, ScannerConfigManager.Instance);
                    }

                    _deferredConfigurations.Apply();
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "Applying new configurations did not succeed. Reverting everything to previous state!");
                    // The failure is kept rather than rethrown so the correction-file cleanup
                    // below can choose between restoring and deleting before the rollback.
                    innerEx = ex;
                }

                if (_previousConfigurations.ContainsCorrections)
                {
                    foreach (int v in _previousConfigurations._corrections.Keys)
                    {
                        foreach (int c in _previousConfigurations._corrections[v])
                        {
                            // delete any .active temp corrections that exist in this list
                            // if Apply() was successful, all those restored .active corrections from the backup .old correction files should also be deleted!
                            // in any other case, the backup .old correction files should be given back their original names, as they were before BeginUpdate()

                            string correctionFile = HeadCorrection.Instance.GetTempCorrectionFilePath(v, c);
                            // The backup sits next to the temp file with ".old" appended, e.g.
                            // path "x" has backup "x.old".
                            string oldCorrectionFile = correctionFile + ".old";
                            if (System.IO.File.Exists(oldCorrectionFile))
                            {
                                if (innerEx != null)
                                {
                                    // exception happened, restore backup
                                    System.IO.File.Move(oldCorrectionFile, correctionFile, true);
                                }
                                else
                                {
                                    // Apply() successful, delete temp files
                                    System.IO.File.Delete(oldCorrectionFile);
                                }
                            }
                            else
                            {
                                // No backup exists, so nothing is restored; on failure the temp
                                // file is deleted, while on success it is left in place.
                                if (innerEx != null)
                                {
                                    // backup does not exist, but temp file does, this means this temp file was new during the update => delete temp file as an exception happened 
                                    System.IO.File.Delete(correctionFile);
                                }
                            }
                        }
                    }

                    // Correction entries are dropped once their files are handled, before any
                    // rollback Apply runs.
                    _previousConfigurations._corrections.Clear();
                    if (innerEx != null)
                    {
                        // revert to old scan-correction table in head's non-volatile memory
                        HeadCorrection.Instance.Invalidate();
                    }
                }

                // if apply was not successful, attempt to rollback (to previous state)
                if (innerEx != null)
                {
                    Exception outerEx;
                    try
                    {
                        // The rollback does not store the corrections.
                        _previousConfigurations.StoreCorrection = false;
                        // Storing is switched off first, so the rollback Apply runs with
                        // StoreCorrection false in the previous buffer.
                        _previousConfigurations.Apply();
                    }
                    catch (Exception ex)
                    {
                        outerEx = ex;
                        // Both the apply failure and the rollback failure are reported together.
                        throw new AggregateException("Unable to apply new configurations, reverting to previous state was not possible!", new[] { innerEx, outerEx });
                    }

                    // Even a successful rollback throws, so callers learn the new configuration
                    // was not applied.
                    throw new AggregateException("Unable to apply new configurations, everything was reverted to previous state!", innerEx);
                }
            }
            finally
            {
                // Runs on success and on both throw paths.
                Flush();
            }
        }
    }

    /// <summary>
    /// The manager's current Config is captured as the rollback value, so this must be called
    /// before that manager's config changes.
    /// </summary>
    internal void DeferConfiguration(IConfig config, IConfigManager manager)
    {
        _deferredConfigurations.Add(config, manager);
        _previousConfigurations.Add(manager.Config, manager);
    }

    internal void DeferDeleteCorrection(int head, int correction)
    {
        // Deletes must come before any SetCorrection or StoreCorrection in the same update,
        // otherwise this throws.
        if (_deferredConfigurations.ContainsCorrections || _deferredConfigurations.StoreCorrection)
        {
            throw new NotSupportedException("API call sequence not supported during update, should be DeleteCorrection -> SetCorrection -> StoreCorrection");
        }

        _deferredConfigurations.Delete(head, correction);
        _previousConfigurations.Delete(head, correction);
    }

    internal void DeferCorrection(int head, int correction)
    {
        // SetCorrection after StoreCorrection is rejected, which keeps the order Delete → Set →
        // Store.
        if (_deferredConfigurations.StoreCorrection)
        {
            throw new NotSupportedException("API call sequence not supported during update, should be DeleteCorrection -> SetCorrection -> StoreCorrection");
        }

        _deferredConfigurations.Add(head, correction);
        _previousConfigurations.Add(head, correction);
    }

    internal void DeferStoreCorrection()
    {
        _deferredConfigurations.StoreCorrection = true;
        _previousConfigurations.StoreCorrection = true;
    }

    /// <summary>
    /// Discards both buffers without applying them and marks the updater inactive, allowing a new
    /// ActivateUpdate(true).
    /// </summary>
    internal void Flush()
    {
        _deferredConfigurations.Clear();
        _previousConfigurations.Clear();
        _updateActive = false;
        EndPoint = null;
    }

    /// <summary>
    /// The single shared instance, since the constructor is private.
    /// </summary>
    public static ConfigurationUpdater Instance { get; } = new();
}
