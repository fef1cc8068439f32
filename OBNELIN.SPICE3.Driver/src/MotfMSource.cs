/*
 * Byte-sized source codes 0 to 7. Codes 2 and 3 are reserved, and 4 to 7 name SPI0 to SPI3.
 */
namespace OBNELIN.SPICE3.Driver {
	public enum MotfMSource : byte {
		QuadratureDecoder0			= 0x0,
		QuadratureDecoder1			= 0x1,
		Reserved0					= 0x2,
		Reserved1					= 0x3,
		SPI0						= 0x4,
		SPI1						= 0x5,
		SPI2						= 0x6,
		SPI3						= 0x7,
	}

}
