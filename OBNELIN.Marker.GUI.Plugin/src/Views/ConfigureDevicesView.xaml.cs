using System.Windows.Controls;

namespace OBNELIN.Marker.GUI.Plugin.Views
{
    /// <summary>Device configuration: the device directory beside the active devices.</summary>
    public partial class ConfigureDevicesView : UserControl
    {
        public ConfigureDevicesView()
        {
            InitializeComponent();
        }
    }
}
