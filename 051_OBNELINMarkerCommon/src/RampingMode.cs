namespace OBNELIN.Marker.Common
{
    public enum RampingMode
    {
        None,
        Time,
        Distance,
        BeamProfile,
    }
}
