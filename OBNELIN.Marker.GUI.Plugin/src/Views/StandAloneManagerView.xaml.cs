using System.Windows.Controls;

namespace OBNELIN.Marker.GUI.Plugin.Views
{
    /// <summary>The stand-alone configurations of the scan controllers.</summary>
    public partial class StandAloneManagerView : UserControl
    {
        public StandAloneManagerView()
        {
            InitializeComponent();
        }
    }
}
