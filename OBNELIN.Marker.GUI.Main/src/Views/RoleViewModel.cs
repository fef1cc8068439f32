using Prism.Mvvm;
using OBNELIN.Marker.GUI.Common.Permission;

namespace OBNELIN.Marker.GUI.Main.Views
{
    /// <summary>
    /// A role as shown in the user and role grids; several instances may share one PermissionRole.
    /// </summary>
    public class RoleViewModel : BindableBase
    {
        private PermissionRole _permissionRole = new PermissionRole();

        public PermissionRole PermissionRole
        {
            get => _permissionRole;
            set
            {
                if (SetProperty(ref _permissionRole, value))
                {
                    RaisePropertyChanged(nameof(Name));
                    RaisePropertyChanged(nameof(Label));
                }
            }
        }

        public string Name => PermissionRole.Name;

        /// <summary>The label is what a role's rename edits; the name stays the key of the maps.</summary>
        public string Label
        {
            get => PermissionRole.Label;
            set
            {
                PermissionRole.Label = value;
                RaisePropertyChanged(nameof(Label));
            }
        }

        public override string ToString() => $"{PermissionRole}";
    }
}
