/*
 * Describes one status bar notification. By default it is of type Message, clears itself, and has
 * an Interval of 5000.
 */
namespace OBNELIN.Marker.GUI.Common
{
    public class StatusBarNotification
    {
        public enum NotificationType
        {
            Message,
            Error,
            Warning,
            ProcessDone,
            Debug,
            StatusBar,
            Success,
            /// <summary>
            /// Info shares Message's underlying value, so the two cannot be told apart at run time.
            /// </summary>
            Info = Message
        }

        public string Message { get; set; }
        public NotificationType Type { get; set; } = NotificationType.Message;
        public bool AutoClear { get; set; } = true;
        public int Interval { get; set; } = 5000;
    }
}
