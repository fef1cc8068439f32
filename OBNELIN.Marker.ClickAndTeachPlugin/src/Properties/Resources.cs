namespace OBNELIN.Marker.ClickAndTeachPlugin.Properties
{
    /// <summary>
    /// The plug-in's own texts that its views and arguments read (the first commit holds no
    /// resource file for them).
    /// </summary>
    internal static class Resources
    {
        /// <summary>The help reference of the click &amp; teach tab; none is known, so it is empty.</summary>
        internal static string ImageSourceUriClickAndTeachTab => string.Empty;

        /// <summary>The format a rendered workspace image is asked for in.</summary>
        internal static string WorkspaceRenderedImageType => "png";
    }
}
