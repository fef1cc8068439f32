using System;
using System.Runtime.CompilerServices;
using OBNELIN.Marker.Common;

namespace OBNELIN.Marker.Plugin
{
    /// <summary>
    /// Label and description of a plug-in type; PluginBuilder registers only types that carry
    /// it with a label.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class PluginMetadataAttribute : Attribute
    {
        public PluginMetadataAttribute(string label, string description = "", [CallerFilePath] string sourceFilePath = "")
        {
            PluginTypeMetadata = new Metadata { ShortLabel = label, Description = description };
            SourceFilePath = sourceFilePath;
        }

        public Metadata PluginTypeMetadata { get; }

        /// <summary>
        /// The file that declares the plug-in type.
        /// </summary>
        public string SourceFilePath { get; }
    }
}
