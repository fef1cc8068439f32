namespace OBNELIN.SPICE3
{
	/// <summary>
	/// Zero-based index; 1 shifted left by this value gives the matching Axes flag.
	/// </summary>
	public enum Axis
	{
		X,
		Y,
		Z,
		ZoomZ,
		Auxiliary,
		SensorZ,
		/// <summary>
		/// The Z axis under the name the scanner configuration uses.
		/// </summary>
		FastZ = Z
	}
}
