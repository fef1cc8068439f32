namespace OBNELIN.Marker.CamerasPlugin
{
    /// <summary>
    /// A settings view with tabs: the selected tab's index and its change.
    /// </summary>
    public interface ITabbedView
    {
        event Action<int> ActiveTabIndexChanged;

        int MainTabIndex { get; set; }
    }
}
