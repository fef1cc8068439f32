/*
 * Runs queued command lists on a dedicated thread and coordinates that thread with FPGA interrupts
 * and with software aborts. Callers add list IDs through the enqueue methods, which signal the
 * thread; the thread peeks the head ID, hands it to the command executor with a cancellation
 * token, and drops finished IDs through a callback. An abort takes the one-slot abort semaphore,
 * asks the FPGA for a software abort, waits for its done interrupt, and then cancels the thread.
 * The thread's local Cancel routine picks the error to report, resets the executors, releases the
 * semaphore and waits out any hardware abort. FPGA interrupts reach the class through
 * FpgaEventHandler, which sets the wait handles the other methods block on.
 */
using System;
using System.ComponentModel;
using System.Threading;
using NLog;
using OBNELIN.SPICE3.Driver;
using OBNELIN.SPICE3.RTB.Communication;

namespace OBNELIN.SPICE3.RTB.ListCommand
{
	class ListExecutor : IDisposable
	{
		/// <summary>
		/// This property is the singleton-<see cref="ListExecutor"/> instance.
		/// </summary>
		/// <value>Singleton-<see cref="ListExecutor"/> instance.</value>
		public static ListExecutor Instance { get; } = new ListExecutor();

		/// <summary>
		/// Kept as a public readonly field; nothing in this class writes to it after construction.
		/// </summary>
		public readonly ListExecutionStats LastExecutionStats = new ListExecutionStats();

		/// <summary>
		/// All waits below are in milliseconds; on timeout each one logs its message, and most also
		/// throw.
		/// </summary>
		private const int _maxExecutionThreadWaitTimeMs = 30000;
		private const string _maxExecutionThreadWaitMessage = "\"_executionThread\" did not react within a reasonable time frame to the request. It may be permanently hung or be in an otherwise undefined state. The firmware likely will behave unpredictably from now on.";

		private const int _maxSoftwareFpgaCommunicationWaitTimeMs = 30000;
		private const string _maxSoftwareFpgaCommunicationWaitMessage = "\"AbortExecutionAndReset\" did not react within a reasonable time frame to the request. It may be permanently hung or be in an otherwise undefined state. The firmware likely will behave unpredictably from now on.";
		private const int _maxFpgaWaitTimeMs = 7000;
		private const string _maxFpgaWaitMessage = "\"FPGA\" did not react within a reasonable time frame to the request. It may be permanently hung or be in an otherwise undefined state. The firmware likely will behave unpredictably from now on.";
		private const string _abortDoneNotComingMessage = "\"_fpgaAbortDone\" was not set after triggering an abort for quite some time.";

		private const int _maxSoftwareAbortingWaitTimeMs = 30000;
		private const string _maxSoftwareAbortingWaitMessage = "\"AbortExecutionAndReset\" is already concurrently running and it isn't stopping. This is not allowed to happen. The firmware may be permanently hung or be in an otherwise undefined state.";

		/// <summary>
		/// The internal-list wait is 3600 ms, about 3.6 seconds, not an hour.
		/// </summary>
		private const int _maxInternalListWaitTimeMs = 3600;

		/// <summary>
		/// These masks are bitwise-ANDed with the raw PCU status or interrupt value; any nonzero
		/// result counts as a hit.
		/// </summary>
		private const uint _pcuStatusHardwareAbortMask = 0x20;
		private const uint _pcuStatusBusyMask = 0x170006;
		private const uint _streamerErrorIrqMask = 0x3FC00;

		/// <summary>
		/// When the queue is empty and GC.GetTotalMemory reports more than 419,430,400 bytes, the
		/// thread forces a compacting collection.
		/// </summary>
		private const long _gcCompactionThresholdBytes = 419_430_400;

		/// <summary>
		/// Written by AbortExecutionAndReset, read once by the thread's Cancel routine and then set
		/// back to None there.
		/// </summary>
		private enum SoftwareAbortKind : byte
		{
			/// <summary>
			/// "AbortExecutionAndReset" wasn't called.
			/// </summary>
			None,

			/// <summary>
			/// "AbortExecutionAndReset" was called, while the execution wasn't running.
			/// Does not produce an error.
			/// </summary>
			Silent,

			/// <summary>
			/// "AbortExecutionAndReset" was called, while a list was being executed.
			/// The execution is aborted and produces an error.
			/// </summary>
			WithAbortError
		}

