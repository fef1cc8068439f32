/*
 * Supplies, through IPluginsProvider, a list naming one plugin type:
 * WeldMarkJobDefinitionConverter.
 */
using OBNELIN.Marker.Plugin;
using System;
using System.Collections.Generic;

namespace OBNELIN.JobDefinitionConverterPlugin {
    public class PluginsProvider : IPluginsProvider {
        private readonly IList<Type> _pluginTypes = new List<Type> {
         typeof (WeldMarkJobDefinitionConverter)
        };

        /// <summary>
        /// Returns the same list instance on every call, not a copy.
        /// </summary>
        public IList<Type> PluginTypes => _pluginTypes;
    }
}
