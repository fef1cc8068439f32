namespace OBNELIN.Marker.GUI.Common
{
    /// <summary>
    /// Implemented by a plug-in assembly's "CustomUIsProvider" class: the custom views it adds to
    /// the GUI, each as (title, view type, key or tab image).
    /// </summary>
    public interface ICustomUIsProvider
    {
        IList<(string, Type, string)> CustomUITypes { get; }
    }
}
