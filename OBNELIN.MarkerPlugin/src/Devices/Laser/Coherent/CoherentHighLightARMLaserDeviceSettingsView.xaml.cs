using OBNELIN.Marker.Device.GUI;

namespace OBNELIN.MarkerPlugin.Devices.Laser.Coherent
{
    /// <summary>
    /// Interaction logic for CoherentHighLightARMLaserDeviceSettingsView.xaml
    /// </summary>
    public partial class CoherentHighLightARMLaserDeviceSettingsView : CommonLaserSettingsView
    {
        /// <summary>
        /// Backing field for AutoConfigureIO; writes go through SetProperty so a change raises
        /// property-changed for bindings.
        /// </summary>
        private bool autoConfigureIO;

        /// <summary>
        /// Gets or Sets the flag indicating whether the io should be automatically configured
        /// </summary>
        public bool AutoConfigureIO { get => autoConfigureIO; set => SetProperty(ref autoConfigureIO, value); }

        public CoherentHighLightARMLaserDeviceSettingsView()
        {
            InitializeComponent();
        }
    }
}
