/*
 * Declares the mark-on-the-fly tail element, with all behaviour unchanged from
 * BaseMarkOnTheFlyJobElement.
 */
using System.Windows.Controls;
using Prism.Ioc;
using Prism.Services.Dialogs;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;

namespace OBNELIN.Marker.JobElement.Plugin
{
    [PluginMetadata("MOTF Tail", "MarkOnTheFly tail jobElement")]
    internal class MarkOnTheFlyTailJobElement : BaseMarkOnTheFlyJobElement
    {
    }
}
