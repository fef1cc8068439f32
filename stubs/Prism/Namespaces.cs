// Stand-in for Prism (not served by a registry): namespaces that the project's files name in a
// using directive but take no type from; each holds one internal marker so that the directive resolves.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Mvvm")]
[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Regions")]
[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Services.Dialogs")]
[assembly: XmlnsPrefix("http://prismlibrary.com/", "prism")]

namespace Prism.Dialogs
{
    internal static class NamespaceMarker
    {
    }
}

namespace Prism.Logging
{
    internal static class NamespaceMarker
    {
    }
}
