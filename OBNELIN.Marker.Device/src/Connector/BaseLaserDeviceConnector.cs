/*
 * Connector with laser hooks whose defaults do nothing: ArmLaser and EnablePointer return
 * default(T), and ConfigureIO is empty unless overridden.
 */
namespace OBNELIN.Marker.Device.Connector
{
    public abstract class BaseLaserDeviceConnector : BaseDeviceConnector
    {
        #region Public methods
        public virtual T ArmLaser<T>(bool isEnabled) => default(T);
        public virtual T EnablePointer<T>(bool isEnabled) => default(T);
        public virtual void ConfigureIO(bool sendConfig = false) { }
        #endregion
    }
}
