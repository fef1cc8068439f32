namespace OBNELIN.MarkerPlugin.JobElements
{
    public enum SpiralType
    {
        Regular,
        Rectangular
    }

    public enum SpiralDirection
    {
        Outwards,
        Inwards
    }

    public enum PolygonType
    {
        Regular,
        Star
    }
}
