using System.Windows.Controls;

namespace OBNELIN.Marker.GUI.Plugin.Views
{
    /// <summary>Loads a bitmap, embedded or linked.</summary>
    public partial class BitmapManagerView : UserControl
    {
        public BitmapManagerView()
        {
            InitializeComponent();
        }
    }
}
