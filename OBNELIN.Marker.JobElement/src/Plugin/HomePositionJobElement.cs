/*
 * Declares a job element that takes all behaviour unchanged from the generic vector graphic
 * element. Only its plugin metadata name and description differ.
 */
using System.Windows.Controls;
using System.Xml.Serialization;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using OBNELIN.Marker.VectorGraphicElement;

namespace OBNELIN.Marker.JobElement.Plugin
{
    [PluginMetadata("Home position job element", "Special job element to execute home position.")]
    internal class HomePositionJobElement : GenericVectorGraphicJobElement
    {
    }
}
