namespace OBNELIN.Marker.Common
{
    public enum SkyWritingMode
    {
        Disabled,
        ForceAtStartFinish,
        MinimumCoH,
    }
}
