using OBNELIN.Marker.Common.GUI;

namespace OBNELIN.Marker.InternalPlugin.JobExecutors
{
    /// <summary>
    /// Interaction logic for OnHostJobExecutorSettingView.xaml: the plugin has no settings of its own.
    /// </summary>
    public partial class OnHostJobExecutorSettingView : BaseSettingsView
    {
        public OnHostJobExecutorSettingView()
        {
            InitializeComponent();
        }
    }
}
