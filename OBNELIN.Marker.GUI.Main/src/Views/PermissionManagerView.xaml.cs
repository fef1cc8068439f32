/*
 * Code-behind for a user control that makes permission types usable in QuickConverter expressions,
 * then loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using QuickConverter;
using OBNELIN.Marker.Permission;

namespace OBNELIN.Marker.GUI.Main.Views
{
    /// <summary>
    /// Interaction logic for PermissionManagerView.xaml
    /// </summary>
    public partial class PermissionManagerView : UserControl
    {
        public PermissionManagerView()
        {
            // Done before InitializeComponent so QuickConverter expressions in the XAML can
            // resolve types from AuthenticationType's namespace when parsed.
            EquationTokenizer.AddNamespace(typeof(AuthenticationType));

            InitializeComponent();
        }
    }
}
