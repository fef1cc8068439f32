/*
 * Wraps a PermissionOperation as a bindable head for the role grid. Replacing the operation also
 * notifies the displayed label.
 */
using Prism.Mvvm;
using OBNELIN.Marker.GUI.Common.Permission;

namespace OBNELIN.Marker.GUI.Main.Views
{
    /// <summary>
    /// An operation row head in the role grid.
    /// </summary>
    public class OperationViewModel : BindableBase
    {
        private PermissionOperation _permissionOperation = new PermissionOperation();

        public PermissionOperation PermissionOperation
        {
            get => _permissionOperation;
            set
            {
                if (SetProperty(ref _permissionOperation, value))
                    RaisePropertyChanged(nameof(Label));
            }
        }

        /// <summary>
        /// A null Label falls back to Name, but an empty label is kept and shows as blank.
        /// </summary>
        public string Label => PermissionOperation.Label ?? PermissionOperation.Name;

        public override string ToString() => $"{PermissionOperation}";
    }
}
