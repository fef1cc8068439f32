/*
 * Operating state as combinable bits. None (0) means no error, and each error has its own bit, so
 * 0b101 is a configuration error and a scanner error together. The other names on a line are
 * aliases of the same value.
 */
using System;

namespace OBNELIN.SPICE3
{
    [Flags]
    public enum OperatingState
    {
        None = 0b000, Normal = None, OK = None, Ok = None, No_Error = None,
        ConfigurationError = 0b001, ConfigurationFailed = ConfigurationError, ERROR_CONFIGURATION = ConfigurationError,
        InitializationError = 0b010, InitializationFailed = InitializationError, ERROR_INITIALIZATION = InitializationError, ERROR = InitializationError,
        ScannerError = 0b100, SCAN_HEAD_ERROR = ScannerError,
        ScannerMonitoringRuntimeError = 0b1000, ScannerMonitoringError = ScannerMonitoringRuntimeError, Scanner_Monitoring_Alert = ScannerMonitoringRuntimeError,
    }
}
