using OBNELIN.Marker.Common.GUI;

namespace OBNELIN.Marker.InternalPlugin.JobElements
{
    /// <summary>
    /// Interaction logic for MarkableGroupSettingView.xaml: the plugin has no settings of its own.
    /// </summary>
    public partial class MarkableGroupSettingView : BaseSettingsView
    {
        public MarkableGroupSettingView()
        {
            InitializeComponent();
        }
    }
}
