/*
 * Defines a Prism event that carries a PermissionManager from publishers to subscribers.
 */
using Prism.Events;
using OBNELIN.Marker.Permission;

namespace OBNELIN.Marker.GUI.Events
{
    /// <summary>
    /// The empty body means all publish and subscribe behavior comes from PubSubEvent.
    /// </summary>
    public class SavePermissionsEvent : PubSubEvent<PermissionManager>
    {
    }
}
