using System;
using System.Collections.Generic;
using System.Linq;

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
        Galvo = 0x20,
        HiddenController = 0x40,
        XY = X | Y,
        Xy = XY,
        XYZ = X | Y | Z,
        // Axis groups of a scan head's configuration (067's SP-ICE-3 card); AxisA has its own bit.
        AxisXY = XY, AxisZ = Z, AxisM = Zoom, AxisS = SensorZ, AxisA = 0x80,
        ZoomPlane = AxisM, Sensor = AxisS, Axis6 = AxisA,
    }

    public static class AxesExtensions
    {
        /// <summary>The single-axis flags set in the value, lowest first.</summary>
        public static IList<Axes> ExtractAxesFlags(this Axes axes)
            => Enumerable.Range(0, 31).Select(bit => (Axes)(1 << bit)).Where(flag => (axes & flag) != 0).ToList();
    }
}
