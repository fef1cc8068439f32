/*
 * Ramping modes; Off and Disabled alias None, Length aliases Distance.
 */
namespace OBNELIN.Marker.Common
{
    public enum RampingMode
    {
        None,
        Off = None,
        Disabled = None,
        Time,
        Distance,
        Length = Distance,
        BeamProfile,
        Gain,
    }
}
