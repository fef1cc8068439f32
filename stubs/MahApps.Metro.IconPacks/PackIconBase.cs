// Plain stand-in for MahApps.Metro.IconPacks (not served by the registry): the base of the icon
// controls, sized by the toolbar; it draws no icon glyphs.
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/iconpacks", "MahApps.Metro.IconPacks")]

namespace MahApps.Metro.IconPacks
{
    public abstract class PackIconBase : Control
    {
    }
}

namespace MahApps.Metro.IconPacks.Converter
{
    internal static class NamespaceMarker { }
}
