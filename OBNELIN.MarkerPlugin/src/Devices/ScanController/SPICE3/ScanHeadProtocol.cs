namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3
{
    /// <summary>
    /// Protocol of the scan head interface; the value is the protocol part of the card's head
    /// format (0 XY2, 1 SL2, 2 RL3).
    /// </summary>
    public enum ScanHeadProtocol
    {
        XY2 = 0,
        Interlock = 1, SL2 = Interlock,
        DualMotion = 2, RL3 = DualMotion
    }
}
