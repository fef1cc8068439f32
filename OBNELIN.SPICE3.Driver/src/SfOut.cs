/*
 * Two output bits that can be combined: Pilot is bit 0 and Arm is bit 1.
 */
namespace OBNELIN.SPICE3.Driver {
	internal enum SfOut : uint {
		Pilot	= 1 << 0x0,
		Arm		= 1 << 0x1,
	}
}
