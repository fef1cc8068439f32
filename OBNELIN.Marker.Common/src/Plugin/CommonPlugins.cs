namespace OBNELIN.Marker.Common.Plugin
{
    /// <summary>
    /// Short labels of the plug-ins that every installation holds, as job elements carry them in
    /// PluginMetadata.ShortLabel.
    /// </summary>
    public static class CommonPlugins
    {
        /// <summary>The text job element (OBNELIN.MarkerPlugin MarkableText).</summary>
        public const string CommandText = "Text";
    }
}
