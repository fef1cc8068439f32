/*
 * Low bits pick one of three values, while bits 3, 5 and 6 are independent options.
 */
using System;

namespace OBNELIN.SPICE3
{

	[Flags]
	internal enum ScannerConfigFlags : int
	{
		XY2			= 0,
		SL2			= 1,
		RL3			= 2,

        SingleHead  = 0,
        DualHead	= 1 << 3,

        Extended    = 1 << 5,
        FourD       = 1 << 6,
	}

}
