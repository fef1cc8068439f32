/*
 * Holds the bindable state behind a laser's settings panel and builds its one control in code: a
 * Refresh button whose click calls the Refresh delegate and puts the returned text into
 * AvailableOptPulseWidths. The scalar properties store their value through SetProperty, and the
 * two collections are fixed instances that the owner fills.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Media;
using OBNELIN.Marker.Device;
using OBNELIN.Shared.GUI;

namespace OBNELIN.MarkerPlugin.Devices.Laser.IPG.YLP
{
    /// <summary>
    /// Settings of the YLP APD laser: serial port, state light, pulse durations, messages and
    /// the chainable features to activate.
    /// </summary>
    public class YLPAPDLaserDeviceSettingView : BaseBindableView
    {
        private bool _enableSerialPort;
        private string _availableOptPulseWidths;
        private bool _isRefreshEnabled;
        private Brush _ellipseFillColor;
        private string _stateStr;
        private string _messages;

        public YLPAPDLaserDeviceSettingView()
        {
            var refresh = new Button { Content = "Refresh" };
            // When no Refresh delegate is set, the null-conditional call yields null, so a click
            // clears AvailableOptPulseWidths rather than keeping the old text.
            refresh.Click += (s, e) => AvailableOptPulseWidths = Refresh?.Invoke();
            Content = new StackPanel { Children = { refresh } };
        }

        /// <summary>
        /// The collection is get-only, so bindings keep the same instance for the view's lifetime;
        /// owners change its items, and each add or remove is announced to bound lists.
        /// </summary>
        public ObservableCollection<string> SerialPorts { get; } = new ObservableCollection<string>();
        public string SelectedSerialPort { get; set; }
        public ObservableCollection<ChainableFeatureViewModel> ChainableFeatureViewModels { get; } = new ObservableCollection<ChainableFeatureViewModel>();
        /// <summary>
        /// Supplied by the owner; the view only calls it on a click and shows the string it
        /// returns.
        /// </summary>
        public Func<string> Refresh { get; set; }

        public bool EnableSerialPort { get => _enableSerialPort; set => SetProperty(ref _enableSerialPort, value); }
        public string AvailableOptPulseWidths { get => _availableOptPulseWidths; set => SetProperty(ref _availableOptPulseWidths, value); }
        public bool IsRefreshEnabled { get => _isRefreshEnabled; set => SetProperty(ref _isRefreshEnabled, value); }
        public Brush EllipseFillColor { get => _ellipseFillColor; set => SetProperty(ref _ellipseFillColor, value); }
        public string StateStr { get => _stateStr; set => SetProperty(ref _stateStr, value); }
        public string Messages { get => _messages; set => SetProperty(ref _messages, value); }
    }

    /// <summary>
    /// One chainable feature of the laser and whether it is activated.
    /// </summary>
    public class ChainableFeatureViewModel
    {
        public bool IsSelected { get; set; }
        public ChainableFeatureType ChainableFeature { get; set; }
    }
}
