using System;

namespace OBNELIN.Marker.Device.ScanController
{
    /// <summary>
    /// Scanner error event arguments.
    /// </summary>
    public class ScannerErrorEventArgs
    {
        /// <summary>
        /// Error.
        /// </summary>
        public Common.ScanControllerError Error;

        /// <summary>
        /// Exceptions.
        /// </summary>
        public Exception? Exception;

        /// <summary>
        /// Source base scan controller.
        /// </summary>
        public BaseScanController? Source;
    }
}
