/*
 * Holds the two user options and mirrors device state for binding in the settings view. The device
 * sets the options and delegates when it creates the view, pushes state and water flow through
 * OnDeviceStateChanged and OnWaterFlowChanged, and reads the options back when settings are
 * accepted. The two commands only forward to the delegates.
 */
using Prism.Commands;
using QuickConverter;
using OBNELIN.Marker.Assets;
using OBNELIN.Marker.Device.GUI;
using System;
using System.Dynamic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace OBNELIN.MarkerPlugin.Devices.Laser.NLight
{
    /// <summary>
    /// Interaction logic for NLightAfxLaserDeviceSettingView.xaml
    /// </summary>
    public partial class NLightAfxLaserDeviceSettingView : CommonLaserSettingsView
    {
        private bool _shouldDisarmToOffState;
        private bool _isWaterFlow;
        private bool _shouldInitializeOnStart;
        private NLightAfxLaserDevice.DeviceStateType _deviceState;
        private Tuple<Color, string> _statusColor;

        public bool ShouldDisarmToOffState { get => _shouldDisarmToOffState; set => this.SetProperty(ref _shouldDisarmToOffState, value); }
        public bool ShouldInitializeOnStart { get => _shouldInitializeOnStart; set => this.SetProperty(ref _shouldInitializeOnStart, value); }

        public NLightAfxLaserDevice.DeviceStateType DeviceState { get => _deviceState; set => this.SetProperty(ref _deviceState, value); }
        public Tuple<Color, string> StatusColor { get => _statusColor; set => this.SetProperty(ref _statusColor, value); }
        public bool IsWaterFlow { get => _isWaterFlow; set => this.SetProperty(ref _isWaterFlow, value); }
        public ICommand RefreshStateCommand { get; }
        public Action RefreshStateDelegate { get; set; }
        public ICommand ClearErrorCommand { get; }
        public Action ClearErrorDelegate { get; set; }

        public NLightAfxLaserDeviceSettingView()
        {
            RefreshStateCommand = new DelegateCommand(RefreshState);
            ClearErrorCommand = new DelegateCommand(ClearError);

            // Registered before InitializeComponent so that QuickConverter knows the enum when the
            // markup is loaded.
            EquationTokenizer.AddNamespace(typeof(NLightAfxLaserDevice.DeviceStateType));
            this.InitializeComponent();
        }

        private void RefreshState()
        {
            // After DoDisposeUI sets the delegate to null, the command does nothing.
            RefreshStateDelegate?.Invoke();
        }

        private void ClearError()
        {
            ClearErrorDelegate?.Invoke();
        }

        /// <summary>
        /// Called from the device's state event, once per DoUpdateLaserState call, on whichever
        /// thread made that call.
        /// </summary>
        public void OnDeviceStateChanged(NLightAfxLaserDevice.DeviceStateType deviceState, Tuple<Color, string> statusColor)
        {
            this.DeviceState = deviceState;
            this.StatusColor = statusColor;
        }

        public void OnWaterFlowChanged(bool isWaterFlow)
        {
            this.IsWaterFlow = isWaterFlow;
        }
    }
}
