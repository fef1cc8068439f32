/*
 * Holds the controller's settings for binding while the dialog is open. Card, Laser, the two scan
 * heads, logging and auto-connect raise change notifications through SetProperty. The remaining
 * settings are plain auto-properties that notify nothing, so bindings read whatever they hold when
 * they first evaluate. The owner supplies delegates for showing devices, adding lasers and heads
 * and resetting the log. It also fills the type lists and the laser and head collections in place.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.LaserController;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.Shared.GUI;
using OBNELIN.SPICE3.ClientLib;

namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3
{
    /// <summary>
    /// Settings of the SP-ICE-3 scan controller: the card, its laser and scan heads, logging,
    /// mark on the fly and scanner monitoring. The device fills it and reads it back on OK.
    /// </summary>
    public partial class SPICE3SettingView : BaseBindableView
    {
        /// <summary>
        /// Backing field for Card, which CardAddress reads from and writes through.
        /// </summary>
        private CardInfo _card;
        private BaseLaserController _laser;
        private BaseScanHead _scanHead0;
        private BaseScanHead _scanHead1;
        private bool _enableLogging;
        private string _logPath;
        private bool _autoConnect;

        public SPICE3SettingView()
        {
            InitializeComponent();
        }

        public ClientAPI Client { get; set; }

        public CardInfo Card
        {
            get => _card;
            set
            {
                // Every Card assignment also reports CardAddress as changed. That text is derived
                // from Card, so without this a bound address box would keep showing the previous
                // card's address.
                SetProperty(ref _card, value);
                RaisePropertyChanged(nameof(CardAddress));
            }
        }

        /// <summary>
        /// The card's address as text; an address that does not parse leaves the card unchanged.
        /// </summary>
        public string CardAddress
        {
            // With no card the text is null.
            get => Card?.IP.ToString();
            set
            {
                // Text that parses as an IPv4 or IPv6 address replaces the card with a new
                // CardInfo that keeps the old serial number, or an empty one if there was no card.
                // Assigning through Card raises both notifications. Unparsable text changes
                // nothing, and the getter keeps returning the previous address.
                if (System.Net.IPAddress.TryParse(value, out var address))
                    Card = new CardInfo(address, Card?.SerialNumber ?? "");
            }
        }

        /// <summary>
        /// Auto-properties from here down raise no change notification when set.
        /// </summary>
        public string SerialNumber { get; set; }
        public string LogDefault { get; set; }
        public int Connections { get; set; }
        public bool UseTransformationList { get; set; }
        public bool IsStandAlone { get; set; }
        public MarkOnTheFlyProfile MotfProfile { get; set; }
        public ScanHeadProtocol HeadProtocol { get; set; }
        public List<string> ConnectedDevicesSerialNumbers { get; set; }
        public slf4net.ILogger Logger { get; set; }
        public OBNELIN.SPICE3.TimeZone TimeZone { get; set; }

        public bool ScannerMonitoringEnabled { get; set; }
        public bool ScannerMonitoringLegacy { get; set; }
        public int ScannerMonitoringPeriod { get; set; }
        public int ScannerMonitoringMinErrors { get; set; }

        public SPICE3IOController IOController { get; set; }
        public SPICE3SerialController SerialController { get; set; }

        /// <summary>
        /// Delegates set by the owner. Of these, only ResetLog is invoked in this class, through
        /// OnResetLog.
        /// </summary>
        public Action<BaseDeviceController, Action> ShowDevice { get; set; }
        public Action<Metadata, BaseScanHead, BaseScanHead> AddLaser { get; set; }
        public Action<int, Metadata, BaseLaserController, BaseScanHead> AddScanHead { get; set; }
        public Action ResetLog { get; set; }

        /// <summary>
        /// Get-only collections created once, so the owner fills these same instances and existing
        /// bindings stay attached. The two ObservableCollections report adds and removes. The two
        /// Lists report nothing and must be filled before a binding reads them.
        /// </summary>
        public ObservableCollection<BaseLaserController> Lasers { get; } = new ObservableCollection<BaseLaserController>();
        public ObservableCollection<BaseScanHead> ScanHeads { get; } = new ObservableCollection<BaseScanHead>();
        public List<Metadata> LaserTypes { get; } = new List<Metadata>();
        public List<Metadata> ScanHeadTypes { get; } = new List<Metadata>();

        /// <summary>
        /// SetProperty stores the value and notifies only when it differs from the current one.
        /// </summary>
        public BaseLaserController Laser
        {
            get => _laser;
            set => SetProperty(ref _laser, value);
        }

        public BaseScanHead ScanHead0
        {
            get => _scanHead0;
            set => SetProperty(ref _scanHead0, value);
        }

        public BaseScanHead ScanHead1
        {
            get => _scanHead1;
            set => SetProperty(ref _scanHead1, value);
        }

        public bool EnableLogging
        {
            get => _enableLogging;
            set => SetProperty(ref _enableLogging, value);
        }

        public string LogPath
        {
            get => _logPath;
            set => SetProperty(ref _logPath, value);
        }

        public bool AutoConnect
        {
            get => _autoConnect;
            set => SetProperty(ref _autoConnect, value);
        }

        /// <summary>
        /// Sends the IO controller's port configuration to the card.
        /// </summary>
        public void UpdateIOConfig() => IOController?.Initialize();

        /// <summary>
        /// Sends the serial controller's port configuration to the card.
        /// </summary>
        public void UpdateSerialConfig() => SerialController?.SetSerialConfig();

        /// <summary>
        /// IOController notifies nothing on its own, so this call is how bindings below it re-read
        /// after the controller's state changed.
        /// </summary>
        public void UpdateIOSettingsView() => RaisePropertyChanged(nameof(IOController));

        /// <summary>
        /// Forwards the routed event to ResetLog and does nothing when no handler is set.
        /// </summary>
        private void OnResetLog(object sender, RoutedEventArgs e) => ResetLog?.Invoke();
    }
}
