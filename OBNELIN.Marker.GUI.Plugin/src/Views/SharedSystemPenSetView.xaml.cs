using System.Windows.Controls;

namespace OBNELIN.Marker.GUI.Plugin.Views
{
    /// <summary>The system and user pen sets.</summary>
    public partial class SharedSystemPenSetView : UserControl
    {
        public SharedSystemPenSetView()
        {
            InitializeComponent();
        }
    }
}
