/*
 * Status flags tested as a bitmask. Abort is another name for AbortMark (bit 5).
 */
using System;

namespace OBNELIN.SPICE3.Driver {
	[Flags]
	public enum PcuStatus {
		None						= 0,
		Enabled						= 1 << 0x0,
		Running						= 1 << 0x1,
		ListPending					= 1 << 0x2,
		StartMark					= 1 << 0x4,
		AbortMark					= 1 << 0x5,
		Abort						= AbortMark,
		WaitingForMark				= 1 << 0x10,
		WaitingForPart				= 1 << 0x11,
		WaitingForMotf				= 1 << 0x12,
		WaitingForFacet				= 1 << 0x14,
		TimeoutError				= 1 << 0x19,
		ScannerMonitoringError      = 1 << 0x1A,
		ScannerMonitoringTimeout    = 1 << 0x1B,
		/// <summary>
		/// A nonzero AND with this mask means a list is running, pending or waiting. For example,
		/// WaitingForPart alone gives 0x20000.
		/// </summary>
		AnyListRunning				= Running | ListPending | WaitingForMark | WaitingForPart | WaitingForMotf | WaitingForFacet,
	}
}
