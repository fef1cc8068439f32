using System.Windows.Controls;
using OBNELIN.Marker.Device.GUI;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;

namespace OBNELIN.MarkerPlugin.Devices.Laser.Coherent
{
    /// <summary>
    /// Coherent HighLight ARM fiber laser, driven like the generic laser; on an SP-ICE-3 its
    /// connector sets arm, pilot and alarm pins when AutoConfigureIO is on.
    /// </summary>
    [PluginMetadata("Coherent HighLight ARM", "Controller for Coherent HighLight ARM laser device")]
    public class CoherentHighLightARMLaserDevice : GenericLaserDevice
    {
        protected override Control DoDoDoShowUI(string id)
            => new CoherentHighLightARMLaserDeviceSettingsView { AutoConfigureIO = AutoConfigureIO };

        protected override void DoDoDoShowUICallback(PluginSettingsView settingsView)
        {
            if (((BaseLaserSettingsView)settingsView.CustomSettingsView)?.CustomSettingsView is CoherentHighLightARMLaserDeviceSettingsView view)
                AutoConfigureIO = view.AutoConfigureIO;
        }
    }
}
