using OBNELIN.Marker.Permission;

namespace OBNELIN.Marker.GUI.Common.Permission
{
    /// <summary>
    /// Roles, operations and users with the maps between them, as the user and role management
    /// views edit them. Maps are keyed by role name.
    /// </summary>
    public class PermissionConfiguration
    {
        public ISet<User> Users { get; } = new HashSet<User>();
        public IList<PermissionRole> Roles { get; } = new List<PermissionRole>();
        public IList<PermissionOperation> Operations { get; } = new List<PermissionOperation>();
        public IDictionary<string, HashSet<User>> UserRoleMap { get; } = new Dictionary<string, HashSet<User>>();
        public IDictionary<string, HashSet<PermissionOperation>> OperationRoleMap { get; } = new Dictionary<string, HashSet<PermissionOperation>>();

        /// <summary>
        /// Replaces this configuration's content by the source's. The collections and maps are
        /// new, the users, roles and operations in them are the source's own, so a user compares
        /// equal by reference in both (the default local administrator, for example).
        /// </summary>
        public PermissionConfiguration CopyFrom(PermissionConfiguration source)
        {
            Users.Clear();
            Users.UnionWith(source.Users);
            Roles.Clear();
            foreach (var role in source.Roles)
                Roles.Add(role);
            Operations.Clear();
            foreach (var operation in source.Operations)
                Operations.Add(operation);
            UserRoleMap.Clear();
            foreach (var entry in source.UserRoleMap)
                UserRoleMap[entry.Key] = new HashSet<User>(entry.Value);
            OperationRoleMap.Clear();
            foreach (var entry in source.OperationRoleMap)
                OperationRoleMap[entry.Key] = new HashSet<PermissionOperation>(entry.Value);
            return this;
        }
    }
}
