using System;

namespace OBNELIN.SPICE3
{
	/// <summary>
	/// Bit flags; bit n matches Axis value n, so X 0 → 1 and SensorZ 5 → 0x20.
	/// </summary>
	[Flags]
	public enum Axes
	{
		None = 0,
		X = 1,
		Y = 2,
		Z = 4,
		ZoomZ = 8,
		Auxiliary = 0x10,
		SensorZ = 0x20,
		/// <summary>
		/// XY 3 is X | Y; XYZ 7 also adds Z.
		/// </summary>
		XY = 3,
		XYZ = 7, All = XYZ,
		Zoom = ZoomZ, Sensor = SensorZ, Aux1 = Auxiliary,
		/// <summary>
		/// Names other parts use: A0..A5 are bits 0..5, SPICE the XY base of every head.
		/// </summary>
		A0 = X, A1 = Y, A2 = Z, A3 = ZoomZ, A4 = Auxiliary, A5 = SensorZ,
		SPICE = XY, ZAxis = Z, OpticalZoom = ZoomZ,
		AuxiliaryAxis = Auxiliary, Auxiliary1 = Auxiliary,
		SensorAxis = SensorZ, Auxiliary2 = SensorZ
	}
}
