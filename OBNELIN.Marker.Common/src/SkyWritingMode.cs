/*
 * Sky writing modes; Off aliases Disabled, which is 0 and the default.
 */
namespace OBNELIN.Marker.Common
{
    public enum SkyWritingMode
    {
        Disabled,
        Off = Disabled,
        ForceAtStartFinish,
        MinimumCoH,
        OpenBeam,
        MoveStage,
        BlockMaxCornerExclusion,
    }
}
