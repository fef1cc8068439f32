using System;

namespace OBNELIN.SPICE3
{
    /// <summary>
    /// The parts a ScanHeadFormat value is made of: the protocol in the low bits, then a flag
    /// each.
    /// </summary>
    [Flags]
    public enum ScanHeadFlags
    {
        XY2 = 0,
        SL2 = 1,
        RL3 = 2,
        EmulateOpticalZoom = 4,
        SingleHead = 0,
        DualHead = 8,
        ZAxis = 16,
        SensorAxis = 32,
        LensCorrection = 64,
    }
}
