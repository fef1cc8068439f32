namespace OBNELIN.MarkerPlugin.JobElements
{
    public enum SpiralType
    {
        Regular,
        Rectangular
    }

    public enum PolygonType
    {
        Regular,
        Star
    }
}