		private static readonly NLog.Logger _log = LogManager.GetCurrentClassLogger();

		private readonly MacroVectorExecutor macroVectorExecutor = MacroVectorExecutor.Instance;
		private readonly CommandExecutor commandExecutor = CommandExecutor.Instance;
		private readonly Controller controller = Controller.Instance;

		/// <summary>
		/// Head of the queue is the list being run: it is peeked with TryObserve and only dequeued
		/// once the list is finished or replaced.
		/// </summary>
		private readonly ExecutionQueue<int> _executionQueue = new ExecutionQueue<int>();
		private readonly object _runInternalListLock = new object();
		/// <summary>
		/// Auto-reset, so each Set releases a single WaitOne of the execution thread; aborts,
		/// enqueues and Dispose all use it.
		/// </summary>
		private readonly AutoResetEvent _wakeupExecutionThread = new AutoResetEvent(false);
		private readonly Thread _executionThread;
		private volatile bool _stopExecutionThread;
		private volatile bool _isExecuting;
		/// <summary>
		/// Replaced with a fresh source at the end of each cancellation, so a token taken before an
		/// abort stays cancelled.
		/// </summary>
		private volatile CancellationTokenSource _executionThreadCancel = new CancellationTokenSource();
		/// <summary>
		/// Set by the thread once its cancellation handling is done; AbortExecutionAndReset resets
		/// it and then blocks on it.
		/// </summary>
		private readonly ManualResetEvent _executionThreadCancelDone = new ManualResetEvent(false);

		private readonly object _waitUntilFrameLock = new object();

		/// <summary>
		/// One slot: a CurrentCount of 0 means a software abort or a device reset is in progress,
		/// which makes enqueueing refuse and IsAborting return true.
		/// </summary>
		private readonly SemaphoreSlim _softwareAborting = new SemaphoreSlim(1);
		private readonly object _softwareAbortingLock = new object();
		/// <summary>
		/// Signals the thread's Cancel routine that the aborting caller has finished talking to the
		/// FPGA.
		/// </summary>
		private readonly ManualResetEvent _softwareAbortingFpgaCommunicationFinished = new ManualResetEvent(false);

		private SoftwareAbortKind _softwareAbortKind;
		/// <summary>
		/// Set by FpgaEventHandler on PCU_IRQ_ABORT_SW_DONE; the paired semaphore marks that a
		/// software abort was requested.
		/// </summary>
		private readonly ManualResetEvent _fpgaSoftwareAbortDone = new ManualResetEvent(false);
		private readonly SemaphoreSlim _fpgaSoftwareAbortDoneLock = new SemaphoreSlim(1);

		/// <summary>
		/// Starts signaled; it is reset on PCU_IRQ_ABORTED_HW and set again once the hardware abort
		/// has finished or the engine has resumed.
		/// </summary>
		private readonly ManualResetEvent _fpgaHardwareAbortDone = new ManualResetEvent(true);

		/// <summary>
		/// Set on ENGINE_DONE for any list that ListManager does not report as a client list.
		/// </summary>
		private readonly ManualResetEvent _internalListDone = new ManualResetEvent(false);
		private readonly ManualResetEvent _waitUntilFrameDone = new ManualResetEvent(false);

		/// <summary>
		/// Only the first FPGA cancel cause is kept until Cancel clears the flag, so later
		/// interrupts cannot overwrite the original reason.
		/// </summary>
		private bool _hasFpgaCancel;
		private FpgaEventArgs _fpgaCancelCause;

		private readonly FpgaEvents _fpgaEvents;
		private bool _cancelWaitUntilFrame;

		/// <summary>
		/// WaitAny index 0 is the hardware-abort-done event and index 1 is the wakeup event.
		/// </summary>
		private readonly WaitHandle[] _standAloneExecuteOnErrorContinueReason;

		public ListExecutor()
		{
			_standAloneExecuteOnErrorContinueReason = new WaitHandle[] { _fpgaHardwareAbortDone, _wakeupExecutionThread };
			_fpgaEvents = new FpgaEvents(FpgaEventHandler);

			// MacroVectorExecutor calls this delegate to block until the FPGA reaches a given
			// frame.
			macroVectorExecutor._waitUntilFrame = WaitUntilFrame;

			// The thread is started by the constructor itself, so the Instance initializer already
			// leaves a running thread.
			_executionThread = new Thread(ExecutionThread);
			_executionThread.Name = "ListExecutor";
			_executionThread.Priority = ThreadPriority.Highest;
			_executionThread.Start();
		}

