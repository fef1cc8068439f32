/*
 * Minimal contract for a typed card variable; it exposes only the name.
 */
namespace OBNELIN.SPICE3.RTB;

public interface ICardVariable<T>
{
    string GetName();
}
