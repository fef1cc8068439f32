/*
 * Event kinds, numbered from 0 in declaration order, so Done is 2.
 */
namespace OBNELIN.SPICE3
{
    public enum EventType
    {
        Idle,
        IdleAtLimit,
        Done,
    }
}
