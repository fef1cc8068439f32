/*
 * Interrupt bits 0 to 23, plus composite masks that group the position-error bits so that one AND
 * test covers a group. For example, (status & PCU_IRQ_POS_ERROR) != 0 catches any of eight bits.
 */
using System;

namespace OBNELIN.SPICE3.Driver {
	[Flags]
	public enum PcuIrqStatus {
		PCU_IRQ_PROGRESS							= 1 << 0x0,
		PCU_IRQ_WAKEUP								= 1 << 0x1,
		PCU_IRQ_ENGINE_DONE							= 1 << 0x2,
		PCU_IRQ_ABORTED_HW							= 1 << 0x3,
		PCU_IRQ_ABORT_HW_DONE						= 1 << 0x4,
		PCU_IRQ_ABORT_SW_DONE						= 1 << 0x5,
		PCU_IRQ_SCANNER_ERROR						= 1 << 0x6,
		PCU_IRQ_LASER_ALARM							= 1 << 0x7,
		PCU_IRQ_ENGINE_ERROR						= 1 << 0x8,
		PCU_IRQ_FIFO_OVERFLOW						= 1 << 0x9,
		PCU_IRQ_POS0X_ERROR							= 1 << 0xA,
		PCU_IRQ_POS0Y_ERROR							= 1 << 0xB,
		PCU_IRQ_POS0Z_ERROR							= 1 << 0xC,
		PCU_IRQ_POS0M_ERROR							= 1 << 0xD,
		/// <summary>
		/// Bits 10 to 13, so the mask is 0x3C00. POS1 below takes bits 14 to 17, giving 0x3C000.
		/// </summary>
		PCU_IRQ_POS0_ERROR							= PCU_IRQ_POS0X_ERROR | PCU_IRQ_POS0Y_ERROR | PCU_IRQ_POS0Z_ERROR | PCU_IRQ_POS0M_ERROR,
		PCU_IRQ_POS1X_ERROR							= 1 << 0xE,
		PCU_IRQ_POS1Y_ERROR							= 1 << 0xF,
		PCU_IRQ_POS1Z_ERROR							= 1 << 0x10,
		PCU_IRQ_POS1M_ERROR							= 1 << 0x11,
		PCU_IRQ_POS1_ERROR							= PCU_IRQ_POS1X_ERROR | PCU_IRQ_POS1Y_ERROR | PCU_IRQ_POS1Z_ERROR | PCU_IRQ_POS1M_ERROR,
		/// <summary>
		/// These masks group the other way, one axis across both sets. For example, X is bit 10 |
		/// bit 14 = 0x4400.
		/// </summary>
		PCU_IRQ_POSX_ERROR							= PCU_IRQ_POS0X_ERROR | PCU_IRQ_POS1X_ERROR,
		PCU_IRQ_POSY_ERROR							= PCU_IRQ_POS0Y_ERROR | PCU_IRQ_POS1Y_ERROR,
		PCU_IRQ_POSZ_ERROR							= PCU_IRQ_POS0Z_ERROR | PCU_IRQ_POS1Z_ERROR,
		PCU_IRQ_POSM_ERROR							= PCU_IRQ_POS0M_ERROR | PCU_IRQ_POS1M_ERROR,
		/// <summary>
		/// Bits 10 to 17, which is 0x3FC00, the same as the four per-axis masks combined.
		/// </summary>
		PCU_IRQ_POS_ERROR							= PCU_IRQ_POS0_ERROR | PCU_IRQ_POS1_ERROR,
		PCU_IRQ_POWER0_OVERFLOW						= 1 << 0x12,
		PCU_IRQ_POWER1_OVERFLOW						= 1 << 0x13,
		PCU_IRQ_SCANNER_MONITORING_ERROR			= 1 << 0x14,
		PCU_IRQ_SCANNER_MONITORING_TIMEOUT			= 1 << 0x15,
		PCU_IRQ_TIMEOUT								= 1 << 0x16,
		/// <summary>
		/// Name the server compares against; this FPGA has no such interrupt, bit 23 is never raised.
		/// </summary>
		PCU_IRQ_STACK_OVERFLOW						= 1 << 0x17,
		/// <summary>
		/// Each alias shares bit 20 or 21, so either name matches the same raised bit.
		/// </summary>
		PCU_IRQ_GALVO_POSITION_ERROR				= PCU_IRQ_SCANNER_MONITORING_ERROR,
		PCU_IRQ_GALVO_POSITION_INTERLOCK			= PCU_IRQ_SCANNER_MONITORING_TIMEOUT,
    }
}
