using OBNELIN.Marker.Profile.Model;

namespace OBNELIN.Marker.Profile
{
    /// <summary>
    /// Which parts of a vector graphic a marking mode marks.
    /// </summary>
    public static class MarkingModeExtensions
    {
        public static bool HasOutline(this MarkingMode markingMode)
            => markingMode is MarkingMode.OutlineOnly or MarkingMode.OutlineFilling or MarkingMode.FillingOutline;

        public static bool HasFilling(this MarkingMode markingMode)
            => markingMode is MarkingMode.FillingsOnly or MarkingMode.OutlineFilling or MarkingMode.FillingOutline;
    }
}
