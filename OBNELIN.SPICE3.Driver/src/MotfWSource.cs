/*
 * Byte source codes 0 to 9, where 0 is None. SourceNone and LaserActiveSignal share the values of
 * None (0) and Motf (3).
 */
namespace OBNELIN.SPICE3.Driver {
	public enum MotfWSource : byte {
		None						= 0x0,
		QuadratureDecoder0			= 0x1,
		QuadratureDecoder1			= 0x2,
		Motf						= 0x3,
		Reserved0					= 0x4,
		Reserved1					= 0x5,
		SPI0						= 0x6,
		SPI1						= 0x7,
		SPI2						= 0x8,
		SPI3						= 0x9,
		SourceNone					= None,
		LaserActiveSignal			= Motf,
	}
}
