/*
 * Backs the settings view with an editable list of serial port definition view models plus the
 * enum values offered for parity, stop bits and handshake. Routed commands add a row under the
 * first free COMn name, delete one row, delete all selected rows, or toggle selection of all rows.
 * The view tracks each row's `SelectionChanged` by attaching and detaching handlers as the
 * collection changes. From this it keeps a three-state `IsAllSelected` along with `HasSelection`
 * and `HasItem`. Two flags mute those handlers during bulk operations, so state is recomputed once
 * at the end instead of once per row.
 */
using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.Device.SerialController;
using OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3;
using OBNELIN.Shared.GUI;
using System;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace OBNELIN.MarkerPlugin.Devices.SerialController
{
    /// <summary>
    /// One static instance per command, shared by the view markup and the handlers below.
    /// </summary>
    public static class SystemSerialControllerSettingCommands
    {
        public static RoutedCommand AddCommand { get; } = new RoutedCommand();
        public static RoutedCommand DeleteCommand { get; } = new RoutedCommand();
        public static RoutedCommand MassDeleteCommand { get; } = new RoutedCommand();
        public static RoutedCommand ToggleSelectAllCommand { get; } = new RoutedCommand();
    }

    /// <summary>
    /// Interaction logic for SystemSerialControllerSettingView.xaml
    /// </summary>
    public partial class SystemSerialControllerSettingView : BaseBindableView, IHelpView
    {
        /// <summary>
        /// Set while mass delete removes rows, so per-row removal events are ignored and one
        /// combined event is raised afterwards.
        /// </summary>
        private bool _suppressCollectionChanged = false;
        /// <summary>
        /// Set while select-all toggles rows, so each row's change does not recompute
        /// `IsAllSelected` midway.
        /// </summary>
        private bool _suppressSelectionChanged = false;

        /// <summary>
        /// Three states: true when all rows are selected, false when none are, null for a mixed
        /// selection.
        /// </summary>
        private bool? _isAllSelected = null;

        public ObservableCollection<SerialPortDefinitionViewModel> SerialPortDefinitionViewModels { get; }
        public ObservableCollection<Parity> ParityTypes { get; }
        public ObservableCollection<StopBits> StopBitsTypes { get; }
        public ObservableCollection<Handshake> HandshakeTypes { get; }

        public bool? IsAllSelected
        {
            get => _isAllSelected;
            set
            {
                // `HasSelection` is computed from the rows and has no field, so it is raised
                // whenever the aggregate state changes.
                SetProperty(ref _isAllSelected, value);
                RaisePropertyChanged(nameof(HasSelection));
            }
        }

        public bool HasSelection => SerialPortDefinitionViewModels.Any(x => x.IsSelected);
        public bool HasItem => SerialPortDefinitionViewModels.Any();

        public SystemSerialControllerSettingView()
        {
            SerialPortDefinitionViewModels = new ObservableCollection<SerialPortDefinitionViewModel>();
            ParityTypes = new ObservableCollection<Parity>(Enum.GetValues(typeof(Parity)).Cast<Parity>());
            StopBitsTypes = new ObservableCollection<StopBits>(Enum.GetValues(typeof(StopBits)).Cast<StopBits>());
            HandshakeTypes = new ObservableCollection<Handshake>(Enum.GetValues(typeof(Handshake)).Cast<Handshake>());
            // Subscribed before any rows exist, so rows added later, such as those from the
            // controller's `DoShowUI`, get their selection handler attached.
            SerialPortDefinitionViewModels.CollectionChanged += OnCollectionChanged;

            // The view binds to itself; the context is set before `InitializeComponent` so the
            // markup's bindings resolve against this instance.
            DataContext = this;

            InitializeComponent();
        }

        private void AddCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var name = GetLastUsedName();
            var serialPortDefinitionViewModel = new SerialPortDefinitionViewModel() { SerialPortDefinition = new SerialPortDefinition() { Name = name } };
            SerialPortDefinitionViewModels.Add(serialPortDefinitionViewModel);
        }

        private void DeleteCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // The command parameter is expected to be the row's view model. Removing it raises
            // `CollectionChanged`, which detaches its handler.
            var serialPortDefinitionViewModel = (SerialPortDefinitionViewModel)e.Parameter;
            SerialPortDefinitionViewModels.Remove(serialPortDefinitionViewModel);
        }

        private void MassDeleteCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            _suppressCollectionChanged = true;

            var selectedItemVms = SerialPortDefinitionViewModels.Where(x => x.IsSelected).ToList();
            foreach (var selectedItemVm in selectedItemVms)
                SerialPortDefinitionViewModels.Remove(selectedItemVm);

            _suppressCollectionChanged = false;

            // A single Remove event carrying every removed row detaches all their handlers and
            // raises `HasItem` once.
            OnCollectionChanged(this, new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Remove, selectedItemVms));
        }

        private void ToggleSelectAllCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // This selects/deselects all serial port definitions
            _isAllSelected = !_isAllSelected ?? true;
            _suppressSelectionChanged = true;

            foreach (var item in SerialPortDefinitionViewModels)
                item.IsSelected = _isAllSelected.Value;

            _suppressSelectionChanged = false;

            RaisePropertyChanged(nameof(IsAllSelected));
            RaisePropertyChanged(nameof(HasSelection));
        }

        private void OnCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
        {
            if (_suppressCollectionChanged)
                return;

            switch (notifyCollectionChangedEventArgs.Action)
            {
                case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                    foreach (var item in notifyCollectionChangedEventArgs.NewItems)
                    {
                        var serialPortDefinitionViewModel = (SerialPortDefinitionViewModel)item;
                        serialPortDefinitionViewModel.SelectionChanged += OnSelectionChanged;
                    }
                    break;
                case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                    // Replace and Reset actions are not handled, so handlers are attached and
                    // detached only through Add and Remove.
                    foreach (var item in notifyCollectionChangedEventArgs.OldItems)
                    {
                        var serialPortDefinitionViewModel = (SerialPortDefinitionViewModel)item;
                        serialPortDefinitionViewModel.SelectionChanged -= OnSelectionChanged;
                    }
                    break;
            }
            RaisePropertyChanged(nameof(HasItem));
        }

        private void OnSelectionChanged()
        {
            if (_suppressSelectionChanged)
                return;

            var allItemsCheckState = SerialPortDefinitionViewModels.All(x => x.IsSelected);
            var noItemsCheckState = SerialPortDefinitionViewModels.All(x => !x.IsSelected);

            if (allItemsCheckState)
                IsAllSelected = true;
            else if (noItemsCheckState)
                IsAllSelected = false;
            else
                IsAllSelected = null;
        }

        public string GetHelpID() => "nameddest_Chapter_PC/Computer-Serial-Controller-Configuration";

        /// <summary>
        /// Returns the first free name counting up from COM1. Example: with COM1 and COM2 taken, it
        /// splits "COM2" into "COM" and "2", increments to 3 and returns "COM3".
        /// </summary>
        private string GetLastUsedName()
        {
            var name = "COM1";
            while (SerialPortDefinitionViewModels.Any(x => x.SerialPortDefinition.Name == name))
            {
                var nameParts = new[] { name.Substring(0, 3), name.Substring(3) };
                int.TryParse(nameParts.Last(), out var number);
                number++;
                nameParts[nameParts.Length - 1] = number.ToString();
                name = string.Join(string.Empty, nameParts);
            }
            return name;
        }
    }
}
