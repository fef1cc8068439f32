/*
 * Abstract connector for a scan head, where subclasses push per-axis tracking error parameters,
 * send bias, and read or set a monitoring status. The base holds no state beyond the two linked
 * devices.
 */
using System.Collections.Generic;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Device.ScanHead;

namespace OBNELIN.Marker.Device.Connector
{
    public abstract class BaseScanHeadConnector : BaseDeviceConnector
    {
        #region Public methods

        public abstract void UpdateTrackingError(IDictionary<Axes, AxisParameter> axisParameters);

        public abstract bool VerifyMonitoringStatus();

        public abstract void SendBias();

        public abstract void SetMonitoringError(bool isError);

        #endregion Public methods
    }
}
