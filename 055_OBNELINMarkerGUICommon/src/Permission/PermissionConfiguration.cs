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
        /// Replaces this configuration's content by a copy of the source's. Users, roles and
        /// operations are copied, so editing the copy leaves the source alone; the maps refer to
        /// the copies.
        /// </summary>
        public PermissionConfiguration CopyFrom(PermissionConfiguration source)
        {
            var users = source.Users.ToDictionary(x => x, x => new User().CopyFrom(x));
            var operations = source.Operations.ToDictionary(x => x, x => new PermissionOperation().CopyFrom(x));

            Users.Clear();
            Users.UnionWith(users.Values);
            Roles.Clear();
            foreach (var role in source.Roles)
                Roles.Add(new PermissionRole().CopyFrom(role));
            Operations.Clear();
            foreach (var operation in operations.Values)
                Operations.Add(operation);

            UserRoleMap.Clear();
            foreach (var entry in source.UserRoleMap)
                UserRoleMap[entry.Key] = new HashSet<User>(entry.Value.Select(x => users.TryGetValue(x, out var user) ? user : new User().CopyFrom(x)));
            OperationRoleMap.Clear();
            foreach (var entry in source.OperationRoleMap)
                OperationRoleMap[entry.Key] = new HashSet<PermissionOperation>(entry.Value.Select(x => operations.TryGetValue(x, out var operation) ? operation : new PermissionOperation().CopyFrom(x)));
            return this;
        }
    }
}
