/*
 * Declares the mark-on-the-fly head element, taking all behaviour unchanged from
 * BaseMarkOnTheFlyJobElement.
 */
using System.Windows.Controls;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;

namespace OBNELIN.Marker.JobElement.Plugin
{
    [PluginMetadata("MOTF Head", "MarkOnTheFly head jobElement")]
    internal class MarkOnTheFlyHeadJobElement : BaseMarkOnTheFlyJobElement
    {
    }
}
