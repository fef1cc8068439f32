/*
 * MOTF source kinds, numbered 0 to 3 in declaration order.
 */
namespace OBNELIN.SPICE3
{
    public enum MotfSourceType
    {
        QuadratureDecoder,
        Module,
        Ttl,
        Spi,
    }
}
