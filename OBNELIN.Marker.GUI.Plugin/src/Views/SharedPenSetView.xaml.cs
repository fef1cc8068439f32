using System.Windows.Controls;

namespace OBNELIN.Marker.GUI.Plugin.Views
{
    /// <summary>The pens of the active pen set.</summary>
    public partial class SharedPenSetView : UserControl
    {
        public SharedPenSetView()
        {
            InitializeComponent();
        }
    }
}
