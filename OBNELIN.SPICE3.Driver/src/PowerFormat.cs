/*
 * Each PowerFormat value equals its resolution in bits; for example, Resolution8Bits is 8.
 */
namespace OBNELIN.SPICE3.Driver {
	public enum PowerFormat : byte {
		Resolution1Bit				= 1,
		Resolution2Bits				= 2,
		Resolution8Bits				= 8,
		Resolution16Bits			= 16,
	}

	/// <summary>
	/// Patterns 0 to 7. The later names alias patterns by state; for example, MotionOnline is On
	/// (7).
	/// </summary>
	public enum PowerLedPattern {
		Off							= 0,
		Blink1x						= 1,
		Blink2x						= 2,
		Blink3x						= 3,
		Blink4x                     = 4,
		Blink1xLong                 = 5,
		Blink2xLong                 = 6,
		On							= 7,
		InitOk						= Blink1x,
		Ready_NoScannerValues		= Blink2x,
		Ready_BootedDriverAndConfig	= Blink1xLong,
		MotionOnline				= On,
	}

}
