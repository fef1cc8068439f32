/*
 * Bundles a device controller's error report as a mutable value type: the error kind, an IsError
 * flag and the controller that raised it.
 */
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Device;

namespace OBNELIN.Marker.GUI.Events;

public record struct HandleErrorEventArgs {
    public ScanControllerError ErrorType { get; set; }

    public bool IsError { get; set; }

    public BaseDeviceController SourceController { get; set; }

    public HandleErrorEventArgs(ScanControllerError ErrorType, bool IsError,
        BaseDeviceController SourceController) {
        this.ErrorType = ErrorType;
        this.IsError = IsError;
        this.SourceController = SourceController;
    }

    /// <summary>
    /// Lets callers unpack all three properties at once, as in var (type, isError, source) = args;
    /// readonly promises the struct is not changed.
    /// </summary>
    public readonly void Deconstruct(out ScanControllerError ErrorType, out bool IsError,
        out BaseDeviceController SourceController) {
        ErrorType = this.ErrorType;
        IsError = this.IsError;
        SourceController = this.SourceController;
    }

}
