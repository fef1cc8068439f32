using System;

namespace OBNELIN.SPICE3
{
    /// <summary>
    /// Bit masks applied to the type byte of a command value.
    /// </summary>
    [Flags]
    public enum CommandValueFlags : byte
    {
        /// <summary>
        /// Bit 4 of the type byte marks an array. Every *Arr member of CommandValueType has this
        /// bit set, and no scalar member does.
        /// </summary>
        Array = 0b00010000,
    }
}
