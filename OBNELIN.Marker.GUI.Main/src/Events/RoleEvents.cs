using Prism.Events;
using OBNELIN.Marker.GUI.Main.Views;

namespace OBNELIN.Marker.GUI.Main.Events
{
    /// <summary>The user management asks the role management to add a new role.</summary>
    public class AddRoleRequestEvent : PubSubEvent { }

    /// <summary>The user management asks the role management to delete a role.</summary>
    public class DeleteRoleRequestEvent : PubSubEvent<RoleViewModel> { }

    /// <summary>The user management asks the role management to toggle a role's edit mode.</summary>
    public class EditRoleRequestEvent : PubSubEvent<RoleViewModelWrapper> { }

    /// <summary>A role was added to the role management.</summary>
    public class RoleAddedEvent : PubSubEvent<RoleViewModel> { }

    /// <summary>A role was deleted from the role management.</summary>
    public class RoleDeletedEvent : PubSubEvent<RoleViewModel> { }
}
