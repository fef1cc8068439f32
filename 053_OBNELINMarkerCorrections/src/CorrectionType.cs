namespace OBNELIN.Marker.Corrections
{
    /// <summary>
    /// The numbers are explicit, so reordering members does not change their values.
    /// </summary>
    public enum CorrectionType
    {
        Unknown = 0,
        Standard16 = 1,
        Standard20 = 2,
        UHSS16 = 3,
        UHSS20 = 4,
        PowerCorrection = 5,
        Ctb = 6,
        Ct5 = 7,
        Cti = 8,
        Ucf = 9,
    }
}
