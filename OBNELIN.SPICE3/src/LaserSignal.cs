/*
 * Laser signals; FPS and GATE are aliases of Fps and Gate.
 */
namespace OBNELIN.SPICE3
{
    public enum LaserSignal
    {
        Fps,
        FPS = Fps,
        Gate,
        GATE = Gate,
        LM,
    }
}
