namespace OBNELIN.SPICE3
{
    /// <summary>
    /// Pin direction; a direction bit is 0 for Input and 1 for Output.
    /// </summary>
    public enum IODirection
    {
        Input = 0, In = Input, INPUT = Input,
        Output = 1, Out = Output, OUTPUT = Output,
        Undefined = 2,
    }
}
