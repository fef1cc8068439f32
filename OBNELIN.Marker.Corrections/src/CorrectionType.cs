/*
 * Numbers the correction file formats that formatters list in SupportedTypes. The second block
 * gives several more names to each of the same values, so an alias compares equal to its primary
 * member, and a switch cannot have a case for both.
 */
namespace OBNELIN.Marker.Corrections
{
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

        // Further names the callers use for the same formats
        Standard = Standard16,
        FieldCorrectionGCD = Standard16,
        SpIce3 = Standard20,
        FC3 = Standard20,
        FieldCorrectionFC3 = Standard20,
        Obnelin = Standard20,
        Hs16 = UHSS16,
        Hs20 = UHSS20,
        Power = PowerCorrection,
        PowerCorrectionPC3 = PowerCorrection,
        Rtc4 = Ctb,
        Rtc5 = Ct5,
        CT5 = Ct5,
        XmlUtah = Cti,
        XmlScaps = Ucf,
        DUMMY = Unknown,
    }
}
