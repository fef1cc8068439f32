/*
 * Abstract base for camera device controllers. It holds the scan head and workspace configuration
 * the camera works with, and fixed trigger I/O bit numbers and polarities that all cameras share.
 * Subclasses raise DeviceUIRequested through InvokeDeviceUIRequested to ask a listener to show a
 * device UI, passing along a callback.
 */
using System;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device.IOController;
using OBNELIN.Marker.Device.ScanHead;

namespace OBNELIN.Marker.Device.Camera
{
    public abstract class BaseCamera : BaseDeviceController
    {
        #region Constants

        public static readonly int TriggerOutBit = 4;
        public static readonly Polarity TriggerOutPolarity = Polarity.ActiveHigh;
        public static readonly int TriggerInBit = 13;
        public static readonly Polarity TriggerInPolarity = Polarity.ActiveHigh;

        #endregion Constants

        #region Properties
        public BaseScanHead ScanHead { get; set; }
        public WorkspaceConfiguration WorkspaceConfiguration { get; set; }
        #endregion

        #region Events

        public event Action<BaseDeviceController, Action> DeviceUIRequested;

        #endregion Events

        #region Protected Methods

        protected void InvokeDeviceUIRequested(BaseDeviceController deviceController, Action callback)
        {
            // The null-conditional invoke means that with no subscriber the request is dropped and
            // the callback never runs.
            DeviceUIRequested?.Invoke(deviceController, callback);
        }

        #endregion Protected Methods
    }
}
