using MahApps.Metro.Controls;

namespace OBNELIN.Marker.GUI
{
    /// <summary>The GUI's main window (the wrapper's shell).</summary>
    public partial class ShellWindow : MetroWindow
    {
        public ShellWindow()
        {
            InitializeComponent();
        }
    }
}
