/*
 * Fixed, human-readable metadata key strings. The bracketed units are part of the key text, so
 * editing them changes the key wherever the constant is used.
 */
namespace OBNELIN.Marker.Corrections
{
    public static class MetaDataKeys
    {
        public const string LastChange = "Last modification";
        public const string Z0WD = "Z0 to working distance [mm]";
        public const string TruncateSize = "Truncate initial size [mm]";
        public const string TruncateOffset = "Truncate offset [mm]";
        public const string SubfieldSize = "Subfield size [mm]";
        public const string SubfieldOffset = "Subfield offset [mm]";
    }
}
