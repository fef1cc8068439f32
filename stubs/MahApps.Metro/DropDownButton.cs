// Plain stand-in for MahApps.Metro (not served by the registry): a button with a drop-down list
// of items, as the views declare it; no Metro styling.
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class DropDownButton : ItemsControl
    {
        public object Content { get; set; }
    }
}
