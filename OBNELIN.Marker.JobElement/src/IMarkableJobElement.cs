namespace OBNELIN.Marker.JobElement
{
    /// <summary>
    /// A job element with a placement and marker profile of its own: markable elements and flows.
    /// </summary>
    public interface IMarkableJobElement
    {
        MarkableConfiguration MarkableConfiguration { get; }
    }
}
