/*
 * Code-behind for the status bar user control, which only loads its XAML markup.
 */
using System.Windows.Controls;

namespace OBNELIN.Marker.GUI.Common.Views
{
    public partial class StatusBarView : UserControl
    {
        public StatusBarView()
        {
            InitializeComponent();
        }
    }
}
