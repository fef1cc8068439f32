using System.IO;
using System.Security.Cryptography;
using System.Text;
using Prism.Events;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.JobElement.ImageProcessing;
using OBNELIN.Marker.Permission;
using AssetResources = OBNELIN.Marker.Assets.GUIResources;

namespace OBNELIN.Marker.GUI.Common.Permission
{
    /// <summary>
    /// The GUI's access to the Marker API's <see cref="PermissionManager"/>: loads and saves the
    /// permission file of the system level, answers whether the current user may do an
    /// operation, and turns the roles into the <see cref="PermissionConfiguration"/> the user and
    /// role views edit, and back.
    /// </summary>
    public class ObrotorPermissionManager
    {
        /// <summary>The permission file in the system configuration folder.</summary>
        public const string PermissionFileName = "Up.dat";

        /// <summary>The operations the GUI checks; each is a resource key of its label.</summary>
        public static readonly IReadOnlyList<string> KnownOperations = new[]
        {
            "pmAdjustProcessParameters", "pmAssignOperationsToRoles", "pmAssignRolesToUsers", "pmConfigureDevices",
            "pmConfigureSystem", "pmConfigureWorkspaces", "pmDefineRoles", "pmDeleteTemplates", "pmEditImageProcessingJob",
            "pmEditJobLayouts", "pmEditJobProperties", "pmEditPens", "pmEditStandaloneConfigurations", "pmExecuteJobs",
        };

        private const string LocalUserLabelPostfix = " (local) ";

        private readonly MarkerAPI _markerAPI;
        private readonly IEventAggregator _eventAggregator;

        public ObrotorPermissionManager(MarkerAPI markerAPI, IEventAggregator eventAggregator)
        {
            _markerAPI = markerAPI;
            _eventAggregator = eventAggregator;
        }

        public PermissionManager PermissionManager
        {
            get => _markerAPI.PermissionManager.PermissionManager;
            private set => _markerAPI.PermissionManager.PermissionManager = value;
        }

        public string PermissionFilePath => Path.Combine(_markerAPI.ConfigurationManager.SystemDirectory, PermissionFileName);

        /// <summary>The account kept for local administration; it can't be deleted.</summary>
        public User DefaultLocalAdmin { get; } = new User { Username = "admin" };

        public PermissionRole DefaultAdministratorRole { get; } = CreateRole("pmAdministratorRoleName");

        /// <summary>The template of a role added in the role view.</summary>
        public PermissionRole DefaultCustomRole { get; } = CreateRole("pmNewRoleName");

        /// <summary>
        /// The operation that guards editing a job element of the given type.
        /// </summary>
        public static string JobElementTypeToPermission(Type jobElementType)
        {
            if (typeof(BaseImageProcessingAutomation).IsAssignableFrom(jobElementType))
                return "pmEditImageProcessingJob";
            if (typeof(BaseAutomationJobElement).IsAssignableFrom(jobElementType))
                return "pmAdjustProcessParameters";
            return "pmEditJobLayouts";
        }

        public bool IsCurrentUserAllowed(string operation) => PermissionManager.CheckUserPermission(operation);

        public bool IsCurrentUserAllowedToCreateOrEdit(Metadata pluginMetadata)
        {
            var type = pluginMetadata?.Type == null ? null : Type.GetType(pluginMetadata.Type, false);
            return IsCurrentUserAllowed(JobElementTypeToPermission(type ?? typeof(BaseJobElement)));
        }

        /// <summary>
        /// Loads the permission file (a missing file gives empty permissions) and puts in what a
        /// working setup needs: the known operations, the administrator role holding all of them
        /// and the local administrator account in it. False when the file could not be read; the
        /// permissions are then the empty ones.
        /// </summary>
        public bool LoadPermission(bool shouldIgnoreDomain)
        {
            var authenticationType = _markerAPI.ConfigurationManager.LoadApplicationConfiguration(ConfigurationLevel.System).AuthenticationType;
            bool isValid = true;
            PermissionManager permissionManager;
            try
            {
                permissionManager = PermissionManager.Deserialize(PermissionFilePath, true, !shouldIgnoreDomain);
            }
            catch (Exception exception)
            {
                _markerAPI.Logger.Error($"Permissions could not be loaded from \"{PermissionFilePath}\": {exception.Message}");
                permissionManager = new PermissionManager(!shouldIgnoreDomain);
                isValid = false;
            }

            permissionManager.AuthenticationType = authenticationType;
            foreach (var operation in KnownOperations)
                if (!permissionManager.Operations.Contains(operation))
                    permissionManager.Operations.Add(operation);

            var administratorRole = DefaultAdministratorRole.Name;
            if (!permissionManager.GetRoles().Contains(administratorRole))
                permissionManager.AddRole(administratorRole, DefaultAdministratorRole.Description);
            foreach (var operation in permissionManager.Operations)
                if (!permissionManager.CheckRolePermission(administratorRole, operation))
                    permissionManager.AddOperationToRole(administratorRole, operation);

            if (permissionManager.LocalUsers.All(x => x.Username != DefaultLocalAdmin.Username))
            {
                DefaultLocalAdmin.Password = GenerateDefaultHashedPassword();
                permissionManager.LocalUsers.Add(new User().CopyFrom(DefaultLocalAdmin));
                permissionManager.AddLocalUserToRole(administratorRole, DefaultLocalAdmin.Username);
            }

            PermissionManager = permissionManager;
            return isValid;
        }

