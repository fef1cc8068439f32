namespace OBNELIN.SPICE3
{
    /// <summary>
    /// SPI bit order.
    /// </summary>
    public enum Order
    {
        MsbFirst = 0, MSB_FIRST = MsbFirst, MostSignificantBit = MsbFirst,
        LSBFirst = 1,
    }
}
