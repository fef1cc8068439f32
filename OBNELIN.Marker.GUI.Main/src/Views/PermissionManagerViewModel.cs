using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Prism.Services.Dialogs;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.Permission;

namespace OBNELIN.Marker.GUI.Main.Views
{
    /// <summary>
    /// The users and roles dialog: both grids are filled from the permissions in force when it
    /// opens, and confirming makes their joined configuration the permissions in force.
    /// </summary>
    public class PermissionManagerViewModel : BaseDialogAwareViewModel
    {
        private readonly ObrotorPermissionManager _permissionManager;
        private readonly ObrotorDialogService _dialogService;

        public UserManagementViewModel UserManagementViewModel { get; }
        public RoleManagementViewModel RoleManagementViewModel { get; }

        public PermissionManagerViewModel(ObrotorPermissionManager permissionManager, ObrotorDialogService dialogService,
            UserManagementViewModel userManagementViewModel, RoleManagementViewModel roleManagementViewModel)
        {
            _permissionManager = permissionManager;
            _dialogService = dialogService;
            UserManagementViewModel = userManagementViewModel;
            RoleManagementViewModel = roleManagementViewModel;
        }

        public override void DoOnDialogOpened(IDialogParameters parameters)
        {
            var configuration = _permissionManager.GetPermissionConfiguration();
            // Both grids show the same role instances; each keeps its own list, which the role
            // events keep in step.
            var roles = configuration.Roles.Select(x => new RoleViewModel { PermissionRole = x }).ToList();
            RoleManagementViewModel.RoleViewModels = new ObservableCollection<RoleViewModel>(roles);
            UserManagementViewModel.RoleViewModels = new ObservableCollection<RoleViewModel>(roles);
            RoleManagementViewModel.CopyFromPermission(configuration);
            UserManagementViewModel.CopyFromPermission(configuration);
        }

        protected override Task<bool> DoAction()
        {
            if (SelectedActionIndex != 0)
                return Task.FromResult(true);
            try
            {
                var roleConfiguration = RoleManagementViewModel.CopyToPermission();
                var configuration = new PermissionConfiguration().CopyFrom(UserManagementViewModel.CopyToPermission());
                foreach (var operation in roleConfiguration.Operations)
                    configuration.Operations.Add(operation);
                foreach (var entry in roleConfiguration.OperationRoleMap)
                    configuration.OperationRoleMap[entry.Key] = entry.Value;
                _permissionManager.SetPermissionConfiguration(configuration);
                return Task.FromResult(true);
            }
            catch (ApplicationException e)
            {
                // An invalid grid keeps the dialog open with its edits.
                _dialogService.ShowMessage(InternalTitle, e.Message);
                return Task.FromResult(false);
            }
        }
    }
}
