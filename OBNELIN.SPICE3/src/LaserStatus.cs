/*
 * Laser status bits that combine; for example, 3 is Pilot and Armed.
 */
using System;

namespace OBNELIN.SPICE3
{
    [Flags]
    public enum LaserStatus
    {
        None = 0,
        Pilot = 1,
        Armed = 2,
        Alarm = 4,
    }
}
