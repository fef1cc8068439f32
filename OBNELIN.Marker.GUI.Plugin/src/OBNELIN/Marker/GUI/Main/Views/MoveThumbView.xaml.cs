/*
 * WPF code-behind for a BaseBindableView subclass whose constructor just loads its XAML-defined
 * layout.
 */
using OBNELIN.Shared.GUI;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace OBNELIN.Marker.GUI.Main.Views 
{
    /// <summary>
    /// Interaction logic for MoveThumbView.xaml
    /// </summary>
    public partial class MoveThumbView : BaseBindableView 
    {
        public MoveThumbView() 
        {
            // Builds the XAML-declared elements; named controls are null until this runs.
            InitializeComponent();
        }
    }
}
