namespace OBNELIN.SPICE3.Driver {
	/// <summary>
	/// Command of one motor axis: the movement kind in the low byte, the limit sensors that stop
	/// the movement without an alarm in the bits above it. The default value is no command.
	/// </summary>
	public enum MotorAxisCommand : uint {
		Go							= 1,
		MoveAbsolute				= 2,
		MoveRelative				= 3,
		SeekRisingEdge				= 4,
		SeekFallingEdge				= 5,
		BreakToLeftLimit			= 1 << 8,
		BreakToRightLimit			= 1 << 9,
	}
}
