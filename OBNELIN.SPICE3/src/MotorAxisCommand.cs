namespace OBNELIN.SPICE3
{
    /// <summary>
    /// Motor command written to the axis: a movement in the low bits, to which the server adds a
    /// limit to stop at. 0 is no command.
    /// </summary>
    public enum MotorAxisCommand : uint
    {
        MoveAbsolute = 1,
        MoveRelative = 2,
        Go = 3,
        SeekRisingEdge = 4,
        SeekFallingEdge = 5,
        BreakToLeftLimit = 0x10,
        BreakToRightLimit = 0x20,
    }
}
