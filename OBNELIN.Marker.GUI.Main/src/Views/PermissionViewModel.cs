using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Prism.Commands;
using Prism.Mvvm;

namespace OBNELIN.Marker.GUI.Main.Views
{
    /// <summary>
    /// One row of the user grid: a user and the roles it holds.
    /// </summary>
    public class PermissionViewModel : BindableBase
    {
        private UserViewModel _userViewModel;
        private bool _isReadOnly;

        public UserViewModel UserViewModel
        {
            get => _userViewModel;
            set => SetProperty(ref _userViewModel, value);
        }

        public ObservableCollection<RoleViewModel> RoleViewModels { get; } = new ObservableCollection<RoleViewModel>();

        public bool IsReadOnly
        {
            get => _isReadOnly;
            set => SetProperty(ref _isReadOnly, value);
        }

        public ICommand AssignRoleToUserCommand { get; }

        public PermissionViewModel()
        {
            UserViewModel = new UserViewModel();
            AssignRoleToUserCommand = new DelegateCommand<RoleViewModel>(AssignRoleToUser);
        }

        /// <summary>
        /// Assigns the role to the user, or takes it away when the user already holds a role of
        /// that name.
        /// </summary>
        private void AssignRoleToUser(RoleViewModel roleViewModel)
        {
            var held = RoleViewModels.FirstOrDefault(x => x.Name == roleViewModel.Name);
            if (held != null)
            {
                RoleViewModels.Remove(held);
                return;
            }
            RoleViewModels.Add(roleViewModel);
        }

        public override string ToString() => $"{UserViewModel}, {string.Join(";", RoleViewModels)}";
    }
}
