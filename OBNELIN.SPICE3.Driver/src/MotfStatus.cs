/*
 * Flags: bits 0 to 2 for channel 0, bits 4 to 6 for channel 1, and bit 8 for PartSensor.
 */
using System;

namespace OBNELIN.SPICE3.Driver {
	[Flags]
	public enum MotfStatus {
		None						= 0,
		QA0                         = 1 << 0x0,
		QB0							= 1 << 0x1,
		Index0						= 1 << 0x2,
		QA1                         = 1 << 0x4,
		QB1							= 1 << 0x5,
		Index1						= 1 << 0x6,
		PartSensor					= 1 << 0x8,
	}

}
