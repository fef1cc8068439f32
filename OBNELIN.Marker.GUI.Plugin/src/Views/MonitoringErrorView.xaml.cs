/*
 * Code-behind for a WPF view based on BaseBindableView; construction only loads its XAML layout.
 */
namespace OBNELIN.Marker.GUI.Plugin.Views {
    using System.Windows;
    using OBNELIN.Marker.GUI.Common;
    using OBNELIN.Shared.GUI;
    
    
    public partial class MonitoringErrorView : BaseBindableView {
        
        public MonitoringErrorView() {

            // Without this call, the elements declared in the XAML markup are never created.
            this.InitializeComponent();
        }
    }
}