		/// <summary>
		/// Stops the thread before disposing the handles it waits on; if Join times out, the
		/// handles are disposed anyway.
		/// </summary>
		public void Dispose()
		{
			// Clearing the FPGA cancel means a Cancel that runs during shutdown does not report an
			// old FPGA cause.
			_stopExecutionThread = true;
			_hasFpgaCancel = false;
			_executionThreadCancel.Cancel();
			_wakeupExecutionThread.Set();
			if (!_executionThread.Join(_maxExecutionThreadWaitTimeMs))
			{
				_log.Fatal(_maxExecutionThreadWaitMessage);
			}

			controller.Dispose();

			_fpgaEvents.Dispose();

			_executionThreadCancelDone.Dispose();
			_wakeupExecutionThread.Dispose();

			_softwareAborting.Dispose();
			_fpgaSoftwareAbortDone.Dispose();
			_fpgaSoftwareAbortDoneLock.Dispose();

			_internalListDone.Dispose();
			_waitUntilFrameDone.Dispose();
		}

		/// <summary>
		/// Rejects the whole batch with an exception unless the operating state is None, no
		/// hardware abort bit is set and no software abort holds the semaphore.
		/// </summary>
		public void EnqueueLists(ReadOnlySpan<int> listIDs)
		{
			if (OperatingStateManager.Instance.OperatingState != OperatingState.None)
			{
				string msg = String.Format("List Execution not allowed when OperatingState is {0}. Clear the error in order to be able to execute again.",
							OperatingStateManager.Instance.OperatingState.ToString());
				_log.Error(msg);
				throw new ExecutionException(msg);
			}

			if (((uint)EngineSysOperations.Instance.GetPcuStatus() & _pcuStatusHardwareAbortMask) != 0)
			{
				throw new AbortedException("Lists not added to execution queue. Hardware abort was active!");
			}

			// These checks and the enqueue are not atomic, so an abort can still begin right after
			// them; the thread's token handles that case.
			if (_softwareAborting.CurrentCount == 0)
			{
				throw new AbortedException(String.Format("Lists not added to execution queue. Software abort was active!", listIDs.IsEmpty ? -1 : listIDs[0]));
			}

			// The wakeup must follow the enqueue, or the thread could wake, find an empty queue
			// and sleep again.
			_executionQueue.Enqueue(listIDs);
			_wakeupExecutionThread.Set();
		}

		/// <summary>
		/// Runs one internal list and blocks until its ENGINE_DONE interrupt arrives, throwing
		/// TimeoutException after 3600 ms.
		/// </summary>
		public void EnqueueInternalListAndTryWaitForDone(int listID)
		{
			// The lock lets only one internal list wait at a time, because every internal
			// ENGINE_DONE sets the same event.
			lock (_runInternalListLock)
			{
				// Resetting before the enqueue drops any done signal left over from an earlier
				// list, while a fast completion after the enqueue still counts.
				_internalListDone.Reset();
				EnqueueLists(new ReadOnlySpan<int>(in listID));
				if (!_internalListDone.WaitOne(_maxInternalListWaitTimeMs))
				{
					string errorMessage = String.Format("ListDone event not received in the given timespan of {0} ms", _maxInternalListWaitTimeMs);
					_log.Error(errorMessage);
					throw new TimeoutException(errorMessage);
				}

				if (_log.IsDebugEnabled)
				{
					_log.Debug($"Waited for id {listID}.");
				}
			}
		}

		/// <summary>
		/// Does nothing unless stand-alone mode is enabled in the config; load and enqueue failures
		/// are logged, not rethrown.
		/// </summary>
		public void EnqueueStandAloneList()
		{
			SystemConfig config = SystemConfigManager.Instance.Config;

			if (config.EnableStandAloneMode)
			{
				_log.Info(String.Format("Running in stand-alone mode!"));

				try
				{
					int listId = config.StandAloneListID;
					int listIdOnError = config.StandAloneExecuteOnErrorListID;

					// The stored stand-alone list, its error list, the lists they call and the
					// stored variables are loaded from disk first.
					CommandManager.Instance.InitStandAlone(listId, listIdOnError);
					EnqueueLists(new ReadOnlySpan<int>(in listId));
				}
				catch (Exception e)
				{
					_log.Error(e, "Error executing stand-alone mode!");
				}
			}
		}

