/*
 * Wobble patterns; Off aliases None, the default, and Circle aliases Circular, so Circle2 is a
 * separate pattern.
 */
namespace OBNELIN.Marker.Common
{
    public enum WobbleMode
    {
        None,
        Off = None,
        Circular,
        Circle = Circular,
        Elliptical,
        Eight,
        EightVertical,
        Sine,
        Custom,
        X,
        Y,
        XY,
        YX,
        BiX,
        Circle2,
        Major,
        InLine,
        Gap,
        LinePhase,
        LinePhase2X,
        Speed,
        OneDimensionalSpeed,
    }
}
