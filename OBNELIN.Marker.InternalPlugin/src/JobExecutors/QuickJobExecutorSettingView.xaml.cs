using OBNELIN.Marker.Common.GUI;

namespace OBNELIN.Marker.InternalPlugin.JobExecutors
{
    /// <summary>
    /// Interaction logic for QuickJobExecutorSettingView.xaml: the plugin has no settings of its own.
    /// </summary>
    public partial class QuickJobExecutorSettingView : BaseSettingsView
    {
        public QuickJobExecutorSettingView()
        {
            InitializeComponent();
        }
    }
}
