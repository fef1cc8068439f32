/*
 * Registers one custom view for the marker GUI: the constructor adds a single tuple holding a
 * localized title, the RemoteInterfaceView type and a fixed destination string to CustomUITypes.
 */
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Properties;

namespace OBNELIN.Marker.RemoteInterfacePlugin
{
    /// <summary>
    /// Exports the remote interface plugin custom view for MarkerGUI.
    /// </summary>
    public class CustomUIsProvider : ICustomUIsProvider
    {
        public IList<(string, Type, string)> CustomUITypes { get; } = new List<(string, Type, string)>();

        public CustomUIsProvider()
        {
            string title = GUIResources.RemoteInterfaceTitle;
            CustomUITypes.Add((title, typeof(RemoteInterfaceView), "nameddest_Chapter_Remote-Interface"));
        }
    }
}
