using System.Windows.Controls;

namespace OBNELIN.Marker.GUI.Plugin.Views
{
    /// <summary>Asks for the name of the copied pen set.</summary>
    public partial class CopyPenSetView : UserControl
    {
        public CopyPenSetView()
        {
            InitializeComponent();
        }
    }
}
