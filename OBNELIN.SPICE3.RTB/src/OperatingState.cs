using OBNELIN.SPICE3.Driver;
using System;

namespace OBNELIN.SPICE3.RTB
{
    internal class OperatingStateManager
    {
        internal static OperatingStateManager Instance { get; } = new OperatingStateManager();

        private static readonly NLog.Logger _log = NLog.LogManager.GetCurrentClassLogger();

        internal OperatingState OperatingState { get; private set; } = OperatingState.None;

        internal bool InitializationFailed => (OperatingState & OperatingState.InitializationError) == OperatingState.InitializationError;

        internal bool ConfigurationFailed => (OperatingState & OperatingState.ConfigurationError) == OperatingState.ConfigurationError;

        internal bool HasScannerError => (OperatingState & OperatingState.ScannerError) == OperatingState.ScannerError;

        /// <summary>
        /// Flags are OR-ed in and never cleared here; only ResetState clears them.
        /// </summary>
        internal void SetError(OperatingState error)
        {
            OperatingState |= error;
            // Holds for any nonzero argument; passing None leaves the LED unchanged unless an
            // error was already set.
            if (OperatingState != OperatingState.None)
            {
                EngineSysOperations.Instance.SetPowerLedPattern(PowerLedPattern.Ready_NoScannerValues);
            }
        }

        /// <summary>
        /// Throws InitializationException when any flag is still set after the recovery steps, so
        /// stand-alone lists are only enqueued after a full recovery.
        /// </summary>
        internal void ResetState()
        {
            OperatingState prevErrorFlags = OperatingState;

            // if no error is set, just return.
            if (OperatingState == OperatingState.None)
                return;

            // For each known error we define what was necessary to originally set the error, so we
            // can  be sure to reset all critical parts. Everything not in scope of this reset function
            // has to resolve by the process of other commands.

            if (InitializationFailed)
            {
                // The flag is cleared before Program.Init so that a failing init can set it again
                // and be reported below.
                OperatingState &= ~OperatingState.InitializationError;
                Program.Init();
            }

            if (ConfigurationFailed)
            {
                OperatingState &= ~OperatingState.ConfigurationError;
                Program.Configure();
            }

            if (HasScannerError)
            {
                _log.Info("Clearing scanner monitoring error state.");

                OperatingState &= ~OperatingState.ScannerError;

                // set enable scanner monitoring acording to latest config
                bool enableScannerMonitoring = SystemConfigManager.Instance.Config.ScannerMonitoring.Enabled;
                // When monitoring is disabled in the config, only the flag is cleared and the
                // hardware is not touched.
                if (enableScannerMonitoring)
                {
                    // resetting scanner monitoring state machine, to clear internal error flags
                    EngineSysOperations.Instance.EnableScannerMonitoring(false);
                    EngineSysOperations.Instance.EnableScannerMonitoring(enableScannerMonitoring);
                }
            }

            // if anything is unresolved, we are still in error state => no update of status LED
            if (OperatingState == OperatingState.None)
            {
                EngineSysOperations.Instance.SetPowerLedPattern(PowerLedPattern.Ready_BootedDriverAndConfig);
            }
            else
            {
                string error = String.Format(Strings.ErrorRecoveryFailed, prevErrorFlags.ToString(), OperatingState.ToString());
                _log.Error(error);
                throw new InitializationException(error);
            }

            // Reached only when every error was cleared, because the failure path throws.
            if (SystemConfigManager.Instance.Config.EnableStandAloneMode)
            {
                CommandManager.Instance.listExecutor.EnqueueStandAloneList();
            }
        }
    }
}
