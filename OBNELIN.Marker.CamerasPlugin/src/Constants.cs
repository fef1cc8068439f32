namespace OBNELIN.Marker.CamerasPlugin
{
    internal static class Constants
    {
        /// <summary>
        /// The name under which the Marker plug-in's PluginConfiguration (its last used paths) is stored.
        /// </summary>
        internal const string PluginName = "Plugin";
    }
}
