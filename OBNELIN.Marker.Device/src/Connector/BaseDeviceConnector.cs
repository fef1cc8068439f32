/*
 * Abstract link between two device controllers, Device1 and Device2, which subclasses open in
 * SetupConnection and release in TearDownConnection.
 */
namespace OBNELIN.Marker.Device.Connector
{
    public abstract class BaseDeviceConnector
    {
        #region Properties
        public BaseDeviceController Device1 { get; set; }
        public BaseDeviceController Device2 { get; set; }
        #endregion

        #region Public methods
        public abstract void SetupConnection();
        public abstract void TearDownConnection();
        #endregion
    }
}
