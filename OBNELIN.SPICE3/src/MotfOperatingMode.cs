/*
 * MOTF modes; Standard (0) is the only one and the default.
 */
namespace OBNELIN.SPICE3
{
    public enum MotfOperatingMode
    {
        Standard,
    }
}
