using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.Device.IOController;

namespace OBNELIN.Marker.JobElement.GUI
{
    /// <summary>
    /// The settings every job element shares: the I/O port condition under which it runs, and
    /// below it the settings of its kind (SharedSettingsView). With a Mask, values that differ
    /// between the edited elements show empty.
    /// </summary>
    public partial class SharedJobElementSettingsView : BaseSettingsView
    {
        private BaseIOController _selectedController;
        private PortDefinition _selectedPort;
        private uint? _portValue;
        private bool? _isBinning;
        private bool? _aheadOfTimeEvaluation;
        private bool _portFound = true;
        private bool _shouldHidePortValue;
        private Control _sharedSettingsView;

        public event Action<bool?> BinningChanged;

        public event Action<PortDefinition> PortDefinitionChanged;

        public JobElementHolder JobElementHolder { get; set; }

        public bool HasUserEditJobsPermission { get; set; }

        public ObservableCollection<BaseIOController> Controllers { get; } = new ObservableCollection<BaseIOController>();

        public BaseIOController SelectedController
        {
            get => GetMaskedProperty(_selectedController, typeof(SharedJobElementSettingsView));
            set
            {
                if (SetMaskedProperty(ref _selectedController, value, typeof(SharedJobElementSettingsView)))
                    RaisePropertyChanged(nameof(Ports));
            }
        }

        public IEnumerable<PortDefinition> Ports => _selectedController?.Ports ?? Enumerable.Empty<PortDefinition>();

        public PortDefinition SelectedPort
        {
            get => GetMaskedProperty(_selectedPort, typeof(SharedJobElementSettingsView));
            set
            {
                if (SetMaskedProperty(ref _selectedPort, value, typeof(SharedJobElementSettingsView)))
                    PortDefinitionChanged?.Invoke(value);
            }
        }

        public uint? PortValue
        {
            get => GetMaskedProperty(_portValue, typeof(SharedJobElementSettingsView));
            set => SetMaskedProperty(ref _portValue, value, typeof(SharedJobElementSettingsView));
        }

        public bool? IsBinning
        {
            get => GetMaskedProperty(_isBinning, typeof(SharedJobElementSettingsView));
            set
            {
                if (SetMaskedProperty(ref _isBinning, value, typeof(SharedJobElementSettingsView)))
                    BinningChanged?.Invoke(value);
            }
        }

        public bool? AheadOfTimeEvaluation
        {
            get => GetMaskedProperty(_aheadOfTimeEvaluation, typeof(SharedJobElementSettingsView));
            set => SetMaskedProperty(ref _aheadOfTimeEvaluation, value, typeof(SharedJobElementSettingsView));
        }

        /// <summary>
        /// The stored port is gone, but one of the same name took its place.
        /// </summary>
        public bool PortChanged { get; set; }

        public bool PortFound
        {
            get => _portFound;
            set
            {
                SetProperty(ref _portFound, value);
                RaisePropertyChanged(nameof(PortNotFound));
            }
        }

        public bool PortNotFound => !PortFound;

        /// <summary>
        /// Set for flows that give the port value themselves.
        /// </summary>
        public bool ShouldHidePortValue
        {
            get => _shouldHidePortValue;
            set
            {
                SetProperty(ref _shouldHidePortValue, value);
                RaisePropertyChanged(nameof(ShowPortValue));
            }
        }

        public bool ShowPortValue => !ShouldHidePortValue;

        /// <summary>
        /// Opens the port settings of a controller.
        /// </summary>
        public Action<BaseIOController> AddPortDelegate { get; set; }

        public Control SharedSettingsView
        {
            get => _sharedSettingsView;
            set => SetProperty(ref _sharedSettingsView, value);
        }

        public SharedJobElementSettingsView()
        {
            DataContext = this;
            InitializeComponent();
        }

        /// <summary>
        /// The ports of a controller changed: the list is read again, and a selected port that is
        /// gone is replaced by the first one.
        /// </summary>
        public void HandlePortChanged(JobElementHolder jobElementHolder)
        {
            RaisePropertyChanged(nameof(Ports));
            if (_selectedPort != null && !Ports.Contains(_selectedPort))
            {
                SelectedPort = Ports.FirstOrDefault(x => x.Name == _selectedPort.Name) ?? Ports.FirstOrDefault();
                PortFound = SelectedPort != null;
            }
        }

        private void OnAddPortClick(object sender, RoutedEventArgs e)
        {
            AddPortDelegate?.Invoke(_selectedController);
            HandlePortChanged(JobElementHolder);
        }
    }
}
