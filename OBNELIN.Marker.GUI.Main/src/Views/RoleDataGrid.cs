/*
 * Builds the role check box columns of the user and role grids at run time from the role list of
 * whichever management view model is the DataContext. Each refresh drops the columns whose header
 * is a role and adds one template column per role. Each cell's check box reads the row's
 * RoleViewModels through a converter and, on click, runs the command at AssignCommandPath with
 * that role.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace OBNELIN.Marker.GUI.Main.Views
{
    /// <summary>
    /// The user and role grids: besides its own columns it shows one check box column per role of
    /// the management view model; a click runs the row's assign command with that role.
    /// </summary>
    public class RoleDataGrid : DataGrid
    {
        /// <summary>The row command that assigns or takes away a role.</summary>
        public string AssignCommandPath { get; set; }

        public RoleDataGrid()
        {
            AutoGenerateColumns = false;
            Loaded += (_, _) => RefreshColumns();
        }

        public void RefreshColumns()
        {
            // Role columns are recognised by their header, so other columns survive. ToList copies
            // them first because the loop changes Columns.
            foreach (var column in Columns.Where(x => x.Header is RoleViewModel).ToList())
                Columns.Remove(column);

            // Any other DataContext, including null, yields no role columns.
            IEnumerable<RoleViewModel> roles = DataContext switch
            {
                UserManagementViewModel users => users.RoleViewModels,
                RoleManagementViewModel roleManagement => roleManagement.RoleViewModels,
                _ => Enumerable.Empty<RoleViewModel>()
            };
            foreach (var role in roles)
            {
                var checkBox = new FrameworkElementFactory(typeof(CheckBox));
                checkBox.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
                // One-way: the box only mirrors whether the row holds the role, and a click runs
                // the command instead of writing back.
                checkBox.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(PermissionViewModel.RoleViewModels)) { Mode = BindingMode.OneWay, Converter = new HoldsRoleConverter(role.Name) });
                checkBox.SetBinding(ButtonBase.CommandProperty, new Binding(AssignCommandPath));
                checkBox.SetValue(ButtonBase.CommandParameterProperty, role);
                Columns.Add(new DataGridTemplateColumn { Header = role, CellTemplate = new DataTemplate { VisualTree = checkBox } });
            }
        }

        private class HoldsRoleConverter : IValueConverter
        {
            private readonly string _roleName;

            public HoldsRoleConverter(string roleName) => _roleName = roleName;

            /// <summary>
            /// Matches by Name, so another RoleViewModel instance for the same role still counts as
            /// held.
            /// </summary>
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
                value is IEnumerable<RoleViewModel> roles && roles.Any(x => x.Name == _roleName);

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
        }
    }
}
