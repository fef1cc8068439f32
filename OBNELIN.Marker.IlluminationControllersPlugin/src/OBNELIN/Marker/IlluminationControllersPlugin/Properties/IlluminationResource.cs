/*
 * Each getter returns a fixed English literal, and two of them are format strings that take one
 * value each for their {0} placeholder.
 */
namespace OBNELIN.Marker.IlluminationControllersPlugin.Properties
{
    /// <summary>
    /// Texts of the illumination panel and the channel names.
    /// </summary>
    public static class IlluminationResource
    {
        public static string PanelLabelChannel => "Channel {0}";
        public static string PanelTitle => "Illumination";
        public static string PanelHeaderPreset => "Preset name";
        /// <summary>
        /// The {0} takes the preset name, and the escaped quotes appear in the text around it.
        /// </summary>
        public static string PanelMessageOverride => "The preset \"{0}\" exists and is replaced.";
        public static string PanelMessageDelete => "Delete the preset?";
        public static string PanelTooltipNoDeviceSelected => "No connected illumination controller selected";
    }
}
