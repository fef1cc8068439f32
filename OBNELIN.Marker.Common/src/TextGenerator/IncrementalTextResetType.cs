namespace OBNELIN.Marker.Common.TextGenerator
{
    /// <summary>When an incremental counter starts again.</summary>
    public enum IncrementalTextResetType
    {
        Never = 0,
        None = Never,
        Execute,
        Load,
        JobStart = Load,
        LayerExecution,
    }
}
