namespace OBNELIN.Marker.Profile.Model
{
    /// <summary>
    /// What of a vector graphic is marked, and in which order. The callers name the same modes
    /// with several spellings: each group below is one mode.
    /// </summary>
    public enum MarkingMode
    {
        OutlineOnly = 0, Outline = OutlineOnly, Contour = OutlineOnly, ContourOnly = OutlineOnly, Vector = OutlineOnly,
        VECTORVECTOR = OutlineOnly, SimpleLinearMarking = OutlineOnly, Single = OutlineOnly, Standard = OutlineOnly,

        FillingsOnly = 1, Filling = FillingsOnly, Hatches = FillingsOnly, HatchFilling = FillingsOnly,

        /// <summary>Outline first, then the fillings.</summary>
        OutlineFilling = 2, OutlineAndFilling = OutlineFilling, LinearOutlineAndFilling = OutlineFilling,
        Sequential = OutlineFilling, Layered = OutlineFilling, Mixed = OutlineFilling,

        /// <summary>Fillings first, then the outline.</summary>
        FillingOutline = 3, OutlineByFilling = FillingOutline,

        /// <summary>Nothing is marked; only the delays of the element are kept (later tiles).</summary>
        DelayMarking = 4,
    }
}
