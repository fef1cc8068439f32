/*
 * Loads the XAML-defined layout of the paste pens conflict control.
 */
using System.Windows.Controls;

namespace OBNELIN.Marker.GUI.Plugin.Views
{
    public partial class PastePensConflictView : UserControl
    {
        public PastePensConflictView()
        {
            InitializeComponent();
        }
    }
}
