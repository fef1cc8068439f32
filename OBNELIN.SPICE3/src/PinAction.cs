namespace OBNELIN.SPICE3
{
    /// <summary>
    /// What a port write does: Write replaces the latch, Set, Clear and Toggle change the bits
    /// that are 1 in the value.
    /// </summary>
    public enum PinAction
    {
        None = 0,
        Clear = 1, RESET = Clear, SetOutputLow = Clear,
        Set = 2, SET = Set, SetOutputHigh = Set,
        Toggle = 3,
        Write = 4,
    }
}
