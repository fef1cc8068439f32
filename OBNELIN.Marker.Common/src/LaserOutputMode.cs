/*
 * Laser output modes, numbered in declared order, so None is 2.
 */
namespace OBNELIN.Marker.Common
{
    public enum LaserOutputMode
    {
        CW,
        Pulsed,
        None,
        Analog,
        Percent,
        LSK,
        ScanHead,
    }
}
