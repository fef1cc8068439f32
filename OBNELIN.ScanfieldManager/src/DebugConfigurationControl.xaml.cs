/*
 * WPF user control code-behind whose content is defined entirely in its XAML, with no added logic.
 */
using System.Windows;
using System.Windows.Controls;

namespace OBNELIN.ScanfieldManager
{
    /// <summary>
    /// Interaction logic for DebugConfigurationControl.xaml
    /// </summary>
    public partial class DebugConfigurationControl : UserControl
    {
        public DebugConfigurationControl()
        {
            // Loads the XAML markup; named elements are null until this runs.
            InitializeComponent();
        }
    }
}
