/*
 * Code-behind for the licence container selection view; the constructor only loads the view's
 * XAML.
 */
using System.Windows.Controls;

namespace OBNELIN.Marker.GUI.Main.Views
{
    /// <summary>
    /// Interaction logic for SelectLicenceContainerView.xaml
    /// </summary>
    public partial class SelectLicenceContainerView : UserControl
    {
        public SelectLicenceContainerView()
        {
            InitializeComponent();
        }
    }
}
