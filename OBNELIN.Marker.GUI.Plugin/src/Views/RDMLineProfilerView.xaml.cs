/*
 * Code-behind for the line profiler bounds view; its constructor only loads the XAML layout.
 */
using System.Windows.Controls;

namespace OBNELIN.Marker.GUI.Plugin.Views
{
    /// <summary>The line profiler bounds.</summary>
    public partial class RDMLineProfilerView : UserControl
    {
        public RDMLineProfilerView()
        {
            InitializeComponent();
        }
    }
}
