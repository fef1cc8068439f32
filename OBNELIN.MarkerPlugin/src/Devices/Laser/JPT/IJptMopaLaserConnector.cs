namespace OBNELIN.MarkerPlugin.Devices.Laser.JPT
{
    /// <summary>
    /// What the JPT MOPA laser asks of the scan controller it is connected to.
    /// </summary>
    public interface IJptMopaLaserConnector
    {
        T SetOpticalPulseWidthInNs<T>(ushort pulseWidth);
    }
}
