using Prism.Events;
using Prism.Services.Dialogs;

namespace OBNELIN.Marker.GUI.Events
{
    // Application-wide notifications: start-up, permissions, preferences, dialogs, help.

    /// <summary>Payload: whether the loaded permission configuration is valid.</summary>
    public class InitializePermissionEvent : PubSubEvent<bool> { }
    public class LoginObrotorEvent : PubSubEvent { }
    public class UserPermissionsChangedEvent : PubSubEvent { }
    public class PreferencesUpdatedEvent : PubSubEvent { }
    public class RestartObrotorEvent : PubSubEvent { }
    /// <summary>Payload: the help topic id to show.</summary>
    public class ShowHelpEvent : PubSubEvent<string> { }
    public class ShowingDialogCloseRequested : PubSubEvent<IDialogResult> { }
    /// <summary>Payload: whether the GUI may unblock itself.</summary>
    public class BlockGuiEvent : PubSubEvent<bool> { }
    public class UnblockGuiEvent : PubSubEvent { }
    public class GuiBlockedEvent : PubSubEvent { }
    public class GuiUnblockedEvent : PubSubEvent { }
    /// <summary>Payload: the recent document paths, newest first.</summary>
    public class RecentDocumentsChangedEvent : PubSubEvent<IList<string>> { }
    public class ShowBitmapManagerEvent : PubSubEvent { }
    public class ShowStandAloneManagerEvent : PubSubEvent { }
    public class ShowErrorHandlingEvent : PubSubEvent { }
    public class ShowLaserDiagnosticsEvent : PubSubEvent { }
    public class ProcessVariablesChangedEvent : PubSubEvent { }

    /// <summary>A notification and the key of the region that shows it.</summary>
    public record struct NotifyEventArgs<T>(T Content, string RegionKey = null);

    public class NotifyEvent<T> : PubSubEvent<NotifyEventArgs<T>> { }
}
