namespace OBNELIN.Marker.Common.GUI
{
    /// <summary>A view that names its topic in the help document.</summary>
    public interface IHelpView
    {
        string GetHelpID();
    }
}
