/*
 * Defines the nLight SFX controller as a variant of the AFX controller class. It differs in its
 * feature flags, in a Duty secondary power target on top of the inherited defaults, and in a
 * ChangeBeamProfile that returns the default of T.
 */
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Profile.Model;

namespace OBNELIN.MarkerPlugin.Devices.Laser.NLight;

[PluginMetadata("nLight SFX", "Laser controller for an nLight SFX laser device")]
public class NLightSfxLaserDevice : NLightAfxLaserDevice
{
    public NLightSfxLaserDevice()
    {
        Features = LaserControllerFeatureType.NLightProcessTrigger | LaserControllerFeatureType.NLightRtc6Protocol |
                   LaserControllerFeatureType.NLightProtocol | LaserControllerFeatureType.NLightPowerTable |
                   LaserControllerFeatureType.NLightPowerModulationMode;
    }

    protected override void CreateDefaultProfile()
    {
        // Base defaults are applied first so that the Duty target overrides the inherited
        // secondary target.
        base.CreateDefaultProfile();
        LaserProfile.SecondaryPowerTarget = PowerTarget.Duty;
    }

    public override T ChangeBeamProfile<T>(ushort profileID, bool hasLaserOff) => default;
}
