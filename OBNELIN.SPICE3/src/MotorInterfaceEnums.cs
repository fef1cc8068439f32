/*
 * Maps each MotorAxis to one mask bit, so M2 becomes 4; Coordinated is bit 30, which lies outside
 * All (0xF).
 */
using System;

namespace OBNELIN.SPICE3
{
    [Flags]
    public enum MotorAxes
    {
        None = 0,
        M0 = (1 << (int)MotorAxis.M0),
        M1 = (1 << (int)MotorAxis.M1),
        M2 = (1 << (int)MotorAxis.M2),
        M3 = (1 << (int)MotorAxis.M3),
        All = M0 | M1 | M2 | M3,
        Coordinated = 1 << (int)MotorAxis.Coordinated,
    }

    public enum MotorAxis
    {
        M0,
        M1,
        M2,
        M3,
        Coordinated = 30
    }
}
