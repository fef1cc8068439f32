/*
 * Reuses every state, arming and pointer sequence of NLightAfxLaserDevice, but leaves out
 * MarkTriggers and sends no beam profile command.
 */
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Profile.Model;

namespace OBNELIN.MarkerPlugin.Devices.Laser.NLight
{
    [PluginMetadata("nLight CFL", "Laser controller for an nLight CFL laser device")]
    public class NLightCflLaserDevice : NLightAfxLaserDevice
    {
        public NLightCflLaserDevice()
        {
            this.Features = LaserControllerFeatureType.PointerLight | LaserControllerFeatureType.PointerColor | LaserControllerFeatureType.LaserLight | LaserControllerFeatureType.FiberPowerLevel;
        }

        /// <summary>
        /// DoInitialize's beam profile stage calls this override, so it only waits for BppReady.
        /// </summary>
        public override T ChangeBeamProfile<T>(ushort profileID, bool hasLaserOff)
        {
            return default(T);
        }
    }
}
