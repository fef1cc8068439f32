/*
 * Two error kinds: NoDevice is 0, Measurement is 1.
 */
namespace OBNELIN.Marker.Common
{
    public enum RaydimeMeterError
    {
        NoDevice,
        Measurement,
    }
}
