namespace OBNELIN.ProductInstaller
{
    /// <summary>
    /// The state of a device's update. Loading is also the progress (in percent) from which an
    /// updater counts on by itself.
    /// </summary>
    public enum UpdateStatus
    {
        NotUpdated = 0,
        Loading = 1,
        Uploading,
        Updating,
        Finishing,
        Updated,
        Idle,
        Error,
        LastUpdateFailed,
        Unknown,
    }
}
