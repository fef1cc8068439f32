namespace OBNELIN.Marker.Common.GUI
{
    /// <summary>
    /// The bit selector under the name the stand-alone view uses; it is the BitRangeSelector.
    /// </summary>
    public class BitArraySelector : BitRangeSelector
    {
    }
}
