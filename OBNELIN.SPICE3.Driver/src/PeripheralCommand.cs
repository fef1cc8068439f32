/*
 * Opcodes of the peripheral engine's command words, plus a separate set of action codes. Codes
 * with top byte 0xF0 use bits 16 to 23 as a sub-index; for example, PORT_B is 0xF001_0000.
 */
namespace OBNELIN.SPICE3.Driver {
	internal enum PeripheralAction : uint {
		None						= 0x0000_0000u,
		/// <summary>
		/// Clear has the same value as None, so the two cannot be told apart once stored.
		/// </summary>
		Clear						= 0x0000_0000u,
		Toggle						= 0x0100_0000u,
		Set							= 0x0800_0000u,
		/// <summary>
		/// Write sets both the Toggle bit 24 and the Set bit 27.
		/// </summary>
		Write						= 0x0900_0000u,
	}
	internal enum PeripheralCommand : uint {
		EOF							= 0x0000_0000u,
		EOL							= 0x0800_0000u,
		WAIT_PAUSE					= 0x1000_0000u,
		SET_TIME_LOW				= 0x3000_0000u,
		SET_TIME_HIGH				= 0x3800_0000u,
		HEADCOM0_TX_X				= 0x8000_0000u,
		HEADCOM0_TX_Y				= 0x8800_0000u,
		HEADCOM0_TX_Z				= 0x9000_0000u,
		HEADCOM1_TX_X				= 0xA000_0000u,
		HEADCOM1_TX_Y				= 0xA800_0000u,
		HEADCOM1_TX_Z				= 0xB000_0000u,
		PORT_A						= 0xF000_0000u,
		PORT_B						= 0xF001_0000u,
		PORT_D						= 0xC000_0000u,
		PORT_E						= 0xD000_0000u,
		PORT_SF						= 0xF002_0000u,
		PORT_LOUT					= 0xF003_0000u,
		SET_DAC0					= 0xF004_0000u,
		SET_DAC1					= 0xF005_0000u,
		TRACE_CFG0_L				= 0xF008_0000u,
		TRACE_CFG0_H				= 0xF009_0000u,
		TRACE_CFG1_L				= 0xF00A_0000u,
		TRACE_CFG1_H				= 0xF00B_0000u,
		TRACE_CFG2_L				= 0xF00C_0000u,
		TRACE_CFG2_H				= 0xF00D_0000u,
		TRACE_CFG3_L				= 0xF00E_0000u,
		TRACE_CFG3_H				= 0xF00F_0000u,
		/// <summary>
		/// Equals TRACE_CFG3_H, the highest of the eight trace codes, whose sub-index runs from
		/// 0xF008 to 0xF00F.
		/// </summary>
		TRACE_CFG_MAX				= TRACE_CFG3_H,
		SET_TRACE_LABEL				= 0xF010_0000u,
		SPI0_WRITE_LOW				= 0xF018_0000u,
		SPI0_WRITE_HIGH				= 0xF019_0000u,
		SPI1_WRITE_LOW				= 0xF01A_0000u,
		SPI1_WRITE_HIGH				= 0xF01B_0000u,
		SPI2_WRITE_LOW				= 0xF01C_0000u,
		SPI2_WRITE_HIGH				= 0xF01D_0000u,
		SPI3_WRITE_LOW				= 0xF01E_0000u,
		SPI3_WRITE_HIGH				= 0xF01F_0000u,
	}
}