		public bool InExecutionQueue(int listId)
		{
			return _executionQueue.Contains(listId);
		}

		/// <summary>
		/// Reports busy when a busy bit is set in the PCU status, the queue is non-empty or a list
		/// is executing, and reports idle during any abort.
		/// </summary>
		public bool IsExecutionInProgress()
		{
			PcuStatus status = EngineSysOperations.Instance.GetPcuStatus();

			bool hwAbortInProgress = ((uint)status & _pcuStatusBusyMask) != 0;
			bool listInProgress = _executionQueue.Count() > 0 || _isExecuting;
			bool aborting = IsAborting(status);

			return (hwAbortInProgress || listInProgress) && !aborting;
		}

		/// <summary>
		/// Stops the running list and resets the executors; block waits up to 30 s for a concurrent
		/// abort, while non-blocking throws right away if one holds the semaphore.
		/// </summary>
		public void AbortExecutionAndReset(bool block, bool suppressErrors)
		{
			if (block)
			{
				if (!_softwareAborting.Wait(_maxSoftwareAbortingWaitTimeMs))
				{
					_log.Fatal(_maxSoftwareAbortingWaitMessage);
					throw new TimeoutException(_maxSoftwareAbortingWaitMessage);
				}
			}
			else if (!_softwareAborting.Wait(0))
			{
				throw new InvalidAsynchronousStateException("\"AbortExecutionAndReset\" was asynchronously called during another " +
					"software abort, which most definitely is being processed right now due to a concurrent call to either " +
					"\"AbortExecution\" or \"ResetToDefaults\". This is invalid.");
			}

			lock (_softwareAbortingLock)
			{
				try
				{
					// Read later by Cancel: Silent reports no error, while WithAbortError reports
					// an AbortedException ahead of any other cause.
					_softwareAbortKind = suppressErrors ? SoftwareAbortKind.Silent : SoftwareAbortKind.WithAbortError;
					_executionThreadCancelDone.Reset();

					// The FPGA is aborted before the thread is cancelled, so the command executor
					// stops only after the hardware has stopped.
					AbortFpgaExecution();
					AbortExecutionThread();

					// Releases the thread's Cancel routine, which waits on this event when it
					// finds the semaphore already taken.
					_softwareAbortingFpgaCommunicationFinished.Set();

					// Cancel releases the semaphore itself, so the finally below releases it only
					// when the count is still zero.
					if (!_executionThreadCancelDone.WaitOne(_maxExecutionThreadWaitTimeMs))
					{
						_log.Fatal(_maxExecutionThreadWaitMessage);
						throw new TimeoutException(_maxExecutionThreadWaitMessage);
					}
				}
				finally
				{
					_softwareAbortingFpgaCommunicationFinished.Reset();
					if (_softwareAborting.CurrentCount == 0)
					{
						try
						{
							_ = _softwareAborting.Release();
						}
						catch
						{ // ignore instance has already been disposed.
						}
					}
				}
			}
		}

		/// <summary>
		/// True when the hardware abort bit is set in the status or a software abort holds the
		/// semaphore.
		/// </summary>
		private bool IsAborting(PcuStatus status)
		{
			return (((uint)status & _pcuStatusHardwareAbortMask) != 0) || (_softwareAborting.CurrentCount == 0);
		}

		/// <summary>
		/// Wakes every blocking point of the thread: the token stops the command executor, the flag
		/// and event end WaitUntilFrame, and WakeupSignalsWithError releases signal waits.
		/// </summary>
		private void AbortExecutionThread()
		{
			// Need to wake up thread while it is still running to make sure it will go only into the next iteration and not be still stuck.
			_executionThreadCancel.Cancel();

			_cancelWaitUntilFrame = true;

			_waitUntilFrameDone.Set();

			_wakeupExecutionThread.Set();
			CommandManager.Instance.WakeupSignalsWithError();
		}

