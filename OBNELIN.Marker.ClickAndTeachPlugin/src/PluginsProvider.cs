/*
 * Lists the plugin types this assembly offers to the host through IPluginsProvider.
 */
using System;
using System.Collections.Generic;
using OBNELIN.Marker.ClickAndTeachPlugin.JobElements;
using OBNELIN.Marker.Plugin;

namespace OBNELIN.Marker.ClickAndTeachPlugin
{
    public class PluginsProvider : IPluginsProvider
    {
        public IList<Type> PluginTypes => _pluginTypes;
        /// <summary>
        /// The list holds only TakeImageAutomation and is built once for each provider instance.
        /// </summary>
        private readonly IList<Type> _pluginTypes = new List<Type>() { typeof(TakeImageAutomation) };
    }
}
