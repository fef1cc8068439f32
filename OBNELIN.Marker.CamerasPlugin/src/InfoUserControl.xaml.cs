using System.Windows;
using System.Windows.Controls;

namespace OBNELIN.Marker.CamerasPlugin
{
    /// <summary>
    /// The info tab of the camera settings views: vendor, model, version, serial number and
    /// connection of the camera.
    /// </summary>
    public partial class InfoUserControl : UserControl
    {
        public InfoGuiData CameraInfo
        {
            get { return (InfoGuiData)GetValue(CameraInfoProperty); }
            set { SetValue(CameraInfoProperty, value); }
        }

        public static readonly DependencyProperty CameraInfoProperty = DependencyProperty.Register(
            nameof(CameraInfo), typeof(InfoGuiData), typeof(InfoUserControl), new PropertyMetadata(null));

        public InfoUserControl()
        {
            InitializeComponent();
        }
    }
}
