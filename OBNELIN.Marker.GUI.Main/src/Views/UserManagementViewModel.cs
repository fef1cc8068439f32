/*
 * Edits a permission configuration as a grid with one row per user, each row holding the roles
 * given to that user. CopyFromPermission copies a configuration into a private working instance
 * and builds sorted rows from it. CopyToPermission checks the rows, rewrites that same instance
 * from them and returns it. Users can also come from the machine's WMI user list or from an Active
 * Directory picker. Role add, edit and delete are only published as request events; RoleViewModels
 * changes only when RoleAddedEvent or RoleDeletedEvent arrives, so it must hold the roles before
 * CopyFromPermission runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Events;
using Prism.Services.Dialogs;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.Permission;
using OBNELIN.Marker.GUI.Common.Views;
using OBNELIN.Marker.GUI.Main.Events;
using OBNELIN.Marker.GUI.Plugin;
using OBNELIN.Marker.Permission;
using OBNELIN.Shared;
using Tulpep.ActiveDirectoryObjectPicker;

using ICommand = System.Windows.Input.ICommand;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace OBNELIN.Marker.GUI.Main.Views
{
    public class UserManagementViewModel : BaseSimpleGridViewModel<PermissionViewModel>
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly ObrotorPermissionManager _permissionManager;
        private readonly ObrotorDialogService _dialogService;

        /// <summary>
        /// Working instance that CopyFromPermission fills, DoAddOsUser adds to and CopyToPermission
        /// rewrites and returns; callers get this object itself, so later calls change what they
        /// hold.
        /// </summary>
        private readonly PermissionConfiguration _permissionConfiguration;
        /// <summary>
        /// Read once from the machine-level application configuration; CopyToPermission enforces
        /// its administrator rule only when this is LocalHost.
        /// </summary>
        public AuthenticationType AuthenticationType { get; }
        public ICommand ResetPasswordCommand { get; }
        public ICommand AddRoleCommand { get; }
        public ICommand DeleteRoleCommand { get; }
        public ICommand EditRoleCommand { get; }
        public ObservableCollection<RoleViewModel> RoleViewModels { get; internal set; } = new ObservableCollection<RoleViewModel>();

        public ICommand AddActiveDirectoryUserCommand { get; }

        public ICommand AddLocalHostOsUserCommand { get; }

        public UserManagementViewModel(MarkerAPI markerAPI, IEventAggregator eventAggregator, ObrotorPermissionManager permissionManager, ObrotorDialogService dialogService, Func<PermissionViewModel> rowFactory) : base(rowFactory)
        {
            _eventAggregator = eventAggregator;
            _permissionManager = permissionManager;
            _dialogService = dialogService;

            _permissionConfiguration = new PermissionConfiguration();

            ResetPasswordCommand = new DelegateCommand(ResetPassword);
            AddRoleCommand = new DelegateCommand(AddRole);
            DeleteRoleCommand = new DelegateCommand<RoleViewModel>(DeleteRole);
            EditRoleCommand = new DelegateCommand<RoleViewModelWrapper>(EditRole);
            AddActiveDirectoryUserCommand = new DelegateCommand(AddActiveDirectoryUser);
            AddLocalHostOsUserCommand = new DelegateCommand(AddLocalHostOsUser);
            eventAggregator.GetEvent<RoleAddedEvent>().Subscribe(OnRoleAdded);
            eventAggregator.GetEvent<RoleDeletedEvent>().Subscribe(OnRoleDeleted);

            var applicationConfiguration = markerAPI.ConfigurationManager.LoadApplicationConfiguration(ConfigurationLevel.Machine);
            AuthenticationType = applicationConfiguration.AuthenticationType;
            RaisePropertyChanged(nameof(AuthenticationType));
        }

        public void CopyFromPermission(PermissionConfiguration permissionConfiguration)
        {
            _permissionConfiguration.CopyFrom(permissionConfiguration);

            List<PermissionViewModel> permissionViewModels = new List<PermissionViewModel>();
            List<User> users = permissionConfiguration.Users.ToList();
            // Ordinal comparison sorts by character code, so "Bob" comes before "alice" because
            // 'B' (66) is below 'a' (97).
            users.Sort((a, b) => string.Compare(a.Username, b.Username, StringComparison.Ordinal));
            foreach (User user in users)
            {
                // The default local admin stays in the working configuration but never gets a row,
                // so it cannot be edited or deleted in the grid.
                if (user == _permissionManager.DefaultLocalAdmin)
                {
                    continue;
                }

                var permissionViewModel = new PermissionViewModel
                {
                    UserViewModel = new UserViewModel
                    {
                        User = user
                    },
                    IsReadOnly = user == _permissionManager.DefaultLocalAdmin
                };

                // Only roles already in RoleViewModels are matched, so a role name found in
                // UserRoleMap but missing from RoleViewModels gives the row no role; each match
                // gets a new RoleViewModel around the shared PermissionRole.
                foreach (var roleViewModel in RoleViewModels)
                {
                    PermissionRole permissionRole = roleViewModel.PermissionRole;

                    // Assignment is found by role name as the map key, then by membership of this
                    // User in that role's set.
                    if (permissionConfiguration.UserRoleMap.TryGetValue(permissionRole.Name, out var mapUsers) && mapUsers.Contains(user))
                        permissionViewModel.RoleViewModels.Add(new RoleViewModel
                        {
                            PermissionRole = permissionRole
                        });
                }
                permissionViewModels.Add(permissionViewModel);
            }

            // Rows is replaced only after the whole list is built.
            Rows.Clear();
            Rows.AddRange(permissionViewModels);
        }

        /// <summary>
        /// The checks run first and each throws an ApplicationException carrying a user-facing
        /// message, so the working configuration is changed only when all of them pass.
        /// </summary>
        public PermissionConfiguration CopyToPermission()
        {
            if (Rows.Any(x => !string.IsNullOrWhiteSpace(x.UserViewModel.Username) && x.UserViewModel.User == _permissionManager.DefaultLocalAdmin))
                throw new ApplicationException("Invalid username. The name is reserved for local administration.");

            // The first character must be an ASCII letter or digit, so "j.doe" passes while
            // "_admin" fails on its leading underscore.
            bool userNameRegexMatch(string userName) =>
                Regex.IsMatch(userName, "^[A-Za-z0-9][\\w -\\.]*$");
            if (Rows.Any(x => string.IsNullOrWhiteSpace(x.UserViewModel.Username)
                              || !userNameRegexMatch(x.UserViewModel.Username)))
                throw new ApplicationException("Invalid username. Please use only letters or numbers or special characters (space, point, underline, or dash). The username must start with a letter or number.");

            // Distinct uses the default case-sensitive string comparison, so "Bob" and "bob" count
            // as two different names.
            if (Rows.Select(x => x.UserViewModel.Username).Distinct().Count() != Rows.Count)
                throw new ApplicationException("Usernames are not distinct.");

            // Under LocalHost, two rows that both lack the default administrator role throw; under
            // any other authentication type the lambda is false for every row, so this check never
            // throws, and an empty grid passes because of Rows.Any.
            if (Rows.Any() && Rows.All(
                x => AuthenticationType == AuthenticationType.LocalHost
                    && x.RoleViewModels.All(role => role.Name != _permissionManager.DefaultAdministratorRole.Name)))
                throw new ApplicationException("No administrator is assigned. Please at least select one user as an administrator.");

            // Roles is rebuilt from RoleViewModels after the map is trimmed.
            _permissionConfiguration.Roles.Clear();

            // ToHashSet collects the users before ExceptWith changes the same set they come from.
            var usersToRemove = _permissionConfiguration.Users.Where(x => x != _permissionManager.DefaultLocalAdmin).ToHashSet();
            _permissionConfiguration.Users.ExceptWith(usersToRemove);

            // The keys are copied to a list first because entries are removed while looping.
            // Non-empty sets keep only the default local admin and stay in the map, while empty
            // ones are dropped.
            var roleNames = _permissionConfiguration.UserRoleMap.Keys.ToList();
            foreach (var roleName in roleNames)
            {
                var users = _permissionConfiguration.UserRoleMap[roleName];
                // The filtered users are copied to a list because ExceptWith changes the set that
                // the filter reads.
                if (users.Any())
                    users.ExceptWith(users.Where(x => x != _permissionManager.DefaultLocalAdmin).ToList());
                else
                    _permissionConfiguration.UserRoleMap.Remove(roleName);
            }

            foreach (var roleViewModel in RoleViewModels)
                _permissionConfiguration.Roles.Add(roleViewModel.PermissionRole);

            // For example, a row "alice" holding Operator and Admin is added to both role sets,
            // and an Operator set is created again if the trimming above removed it.
            foreach (var row in Rows)
            {
                User user = row.UserViewModel.User;
                _permissionConfiguration.Users.Add(user);

                foreach (var roleViewModel in row.RoleViewModels)
                {
                    if (!_permissionConfiguration.UserRoleMap.ContainsKey(roleViewModel.Name))
                        _permissionConfiguration.UserRoleMap.Add(roleViewModel.Name, new HashSet<User>());
                    _permissionConfiguration.UserRoleMap[roleViewModel.Name].Add(user);
                }
            }

            return _permissionConfiguration;
        }

        /// <summary>
        /// Each WMI machine user is added as a non-group; DoAddOsUser skips a user that equals one
        /// already in a row.
        /// </summary>
        private void AddLocalHostOsUser()
        {
            var systemUsers =_permissionManager.GetMachineUsersBasedOnWMI();
            foreach (var systemUser in systemUsers)
                DoAddOsUser(systemUser, false);
        }

        private void AddActiveDirectoryUser()
        {
            DirectoryObjectPickerDialog picker = new DirectoryObjectPickerDialog()
            {
                AllowedObjectTypes = ObjectTypes.Users | ObjectTypes.Groups,
                DefaultObjectTypes = ObjectTypes.Users,
                AllowedLocations = Locations.All,
                DefaultLocations = Locations.JoinedDomain,
                MultiSelect = true,
                ShowAdvancedView = false
            };

            // Any result other than OK leaves the rows unchanged.
            var result = picker.ShowDialog();
            if (result != System.Windows.Forms.DialogResult.OK)
                return;

            foreach (var dirObject in picker.SelectedObjects)
            {
                // Schema class names are compared in lower case; a group is added by its display
                // name, a user by its UPN prefix, and any other class is skipped.
                var isGroup = dirObject.SchemaClassName.ToLower() == "group";
                if (isGroup)
                {
                    var userName = dirObject.Name;
                    DoAddOsUser(userName, true);
                }
                else if (dirObject.SchemaClassName.ToLower() == "user")
                {
                    var match = Regex.Match(dirObject.Upn, "^(.+)@");
                    if (match.Success)
                    {
                        var userName = match.Groups[1].Value;
                        DoAddOsUser(userName, false);
                    }
                }
            }
        }

        /// <summary>
        /// Every added entry gets LocalHost as its type, Active Directory ones too, and no password
        /// is set here. The user always goes into the working set, but a row is added only when no
        /// row's User compares unequal-false to it under User's != operator.
        /// </summary>
        private void DoAddOsUser(string username, bool isGroup)
        {
            User user = new User
            {
                Username = username,
                Type = AuthenticationType.LocalHost,
                IsGroup = isGroup,
            };

            _permissionConfiguration.Users.Add(user);
            if (Rows.All(x => x.UserViewModel.User != user))
            {
                PermissionViewModel permissionViewModel = new PermissionViewModel
                {
                    UserViewModel = new UserViewModel
                    {
                        User = user,
                    },
                };
                Rows.Add(permissionViewModel);
            }
        }

        /// <summary>
        /// These three commands only publish requests; RoleViewModels changes later, when the
        /// matching added or deleted event comes back.
        /// </summary>
        private void AddRole()
        {
            _eventAggregator.GetEvent<AddRoleRequestEvent>().Publish();
        }

        private void EditRole(RoleViewModelWrapper roleViewModelWrapper)
        {
            _eventAggregator.GetEvent<EditRoleRequestEvent>().Publish(roleViewModelWrapper);
        }

        private void DeleteRole(RoleViewModel roleViewModel)
        {
            _eventAggregator.GetEvent<DeleteRoleRequestEvent>().Publish(roleViewModel);
        }

        /// <summary>
        /// Existing rows are not changed; the new role only affects rows built by later
        /// CopyFromPermission calls.
        /// </summary>
        private void OnRoleAdded(RoleViewModel roleViewModel)
        {
            RoleViewModels.Add(roleViewModel);
        }

        /// <summary>
        /// Only the shared list changes; each row keeps its own RoleViewModel entries.
        /// </summary>
        private void OnRoleDeleted(RoleViewModel roleViewModel)
        {
            RoleViewModels.Remove(roleViewModel);
        }

        private void ResetPassword()
        {
            // Nothing happens when no row is selected.
            if (SelectedIndex < 0)
                return;
            // The row is captured here, so the callback reads the username when the dialog closes.
            var selectedPermissionViewModel = Rows[SelectedIndex];

            _dialogService.ShowSimpleDialog("GeneralDialog", "Reset password",
                $"Do you want to reset the password for user {selectedPermissionViewModel.UserViewModel.Username}?", x =>
                {
                    // Action index 0 confirms; a missing parameter or any other index, such as 1,
                    // cancels without change.
                    if (!x.Parameters.TryGetValue("SelectedActionIndex", out int selectedActionIndex) || selectedActionIndex != 0)
                        return;

                    _permissionManager.ResetLocalUserPassword(selectedPermissionViewModel.UserViewModel.User.Username);
                    // The reset is saved right away through the permission manager, without
                    // waiting for CopyToPermission.
                    _permissionManager.SavePermission();
                });
        }

        protected override bool CanDeleteCurrentSelection()
        {
            // Deletion needs a selected row and also approval from the permission manager for that
            // row's User.
            return SelectedIndex >= 0 && _permissionManager.CanDeleteUser(Rows[SelectedIndex].UserViewModel.User);
        }

        protected override void PostAddRow(PermissionViewModel newRow)
        {
            // New grid rows get the manager's default hashed password; users added through
            // DoAddOsUser get no password from this class.
            newRow.UserViewModel.User.Password = _permissionManager.GenerateDefaultHashedPassword();
        }
    }
}