        public void SavePermission()
        {
            PermissionManager.Serialize(PermissionFilePath);
        }

        /// <summary>
        /// Logs a local user in (authentication by the application). True when name and password
        /// match; the permissions then follow that user.
        /// </summary>
        public bool Login(string username, string password)
        {
            var isAuthenticated = PermissionManager.AuthenticateLocalUser(username, password);
            if (isAuthenticated)
                _eventAggregator.GetEvent<UserPermissionsChangedEvent>().Publish();
            return isAuthenticated;
        }

        public void ResetLocalUserPassword(string username) => PermissionManager.ResetLocalUserPassword(username);

        public bool CanDeleteUser(User user) => user != null && user.Username != DefaultLocalAdmin.Username;

        /// <summary>A salted hash of the empty password, as a new local user gets it.</summary>
        public string GenerateDefaultHashedPassword()
        {
            var salt = Guid.NewGuid().ToString();
            using var deriveBytes = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(string.Empty), Encoding.UTF8.GetBytes(salt), 10000, HashAlgorithmName.SHA256);
            return salt + ":" + Convert.ToBase64String(deriveBytes.GetBytes(20));
        }

        public IList<string> GetMachineUsersBasedOnWMI() => PermissionManager.GetLocalWindowsUsersBasedOnWMI();

        /// <summary>
        /// The roles, operations and users of the permissions in force, for the management views.
        /// </summary>
        public PermissionConfiguration GetPermissionConfiguration()
        {
            var permissionManager = PermissionManager;
            var configuration = new PermissionConfiguration();
            // The local administrator is the DefaultLocalAdmin instance itself, so the views can
            // tell it by reference.
            var users = permissionManager.LocalUsers.ToDictionary(x => x.Username,
                x => x.Username == DefaultLocalAdmin.Username ? DefaultLocalAdmin.CopyFrom(x) : new User().CopyFrom(x));
            foreach (var operation in permissionManager.Operations)
                configuration.Operations.Add(CreateOperation(operation));

            foreach (var roleName in permissionManager.GetRoles())
            {
                var role = CreateRole(roleName);
                role.Description = permissionManager.GetDescription(roleName);
                configuration.Roles.Add(role);

                configuration.OperationRoleMap[roleName] = new HashSet<PermissionOperation>(
                    permissionManager.GetAssignedOperations(roleName).Select(CreateOperation));

                var roleUsers = new HashSet<User>();
                foreach (var entry in permissionManager.GetAssignedUsers(roleName))
                {
                    var username = ToUsername(entry);
                    if (!users.TryGetValue(username, out var user))
                        users[username] = user = new User { Username = username };
                    roleUsers.Add(user);
                }
                configuration.UserRoleMap[roleName] = roleUsers;
            }

            configuration.Users.UnionWith(users.Values);
            return configuration;
        }

        /// <summary>
        /// Makes the edited configuration the permissions in force, saves them and tells the GUI.
        /// Users with a password are local users of the application.
        /// </summary>
        public void SetPermissionConfiguration(PermissionConfiguration configuration)
        {
            var permissionManager = PermissionManager;
            foreach (var operation in configuration.Operations)
                if (!permissionManager.Operations.Contains(operation.Name))
                    permissionManager.Operations.Add(operation.Name);

            permissionManager.LocalUsers.Clear();
            foreach (var user in configuration.Users.Where(x => !string.IsNullOrEmpty(x.Password)))
                permissionManager.LocalUsers.Add(new User().CopyFrom(user));

            permissionManager.RemoveAllRoles();
            foreach (var role in configuration.Roles)
            {
                permissionManager.AddRole(role.Name, role.Description);
                if (configuration.OperationRoleMap.TryGetValue(role.Name, out var operations))
                    permissionManager.SetOperations(role.Name, operations.Select(x => x.Name).ToList());
                if (configuration.UserRoleMap.TryGetValue(role.Name, out var users))
                    foreach (var user in users)
                    {
                        if (permissionManager.LocalUsers.Contains(user))
                            permissionManager.AddLocalUserToRole(role.Name, user.Username);
                        else
                            permissionManager.AddUserToRole(role.Name, user.Username);
                    }
            }

            SavePermission();
            _eventAggregator.GetEvent<UserPermissionsChangedEvent>().Publish();
        }

        private static string ToUsername(string roleEntry)
        {
            var localUserLabel = PermissionManager.UserLabel + LocalUserLabelPostfix;
            if (roleEntry.StartsWith(localUserLabel))
                return roleEntry.Substring(localUserLabel.Length);
            return roleEntry.StartsWith(PermissionManager.UserLabel) ? roleEntry.Substring(PermissionManager.UserLabel.Length) : roleEntry;
        }

        private static PermissionRole CreateRole(string name) => new PermissionRole { Name = name, Label = Translate(name) };

        private static PermissionOperation CreateOperation(string name) => new PermissionOperation { Name = name, Label = Translate(name) };

        private static string Translate(string key) => AssetResources.ResourceManager.GetString(key) ?? key;
    }
}
