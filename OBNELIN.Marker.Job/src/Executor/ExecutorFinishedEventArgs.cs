/*
 * Carries the scan controller whose executor has finished, for the finished event.
 */
using OBNELIN.Marker.Device.ScanController;
using System;

namespace OBNELIN.Marker.Job.Executor
{
    public class ExecutorFinishedEventArgs : EventArgs
    {
        public BaseScanController ScanController { get; set; } = null;        
    }
}
