namespace OBNELIN.SPICE3
{
    /// <summary>
    /// Signal polarity. A pin's polarity bit is 1 for Inverted and 0 otherwise.
    /// </summary>
    public enum Polarity
    {
        Normal = 0, NORMAL = Normal, Direct = Normal, ActiveHigh = Normal, Positive = Normal, PositiveActive = Normal, AssertedHigh = Normal,
        Inverted = 1, INVERTED = Inverted, Inverse = Inverted, ActiveLow = Inverted, Negative = Inverted,
    }
}
