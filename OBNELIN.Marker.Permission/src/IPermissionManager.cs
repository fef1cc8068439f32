namespace OBNELIN.Marker.Permission
{
    /// <summary>
    /// The permissions in force for the Marker API
    /// </summary>
    public interface IPermissionManager
    {
        /// <summary>
        /// Roles, users and operations in force
        /// </summary>
        PermissionManager PermissionManager { get; set; }

        /// <summary>
        /// True when the current user holds the operation
        /// </summary>
        bool CheckUserPermission(string operation);
    }

    /// <summary>
    /// Holds one PermissionManager, made when it is first used.
    /// </summary>
    internal class InternalPermissionManager : IPermissionManager
    {
        private PermissionManager _permissionManager;

        public PermissionManager PermissionManager
        {
            get => _permissionManager ??= new PermissionManager();
            set => _permissionManager = value;
        }

        public bool CheckUserPermission(string operation) => PermissionManager.CheckUserPermission(operation);
    }
}
