namespace OBNELIN.SPICE3
{
    /// <summary>
    /// I/O level of a port.
    /// </summary>
    public enum IOVoltage
    {
        None = 0, Default = None,
        Zero = 1,
        ThreePointThree = 2, LVTTL = ThreePointThree, V33 = ThreePointThree, _3V3 = ThreePointThree, LVTTL_3300mV = ThreePointThree,
        Five = 3, TTL = Five, V50 = Five, Maximum = Five,
        HSTL = 4,
        V24 = 5,
    }
}
