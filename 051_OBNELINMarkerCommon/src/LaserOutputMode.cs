namespace OBNELIN.Marker.Common
{
    public enum LaserOutputMode
    {
        CW,
        Pulsed,
    }
}
