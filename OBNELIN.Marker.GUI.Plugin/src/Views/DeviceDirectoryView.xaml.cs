using System.Windows.Controls;
using System.Windows.Data;
using OBNELIN.Marker.Common;

namespace OBNELIN.Marker.GUI.Plugin.Views
{
    /// <summary>The device plug-ins by interface type; one is added by dragging it onto the active devices.</summary>
    public partial class DeviceDirectoryView : UserControl
    {
        public DeviceDirectoryView()
        {
            InitializeComponent();
        }

        private void OnFilterChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!((sender as ComboBox)?.DataContext is DeviceControllerMetadataGroup group) || group.DeviceControllerMetadatas == null) return;
            CollectionViewSource.GetDefaultView(group.DeviceControllerMetadatas).Filter = x => DeviceDirectoryViewModel.IsShown((Metadata)x, group.Filter);
        }
    }
}
