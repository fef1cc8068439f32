namespace OBNELIN.Marker.Common
{
    /// <summary>Corner of a box, as Min or Max on x, y and z in that order.</summary>
    public enum CornerLocationType
    {
        MinMinMin,
        MinMinMax,
        MinMaxMin,
        MinMaxMax,
        MaxMinMin,
        MaxMinMax,
        MaxMaxMin,
        MaxMaxMax,
    }
}
