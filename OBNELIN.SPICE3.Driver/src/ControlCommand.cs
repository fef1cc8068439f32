/*
 * Lists the 32-bit opcodes of the control engine's command words. Most opcodes are multiples of
 * 0x0800_0000, so they differ only in the top five bits, and a few add a sub-code in the lower
 * bits.
 */
namespace OBNELIN.SPICE3.Driver {
	internal enum ControlCommand : uint {
		EOF									= 0x0000_0000u,
		EOL									= 0x0800_0000u,
		DELAY								= 0x1000_0000u,
		/// <summary>
		/// The WAIT_ codes share the prefix of WAIT_MARK and give the wait kind in bits 20 to 23: 1
		/// part, 2 MOTF, 3 MOTF stopped, 4 condition, 5 facet.
		/// </summary>
		WAIT_MARK							= 0x1800_0000u,
		WAIT_PART_DONTTRACK					= 0x1810_0000u,
		WAIT_PART_TRACK						= 0x1810_0001u,
		/// <summary>
		/// Bit 0 selects tracking and bit 1 selects previous instead of current, so PREVIOUS_TRACK
		/// is 0x1820_0003.
		/// </summary>
		WAIT_MOTF_REL_CURRENT_DONTTRACK		= 0x1820_0000u,
		WAIT_MOTF_REL_PREVIOUS_DONTTRACK	= 0x1820_0002u,
		WAIT_MOTF_REL_CURRENT_TRACK			= 0x1820_0001u,
		WAIT_MOTF_REL_PREVIOUS_TRACK		= 0x1820_0003u,
		WAIT_MOTF_STOPPED					= 0x1830_0000u,
		WAIT_CONDITION						= 0x1840_0000u,
		WAIT_FACET							= 0x1850_0000u,
		MOTF_DISTANCE						= 0x2000_0000u,
		MOTF_JUMP_SPEED_X					= 0x2800_0000u,
		MOTF_JUMP_SPEED_Y					= 0x3000_0000u,
		MOTF_JUMP_SPEED_Z					= 0x3800_0000u,
		START_MOTF							= 0x4000_0001u,
		STOP_MOTF							= 0x4000_0002u,
		SPEED_LIMIT_X						= 0x4800_0000u,
		SPEED_LIMIT_Y						= 0x5000_0000u,
		SPEED_LIMIT_Z						= 0x5800_0000u,
		SET_PROGRESS_ID						= 0x6000_0000u,
		START_WOBBLE						= 0x6800_0000u,
		STOP_WOBBLE							= 0x6800_0001u,
		HEADING_X							= 0x7000_0000u,
		HEADING_Y							= 0x7800_0000u,
		FCORR_SELECT_TABLE					= 0x8000_0000u,
		SET_POS_X							= 0x8800_0000u,
		SET_POS_Y							= 0x9000_0000u,
		SET_POS_Z							= 0x9800_0000u,
		SET_POS_M							= 0xA000_0000u,
		SET_HEAD_BIAS						= 0xA800_0000u,
		SET_INV_MARK_SPEED					= 0xB000_0000u,
		TIMEOUT								= 0xB800_0000u,
		CONDITION							= 0xC000_0000u,
		CONDITION_MASK						= 0xC800_0000u,
		WOBBLE_AMPLITUDE_A					= 0xD000_0000u,
		WOBBLE_AMPLITUDE_B					= 0xD800_0000u,
		WOBBLE_INCREMENT_A					= 0xE000_0000u,
		WOBBLE_INCREMENT_B					= 0xE800_0000u,
		WOBBLE_PHASE_A						= 0xF000_0000u,
		WOBBLE_PHASE_B						= 0xF800_0000u,
	}

}
