using System;
using System.Collections.Generic;
using OBNELIN.Marker.Plugin;

namespace SamplePlugins.JobElements
{
    /// <summary>
    /// Exposes the job elements of this add-on to the marker's plug-in loader.
    /// </summary>
    public class PluginsProvider : IPluginsProvider
    {
        public IList<Type> PluginTypes { get; } = new List<Type>
        {
            typeof(MarkableCircle),
            typeof(Shifter)
        };
    }
}
