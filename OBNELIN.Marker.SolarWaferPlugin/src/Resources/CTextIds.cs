namespace OBNELIN.Marker.SolarWaferPlugin.Resources
{
    /// <summary>
    /// Texts of the solar wafer designer.
    /// </summary>
    internal static class CTextIds
    {
        internal static string PluginSettingsHelpStr => "nameddest_Chapter_Solar-Wafer-Designer";
        internal static string MessageErrorValueTooBigStr => "The value is too big: the maximum is {0}.";
        internal static string ApplicationExceptionNeedScanController => "The solar wafer designer needs a scan controller.";
        /// <summary>
        /// Message of the effect data the designer puts on its paths.
        /// </summary>
        internal static string EffectDLODefault => "Default";
    }
}
