using Prism.Events;
using OBNELIN.Marker.Device;

namespace OBNELIN.Marker.GUI.Common.Events
{
    // Events whose payloads are types of this assembly.

    /// <summary>Payload: the notification to show in the status bar.</summary>
    public class AddNotificationEvent : PubSubEvent<StatusBarNotification> { }

    /// <summary>Payload: the message to show in a modal window.</summary>
    public class ShowModalMessageEvent : PubSubEvent<ModalMessage> { }

    /// <summary>Payload: the layout to go back to, and whether the user confirms first.</summary>
    public class ResetLayoutEvent : PubSubEvent<ResetLayoutEventEventArgs> { }

    /// <summary>Payload: a device's monitoring error and the action the GUI takes on it.</summary>
    public class DeviceMonitoringErrorEvent : PubSubEvent<(DeviceMonitoringErrorEventArgs eventArgs, MonitoringAction monitoringAction)> { }

    /// <summary>Payload: true while rendering of the workspace is suspended.</summary>
    public class SuspendRenderChangedEvent : PubSubEvent<bool> { }
}
