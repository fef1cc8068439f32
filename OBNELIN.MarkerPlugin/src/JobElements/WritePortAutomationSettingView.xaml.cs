/*
 * Holds the controller and port lists and the chosen write settings that WritePortAutomation fills
 * in and reads back. Each settable property goes through SetProperty of BaseBindableView. The mode
 * is kept as a plain int that holds a Mode value.
 */
using System.Collections.ObjectModel;
using OBNELIN.Marker.Device.IOController;
using OBNELIN.Shared.GUI;

namespace OBNELIN.MarkerPlugin.JobElements
{
    /// <summary>
    /// Settings of the port write: the controller and port, the value, and whether the value is
    /// written as is, after a setup time (edge) or as a pulse.
    /// </summary>
    public partial class WritePortAutomationSettingView : BaseBindableView
    {
        /// <summary>
        /// WritePortAutomation casts ModeSelection to and from this enum, so the order of the
        /// members fixes what each stored int means.
        /// </summary>
        public enum Mode
        {
            WriteValue,
            CreateEdge,
            CreatePulse
        }

        private BaseIOController _selectedController;
        private PortDefinition _selectedPort;
        private uint _portValue;
        private int _modeSelection;
        private int _setupTime;
        private int _pulseWidth;
        private bool _shouldToggle;

        public WritePortAutomationSettingView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Both collections are get-only; the caller adds items to them rather than replacing them.
        /// </summary>
        public ObservableCollection<BaseIOController> Controllers { get; } = new ObservableCollection<BaseIOController>();
        public ObservableCollection<PortDefinition> Ports { get; } = new ObservableCollection<PortDefinition>();
        public BaseIOController SelectedController { get => _selectedController; set => SetProperty(ref _selectedController, value); }
        public PortDefinition SelectedPort { get => _selectedPort; set => SetProperty(ref _selectedPort, value); }
        public uint PortValue { get => _portValue; set => SetProperty(ref _portValue, value); }
        /// <summary>
        /// Defaults to 0, which is Mode.WriteValue.
        /// </summary>
        public int ModeSelection { get => _modeSelection; set => SetProperty(ref _modeSelection, value); }
        public int SetupTime { get => _setupTime; set => SetProperty(ref _setupTime, value); }
        public int PulseWidth { get => _pulseWidth; set => SetProperty(ref _pulseWidth, value); }
        public bool ShouldToggle { get => _shouldToggle; set => SetProperty(ref _shouldToggle, value); }
    }
}
