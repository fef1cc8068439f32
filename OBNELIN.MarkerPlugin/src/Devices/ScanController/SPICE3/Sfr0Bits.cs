using System;

namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3
{
    /// <summary>
    /// Bits of the card's special function register 0. Abort (0x2) is the bit SPICE3Device reads;
    /// the code names the external start bits only, so their positions are this enum's own.
    /// </summary>
    [Flags]
    internal enum Sfr0Bits : uint
    {
        Abort = 0x2,
        ExternalStart = 0x4,
        ExternalExecutionStartEnable = 0x8
    }
}
