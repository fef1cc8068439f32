using System;
using System.IO;
using System.Reflection;

namespace OBNELIN.Marker.GUI.Main
{
    /// <summary>
    /// What the support data tells about the program's build.
    /// </summary>
    internal static class About
    {
        /// <summary>When the assembly's file was built (written).</summary>
        public static DateTime GetBuildDateTime(Assembly assembly) => File.GetLastWriteTime(assembly.Location);
    }
}
