/*
 * Holds the fixed texts that the camera plug-in builds its calibration info and exception messages
 * from. Some are composite format strings that the caller fills in, and others are prefixes that a
 * value is appended to.
 */
namespace OBNELIN.Marker.CamerasPlugin
{
    /// <summary>
    /// Texts of the camera plug-in's calibration info and exceptions.
    /// </summary>
    internal static class Strings
    {
        internal const string CalibratedString = "Calibrated";
        internal const string NoCalibratedString = "Not calibrated";
        /// <summary>
        /// The leading newline puts the scan field on its own line, and 0.### prints at most three
        /// decimals, so 120.25 and 80 give "Scan field: 120.25 x 80 mm".
        /// </summary>
        internal const string HScanFieldInmmDInfoString = "\nScan field: {0:0.###} x {1:0.###} mm";
        internal const string InfoNewLine = "\n";
        internal const string ScannerResolutionInCameraPixels = "Scan field in camera pixels: {0}";
        /// <summary>
        /// Ends in a colon and a space so the offending channel count can be appended, giving for
        /// example "...source channels: 4".
        /// </summary>
        internal const string ChannelHarmonizationExceptionString = "Channel harmonization: unsupported number of source channels: ";
        internal const string ChannelHarmonizationNotSupportedExceptionString = "Channel harmonization: unsupported number of wanted channels: ";
        internal const string ChannelHarmonizationCrossExceptionString = "Cross hairs: unsupported number of channels: ";
        internal const string RegionNotOnScanfieldString = "Not on scan field";
    }
}