		/// <summary>
		/// Requests a software abort from the engine and waits up to 7000 ms for
		/// PCU_IRQ_ABORT_SW_DONE; a missing reply only logs a warning.
		/// </summary>
		private void AbortFpgaExecution()
		{
			if (!_fpgaSoftwareAbortDoneLock.Wait(_maxFpgaWaitTimeMs))
			{
				_log.Fatal(_maxFpgaWaitTimeMs);
				throw new TimeoutException(_maxSoftwareAbortingWaitMessage);
			}

			try
			{
				// Held for the whole request, this semaphore tells FpgaEventHandler that a
				// PCU_IRQ_ABORT_SW_DONE is expected.
				_fpgaSoftwareAbortDone.Reset();

				EngineSysOperations.Instance.SetEngineMode(EngineMode.ENGINE_MODE_ABORT_SW);

				if (!_fpgaSoftwareAbortDone.WaitOne(_maxFpgaWaitTimeMs))
				{
					_log.Warn(_abortDoneNotComingMessage);
				}
			}
			finally
			{
				try
				{
					_ = _fpgaSoftwareAbortDoneLock.Release();
				}
				catch
				{
					_log.Error("_fpgaSoftwareAbortDoneLock.Release(); failed.");
				}
			}
		}

		/// <summary>
		/// Blocks the calling thread until the FPGA raises PCU_IRQ_WAKEUP for frameID; it returns
		/// at once if that frame is already reached.
		/// </summary>
		private void WaitUntilFrame(long frameID)
		{
			long currentFrameID = EngineSysOperations.Instance.GetFrameID();

			if (frameID > currentFrameID)
			{
				lock (_waitUntilFrameLock)
				{
					// The flag is cleared and the event reset first, and the flag is then checked
					// again, so an abort that sets them in between still ends the wait.
					_cancelWaitUntilFrame = false;
					_waitUntilFrameDone.Reset();
					if (_cancelWaitUntilFrame)
					{
						throw new OperationCanceledException("\"WaitUntilFrame\" was canceled.");
					}

					// The target frame is truncated to 32 bits for the FPGA register.
					EngineSysOperations.Instance.SetWakeupID((uint)frameID);

					// The wait has no timeout; only a wakeup interrupt or AbortExecutionThread
					// ends it.
					if (!_waitUntilFrameDone.WaitOne())
					{
						throw new TimeoutException(_maxFpgaWaitMessage);
					}

					if (_cancelWaitUntilFrame)
					{
						throw new OperationCanceledException("\"WaitUntilFrame\" was canceled.");
					}
				}
			}
		}

		/// <summary>
		/// Writes the error code variable from the exception type; null or unmatched exceptions
		/// fall through to the default case and get ErrorCodeDefault.
		/// </summary>
		private static void SetErrorCode(Exception exception)
		{
			PredefinedVariables.ErrorCode errorCode = PredefinedVariables.ErrorCodeDefault;
			switch (exception)
			{
				case AbortedException:
					errorCode = PredefinedVariables.ErrorCode.Abort;
					break;

				case OutOfFieldException:
					errorCode = PredefinedVariables.ErrorCode.BeamOutOfLimit;
					break;

				case FatalException e:
					switch (e.Error)
					{
						case FatalExceptionError.BeamIsAtRisk:
							errorCode = PredefinedVariables.ErrorCode.LaserAlertMWArea1;
							break;

						case FatalExceptionError.ImminentArmingFailed:
							errorCode = PredefinedVariables.ErrorCode.LaserAlertMWArea2;
							break;

						default:
							errorCode = PredefinedVariables.ErrorCodeDefault;
							break;
					}
					break;

				default:
					errorCode = PredefinedVariables.ErrorCodeDefault;
					break;
			}
			_log.Info($"Setting '{PredefinedVariables.ErrorCodeVariableName}' to '{errorCode}' (={(int)errorCode}) for exception {exception}");
			CommandManager.Instance.IntegerVariables[SystemConfigManager.ErrorCodeVariableHash].Value = (int)errorCode;
		}

