/*
 * Runs a background thread that polls each configured scan head with a status command and turns
 * repeated bad replies or repeated communication failures into a scanner error. EnableMonitoring
 * starts or stops that thread through the shared _monitoringActive flag, which the loop re-reads
 * on each pass and between axis checks. Each pass reads the current monitoring config, skips
 * polling while a list abort is in progress, and then sleeps for the configured period. A failure
 * that reaches the threshold triggers a scanner error and waits for the abort to begin. Unless
 * ContinueOnError is set, it also sets the ScannerError state, which ends the loop.
 */
using System;
using System.Threading;
using NLog;
using OBNELIN.SPICE3.Driver;
using OBNELIN.SPICE3.RTB.Communication;

namespace OBNELIN.SPICE3.RTB;

internal class ScanHeadMonitor
{
    /// <summary>
    /// Timeout in milliseconds for each Transceive call and for waiting on an abort to begin.
    /// </summary>
    private const int _transceiveTimeout = 500;
    private static readonly Logger log;
    private bool _monitoringActive;
    private Thread _monitoringThread;

    static ScanHeadMonitor()
    {
        log = LogManager.GetCurrentClassLogger();
        // Created after log is assigned, so the logger exists before the instance is used.
        Instance = new ScanHeadMonitor();
    }

    internal static ScanHeadMonitor Instance { get; }

    internal ScanHeadMonitor()
    {
    }

    /// <summary>
    /// Does nothing when the requested state equals the current one, so repeated enables never
    /// create a second thread. The thread is created first but started only at the end, after any
    /// leftover error has been cleared.
    /// </summary>
    internal void EnableMonitoring(bool enable)
    {
        if (enable != _monitoringActive)
        {
            _monitoringActive = enable;

            if (enable)
            {
                log.Info("Enabling scan head monitoring.");
                _monitoringThread = new Thread(monitor);
            }
            else
            {
                log.Info("Disabling scan head monitoring.");

                if (_monitoringThread != null)
                {
                    var period = SystemConfigManager.Instance.Config.ScannerMonitoring.Period;
                    // Waits up to one monitoring period plus 2000 ms, covering a thread that is
                    // asleep in its period; with a period of 1000 this is 3000 ms. On timeout only
                    // a warning is logged, and the reference is dropped anyway.
                    if (!_monitoringThread.Join(period + 2000))
                    {
                        log.Warn($"_monitoringThread did not stop within {period + 2000} ms.");
                    }

                    _monitoringThread = null;
                }
            }

            // Clears a leftover scanner error on both enable and disable, before a new thread
            // starts; otherwise it would exit at once because its condition checks HasScannerError.
            if (OperatingStateManager.Instance.HasScannerError)
            {
                OperatingStateManager.Instance.ResetState();
            }

            if (enable)
            {
                _monitoringThread.Start();
            }
        }
    }

