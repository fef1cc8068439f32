using System;
using System.Collections.Generic;
using OBNELIN.Marker.Plugin;

namespace MyPlugins2
{
    /// <summary>
    /// Exposes the job elements of this add-on to the marker's plug-in loader.
    /// </summary>
    public class PluginsProvider : IPluginsProvider
    {
        public IList<Type> PluginTypes { get; } = new List<Type>
        {
            typeof(Smiley)
        };
    }
}
