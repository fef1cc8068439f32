namespace OBNELIN.Marker.Common
{
    /// <summary>Order in which the axes are walked, first axis first.</summary>
    public enum TraversalOrderType
    {
        XYZ,
        XZY,
        YXZ,
        YZX,
        ZXY,
        ZYX,
    }
}
