using System.Windows.Controls;

namespace OBNELIN.Marker.GUI.Plugin.Views
{
    /// <summary>The transformation panel of the selected job items.</summary>
    public partial class TransformationView : UserControl
    {
        public TransformationView()
        {
            InitializeComponent();
        }
    }
}
