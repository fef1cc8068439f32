/*
 * Turns FPGA PCU interrupt statuses, delivered through the FpgaEvents callback registered in Init,
 * into client RPC events sent through ChannelManager, or into Monitor pulses that wake threads
 * blocked in its wait methods. Each kind of wait has its own lock object: _wakeupLock for frame
 * wakeups, _internalListDoneLock for internal list completion, _abortDoneLock for hardware abort
 * completion, and _errorLock for the error-handling sequence and WaitForAbortBegin. Any status
 * that is not a known event runs an abort and recovery sequence under _errorLock, with
 * AbortInProgress set. ForceWakeup interrupts blocked waiters by setting error flags before
 * pulsing, and each waiter turns that into a failure.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;

using NLog;

using OBNELIN.SPICE3.Driver;
using OBNELIN.SPICE3.RTB.Communication;
using OBNELIN.SPICE3.RTB.ListCommand;
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3.RTB
{
    /// <summary>
    /// Summary description for FpgaPcuEvent.
    /// </summary>
    internal class FpgaPcuEvent : IDisposable
    {
        private static readonly NLog.Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Separate logger named after the namespace plus ".InfoToErrorLog", used for the
        /// informational messages in CheckAbortNotActive.
        /// </summary>
        private static readonly NLog.Logger infoToErrorLog = LogManager.GetLogger(typeof(FpgaPcuEvent).Namespace + ".InfoToErrorLog");

        /// <summary>
        /// Set true for the whole error-handling sequence in eventHandler; WaitUntilFrame and
        /// RunInternalListToDone check it before they wait.
        /// </summary>
        internal bool AbortInProgress
        {
            get
            {
                lock (_abortInProgressLock)
                {
                    return _abortInProgress;
                }
            }
            private set
            {
                lock (_abortInProgressLock)
                {
                    _abortInProgress = value;
                }
            }
        }

        /// <summary>
        /// Only the setter takes _errorLock. WaitForAbortBegin blocks while this is true, and the
        /// error handler clears it and pulses in its finally block.
        /// </summary>
        internal bool WaitForAbortActive
        {
            get
            {
                return _waitForAbortActive;
            }
            set
            {
                lock (_errorLock)
                {
                    _waitForAbortActive = value;
                }
            }
        }


        private readonly object _abortInProgressLock = new object();
        private readonly object _errorLock = new object();

        private readonly object _abortDoneLock = new object();

        private readonly object _wakeupLock = new object();

        private readonly object _internalListDoneLock = new object();


        /// <summary>
        /// Default for WaitForAbortBegin, in milliseconds.
        /// </summary>
        private const int _defaultWaitForAbortTimeout = 500;
        /// <summary>
        /// Default for RunInternalListToDone; it is passed as a timeout in milliseconds.
        /// </summary>
        private const int _defaultWaitForInternalListDoneTimeout = 3600;


        private FpgaEvents _fpgaEvents;
        /// <summary>
        /// Set by ForceWakeup and cleared when WaitUntilFrame starts, so a waiter can tell a forced
        /// wake from a real frame wakeup.
        /// </summary>
        private bool _wakeupError;
        private bool _abortInProgress;
        /// <summary>
        /// Set by ForceWakeup so that CheckAbortNotActive returns false instead of reporting the
        /// abort as finished.
        /// </summary>
        private bool _abortDoneInterrupted;
        /// <summary>
        /// Set under its lock by the engine-done handler for non-client lists; the wait loop tests
        /// it, so a wake without this flag keeps waiting.
        /// </summary>
        private bool _internalListDone;
        private bool _waitForAbortActive;


        /// <summary>
        /// Constructor 
        /// </summary>
        internal FpgaPcuEvent()
        {
        }

        internal void Init()
        {
            // Events arrive only after this call, and Dispose releases the FpgaEvents instance
            // created here.
            _fpgaEvents = new FpgaEvents(eventHandler);
        }

        private void eventHandler(object sender, FpgaEventArgs args)
        {
            if (EventConfigManager.Instance.Config == null)
            {
                // With no event configuration the status is only logged: no waiter is pulsed and
                // no client event is sent.
                log.Error("\"EventConfig\" is null! FPGA PCU Status: " + args.Status);
            }
            else
            {
                log.Trace("FPGA PCU Status: " + args.Status);
                switch (args.Status)
                {
                    case PcuIrqStatus.PCU_IRQ_WAKEUP:
                        // Pulse wakes a single WaitUntilFrame waiter; _wakeupError is left
                        // unchanged, so that waiter returns normally.
                        lock (_wakeupLock)
                        {
                            Monitor.Pulse(_wakeupLock);
                        }
                        break;

                    case PcuIrqStatus.PCU_IRQ_PROGRESS:
                        ChannelManager.Instance.EnqueueEvent(new RpcProgressEventArgs(args.ID));
                        break;

                    case PcuIrqStatus.PCU_IRQ_ENGINE_DONE:
                        // Client lists get a Done event only if it is enabled for that ID; any
                        // other list instead signals RunInternalListToDone.
                        if (ListManager.IsClientList(args.ID))
                        {
                            if (EventConfigManager.Instance.IsDoneEnabled(args.ID))
                            {
                                ChannelManager.Instance.EnqueueEvent(new RpcListDoneEventArgs(args.ID));
                            }
                        }
                        else
                        {
                            lock (_internalListDoneLock)
                            {
                                _internalListDone = true;
                                Monitor.Pulse(_internalListDoneLock);
                            }
                        }
                        break;

                    case PcuIrqStatus.PCU_IRQ_ABORT_HW_DONE:
                        // PulseAll wakes every CheckAbortNotActive waiter; each one then checks
                        // _abortDoneInterrupted.
                        lock (_abortDoneLock)
                        {
                            Monitor.PulseAll(_abortDoneLock);
                        }
                        break;

                    default:
                    // Handles every other status. The steps run in order: flag the abort, abort
                    // execution without blocking, build the exception, run status-specific
                    // recovery, resume the engine, and send the error to clients. The finally
                    // block clears both abort flags and wakes WaitForAbortBegin even if a step
                    // throws.
                    lock (_errorLock)
                    {
                        AbortInProgress = true;
                        try
                        {
                            log.Error("FPGA PCU Status (Error): " + args.Status);

                            ListExecutor.Instance.AbortExecutionAndReset(block: false, suppressErrors: true);
                            ExecutionException exception = args.BuildExceptionWithAdditionalFPGAInformation();

                            if ((args.Status & PcuIrqStatus.PCU_IRQ_ENGINE_ERROR) != 0)
                            {
                                // Counts down from EncoderCount - 1 to 0; with two encoders,
                                // encoder 1 is reset and then encoder 0.
                                int i = QuadratureDecoderSysOperations.EncoderCount;
                                while (--i >= 0)
                                {
                                    QuadratureDecoderSysOperations.Instance.ResetEncoder(i);
                                }
                            }
                            else if ((args.Status & (PcuIrqStatus.PCU_IRQ_SCANNER_MONITORING_ERROR | PcuIrqStatus.PCU_IRQ_SCANNER_MONITORING_TIMEOUT)) != 0)
                            {
                                // If errors may be ignored, monitoring that is enabled is switched
                                // off and then on again. Otherwise the ScannerError state is set.
                                if (SystemConfigManager.Instance.Config.ScannerMonitoring.ContinueOnError)
                                {
                                    bool enable = SystemConfigManager.Instance.Config.ScannerMonitoring.Enabled;
                                    if (enable)
                                    {
                                        EngineSysOperations.Instance.EnableScannerMonitoring(false);
                                        EngineSysOperations.Instance.EnableScannerMonitoring(enable);
                                    }
                                }
                                else
                                {
                                    OperatingStateManager.Instance.SetError(OperatingState.ScannerError);
                                    log.Error("Switching into scanner monitoring error state! Lists can not longer be executed until this error state is cleared!");
                                }
                            }

                            // all executions are suspended during an abort, so it is save to reset the execution stack
                            EngineSysOperations.Instance.ResumeEngineFromAbort();

                            // Passes -1 as the list ID of the error event.
                            ChannelManager.Instance.EnqueueEvent(new RpcErrorEventArgs(-1, exception));

                        }
                        finally
                        {
                            _waitForAbortActive = false;
                            AbortInProgress = false;
                            Monitor.PulseAll(_errorLock);
                        }
                    }

                    // start standalone mode if list error occured, if enabled
                    if (SystemConfigManager.Instance.Config.EnableStandAloneMode)
                    {
                        // Runs on a new thread after _errorLock is released, so the handler
                        // returns without waiting for the standalone list to be queued. Unlike
                        // WaitForEnd, this does not check the operating state.
                        new Thread(() => CommandManager.Instance.listExecutor.EnqueueStandAloneList()).Start();
                    }

                    break;
                }
            }
        }

        /// <summary>
        /// Per motor axis: true while a caller waits for the axis' move done itself, so that the move
        /// is not reported to clients.
        /// </summary>
        private readonly bool[] _clientMoveDoneDisabled = new bool[(int)MotorAxis.Coordinated + 1];

        /// <summary>
        /// Only sets the flag for the axis; WaitForMoveDoneAndReEnable clears it again.
        /// </summary>
        internal void DisableClientMoveDone(MotorAxis axis) => _clientMoveDoneDisabled[(int)axis] = true;

        internal void EnableClientMoveDone(MotorAxis axis) => _clientMoveDoneDisabled[(int)axis] = false;

        /// <summary>
        /// Waits until the axis no longer moves, at most timeOutMs, then reports its moves to clients
        /// again. Returns false when the axis still moves.
        /// </summary>
        internal bool WaitForMoveDoneAndReEnable(MotorAxis axis, int timeOutMs)
        {
            // The timeout is converted to Stopwatch ticks, multiplying before dividing to keep
            // precision. For example, 200 ms at 10,000,000 ticks per second gives 2,000,000 ticks.
            // The long cast keeps the product from overflowing int.
            long end = Stopwatch.GetTimestamp() + (long)timeOutMs * Stopwatch.Frequency / 1000;
            bool moving;
            // Polls about once per millisecond. moving keeps the last sampled state, and the axis
            // is re-enabled whether or not it stopped.
            while ((moving = MotorSysOperations.Instance.IsMoving(axis)) && Stopwatch.GetTimestamp() < end)
            {
                Thread.Sleep(1);
            }
            EnableClientMoveDone(axis);
            return !moving;
        }

        /// <summary>
        /// Returns at once if no abort wait is active. Otherwise it waits under _errorLock,
        /// recomputing the time left on each pass; with 500 ms and a wake at 300 ms while still
        /// active, it waits another 200 ms, then throws TimeoutException.
        /// </summary>
        internal void WaitForAbortBegin(int timeOutMs = _defaultWaitForAbortTimeout)
        {
            lock (_errorLock)
            {
                var sw = new Stopwatch();
                sw.Start();

                while (_waitForAbortActive)
                {
                    var timeout = timeOutMs - (int)sw.ElapsedMilliseconds;
                    if (timeout < 0 || !Monitor.Wait(_errorLock, timeout))
                    {
                        throw new TimeoutException(string.Format("Abort did not finish within the given timespan of {0} ms", timeOutMs));
                    }
                }
            }
        }

        /// <summary>
        /// Returns true at once if the PCU status has no Abort bit. If the bit is set and blocking
        /// is not requested, it throws AbortedException. When blocking, it returns true once the
        /// abort ends, or false if ForceWakeup interrupted the wait.
        /// </summary>
        internal bool CheckAbortNotActive(bool blockUntilInactive)
        {
            lock (_abortDoneLock)
            {
                if ((EngineSysOperations.Instance.GetPcuStatus() & PcuStatus.Abort) != PcuStatus.Abort)
                {
                    return true;
                }

                if (blockUntilInactive)
                {
                    infoToErrorLog.Info("Abort currently active, waiting for abort to be inactive");

                    _abortDoneInterrupted = false;

                    // Waits in one-second slices and rechecks the status after each timeout. A
                    // pulse, from hardware abort completion or from ForceWakeup, ends the loop
                    // without a recheck.
                    while (!Monitor.Wait(_abortDoneLock, 1000))
                    {
                        if ((EngineSysOperations.Instance.GetPcuStatus() & PcuStatus.Abort) != PcuStatus.Abort)
                        {
                            break;
                        }
                    }

                    if (_abortDoneInterrupted)
                    {
                        log.Error("Wait for abort inactive was interrupted!");
                        return false;
                    }

                    infoToErrorLog.Info("Abort now inactive");
                    return true;
                }
            }

            // Reached only when blockUntilInactive is false, because the blocking branch always
            // returns.
            throw new AbortedException("Unable to execute any list: Abort is active!");
        }

        /// <summary>
        /// Each flag is set inside its lock before PulseAll, so woken threads see it when they
        /// reacquire the lock. WaitUntilFrame then throws AbortedException, CheckAbortNotActive
        /// returns false, and waiters on SignalMonitor see SignalError.
        /// </summary>
        internal void ForceWakeup()
        {
            lock (_wakeupLock)
            {
                _wakeupError = true;
                Monitor.PulseAll(_wakeupLock);
            }

            lock(_abortDoneLock)
            {
                _abortDoneInterrupted = true;
                Monitor.PulseAll(_abortDoneLock);
            }

            lock (CommandManager.Instance.SignalMonitor)
            {
                CommandManager.Instance.SignalError = true;
                Monitor.PulseAll(CommandManager.Instance.SignalMonitor);
            }
        }

        internal void ResetToDefaults()
        {
            ForceWakeup();
        }

        /// <summary>
        /// If an abort is in progress, it throws AbortedException without waiting. The wakeup ID is
        /// programmed while _wakeupLock is held, so the handler's Pulse cannot run before Wait
        /// releases the lock. A timeout throws TimeoutException, and a forced wake falls through to
        /// AbortedException.
        /// </summary>
        internal void WaitUntilFrame(uint frameID, int timeOutMs)
        {
            lock (_wakeupLock)
            {
                if (!AbortInProgress)
                {
                    _wakeupError = false;

                    EngineSysOperations.Instance.SetWakeupID(frameID);

                    if (!Monitor.Wait(_wakeupLock, timeOutMs))
                    {
                        throw new TimeoutException(string.Format("Frame was not reached in the given timespan of {0} ms", timeOutMs));

                    }

                    if (!_wakeupError)
                    {
                        return;
                    }
                }
            }

            throw new AbortedException("Stopped waiting for branch condition due to an abort.");
        }

        /// <summary>
        /// The list is enqueued while the lock is held, so its done event cannot be handled before
        /// Wait releases the lock. If an abort is in progress, the exception is thrown after the
        /// list has already been enqueued.
        /// </summary>
        internal void RunInternalListToDone(int listID, int timeOutMs = _defaultWaitForInternalListDoneTimeout)
        {
            lock (_internalListDoneLock)
            {
                _internalListDone = false;
                // One-element span over the local listID.
                CommandManager.Instance.listExecutor.EnqueueLists(new ReadOnlySpan<int>(in listID));

                if (AbortInProgress)
                {
                    throw new InvalidAsynchronousStateException("\"WaitUntilInternalListDone\" running in parallel with an abort.");
                }

                long start = Stopwatch.GetTimestamp();
                while (!_internalListDone)
                {
                    long time = (Stopwatch.GetTimestamp() - start) * 1000 / Stopwatch.Frequency;
                    // Remaining time never goes below zero. For example, 3600 - 4000 gives 0, so
                    // Wait returns false unless already pulsed, and TimeoutException follows.
                    int timeout = (int)Math.Max(timeOutMs - time, 0);

                    if (!Monitor.Wait(_internalListDoneLock, timeout))
                    {
                        throw new TimeoutException(string.Format("ListDone event not received in the given timespan of {0} ms", timeOutMs));
                    }
                }

                // The guard avoids building the interpolated message when debug logging is off.
                if (log.IsDebugEnabled)
                {
                    log.Debug($"Waited ({(Stopwatch.GetTimestamp() - start) * 1000 / Stopwatch.Frequency} for id {listID}");
                }

            }
        }


        #region "IDisposable Support"

        /// <summary>
        /// dispose method
        /// </summary>
        public void Dispose()
        {
            // Does nothing if Init was never called.
            _fpgaEvents?.Dispose();
        }

        #endregion
    }
}
