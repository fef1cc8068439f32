using System;
using System.Collections.Generic;
using OBNELIN.Marker.Plugin;

namespace OBNELIN.Marker.SolarWaferPlugin
{
    /// <summary>
    /// Exposes the solar wafer designer to the marker's plug-in loader.
    /// </summary>
    public class PluginsProvider : IPluginsProvider
    {
        public IList<Type> PluginTypes { get; } = new List<Type>
        {
            typeof(MarkableSolarWaferDesigner)
        };
    }
}
