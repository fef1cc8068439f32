namespace OBNELIN.Marker.GUI.Common.Services
{
    /// <summary>
    /// The custom views that plug-ins add to the GUI, as the start found them in licensed plug-in
    /// assemblies: (name, title, view type, key or tab image).
    /// </summary>
    public class CustomUIService
    {
        public List<(string Name, string Title, Type Type, string Key)> CustomUIs { get; } = new List<(string, string, Type, string)>();
    }
}
