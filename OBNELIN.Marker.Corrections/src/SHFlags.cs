/*
 * Bit flags in which XY2 and SingleHead are both zero, meaning no bit set. SL2, RL3, DualHead,
 * Extended and FourD each occupy their own bit.
 */
using System;

namespace OBNELIN.Marker.Corrections
{
    [Flags]
    enum SHFlags
    {
        XY2 = 0,
        SL2 = 1,
        RL3 = 2,
        SingleHead = 0,
        DualHead = 8,
        Extended = 32,
        FourD = 64,
    }
}
