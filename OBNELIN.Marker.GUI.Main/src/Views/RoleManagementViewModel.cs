/*
 * Edits which roles may run which permission operations, shown as a grid with one row per
 * operation that lists the roles holding it. CopyFromPermission builds the rows from a
 * PermissionConfiguration by matching each operation against the roles already in RoleViewModels.
 * CopyToPermission rebuilds a configuration from the roles and the rows. Roles are added, renamed
 * or deleted either through commands or through request events from the event aggregator, and
 * additions and deletions are announced with RoleAddedEvent and RoleDeletedEvent. One
 * PermissionConfiguration instance is held for the view model's lifetime: CopyFromPermission fills
 * it and CopyToPermission returns it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using OBNELIN.Marker;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.GUI.Common.Permission;
using OBNELIN.Marker.GUI.Common.Properties;
using OBNELIN.Marker.GUI.Common.Views;
using OBNELIN.Marker.GUI.Main.Events;
using OBNELIN.Marker.Permission;
using OBNELIN.Shared;

namespace OBNELIN.Marker.GUI.Main.Views
{
    /// <summary>
    /// Grid view model whose rows are RoleOperationsViewModel objects, with new rows made by the
    /// factory passed to the base class. RoleViewModels holds the full list of roles, while each
    /// row holds only the roles that may run its operation.
    /// </summary>
    public class RoleManagementViewModel : BaseSimpleGridViewModel<RoleOperationsViewModel>
    {
        /// <summary>
        /// Eventaggregator.
        /// </summary>
        private readonly IEventAggregator _eventAggregator;

        /// <summary>
        /// The current authentication type.
        /// </summary>
        public AuthenticationType AuthenticationType { get; }
        
        /// <summary>
        /// Permission manager.
        /// </summary>
        private readonly ObrotorPermissionManager _permissionManager;
        
        /// <summary>
        /// Permission configuration that is currently configured in this viewmodel.
        /// </summary>
        private readonly PermissionConfiguration _permissionConfiguration;

        /// <summary>
        /// The current role view models.
        /// </summary>
        public ObservableCollection<RoleViewModel> RoleViewModels { get; internal set;  } = new ObservableCollection<RoleViewModel>();

        /// <summary>
        /// Command to add a new role view model.
        /// </summary>
        public ICommand AddRoleCommand { get; }

        /// <summary>
        /// Command to delete the given <see cref="RoleViewModel"/>.
        /// </summary>
        public ICommand DeleteRoleCommand { get; }
        
        /// <summary>
        /// Command to edit the given <see cref="RoleViewModel"/>s name
        /// </summary>
        public ICommand EditRoleCommand { get; }

        public RoleManagementViewModel(
            MarkerAPI markerAPI,
            IEventAggregator eventAggregator,
            ObrotorPermissionManager permissionManager,
            Func<RoleOperationsViewModel> rowFactory) : base(rowFactory)
        {
            _eventAggregator = eventAggregator;
            _permissionManager = permissionManager;
            // Created once and reused: CopyFromPermission copies into it, and CopyToPermission
            // clears and refills it.
            _permissionConfiguration = new PermissionConfiguration();

            // The commands and the request events subscribed below lead to the same handlers, so a
            // role can be added, edited or deleted from a binding or through the event aggregator.
            AddRoleCommand = new DelegateCommand(AddRole);
            DeleteRoleCommand = new DelegateCommand<RoleViewModel>(DeleteRole);
            EditRoleCommand = new DelegateCommand<RoleViewModelWrapper>(EditRole);

            eventAggregator.GetEvent<AddRoleRequestEvent>().Subscribe(AddRole);
            eventAggregator.GetEvent<EditRoleRequestEvent>().Subscribe(EditRole);
            eventAggregator.GetEvent<DeleteRoleRequestEvent>().Subscribe(DeleteRole);

            // The authentication type is read once, from the system-level application
            // configuration, and then announced to bindings. Later changes to that configuration
            // are not picked up here.
            var applicationConfiguration = markerAPI.ConfigurationManager.LoadApplicationConfiguration(ConfigurationLevel.System);
            AuthenticationType = applicationConfiguration.AuthenticationType;
            RaisePropertyChanged(nameof(AuthenticationType));
        }

        /// <summary>
        /// Builds one row per operation of the given configuration. RoleViewModels must already
        /// hold the roles, because only roles found there are placed on rows; a role named in
        /// OperationRoleMap but absent from RoleViewModels is not shown.
        /// </summary>
        public void CopyFromPermission(PermissionConfiguration permissionConfiguration)
        {
            _permissionConfiguration.CopyFrom(permissionConfiguration);

            //Create viewmodel rows for each operation
            var roleOperationsViewModels = new List<RoleOperationsViewModel>();
            // Rows are sorted by operation label with ordinal comparison, which is case-sensitive
            // and culture-independent; for example "Zoom" comes before "export".
            var operations = permissionConfiguration.Operations.ToList();
            operations.Sort((a, b) => string.Compare(a.Label, b.Label, StringComparison.Ordinal));
            foreach (var permissionOperation in operations)
            {
                var roleOperationsViewModel = new RoleOperationsViewModel
                {
                    OperationViewModel = new OperationViewModel
                    {
                        PermissionOperation = permissionOperation
                    }
                };

                //Assign roles to each operation
                foreach (var roleViewModel in RoleViewModels)
                {
                    var permissionRole = roleViewModel.PermissionRole;

                    // A role goes on the row when OperationRoleMap, keyed by role name, lists this
                    // operation for it; a role with no map entry is on no row. Each row gets its
                    // own new RoleViewModel wrapped around the same PermissionRole object.
                    if (permissionConfiguration.OperationRoleMap.TryGetValue(permissionRole.Name, out var permissionOperations) &&
                        permissionOperations.Contains(permissionOperation))
                    {
                        roleOperationsViewModel.RoleViewModels.Add(new RoleViewModel {PermissionRole = permissionRole});
                    }
                }

                roleOperationsViewModels.Add(roleOperationsViewModel);
            }

            // The old rows are dropped only after all the new ones are built.
            Rows.Clear();
            Rows.AddRange(roleOperationsViewModels);
        }

        /// <summary>
        /// Copies the data of this viewmodel to a permission object.
        /// </summary>
        /// <returns><see cref="PermissionConfiguration"/>.</returns>
        public PermissionConfiguration CopyToPermission()
        {
            //Clean existing permission configuration
            _permissionConfiguration.OperationRoleMap.Clear();
            _permissionConfiguration.Roles.Clear();
            _permissionConfiguration.Operations.Clear();

            //Copy current permission configuration
            foreach (var roleViewModel in RoleViewModels) _permissionConfiguration.Roles.Add(roleViewModel.PermissionRole);
           
            // Operations are taken from the rows in their current order, and each row's roles are
            // recorded under their names. A role that is on no row gets no OperationRoleMap entry
            // but still appears in Roles.
            foreach (var row in Rows)
            {
                var permissionOperation = row.OperationViewModel.PermissionOperation;
                _permissionConfiguration.Operations.Add(permissionOperation);

                foreach (var roleViewModel in row.RoleViewModels)
                {
                    // The set for a name is created on first use. Because entries are keyed by
                    // name, two role view models with the same name share one set.
                    if (!_permissionConfiguration.OperationRoleMap.ContainsKey(roleViewModel.Name)) _permissionConfiguration.OperationRoleMap.Add(roleViewModel.Name, new HashSet<PermissionOperation>());
                    _permissionConfiguration.OperationRoleMap[roleViewModel.Name].Add(permissionOperation);
                }
            }

            // Returns the held instance, not a copy, so a later CopyFromPermission or
            // CopyToPermission changes what an earlier caller received.
            return _permissionConfiguration;
        }

        /// <summary>
        /// Adds a new custom role.
        /// </summary>
        private void AddRole()
        {
            // GenerateNextUniqueCounter returns -1 when the default name is free, and then the
            // name and label are used as they are; otherwise both get the same suffix. Example:
            // with default name "Role" and roles "Role" and "Role_0" present, the counter is 1 and
            // the new role becomes "Role_1".
            var nameEnding = GenerateNextUniqueCounter(_permissionManager.DefaultCustomRole.Name);
            // A new PermissionRole is filled from the manager's default custom role, and the
            // suffix is applied to that new object.
            var permissionRole = new PermissionRole().CopyFrom(_permissionManager.DefaultCustomRole);
            permissionRole.Name = nameEnding >= 0 ? $"{permissionRole.Name}_{nameEnding}" : permissionRole.Name;
            permissionRole.Label = nameEnding >= 0 ? $"{permissionRole.Label}_{nameEnding}" : permissionRole.Label;

            // The role is added both to the held configuration and to RoleViewModels, and then
            // RoleAddedEvent is published with the new view model.
            _permissionConfiguration.Roles.Add(permissionRole);
            var roleViewModel = new RoleViewModel
            {
                PermissionRole = permissionRole
            };

            RoleViewModels.Add(roleViewModel);

            _eventAggregator.GetEvent<RoleAddedEvent>().Publish(roleViewModel);
        }

        /// <summary>
        /// Edits rolename of given <see cref="RoleViewModelWrapper"/>
        /// </summary>
        /// <param name="roleViewModelWrapper">The <see cref="RoleViewModelWrapper"/> to edit.</param>
        private void EditRole(RoleViewModelWrapper roleViewModelWrapper)
        {
            // The default administrator role, matched by name, never enters edit mode. For any
            // other role, each call switches the mode on or off.
            if (roleViewModelWrapper.RoleViewModel.Name == _permissionManager.DefaultAdministratorRole.Name) return;
            roleViewModelWrapper.IsEditMode = !roleViewModelWrapper.IsEditMode;
        }

        /// <summary>
        /// Deletes a <see cref="PermissionRole"/> to be later saved.
        /// </summary>
        /// <param name="roleViewModel">The current role view model.</param>
        private void DeleteRole(RoleViewModel roleViewModel)
        {
            // The role is left out of the configuration on the next CopyToPermission, which
            // rebuilds Roles from RoleViewModels.
            RoleViewModels.Remove(roleViewModel);

            _eventAggregator.GetEvent<RoleDeletedEvent>().Publish(roleViewModel);
        }

        /// <summary>
        /// Generates a unique number for the given item name.
        /// </summary>
        /// <param name="name">The name to check for if is already  being used.</param>
        /// <returns>Unique name.</returns>
        private int GenerateNextUniqueCounter(string name)
        {
            // Returns -1 when the name is not in use, or else the suffix number that makes it
            // free. Names are compared ignoring case under the current culture, so "role" counts
            // as taken by "Role".
            var nameEnding = -1;
            var newName = name;

            while (RoleViewModels.Any(x => string.Equals(x.Name, newName, StringComparison.CurrentCultureIgnoreCase)))
            {
                // Once a suffix is present, the text after the last underscore is parsed and
                // raised by one: "Role_0" being taken gives "Role_1". A failed parse leaves
                // nameEnding at 0, so it becomes 1.
                if (newName.Contains('_'))
                {
                    var splittedName = newName.Split('_');
                    int.TryParse(splittedName.Last(), out nameEnding);

                    nameEnding++;
                    splittedName[splittedName.Length - 1] = nameEnding.ToString();
                    newName = string.Join("_", splittedName);
                }
                else
                {
                    // First collision on a name with no underscore: counting starts at 0, giving
                    // "Role_0".
                    nameEnding++;
                    newName = $"{name}_{nameEnding}";
                }
            }

            return nameEnding;
        }
    }

    /// <summary>
    /// One grid row: a permission operation plus the roles that may run it. The row owns its
    /// RoleViewModels collection, and AssignOperationToRoleCommand adds roles to it or removes
    /// them.
    /// </summary>
    public class RoleOperationsViewModel : BindableBase
    {
        private OperationViewModel _operationViewModel;
        private ObservableCollection<RoleViewModel> _roleViewModels;

        public OperationViewModel OperationViewModel
        {
            get => _operationViewModel;
            set => SetProperty(ref _operationViewModel, value);
        }
        public ObservableCollection<RoleViewModel> RoleViewModels
        {
            get => _roleViewModels;
            set => SetProperty(ref _roleViewModels, value);
        }

        public bool IsReadOnly => false;

        public ICommand AssignOperationToRoleCommand { get; }

        public RoleOperationsViewModel()
        {
            OperationViewModel = new OperationViewModel();
            RoleViewModels = new ObservableCollection<RoleViewModel>();
            AssignOperationToRoleCommand = new DelegateCommand<RoleViewModel>(AssignOperationToRole);
        }

        /// <summary>
        /// Assigns or removes an <see cref="OperationViewModel"/> to given <see cref="RoleViewModel"/>.
        /// </summary>
        /// <param name="roleViewModel">The given <see cref="RoleViewModel"/></param>
        private void AssignOperationToRole(RoleViewModel roleViewModel)
        {
            // Toggles membership: a second call with the same role undoes the first. The check is
            // by role name, since the rows hold their own instances of the roles.
            var held = RoleViewModels.FirstOrDefault(x => x.Name == roleViewModel.Name);
            if (held != null)
            {
                RoleViewModels.Remove(held);
                return;
            }
            RoleViewModels.Add(roleViewModel);
        }

        public override string ToString()
        {
            // Gives the operation followed by its roles joined with semicolons, each part using
            // its own ToString, for example "Op, A;B".
            return $"{OperationViewModel}, {string.Join(";", RoleViewModels)}";
        }
    }
    
    /// <summary>
    /// Pairs a role with an edit-mode flag for the view. EditRole switches IsEditMode for any role
    /// except the default administrator role.
    /// </summary>
    public class RoleViewModelWrapper : BindableBase
    {
        private RoleViewModel _roleViewModel;

        public RoleViewModel RoleViewModel
        {
            get => _roleViewModel;
            set => SetProperty(ref _roleViewModel, value);
        }

        private bool _isEditMode;

        public bool IsEditMode
        {
            get => _isEditMode;
            set => SetProperty(ref _isEditMode, value);
        }
    }
}
