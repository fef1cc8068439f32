using System;

namespace OBNELIN.SPICE3
{
	/// <summary>
	/// Bits combined into CommandValueType. The low bits 0–3 carry a size index without a flag.
	/// </summary>
	internal enum CommandValueFlags : byte
	{
		Unsigned = 0x4,
		FloatingPoint = 0x8,
		Array = 0x10,
		ValueType = 0x20,
		Point2D = 0x40,
		Point3D = 0x80,
		Point4D = 0xC0
	}
}
