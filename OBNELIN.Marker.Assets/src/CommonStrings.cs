namespace OBNELIN.Marker.Assets
{
    /// <summary>
    /// Fixed strings shared by the Marker parts (no resource file holds them).
    /// </summary>
    public static class CommonStrings
    {
        /// <summary>Sub-folder of the log directory that receives archived log files.</summary>
        public const string logArchiveDirName = "Archive";

        /// <summary>Smallest text dimension (µm); written without a decimal separator so any culture parses it.</summary>
        public const string minTextSize = "1";

        /// <summary>Prefix of a missing laser controller's name in the missing-device report.</summary>
        public const string LaserControllerID = "Laser controller ID: ";
    }
}
