/*
 * Bit flags for bits 0 to 19, one per LED, so several LEDs fit in one value. Sw0 to Sw10 take bits
 * 0 to 10.
 */
namespace OBNELIN.SPICE3.Driver {
	[System.Flags]
	public enum Led {
		Sw0		= 1 << 0x0,
		Sw1		= 1 << 0x1,
		Sw2		= 1 << 0x2,
		Sw3		= 1 << 0x3,
		Sw4		= 1 << 0x4,
		Sw5		= 1 << 0x5,
		Sw6		= 1 << 0x6,
		Sw7		= 1 << 0x7,
		Sw8		= 1 << 0x8,
		Sw9		= 1 << 0x9,
		Sw10	= 1 << 0xA,
		Sl2_100Tx0   = 1 << 0xB,
		Sl2_100Tx1   = 1 << 0xC,
		Gate	= 1 << 0xD,
		Lm		= 1 << 0xE,
		Mip		= 1 << 0xF,
		ArmLaser    = 1 << 0x10,
		HeadPower   = 1 << 0x11,
		LaserAlarm  = 1 << 0x12,
		Power		= 1 << 0x13,
	}
}
