/*
 * Message texts of the plug-in; the first two name a port mapping, and the third ends a sentence
 * about the laser signal pins.
 */
namespace OBNELIN.MarkerPlugin
{
    /// <summary>
    /// Texts of the plug-in's messages.
    /// </summary>
    internal static class Strings
    {
        internal const string OutPortWithName = "The out port mapping";
        internal const string MotfOutPortWithName = "The MOTF out port mapping";
        internal const string ConflictsWithLaserOn = "conflicts with the laser signals on the first pins of that port.";
    }
}
