/*
 * Code-behind for a user-control whose only logic beyond loading its markup is the OnLoaded
 * handler, which asks PermissionDataGrid to refresh its columns.
 */
using System.Windows;
using System.Windows.Controls;
using OBNELIN.Marker.GUI.Common.Views;

namespace OBNELIN.Marker.GUI.Main.Views
{
    public partial class UserManagementView : UserControl
    {
        public UserManagementView()
        {
            InitializeComponent();
        }

        internal void OnLoaded(object sender, RoutedEventArgs e)
        {
            PermissionDataGrid.RefreshColumns();
        }
    }
}
