namespace OBNELIN.SPICE3
{
    /// <summary>
    /// I/O level of a port.
    /// </summary>
    public enum IOVoltage
    {
        None = 0, Default = None,
        // The lowest level a port offers (PortConfig's Zero) is the driver's HSTL setting (level 2 of
        // TTL 5 V, LVTTL 3.3 V, HSTL).
        Zero = 1, HSTL = Zero,
        ThreePointThree = 2, LVTTL = ThreePointThree, V33 = ThreePointThree, _3V3 = ThreePointThree, LVTTL_3300mV = ThreePointThree,
        Five = 3, TTL = Five, V50 = Five, Maximum = Five,
        V24 = 5,
    }
}
