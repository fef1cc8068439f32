using System;

namespace OBNELIN.SPICE3
{
    /// <summary>
    /// Bit masks applied to the type byte of a command value, combined into CommandValueType.
    /// The low bits 0–3 carry a size index without a flag.
    /// </summary>
    [Flags]
    public enum CommandValueFlags : byte
    {
        Unsigned = 0x4,
        FloatingPoint = 0x8,
        /// <summary>
        /// Bit 4 of the type byte marks an array. Every *Arr member of CommandValueType has this
        /// bit set, and no scalar member does.
        /// </summary>
        Array = 0b00010000,
        ValueType = 0x20,
        Point2D = 0x40,
        Point3D = 0x80,
        Point4D = 0xC0
    }
}
