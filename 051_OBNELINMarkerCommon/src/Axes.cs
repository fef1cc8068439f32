using System;

namespace OBNELIN.Marker.Common
{
    [Flags]
    public enum Axes
    {
        None = 0,
        X = 1,
        Y = 2,
        Z = 4,
        Zoom = 8,
        SensorZ = 0x10,
        XY = X | Y,
        XYZ = X | Y | Z,
    }
}
