/*
 * Holds the bindable state of a remote-connection view: the host name and its address list, the
 * selected address and port, an auto-listen flag, the active job label, status text and a list of
 * timestamped notifications. Setters go through Prism's SetProperty, so bound controls are
 * notified when a value changes. UpdateHostInfo refreshes host data by clearing and refilling the
 * existing address collection, and ClearCommand empties the notification list. Each notification
 * entry derives a display brush from its type and a millisecond time string from the moment it was
 * created.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;

using Prism.Commands;
using Prism.Mvvm;

using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Properties;


namespace OBNELIN.Marker.RemoteInterfacePlugin
{
    internal class ConnectionViewModel : BindableBase
    {
        private string _hostInfo;
        private ObservableCollection<string> _ipAddresses = new ObservableCollection<string>();

        public string HostInfo
        {
            get => _hostInfo;
            set => SetProperty(ref _hostInfo, value);
        }

        public ObservableCollection<string> IpAddresses
        {
            get => _ipAddresses;
            set => SetProperty(ref _ipAddresses, value);
        }

        public ObservableCollection<RemoteClientMessageModel> Notifications { get; } = new ObservableCollection<RemoteClientMessageModel>();

        public string IpAddress
        {
            get => _ipAddress;
            set
            {
                if (_ipAddress != value)
                    SetProperty(ref _ipAddress, value);
            }
        }
        private string _ipAddress;

        public int Port
        {
            get => _port;
            set
            {
                if (_port != value)
                    SetProperty(ref _port, value);
            }
        }

        public bool IsAutoListening
        {
            get => _isAutoListening;
            set
            {
                if (_isAutoListening != value)
                    SetProperty(ref _isAutoListening, value);
            }
        }

        private string _status;
        private int _port;
        private bool _isAutoListening;

        public String ActiveJob
        {
            get => _activeJob;
            set => SetProperty(ref _activeJob, value);
        }
        private string _activeJob;

        public String StatusMessages
        {
            get => _status;
            set => SetProperty(ref _status, value);
        }

        public Visibility SettingsVisibility 
        { 
            get
            {
                // Fixed value: no state changes it and no change notification is ever raised for
                // it.
                return Visibility.Visible;
            }
        }

        /// <summary>
        /// Keeps the same IpAddresses instance and replaces its contents, so views bound to the
        /// collection see the change through its collection notifications; an empty address
        /// sequence leaves the list empty.
        /// </summary>
        public void UpdateHostInfo((string host, IEnumerable<string> addresses) value)
        {
            HostInfo = value.host;
            IpAddresses.Clear();
            IpAddresses.AddRange(value.addresses);
        }

        public ICommand ClearCommand
        {
            get
            {
                // Each read of ClearCommand builds a new DelegateCommand; executing it removes
                // every notification.
                return new DelegateCommand(() =>
                {
                    Notifications.Clear();
                });
            }
        }

        // Represents a single notification containing a message and a type.
        public class RemoteClientMessageModel : BindableBase
        {
            /// <summary>
            /// Message and Type are plain auto-properties, so later changes do not notify bindings;
            /// TypeColor reads Type again on each access.
            /// </summary>
            public string Message { get; set; }
            public StatusBarNotification.NotificationType Type { get; set; }
            /// <summary>
            /// Captured once, in local time, when the message object is created.
            /// </summary>
            public DateTime Timestamp { get; } = DateTime.Now;


            public System.Windows.Media.Brush TypeColor
            {
                get
                {
                    // Determine the color based on the notification type.
                    switch (Type)
                    {
                        case StatusBarNotification.NotificationType.Error: return System.Windows.Media.Brushes.Red;
                        case StatusBarNotification.NotificationType.Warning: return System.Windows.Media.Brushes.Orange;
                        default: return System.Windows.Media.Brushes.Black;
                    }
                }
            }

            public string TimeString
            {
                get
                {
                    // Example: a message created at 14:03:07.042 shows as 14:03:07,042.
                    return Timestamp.ToString("HH:mm:ss,fff");
                }
            }
        }
    }
}
