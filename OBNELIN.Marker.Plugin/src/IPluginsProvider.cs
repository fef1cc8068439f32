using System;
using System.Collections.Generic;

namespace OBNELIN.Marker.Plugin
{
    /// <summary>
    /// Lists the plug-in types of an add-on assembly; PluginBuilder looks for
    /// "&lt;AssemblyName&gt;.PluginsProvider".
    /// </summary>
    public interface IPluginsProvider
    {
        IList<Type> PluginTypes { get; }
    }
}