		/// <summary>
		/// Body of the worker thread: it waits for wakeups, runs queued lists until the queue
		/// empties or is cancelled, and handles cancellation through Cancel.
		/// </summary>
		private void ExecutionThread()
		{
			// If the semaphore is free, no abort caller exists, so Cancel takes the slot and
			// aborts the FPGA itself; otherwise it waits for the caller's FPGA step to finish.
			void Cancel(Exception runtimeException)
			{
				// No Abort yet. (==> Device reset only)
				if (_softwareAborting.Wait(0))
				{
					AbortFpgaExecution();
				}
				else if (!_softwareAbortingFpgaCommunicationFinished.WaitOne(_maxSoftwareFpgaCommunicationWaitTimeMs))
				{
					_log.Fatal(_maxSoftwareFpgaCommunicationWaitMessage);
				}

				_isExecuting = false;

				bool standAloneExecuteOnErrorActive;
				Exception exception = null;
				try
				{
					if (_softwareAborting.CurrentCount != 0)
					{
						_log.Fatal("\"DoCancellationInThread\" was called but it failed to observe \"_softwareAborting\" being set! This is never supposed to happen.");
					}

					// Shared fields are copied first because they are reset further down and
					// FpgaEventHandler may write them concurrently.
					bool hasCachedFpgaCancel = _hasFpgaCancel;
					FpgaEventArgs cachedFpgaCancelCause = _fpgaCancelCause;
					SoftwareAbortKind cachedAbortKind = _softwareAbortKind;

					SystemConfig systemConfig = SystemConfigManager.Instance.Config;
					int standAloneErrorListID = systemConfig.StandAloneExecuteOnErrorListID;

					// The stand-alone error list follows any stop except a silent one, and only
					// when it is enabled and its ID is non-negative.
					standAloneExecuteOnErrorActive = systemConfig.EnableStandAloneMode &&
						standAloneErrorListID >= 0 &&
						cachedAbortKind != SoftwareAbortKind.Silent;

					// Priority example: an FPGA overflow interrupt with a plain runtime error
					// reports the FPGA cause, but a stop-reason runtime error wins over a
					// hardware-aborted cause.
					if (cachedAbortKind != SoftwareAbortKind.Silent)
					{
						// By priority.
						if (cachedAbortKind == SoftwareAbortKind.WithAbortError)
						{
							exception = new AbortedException();
						}
						else if (hasCachedFpgaCancel &&
							cachedFpgaCancelCause.Status != PcuIrqStatus.PCU_IRQ_STACK_OVERFLOW &&
							cachedFpgaCancelCause.Status != PcuIrqStatus.PCU_IRQ_ABORTED_HW &&
							cachedFpgaCancelCause.Status != PcuIrqStatus.PCU_IRQ_ABORT_SW_DONE)
						{
							exception = cachedFpgaCancelCause.BuildExceptionWithAdditionalFPGAInformation();
						}
						else if (CommandExecutor.IsExceptionAStopReason(runtimeException))
						{
							exception = runtimeException;
						}
						else if (hasCachedFpgaCancel)
						{
							exception = cachedFpgaCancelCause.BuildExceptionWithAdditionalFPGAInformation();
						}
						else if (runtimeException != null)
						{
							exception = runtimeException;
						}
						else
						{
							exception = new InvalidAsynchronousStateException("No reason exists why the exection stopped. This shouldn't happen.");
						}
					}

					commandExecutor.Reset();
					macroVectorExecutor.Reset();

					// Reset software.
					controller.Reset();
					// The new token lets the next run start uncancelled; it is created before the
					// semaphore is released in finally.
					_executionThreadCancel = new CancellationTokenSource();

					_softwareAbortKind = SoftwareAbortKind.None;
					_hasFpgaCancel = false;

					// The FPGA buffers could have overrun. Reset them!
					if (hasCachedFpgaCancel)
					{
						// Streamer error bits require both encoder FIFOs to be reset, index 1
						// first and then index 0.
						bool streamerBuffersEmptyResetRequired = ((uint)cachedFpgaCancelCause.Status & _streamerErrorIrqMask) != 0;
						bool scannerMonitoringEventActive = (cachedFpgaCancelCause.Status & (PcuIrqStatus.PCU_IRQ_GALVO_POSITION_ERROR | PcuIrqStatus.PCU_IRQ_GALVO_POSITION_INTERLOCK)) != 0;
						if (streamerBuffersEmptyResetRequired)
						{ // Reset encoderFifo.
							for (int i = 1; i >= 0; --i)
							{
								QuadratureDecoderSysOperations.Instance.ResetEncoder(i);
							}
						}
						else if (scannerMonitoringEventActive)
						{
							// With ContinueOnError and monitoring enabled, monitoring is toggled
							// off and on to re-arm it; without ContinueOnError the device enters
							// ScannerError, which blocks EnqueueLists.
							if (SystemConfigManager.Instance.Config.ScannerMonitoring.ContinueOnError)
							{
								bool scannerMonitoringEnabled = SystemConfigManager.Instance.Config.ScannerMonitoring.Enabled;
								if (scannerMonitoringEnabled)
								{
									EngineSysOperations.Instance.EnableScannerMonitoring(false);
									EngineSysOperations.Instance.EnableScannerMonitoring(scannerMonitoringEnabled);
								}
							}
							else
							{
								OperatingStateManager.Instance.SetError(OperatingState.ScannerError);
								_log.Error("Switching into scanner monitoring error state! Lists can not longer be executed until this error state is cleared!");
							}
						}
					}

					SetErrorCode(exception);

					// Set replaces the queue contents with the single error list, so lists that
					// were still pending are dropped.
					if (standAloneExecuteOnErrorActive)
					{
						_log.Warn("Enqueueing stand-alone error list!");
						_executionQueue.Set(new ReadOnlySpan<int>(in standAloneErrorListID));
					}
					else
					{
						_executionQueue.Clear();
					}
				}
				finally
				{
					try
					{
						// This release also frees the slot taken by an aborting caller, which then
						// finds the count non-zero and skips its own release.
						_softwareAborting.Release();
					}
					catch (Exception e)
					{
						_log.Error(e);
					}
				}

				if (exception != null)
				{
					try
					{
						if (exception is ListExecutionException e)
						{
							ChannelManager.Instance.EnqueueEvent(new RpcErrorEventArgs(e.CurrentListId, exception));
						}
						else if (exception != null)
						{
							ChannelManager.Instance.EnqueueEvent(new RpcErrorEventArgs(exception));
						}
					}
					catch (Exception e)
					{
						_log.Error(e, "Unable to send error event!");
					}
				}

				// Unblocks AbortExecutionAndReset before the hardware-abort wait below, so an
				// abort call does not wait for the hardware.
				_executionThreadCancelDone.Set();

				// Runs until the hardware abort bit is clear or a new cancellation arrives,
				// checking again after each wait of up to 7000 ms.
				while (!_stopExecutionThread && !_executionThreadCancel.Token.IsCancellationRequested)
				{
					if (!EngineSysOperations.Instance.GetHardwareAbortStatus())
					{
						EngineSysOperations.Instance.ResumeEngineFromAbort();
						_fpgaHardwareAbortDone.Set();

						// The status is checked again after resuming, because a new hardware abort
						// may have arrived in between; then the done event is reset and the loop
						// waits again.
						if (!EngineSysOperations.Instance.GetHardwareAbortStatus())
						{
							if (!standAloneExecuteOnErrorActive)
							{
								break;
							}

							_log.Warn("Executing stand-alone error list!");
							break;
						}
						else
						{
							_fpgaHardwareAbortDone.Reset();
						}
					}

					_ = WaitHandle.WaitAny(_standAloneExecuteOnErrorContinueReason, _maxFpgaWaitTimeMs);
				}
				// A wakeup makes the main loop run again, which executes the queued error list if
				// there is one.
				_wakeupExecutionThread.Set();
			}

			// Dequeues the head list just finished and clears _isExecuting when nothing remains;
			// example: with queue [3,7], it removes 3 and returns true.
			Func<bool> executeNextList = () =>
			{
				_ = _executionQueue.TryDequeue(out _);

				bool executing = _executionQueue.Count() > 0;
				if (!executing)
				{
					_isExecuting = false;
				}

				return executing;
			};

			// Each wakeup triggers a cancellation check, a run of the queue and a possible idle
			// garbage collection, in that order.
			while (!_stopExecutionThread)
			{
				_ = _wakeupExecutionThread.WaitOne();

				if (_stopExecutionThread)
				{
					break;
				}

				CancellationToken t = _executionThreadCancel.Token;
				// A cancellation that arrived while idle is still handled here, so aborts always
				// go through Cancel.
				if (t.IsCancellationRequested)
				{
					Cancel(null);
				}

				if (_executionQueue.Count() > 0)
				{
					try
					{
						_isExecuting = true;
						// The body is empty: each pass peeks the head ID and runs it, stopping
						// when the call returns false, the queue empties, or cancellation or stop
						// is requested.
						while (!_stopExecutionThread &&
							!_executionThreadCancel.Token.IsCancellationRequested &&
							_executionQueue.TryObserve(out int listID) &&
							commandExecutor.ProcessCommandListStack(listID, _executionThreadCancel.Token, executeNextList)) ;
					}
					catch (ThreadAbortException)
					{
						// Kill thread.
						break;
					}
					catch (Exception e)
					{
						Cancel(e);
					}
					finally
					{
						_isExecuting = false;
					}
				}

				// The collection runs only when the queue is empty, and the compaction setting
				// resets itself after a single collection.
				if (_executionQueue.Count() == 0 && GC.GetTotalMemory(false) > _gcCompactionThresholdBytes)
				{
					System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
					GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true);
				}
			}
		}

