/*
 * Opcodes of the trigger engine's command words. The first five match the pulse and power codes,
 * and OFF, ON, INTERNAL_ON and NOP take 0 to 3 in the low bits of 0x4800_0000.
 */
namespace OBNELIN.SPICE3.Driver {
	internal enum TriggerCommand : uint {
		EOF							= 0x0000_0000u,
		EOL							= 0x0800_0000u,
		WAIT_PAUSE					= 0x1000_0000u,
		SET_TIME_LOW				= 0x3000_0000u,
		SET_TIME_HIGH				= 0x3800_0000u,
		OFF							= 0x4800_0000u,
		ON							= 0x4800_0001u,
		INTERNAL_ON					= 0x4800_0002u,
		NOP							= 0x4800_0003u,
		SET_WIDTH					= 0x5000_0000u,
		SET_FREQ_I					= 0x5800_0000u,
		SET_FREQ_P					= 0x6000_0000u,
		SET_FREQ_Q					= 0x6800_0000u,
	}
}
