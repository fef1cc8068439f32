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

    /// <summary>Commands the send-enhanced-command automation can issue to a scan head.</summary>
    public enum EnhancedCommandType
    {
        SetBias,
        SetProcessTransformation,
        SetTraceLabel,
        SetTuning
    }
}
