/*
 * Hosts one socket remote-control instance. It loads or creates the instance's configuration and
 * wires a RemoteServer to a GUIInterface, so received text is parsed there and the accepted socket
 * is handed over. Server status is shown in a bounded, numbered message list. Server callbacks
 * arrive on the listening thread as (message, updatePanel, sendNotification, isError) tuples, and
 * RaiseMessage sends each one to the optional log file, the application log, the panel and the
 * status bar. OnStartStopListening toggles listening, and SaveSettings writes the bound connection
 * fields back to the configuration file once construction has finished.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MahApps.Metro.Controls;
using Prism.Events;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Events;
using OBNELIN.Marker.GUI.Common.Interactivity.PopupWindows;
using OBNELIN.Marker.GUI.Common.Properties;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.Job;
using RemoteClient;
using slf4net;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using static OBNELIN.Marker.RemoteInterfacePlugin.ConnectionViewModel;
using NotificationType = OBNELIN.Marker.GUI.Common.StatusBarNotification.NotificationType;

namespace OBNELIN.Marker.RemoteInterfacePlugin
{
    public partial class RemoteInstance : UserControl, INotifyPropertyChanged
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly ILogManager _logManager;
        private readonly JobDefinition _activeJobDefinition;
        private readonly MarkerAPI _markerAPI;
        private readonly GUIInterface _guiInterface;
        private readonly RemoteServer _server;
        /// <summary>
        /// Address picked by the adapter scan in the constructor; ResolveIpAddress falls back to it
        /// when no IP address is entered.
        /// </summary>
        private readonly IPAddress _suitableIpAddress;
        private RiConfiguration _riConfiguration;
        /// <summary>
        /// Backing field for IsListening, which becomes true only after the server reports a
        /// successful start.
        /// </summary>
        private bool _isListening;

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void RaisePropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Stores the value and raises PropertyChanged only when it differs from the current one;
        /// for an equal value it returns false and raises nothing.
        /// </summary>
        protected virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        private readonly ConnectionViewModel _guiElements = new ConnectionViewModel();
        /// <summary>
        /// Cap for the panel list. AddStatusMessage removes the oldest entry only once the count
        /// exceeds this, so the list settles at 101 entries.
        /// </summary>
        private readonly int _numOfSocketMessages = 100;
        /// <summary>
        /// True until the constructor ends, so that SaveSettings returns at once while the saved
        /// values are being copied into the bound fields.
        /// </summary>
        private readonly bool _isInitializing = true;
        private readonly string _configurationFileName;


        public string Header { get; } = GUIResources.SocketRemoteExecutor;

        private ILogger? RILogger { get; set; }
        public string RemoteInterfaceLoggerName { get; }

        public RemoteInstance(IEventAggregator eventAggregator, MarkerAPI markerAPI,
            JobDefinitionService jobDefinitionService, int index)
        {

            DataContext = _guiElements;
            // Index 0 keeps the plain header, logger name and configuration file name. Index 2,
            // for example, appends " 2" to the header and "2" to the logger name and the
            // configuration file name.
            if (index > 0)
            {
                Header += $" {index}";
            }
            RemoteInterfaceLoggerName = "OBROTOR_RemoteInterface" + ((index > 0) ? $"{index}" : string.Empty);
            InitializeComponent();

            _markerAPI = markerAPI;
            _configurationFileName = RiConfiguration.ConfigurationFileName;
            if (index > 0)
            {
                _configurationFileName += index.ToString();
            }
            // A missing configuration is replaced by defaults and written out at once, so the file
            // exists for later saves.
            _riConfiguration = _markerAPI.ConfigurationManager.LoadConfiguration<RiConfiguration>(_configurationFileName);
            if (_riConfiguration == null)
            {
                _riConfiguration = new RiConfiguration();
                _markerAPI.ConfigurationManager.SaveConfiguration(_riConfiguration, _configurationFileName);
            }

            _guiInterface = new GUIInterface(_markerAPI, eventAggregator, jobDefinitionService, _riConfiguration)
            {
                RaiseMessageDelegate = RaiseMessage
            };

            // The server reports through RaiseMessage and hands each received message to the
            // parser. It passes the accepted socket to the GUIInterface, and passes null after
            // Disconnect.
            _server = new RemoteServer()
            {
                RaiseNotificationDelegate = RaiseMessage,
                HandleMessageDelegate = _guiInterface.ParseMessage,
                ConnectedDelegated = (Socket x) =>
                {
                    _guiInterface.Socket = x;
                },
                StopDelegate = OnRemtoeServerStopped
            };
            // Lets the GUIInterface close the current client connection through the server.
            _guiInterface.DisconnectDelegate = _server.Disconnect;

            // Scans the adapters once, both to fill the host info and to set _suitableIpAddress
            // before any listening starts.
            _guiElements.UpdateHostInfo(_server.GetLocalIpAddresses(ref _suitableIpAddress));
            _guiElements.IpAddress = _riConfiguration.IpAddress;
            _guiElements.Port = _riConfiguration.Port;
            _guiElements.IsAutoListening = _riConfiguration.IsAutoListening;

            _activeJobDefinition = jobDefinitionService.ActiveJobDefinition;
            _guiElements.ActiveJob = _activeJobDefinition.Label;

            _eventAggregator = eventAggregator;

            if (_riConfiguration.LogfileEnabled)
            {
                CreateILogger();
            }

            ScrollToSelection = (RemoteClientMessageModel x) => { dgMonitor.ScrollIntoView(x); };
            if (_guiElements.IsAutoListening)
            {
                OnStartStopListening(null, null);
            }
            // From here on, SaveSettings writes changes to the file; earlier calls made during
            // construction return without saving.
            _isInitializing = false;
            // The displayed job label follows later active-job changes published through the event
            // aggregator.
            _eventAggregator.GetEvent<ActiveJobChangedEvent>().Subscribe((jobDef) => { _guiElements.ActiveJob = jobDef.Label; });
        }

        /// <summary>
        /// Creates the per-instance file logger. The file is named after RemoteInterfaceLoggerName
        /// and kept in the application data directory. It is archived on startup, with at most ten
        /// archives kept, and records INFO, WARN and ERROR only.
        /// </summary>
        private void CreateILogger()
        {
            var logConfiguration = new LoggerConfiguration
            {
                MaxArchiveFiles = 10,
                ArchiveOldFileOnStartup = true,
                DeleteOldFileOnStartup = false,
                FileName = RemoteInterfaceLoggerName + ".log",
                Layout = new EscapedText() { Text = "${longdate:universalTime=false}\t${level}\t${threadid}\t${message}\t${exception:format=@}" },
                Levels = new HashSet<LoggerLevel>() { LoggerLevel.INFO, LoggerLevel.ERROR, LoggerLevel.WARN },
            };
            var config = _markerAPI.ConfigurationManager.LoadApplicationConfiguration();
            RILogger = _markerAPI.LogManager.CreateLogger(RemoteInterfaceLoggerName, logConfiguration, config.ApplicationDataDirectory);
        }

        /// <summary>
        /// Clears IsListening after a half-second delay in a task continuation, so PropertyChanged
        /// is raised from that continuation's thread.
        /// </summary>
        private void OnRemtoeServerStopped(string obj)
        {
            Task.Delay(500).ContinueWith(t => { IsListening = false; });
        }

        /// <summary>
        /// Item1 is the text, Item2 adds it to the panel, Item3 posts it to the status bar as a
        /// debug notification, and Item4 marks an error. An error is logged to both loggers and
        /// resyncs IsListening from the server. When an error also goes to the panel, the info
        /// entry is skipped so that the text is not logged twice.
        /// </summary>
        private void RaiseMessage((string, bool, bool, bool) x)
        {
            if (x.Item4)
            {
                RILogger?.Error(x.Item1);
                _markerAPI.Logger.Error(x.Item1);
                IsListening = _server.IsListening;
            }
            if (x.Item2)
            {
                if (!x.Item4)
                {
                    RILogger?.Info(x.Item1);
                }
                AddStatusMessage(x.Item1, x.Item4 ? NotificationType.Error : NotificationType.Info);
            }
            if (x.Item3)
            {
                _eventAggregator.GetEvent<AddNotificationEvent>().Publish(new StatusBarNotification() { Message = x.Item1, AutoClear = true, Type = StatusBarNotification.NotificationType.Debug });
            }
        }

        /// <summary>
        /// StartStopListening returns false only after starting the listening thread, so its
        /// negation makes IsListening true only in that case.
        /// </summary>
        public void OnStartStopListening(object sender, RoutedEventArgs e)
        {
            var suitableAddress = ResolveIpAddress();
            Mouse.OverrideCursor = Cursors.Wait;
            // The wait cursor covers a stop, which can block for up to five seconds while joining
            // the listening thread.
            IsListening = !_server.StartStopListening(suitableAddress, _guiElements.Port);
            Mouse.OverrideCursor = null;
        }

        public bool IsListening
        {
            get
            {
                return _isListening;
            }
            set
            {
                SetProperty(ref _isListening, value);
            }
        }
        /// <summary>
        /// Copies the connection fields bound in _guiElements into the configuration and writes it
        /// to this instance's file.
        /// </summary>
        internal void SaveSettings()
        {
            if (_isInitializing)
            {
                return;
            }
            _riConfiguration.IpAddress = _guiElements.IpAddress;
            _riConfiguration.Port = _guiElements.Port;
            _riConfiguration.IsAutoListening = _guiElements.IsAutoListening;
            DoSaveSettings(_riConfiguration);
        }
        /// <summary>
        /// Also serves as the settings dialog's Apply handler, which saves the edited configuration
        /// while the dialog stays open.
        /// </summary>
        internal void DoSaveSettings(RiConfiguration ri)
        {
             _markerAPI.ConfigurationManager.SaveConfiguration(ri, _configurationFileName);
        }

        internal Action<RemoteClientMessageModel> ScrollToSelection { get; set; }

        /// <summary>
        /// Server callbacks run on the listening thread, so the list update is marshalled to the UI
        /// dispatcher. Text containing "ERROR" or "WARN" overrides the given type. Each entry is
        /// prefixed with a running number, so the fifth message becomes "5. text", and line breaks
        /// are flattened so each entry stays on one row.
        /// </summary>
        private void AddStatusMessage(string msg, NotificationType? notificationType)
        {
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                var nt = notificationType ?? default;
                if (msg.Contains("ERROR"))
                {
                    nt = NotificationType.Error;
                }
                else if (msg.Contains("WARN"))
                {
                    nt = NotificationType.Warning;
                }
                if (_numOfSocketMessages < _guiElements.Notifications.Count)
                {
                    _guiElements.Notifications.RemoveAt(0);
                }
                var element = new RemoteClientMessageModel() { Message = ++_totalNumbersOfMessages + ". " + msg.Replace("\n", " ").Replace("\r", string.Empty), Type = nt };
                _guiElements.Notifications.Add(element);
                ScrollToSelection?.Invoke(element);
            });
        }

        /// <summary>
        /// Rescans the adapters to refresh the host info. It fills the address field only when that
        /// field is empty and a suitable address was found.
        /// </summary>
        private void OnHostInfoMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            IPAddress? suitableAddress = null;
            _guiElements.UpdateHostInfo(_server.GetLocalIpAddresses(ref suitableAddress));
            if (string.IsNullOrEmpty(_guiElements.IpAddress) && suitableAddress != null)
            {
                _guiElements.IpAddress = suitableAddress.ToString();
            }
        }

        /// <summary>
        /// Maps the entered text to an address. "Any" gives the IPv6 wildcard, which the server
        /// binds in dual mode, and an empty entry gives the constructor's suitable address. Any
        /// other text must equal the string form of a scanned host address. An unknown address
        /// shows an error box and returns null, and the server then does not start.
        /// </summary>
        private IPAddress? ResolveIpAddress()
        {
            if (_guiElements.IpAddress == "Any")
            {
                return IPAddress.IPv6Any;
            }
            if (string.IsNullOrEmpty(_guiElements.IpAddress))
            {
                return _suitableIpAddress;
            }
            foreach (var a in _server.HostIpAddresses)
            {
                if (a.ToString() == _guiElements.IpAddress) { return a; }
            }
            MessageBox.Show(string.Format(GUIResources.IpAddressNotFound, _guiElements.IpAddress), GUIResources.WrongIpAddress, MessageBoxButton.OK, MessageBoxImage.Error);
            return null;
        }

        /// <summary>
        /// Running count used to number panel messages; it keeps growing when old entries are
        /// removed.
        /// </summary>
        private long _totalNumbersOfMessages = 0;

        /// <summary>
        /// Each command tuple shows Item1 as read-only text, with Item2 as its tooltip; rows 0, 2,
        /// 4 and so on get a light background as striping.
        /// </summary>
        private void OnShowCommands(object sender, RoutedEventArgs e)
        {
            var commands = new RemoteClientCommands().PrintRemote();
            var panel = new StackPanel() { Orientation = Orientation.Vertical };
            for (int i = 0; i < commands.Count; i++)
            {
                var c = commands[i];
                var tb = new TextBox() { Text = c.Item1, IsReadOnly = true, ToolTip = c.Item2, Margin = new Thickness(0), Padding = new Thickness(5, 3, 5, 3), BorderThickness = new Thickness(0) };
                if (i % 2 == 0) { tb.Background = Brushes.WhiteSmoke; }
                panel.Children.Add(tb);
            }
            Window window = new BaseDefaultMetroWindow()
            {
                WindowStyle = WindowStyle.SingleBorderWindow,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Title = "Commands",
                ShowInTaskbar = false,
                SizeToContent = SizeToContent.Width,
                Height = 810,
                Owner = Application.Current.MainWindow,
                Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
            };
            window.Show();
        }

        /// <summary>
        /// The available addresses are refreshed into the configuration before the dialog opens.
        /// While the dialog is open, Apply saves immediately through DoSaveSettings. On OK, the
        /// edited configuration is copied to the bound fields, the file logger is created or
        /// dropped to match LogfileEnabled, and everything is saved. The Apply handler is detached
        /// afterwards, whatever the result.
        /// </summary>
        private void OnSettingsCommand(object sender, RoutedEventArgs e)
        {
            IPAddress suitableAddress = null;
            _riConfiguration.IpAddresses = new ObservableCollection<string>(_server.GetLocalIpAddresses(ref suitableAddress).Item2);
            var settingsView = new RemoteInstanceSetttingsView(_riConfiguration) { Owner = Application.Current.MainWindow };
            settingsView.DoApply += DoSaveSettings;
            var res = settingsView.DoModal();
            if (res)
            {
                _riConfiguration = settingsView.Model;
                _guiElements.IpAddress = _riConfiguration.IpAddress;
                _guiElements.Port = _riConfiguration.Port;
                _guiElements.IsAutoListening = _riConfiguration.IsAutoListening;

                if (_riConfiguration.LogfileEnabled)
                {
                    if (RILogger == null)
                    {
                        CreateILogger();
                    }
                }
                else
                {
                    RILogger = null;
                }

                SaveSettings();
            }
            settingsView.DoApply -= DoSaveSettings;
        }

        private Size _sizeOfPanel = new Size(100, 100);
        public Size SizeOfPanel
        {
            get => _sizeOfPanel;
            private set
            {
                SetProperty(ref _sizeOfPanel, value);
                // The grid height is derived from this size, so bindings to it are told to refresh
                // as well.
                RaisePropertyChanged(nameof(MessageDataGridHeight));
            }
        }
        /// <summary>
        /// Panel height minus 100, never below 100: a panel 500 high gives 400, and a panel 150
        /// high gives 100.
        /// </summary>
        public double MessageDataGridHeight
        {
            get
            {
                return Math.Max(SizeOfPanel.Height - 100, 100);
            }
        }
        /// <summary>
        /// Takes its size from the enclosing RemoteInterfaceView rather than from this control,
        /// using that view's height minus 80. A view 600 high gives a panel height of 520 and a
        /// grid height of 420.
        /// </summary>
        private void Root_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var parent = TreeHelper.GetParentObject(this);
            while (parent != null)
            {
                if (parent is RemoteInterfaceView p)
                {
                    SizeOfPanel = new Size(p.ActualWidth, p.ActualHeight - 80);
                    return;
                }
                parent = TreeHelper.GetParentObject(parent);
            }
        }
    }
}
