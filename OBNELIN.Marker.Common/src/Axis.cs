/*
 * Names a single machine axis as a plain index, from X = 0 through SensorZ = 4, not as bit flags.
 */
namespace OBNELIN.Marker.Common
{
    public enum Axis
    {
        X,
        Y,
        Z,
        Zoom,
        SensorZ,
    }
}
