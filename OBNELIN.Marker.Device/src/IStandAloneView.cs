namespace OBNELIN.Marker.Device
{
    /// <summary>
    /// Marks the view a scan controller shows for its stand-alone configuration.
    /// </summary>
    public interface IStandAloneView
    {
    }
}