    private void monitor()
    {
        try
        {
            // Counts consecutive bad replies per head and per axis index, where the index is the
            // axis's position among the selected axes, not its axis bit.
            var retCount = new int[2, 4]; // max. 2 heads, max. 4 axes
            var communicationErrorCount = new int[2];
            var cmdData = new uint[1];

            while (_monitoringActive && !OperatingStateManager.Instance.HasScannerError)
            {
                var monitoringConfig = SystemConfigManager.Instance.Config.ScannerMonitoring;
                // The expected reply after masking: GoodValue 0x13 with Mask 0x0F gives 0x03, and
                // a reply is good when reply & Mask equals this.
                var okValue = monitoringConfig.GoodValue & monitoringConfig.Mask;

                // no need to monitor during a list abort because the commands may fail in the abort procedure
                if (!ChannelManager.Instance.pcuEvents.AbortInProgress)
                {
                    for (int headCount = ScannerConfigManager.Instance.Config.HeadCount, head = 0; head < headCount; head++)
                    {
                        // A head with no entry in ScanHeadAxes is treated as Axes.None and
                        // skipped.
                        var axes = monitoringConfig.ScanHeadAxes
                            .Length > head ? monitoringConfig.ScanHeadAxes[head] : Axes.None;
                        if (axes == Axes.None)
                        {
                            continue;
                        }

                        // Sends one command word per selected axis; the buffer is reallocated only
                        // when the axis count differs from the previous head.
                        var ax = EnhancedProtocol.BitsSet(axes);
                        if (cmdData.Length != ax)
                        {
                            cmdData = new uint[ax];
                        }

                        for (var a = 0; a < ax; a++)
                        {
                            cmdData[a] = monitoringConfig.Command;
                        }

                        try
                        {
                            var ret = EnhancedProtocol.Instance.Transceive(head, axes, cmdData,
                                _transceiveTimeout);
                            // Each head has its own counter, so a working head does not clear the
                            // failures of another.
                            communicationErrorCount[head] = 0;
                            for (var a = 0; a < ax; a++)
                            {
                                // Lets a disable stop the thread in the middle of a head without
                                // evaluating the remaining replies.
                                if (!_monitoringActive)
                                {
                                    return;
                                }

                                var retValue = ret[a] & monitoringConfig.Mask;
                                if (retValue != okValue)
                                {
                                    // With MinConsecutiveErrors 3, the third bad reply in a row
                                    // fires. The counter is then reset, so another error needs a
                                    // fresh run of bad replies.
                                    if (++retCount[head, a] >= monitoringConfig.MinConsecutiveErrors)
                                    {
                                        log.Error(
                                            string.Format("Error when monitoring the scanhead status. " +
                                                          "Axis {0} on Head {1} returned an error for {2} consecutive calls. " +
                                                          "Last result was {3}",
                                                a, head, retCount[head, a], retValue));
                                        retCount[head, a] = 0;

                                        EngineSysOperations.Instance.TriggerScannerError();

                                        // Waits up to 500 ms for the abort started by
                                        // TriggerScannerError to begin.
                                        ChannelManager.Instance.pcuEvents.WaitForAbortBegin(_transceiveTimeout);

                                        if (!monitoringConfig.ContinueOnError)
                                        {
                                            // Setting ScannerError makes the while condition
                                            // false, so the thread ends after this pass.
                                            OperatingStateManager.Instance.SetError(OperatingState.ScannerError);
                                            log.Error(
                                                "Switching into scanner monitoring error state! " +
                                                "Lists can not longer be executed until this error state is cleared!");
                                        }
                                    }
                                }
                                else
                                {
                                    // Any good reply resets the run of bad replies for that axis.
                                    retCount[head, a] = 0;
                                }
                            }
                        }
                        catch (Exception ein)
                        {
                            // The comparison is strict, so with MinConsecutiveErrors 3 this fires
                            // on the fourth failed call in a row.
                            if (++communicationErrorCount[head] > monitoringConfig.MinConsecutiveErrors)
                            {
                                log.Error(ein, string.Format(
                                    "Communication error when monitoring the scanhead status. " +
                                    "Communication failed for {0} consecutive calls.", communicationErrorCount[head]));

                                communicationErrorCount[head] = 0;

                                EngineSysOperations.Instance.TriggerScannerError();

                                ChannelManager.Instance.pcuEvents.WaitForAbortBegin(_transceiveTimeout);

                                if (!monitoringConfig.ContinueOnError)
                                {
                                    OperatingStateManager.Instance.SetError(OperatingState.ScannerError);
                                    log.Error(
                                        "Switching into scanner monitoring error state! " +
                                        "Lists can not longer be executed until this error state is cleared!");
                                }
                            }
                        }
                    }
                }

                // The period comes from the config read at the start of this pass, so a config
                // change takes effect on the next pass.
                Thread.Sleep(monitoringConfig.Period);
            }
        }
        catch (Exception ein)
        {
            // Reached only by an exception outside the per-head handling. It forces the error
            // state unless that state is already set.
            if (!OperatingStateManager.Instance.HasScannerError)
            {
                OperatingStateManager.Instance.SetError(OperatingState.ScannerError);
            }

            log.Error(ein,
                "Unable to recover from error after ScannerMonitoring failed unexpectedly. " +
                "Disabling ScannerMonitoring and going into error state!");
            // Clearing the flag lets a later EnableMonitoring(true) see a change of state and
            // start a new thread.
            _monitoringActive = false;
        }
    }
}
