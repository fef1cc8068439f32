using System;
using System.Collections.Generic;
using OBNELIN.Marker.IlluminationControllersPlugin.Gardasoft;
using OBNELIN.Marker.Plugin;

namespace OBNELIN.Marker.IlluminationControllersPlugin
{
    /// <summary>
    /// Exposes the illumination controller drivers of this add-on to the marker's plug-in loader.
    /// </summary>
    public class PluginsProvider : IPluginsProvider
    {
        public IList<Type> PluginTypes { get; } = new List<Type>
        {
            typeof(GardasoftIlluminationController)
        };
    }
}
