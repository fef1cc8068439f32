/*
 * Opcodes of the power engine's command words. EOF, EOL, WAIT_PAUSE and the SET_TIME pair match
 * the pulse and trigger codes.
 */
namespace OBNELIN.SPICE3.Driver {
	internal enum PowerCommand : uint {
		EOF					= 0x0000_0000u,
		EOL					= 0x0800_0000u,
		WAIT_PAUSE			= 0x1000_0000u,
		SET_TIME_LOW		= 0x3000_0000u,
		SET_TIME_HIGH		= 0x3800_0000u,
		OFF					= 0x4800_0000u,
		ON					= 0x4800_0001u,
		NOP					= 0x4800_0003u,
		SET_FREQ_I			= 0x5800_0000u,
		SET_FREQ_P			= 0x6000_0000u,
		SET_FREQ_Q			= 0x6800_0000u,
		SET_SCALE			= 0x7000_0000u,
		CONTROL				= 0x7800_0000u,
	}

	/// <summary>
	/// Independent flags in bits 0 to 2 that can be combined.
	/// </summary>
	internal enum PowerCommandControlBits : uint {
		PowerCorrection     = 1u << 0x0,
		VelocityCorrection  = 1u << 0x1,
		PowerCalibration    = 1u << 0x2,
        }
}
