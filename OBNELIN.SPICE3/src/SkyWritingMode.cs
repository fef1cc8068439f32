/*
 * Sky-writing off (0, also Disabled) or Angular (1).
 */
namespace OBNELIN.SPICE3
{
    public enum SkyWritingMode
    {
        Off = 0,
        Disabled = Off,
        Angular = 1,
    }
}