		/// <summary>
		/// Runs on the FpgaEvents callback, apart from the execution thread; each interrupt status
		/// sets the matching wait handle or sends the matching client event.
		/// </summary>
		private void FpgaEventHandler(object sender, FpgaEventArgs args)
		{
			// Without an event config the interrupt is logged and ignored, including abort and
			// wakeup statuses.
			if (EventConfigManager.Instance.Config == null)
			{
				_log.Error("\"EventConfig\" is null! FPGA PCU Status: " + args.Status.ToString());
				return;
			}

			switch (args.Status)
			{
				case PcuIrqStatus.PCU_IRQ_WAKEUP:
					_log.Debug("FPGA PCU Status: PCU_IRQ_WAKEUP.");
					_waitUntilFrameDone.Set();
					break;
				case PcuIrqStatus.PCU_IRQ_PROGRESS:
					_log.Debug("FPGA PCU Status: PCU_IRQ_PROGRESS.");
					ChannelManager.Instance.EnqueueEvent(new RpcProgressEventArgs(args.ID));
					break;
				case PcuIrqStatus.PCU_IRQ_ENGINE_DONE:
					_log.Debug("FPGA PCU Status: PCU_IRQ_ENGINE_DONE.");
					// Client lists send a done event only when it is enabled for them; every other
					// list completes the internal-list wait.
					if (ListManager.IsClientList(args.ID))
					{
						if (EventConfigManager.Instance.IsDoneEnabled(args.ID))
						{
							ChannelManager.Instance.EnqueueEvent(new RpcListDoneEventArgs(args.ID));
						}
					}
					else
					{
						_internalListDone.Set();
					}
					break;
				case PcuIrqStatus.PCU_IRQ_ABORT_HW_DONE:
					_log.Debug("FPGA PCU Status: PCU_IRQ_ABORT_HW_DONE.");
					_fpgaHardwareAbortDone.Set();
					return;
				default:
					// Every status not handled above is treated as a stop reason;
					// PCU_IRQ_ABORTED_HW also marks the hardware abort as not yet finished.
					if (args.Status == PcuIrqStatus.PCU_IRQ_ABORTED_HW)
					{
						_fpgaHardwareAbortDone.Reset();
					}

					_log.Warn($"FPGA PCU Status: {args.Status}.");
					if (!_hasFpgaCancel)
					{
						_fpgaCancelCause = args;
						_hasFpgaCancel = true;
					}

					// Cancels the execution thread for every such status, including the
					// PCU_IRQ_ABORT_SW_DONE caused by our own software abort.
					AbortExecutionThread();

					if (args.Status == PcuIrqStatus.PCU_IRQ_ABORT_SW_DONE)
					{
						if (_softwareAborting.CurrentCount != 0)
						{
							_log.Fatal("\"PcuIrqStatus.PCU_IRQ_ABORT_SW_DONE\" occurred when \"_softwareAborting\" was not reserved. This is an illegal state that should never happen.");
						}

						// The done event is set only while AbortFpgaExecution holds its semaphore;
						// an unrequested PCU_IRQ_ABORT_SW_DONE is only logged.
						if (_fpgaSoftwareAbortDoneLock.CurrentCount == 0)
						{
							_ = _fpgaSoftwareAbortDone.Set();
						}
						else
						{
							_log.Fatal("\"PcuIrqStatus.PCU_IRQ_ABORT_SW_DONE\" occurred when it wasn't requested.");
						}
					}
					break;
			}
		}
	}
}
