namespace OBNELIN.SPICE3
{
    /// <summary>
    /// Register0 is the special function port itself, Register1 the MOTF status.
    /// </summary>
    public enum SfRegister
    {
        Sfr0 = 0, Register0 = Sfr0, Status0 = Sfr0,
        Sfr1 = 1, Register1 = Sfr1,
    }
}
