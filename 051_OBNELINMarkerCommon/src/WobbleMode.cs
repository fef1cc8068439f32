namespace OBNELIN.Marker.Common
{
    public enum WobbleMode
    {
        None,
        Circular,
        Elliptical,
        Eight,
        EightVertical,
        Sine,
        Custom,
    }
}
