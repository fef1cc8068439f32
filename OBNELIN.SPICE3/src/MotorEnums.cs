/*
 * Flag and value enums for home and limit inputs, soft-limit selection, homing method and motion
 * direction.
 */
using System;

namespace OBNELIN.SPICE3
{
    /// <summary>
    /// Axis n uses three bits: its home input level at bit n, a rising edge at bit n+8 and a
    /// falling edge at bit n+16, so Home2Fall is 1 &lt;&lt; 18.
    /// </summary>
    [Flags]
    public enum Sfr2Bits
    {
        None = 0,
        Home0 = (1 << 0),
        Home1 = (1 << 1),
        Home2 = (1 << 2),
        Home3 = (1 << 3),
        Home0Rise = (1 << 8),
        Home1Rise = (1 << 9),
        Home2Rise = (1 << 10),
        Home3Rise = (1 << 11),
        Home0Fall = (1 << 16),
        Home1Fall = (1 << 17),
        Home2Fall = (1 << 18),
        Home3Fall = (1 << 19)
    }

    /// <summary>
    /// Each axis has two limit inputs: input _0 sits at bit n and input _1 at bit n+4, with rising
    /// edges 8 bits higher and falling edges 16 bits higher, so Limit2_1Rise is 1 &lt;&lt; 14.
    /// </summary>
    [Flags]
    public enum Sfr3Bits
    {
        None = 0,
        Limit0_0 = (1 << 0),
        Limit1_0 = (1 << 1),
        Limit2_0 = (1 << 2),
        Limit3_0 = (1 << 3),
        Limit0_1 = (1 << 4),
        Limit1_1 = (1 << 5),
        Limit2_1 = (1 << 6),
        Limit3_1 = (1 << 7),
        Limit0_0Rise = (1 << 8),
        Limit1_0Rise = (1 << 9),
        Limit2_0Rise = (1 << 10),
        Limit3_0Rise = (1 << 11),
        Limit0_1Rise = (1 << 12),
        Limit1_1Rise = (1 << 13),
        Limit2_1Rise = (1 << 14),
        Limit3_1Rise = (1 << 15),
        Limit0_0Fall = (1 << 16),
        Limit1_0Fall = (1 << 17),
        Limit2_0Fall = (1 << 18),
        Limit3_0Fall = (1 << 19),
        Limit0_1Fall = (1 << 20),
        Limit1_1Fall = (1 << 21),
        Limit2_1Fall = (1 << 22),
        Limit3_1Fall = (1 << 23)
    }

    [Flags]
    public enum Limit
    {
        None = 0,
        Minimum = 1,
        Maximum = 2,
        /// <summary>
        /// Both is 3, so a test such as (value &amp; Limit.Maximum) != 0 holds for both Maximum and
        /// Both.
        /// </summary>
        Both = Minimum | Maximum,
    }

    public enum HomingMethod
    {
        CurrentPosition = 0,
        MinimumLimit = 1,
        MaximumLimit = 2,
        MinimumHome = 3,
        MaximumHome = 4,
    }

    public enum HomeInput
    {
        None = -1,
        Home = 0,
        Limit0 = 1,
        Limit1 = 2,
    }

    public enum MovingDirection
    {
        NotMoving = 0,
        Positive,
        Negative
    }
}
