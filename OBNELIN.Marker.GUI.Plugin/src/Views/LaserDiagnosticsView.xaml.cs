/*
 * Code-behind of the laser diagnostics control; its constructor only loads the XAML-defined
 * layout.
 */
using System.Windows.Controls;

namespace OBNELIN.Marker.GUI.Plugin.Views
{
    /// <summary>Laser diagnostics.</summary>
    public partial class LaserDiagnosticsView : UserControl
    {
        public LaserDiagnosticsView()
        {
            InitializeComponent();
        }
    }
}
