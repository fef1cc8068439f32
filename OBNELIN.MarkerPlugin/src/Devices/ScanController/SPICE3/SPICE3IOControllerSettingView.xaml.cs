/*
 * A WPF view that is its own DataContext and edits I/O controller settings: signal pins and
 * polarities, MIP, EIP and trigger port choices, and a user-edited list of logical port mappings.
 * Every pin-related setter rebuilds a per-port bitmask of blocked pins, and each mapping item
 * reads that same dictionary through RefreshBlockedBits. Routed commands add and remove mapping
 * items. Collection-change handling subscribes each item's selection and property-changing events,
 * and the property-changing handler validates the whole mapping set and throws on overlapping pins
 * or mixed directions. Renames and deletions of logical port names are tracked in two maps tied to
 * the names present when the view loaded.
 */
namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3
{
    using Marker.Device.DistanceSensor;
    using Marker.Device.IOController;
    using Properties;
    using QuickConverter;
    using OBNELIN.SPICE3;
    using Shared;
    using Shared.GUI;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Markup;
    using OBNELIN.Marker.Common;
    using IOVoltage = OBNELIN.Marker.Device.IOController.IOVoltage;
    using Polarity = OBNELIN.Marker.Device.IOController.Polarity;
    public partial class SPICE3IOControllerSettingView : BaseBindableView
    {
        /// <summary>
        /// While true, OnCollectionChanged ignores events, so a bulk removal can be reported once
        /// at the end instead of once per item.
        /// </summary>
        private bool _suppressCollectionChanged;
        /// <summary>
        /// While true, OnSelectionChanged skips recomputing the tri-state flag, so toggling every
        /// item does not recompute it once per item.
        /// </summary>
        private bool _suppressSelectionChanged;
        /// <summary>
        /// The logical port name captured when its text box got focus; HandleRenamingHistory
        /// compares the text at focus loss against it to detect a rename.
        /// </summary>
        private string _logicalPortNameGotFocusText;
        /// <summary>
        /// Names of the mappings present when the view loaded (filled in OnLoaded); GotFocus uses
        /// it to tell IdValidationRule whether an id existed originally.
        /// </summary>
        private readonly List<string> _initialOrgIds = new List<string>();
        /// <summary>
        /// Forward rename map from an original name to its latest name; _newIdToOrgIdMap holds the
        /// reverse, and HandleRenamingHistory keeps the two in step.
        /// </summary>
        private readonly Dictionary<string, string> _orgIdToNewIdMap = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _newIdToOrgIdMap = new Dictionary<string, string>();
        /// <summary>
        /// Per-port bitmask of pins taken by fixed signals, with bit n set when pin n is blocked;
        /// it is cleared and refilled in place because each mapping item holds this same instance.
        /// </summary>
        private readonly Dictionary<IOPort, int> _portBlockedPinsMap;
        /// <summary>
        /// Tri-state select-all flag: true when all items are selected, false when none are, null
        /// when mixed.
        /// </summary>
        private bool? _isAllSelected;
        private IOVoltage _portALevel;
        private IOVoltage _portBLevel;
        private Polarity _startMarkPolarity;
        private Polarity _abortMarkPolarity;
        private Polarity _partSensorPolarity;
        private Polarity _armLaserPolarity;
        private Polarity _pilotPolarity;
        private StartMarkPin _startMarkPin;
        private AbortMarkPin _abortMarkPin;
        private PartSensorPin _partSensorPin;
        private ArmLaserPin _armLaserPin;
        private PilotPin _pilotPin;
        private ObservableCollection<Tuple<IOPort, int, string>> _outputPhysicalPortTypes;
        private int _mipPin;
        private IOPort? _mipPort;
        private Polarity _mipPolarity;
        private int _eipPin;
        private IOPort? _eipPort;
        private Polarity _eipPolarity;
        private IOPort? _distanceSensorTriggerPort;
        private IOPort? _cameraTriggerPort;
        private LaserAlarmPin _laserAlarmPin;
        private Polarity _laserAlarmPolarity;
        private LaserSyncPin _laserSyncPin;
        private Polarity _laserSyncPolarity;
        private bool _isRDMAvailable;
        private bool _isCameraAvailable;

        public ObservableCollection<PortMapItemViewModel> PortMaps { get; }
        public ObservableCollection<PortDirection> DataDirectionTypes { get; }
        public ObservableCollection<Tuple<IOPort, int, string>> InputPhysicalPortTypes { get; set; }

        /// <summary>
        /// Assigning this also appends each output port, plus a None entry, to MipPorts and
        /// EipPorts, and appends the None, A and B choices to DistanceSensorTriggerPorts.
        /// </summary>
        public ObservableCollection<Tuple<IOPort, int, string>> OutputPhysicalPortTypes
        {
            get => _outputPhysicalPortTypes;
            set
            {
                SetProperty(ref _outputPhysicalPortTypes, value);
                foreach (var x in value) MipPorts.Add(Tuple.Create<IOPort?, string>(x.Item1, x.Item3));
                MipPorts.Add(Tuple.Create<IOPort?, string>(null, GUIResources.None));

                foreach (var x in value) EipPorts.Add(Tuple.Create<IOPort?, string>(x.Item1, x.Item3));
                EipPorts.Add(Tuple.Create<IOPort?, string>(null, GUIResources.None));

                DistanceSensorTriggerPorts.Add(Tuple.Create<IOPort?, string>(null, GUIResources.None));
                DistanceSensorTriggerPorts.Add(Tuple.Create<IOPort?, string>(IOPort.A, GUIResources.Porta));
                DistanceSensorTriggerPorts.Add(Tuple.Create<IOPort?, string>(IOPort.B, GUIResources.Portb));
            }
        }

        public ObservableCollection<Tuple<IOPort, int, string>> EmptyPhysicalPortTypes { get; set; }

        public int MipPin
        {
            get => _mipPin;
            set
            {
                SetProperty(ref _mipPin, value);
                UpdateBlockedPins();
            }
        }

        /// <summary>
        /// A port change rebuilds the MIP pin list first, so the pin may be reset before the
        /// blocked pins are recomputed from it.
        /// </summary>
        public IOPort? MipPort
        {
            get => _mipPort;
            set
            {
                SetProperty(ref _mipPort, value);
                GenerateMipPins();
                UpdateBlockedPins();
            }
        }

        public int EipPin
        {
            get => _eipPin;
            set
            {
                SetProperty(ref _eipPin, value);
                UpdateBlockedPins();
            }
        }

        public IOPort? EipPort
        {
            get => _eipPort;
            set
            {
                SetProperty(ref _eipPort, value);
                GenerateEipPins();
                UpdateBlockedPins();
            }
        }

        public IOPort? DistanceSensorTriggerPort
        {
            get => _distanceSensorTriggerPort;
            set
            {
                SetProperty(ref _distanceSensorTriggerPort, value);
                UpdateBlockedPins();
            }
        }

        public IOPort? CameraTriggerPort
        {
            get => _cameraTriggerPort;
            set
            {
                SetProperty(ref _cameraTriggerPort, value);
                UpdateBlockedPins();
            }
        }

        public ObservableCollection<Tuple<IOPort?, string>> MipPorts { get; set; } = new ObservableCollection<Tuple<IOPort?, string>>();
        public ObservableCollection<int> MipPins { get; set; } = new ObservableCollection<int>();
        public ObservableCollection<Tuple<IOPort?, string>> EipPorts { get; set; } = new ObservableCollection<Tuple<IOPort?, string>>();
        public ObservableCollection<int> EipPins { get; set; } = new ObservableCollection<int>();
        public ObservableCollection<Tuple<IOPort?, string>> DistanceSensorTriggerPorts { get; set; } = new ObservableCollection<Tuple<IOPort?, string>>();

        /// <summary>
        /// HasSelection is derived from the items, so it is raised here to keep bindings on it
        /// current.
        /// </summary>
        public bool? IsAllSelected
        {
            get => _isAllSelected;
            set
            {
                SetProperty(ref _isAllSelected, value);
                RaisePropertyChanged(nameof(HasSelection));
            }
        }

        public IOVoltage PortALevel
        {
            get => _portALevel;
            set => SetProperty(ref _portALevel, value);
        }

        public IOVoltage PortBLevel
        {
            get => _portBLevel;
            set => SetProperty(ref _portBLevel, value);
        }

        public Polarity StartMarkPolarity
        {
            get => _startMarkPolarity;
            set => SetProperty(ref _startMarkPolarity, value);
        }

        public Polarity AbortMarkPolarity
        {
            get => _abortMarkPolarity;
            set => SetProperty(ref _abortMarkPolarity, value);
        }

        public Polarity PartSensorPolarity
        {
            get => _partSensorPolarity;
            set => SetProperty(ref _partSensorPolarity, value);
        }

        public Polarity LaserAlarmPolarity
        {
            get => _laserAlarmPolarity;
            set => SetProperty(ref _laserAlarmPolarity, value);
        }

        public Polarity LaserSyncPolarity
        {
            get => _laserSyncPolarity;
            set => SetProperty(ref _laserSyncPolarity, value);
        }

        public Polarity ArmLaserPolarity
        {
            get => _armLaserPolarity;
            set => SetProperty(ref _armLaserPolarity, value);
        }

        public Polarity PilotPolarity
        {
            get => _pilotPolarity;
            set => SetProperty(ref _pilotPolarity, value);
        }

        public Polarity MipPolarity
        {
            get => _mipPolarity;
            set => SetProperty(ref _mipPolarity, value);
        }

        public Polarity EipPolarity
        {
            get => _eipPolarity;
            set => SetProperty(ref _eipPolarity, value);
        }

        /// <summary>
        /// Each signal pin setter below recomputes the blocked-pin masks, because these pins are
        /// excluded from the user mappings.
        /// </summary>
        public StartMarkPin StartMarkPin
        {
            get => _startMarkPin;
            set
            {
                SetProperty(ref _startMarkPin, value);
                UpdateBlockedPins();
            }
        }

        public AbortMarkPin AbortMarkPin
        {
            get => _abortMarkPin;
            set
            {
                SetProperty(ref _abortMarkPin, value);
                UpdateBlockedPins();
            }
        }

        public PartSensorPin PartSensorPin
        {
            get => _partSensorPin;
            set
            {
                SetProperty(ref _partSensorPin, value);
                UpdateBlockedPins();
            }
        }

        public LaserAlarmPin LaserAlarmPin
        {
            get => _laserAlarmPin;
            set
            {
                SetProperty(ref _laserAlarmPin, value);
                UpdateBlockedPins();
            }
        }

        public LaserSyncPin LaserSyncPin
        {
            get => _laserSyncPin;
            set
            {
                SetProperty(ref _laserSyncPin, value);
                UpdateBlockedPins();
            }
        }

        public ArmLaserPin ArmLaserPin
        {
            get => _armLaserPin;
            set
            {
                SetProperty(ref _armLaserPin, value);
                UpdateBlockedPins();
            }
        }

        public PilotPin PilotPin
        {
            get => _pilotPin;
            set
            {
                SetProperty(ref _pilotPin, value);
                UpdateBlockedPins();
            }
        }

        /// <summary>
        /// Computed on each read, so code that changes item selection must raise it itself, as
        /// ToggleSelectAllCommandExecuted does.
        /// </summary>
        public bool HasSelection => PortMaps.Any(x => x.IsSelected);
        public bool HasItem => PortMaps.Any();

        /// <summary>
        /// Number of pins for each port; GenerateMipPins, GenerateEipPins and each new mapping item
        /// read it, so it must contain any port they are given before they use it.
        /// </summary>
        public Dictionary<IOPort, int> PortSizeMap { get; set; }
        public Dictionary<IOPort, int> PortBlockedPinsMap => _portBlockedPinsMap;

        /// <summary>
        /// IsRDMOrCameraAvailable is derived from this and IsCameraAvailable, so both setters raise
        /// it.
        /// </summary>
        public bool IsRDMAvailable
        {
            get => _isRDMAvailable;
            set
            {
                SetProperty(ref _isRDMAvailable, value);
                RaisePropertyChanged(nameof(IsRDMOrCameraAvailable));
            }
        }

        public bool IsCameraAvailable
        {
            get => _isCameraAvailable;
            set
            {
                SetProperty(ref _isCameraAvailable, value);
                RaisePropertyChanged(nameof(IsRDMOrCameraAvailable));
            }
        }

        public bool IsRDMOrCameraAvailable => IsRDMAvailable || IsCameraAvailable; 

        /// <summary>
        /// The QuickConverter registrations and DataContext are set before InitializeComponent, so
        /// the XAML bindings and converter expressions can use them as they load. The two
        /// availability flags come from whether the distance-sensor and camera plugin assemblies
        /// exist under markerDirectory.
        /// </summary>
        public SPICE3IOControllerSettingView(string markerDirectory)
        {
            _portBlockedPinsMap = new Dictionary<IOPort, int>();
            PortMaps = new ObservableCollection<PortMapItemViewModel>();
            DataDirectionTypes = new ObservableCollection<PortDirection>
            {
                PortDirection.In,
                PortDirection.Out
            };
            EmptyPhysicalPortTypes = new ObservableCollection<Tuple<IOPort, int, string>>();
            EquationTokenizer.AddNamespace(typeof(object));
            EquationTokenizer.AddNamespace(typeof(PortDirection));
            EquationTokenizer.AddExtensionMethods(typeof(Enumerable));
            // Subscribed before any item is added, so every later Add passes through
            // OnCollectionChanged and gets its event handlers attached.
            PortMaps.CollectionChanged += OnCollectionChanged;
            DataContext = this;
            InitializeComponent();
            IsRDMAvailable = System.IO.File.Exists(System.IO.Path.Combine(markerDirectory, "Plugins\\OBNELIN.Marker.DistanceSensorPlugin.dll"));
            IsCameraAvailable = System.IO.File.Exists(System.IO.Path.Combine(markerDirectory, "Plugins\\Vision\\OBNELIN.Marker.CamerasPlugin.dll"));
        }

        /// <summary>
        /// Rebuilds the pin choices for the selected MIP port and keeps the previous pin only if it
        /// is still in range. Example: pin 12 with a new port of size 8 gives choices 0–7 and
        /// resets the pin to 0. It writes the field directly, bypassing the setter; the MipPort
        /// setter recomputes the blocked pins right after this call. With no port, the list is left
        /// empty.
        /// </summary>
        private void GenerateMipPins()
        {
            var mipPin = MipPin;
            MipPins.Clear();
            if (!MipPort.HasValue)
            {
                RaisePropertyChanged(nameof(MipPin));
                return;
            }
            
            // Throws KeyNotFoundException if PortSizeMap has no entry for the port.
            MipPins.AddRange(Enumerable.Range(0, PortSizeMap[(IOPort)MipPort]));
            _mipPin = MipPins.Contains(mipPin) ? mipPin : 0;
            RaisePropertyChanged(nameof(MipPin));
        }

        /// <summary>
        /// Works the same way as GenerateMipPins, for the EIP port and pin.
        /// </summary>
        private void GenerateEipPins()
        {
            var mipPin = EipPin;
            EipPins.Clear();
            if (!EipPort.HasValue)
            {
                RaisePropertyChanged(nameof(EipPin));
                return;
            }

            EipPins.AddRange(Enumerable.Range(0, PortSizeMap[(IOPort)EipPort]));
            _eipPin = EipPins.Contains(mipPin) ? mipPin : 0;
            RaisePropertyChanged(nameof(EipPin));
        }

        /// <summary>
        /// New items start with direction None, so AddPortIndices skips them and they claim no pins
        /// until a direction is chosen. They share this view's PortSizeMap and blocked-pin
        /// dictionary instances.
        /// </summary>
        private void AddCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Base name for new mappings; GenerateUniqueId adds a numeric suffix if the name is
            // already used.
            var id = GenerateUniqueId("User port");
            var newPortMapItemViewModel = new PortMapItemViewModel
            {
                PortSizeMap = PortSizeMap,
                PortBlockedPinsMap = _portBlockedPinsMap,
                LogicalPortName = id,
                DataDirection = PortDirection.None,
                DataSize = 0,
                PhysicalPortName = IOPort.A,
                StartingBitOffset = 0,
                Polarity = Polarity.ActiveLow
            };


            PortMaps.Add(newPortMapItemViewModel);
        }

        private void DeleteCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var item = (PortMapItemViewModel)e.Parameter;
            PortMaps.Remove(item);
        }

        /// <summary>
        /// The list of selected items is built before removing any, so removal does not change the
        /// sequence being iterated.
        /// </summary>
        private void MassDeleteCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            _suppressCollectionChanged = true;

            var selectedPortMapItemViewModels = PortMaps.Where(x => x.IsSelected).ToList();
            foreach (var portMapItemViewModel in selectedPortMapItemViewModels)
            {
                PortMaps.Remove(portMapItemViewModel);
            }

            _suppressCollectionChanged = false;

            // Only one notification needed
            OnCollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, selectedPortMapItemViewModels));
        }

        /// <summary>
        /// The lifted ! maps null to null, which ?? turns into true, so mixed or unknown selects
        /// all, all-selected clears all, and none-selected selects all. The field is written
        /// directly, so both notifications are raised by hand after the loop.
        /// </summary>
        private void ToggleSelectAllCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            _isAllSelected = !_isAllSelected?? true;
            _suppressSelectionChanged = true;
            foreach (var portMapItemViewModel in PortMaps)
            {
                portMapItemViewModel.IsSelected = _isAllSelected.Value;
            }
            _suppressSelectionChanged = false;

            RaisePropertyChanged(nameof(IsAllSelected));
            RaisePropertyChanged(nameof(HasSelection));
        }
 
        /// <summary>
        /// On Add it attaches the item handlers. On Remove it records the deletion in the rename
        /// history and detaches them. Any other action only refreshes HasItem.
        /// </summary>
        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
        {
            if (_suppressCollectionChanged)
            {
                return;
            }

            switch (notifyCollectionChangedEventArgs.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (PortMapItemViewModel newPortMapItemViewModel in notifyCollectionChangedEventArgs.NewItems)
                    {
                        newPortMapItemViewModel.SelectionChanged += OnSelectionChanged;
                        newPortMapItemViewModel.PropertyChanging += OnPortMapItemViewModelPropertyChanging;
                    }

                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (PortMapItemViewModel oldPortMapItemViewModel in notifyCollectionChangedEventArgs.OldItems)
                    {
                        HandleDeletionHistory(oldPortMapItemViewModel.LogicalPortName);

                        oldPortMapItemViewModel.SelectionChanged -= OnSelectionChanged;
                        oldPortMapItemViewModel.PropertyChanging -= OnPortMapItemViewModelPropertyChanging;
                    }

                    break;
            }

            RaisePropertyChanged(nameof(HasItem));
        }

        /// <summary>
        /// Recomputes the tri-state flag through the setter, which also raises HasSelection.
        /// </summary>
        private void OnSelectionChanged()
        {
            if (_suppressSelectionChanged)
            {
                return;
            }

            var isAllSelected = PortMaps.All(x => x.IsSelected);
            var isAllUnselected = PortMaps.All(x => !x.IsSelected);
            if (isAllSelected)
            {
                IsAllSelected = true;
            }
            else if (isAllUnselected)
            {
                IsAllSelected = false; 
            }
            else
            {
                IsAllSelected = null;
            }
        }

        /// <summary>
        /// Fires before an item property changes, with the item as it is and as it would become. An
        /// invalid result throws ApplicationException to whatever raised the event; a valid one
        /// refreshes the current item.
        /// </summary>
        private void OnPortMapItemViewModelPropertyChanging(PortMapItemViewModel oldPortMapItemViewModel, PortMapItemViewModel newPortMapItemViewModel)
        {
            var (isCorrectedPortMap, message) = ValidatePortMap(oldPortMapItemViewModel, newPortMapItemViewModel);
            if (!isCorrectedPortMap)
            {
                throw new ApplicationException(message);
            }

            oldPortMapItemViewModel.Refresh();
        }
        
        /// <summary>
        /// Collects pin claims from every other item, skipping the one being changed, then adds the
        /// proposed new state. A conflict among the existing items also fails the check, and the
        /// first error found is returned. Existing items are refreshed as they pass.
        /// </summary>
        private (bool, string ) ValidatePortMap(PortMapItemViewModel oldPortMapItemViewModel, PortMapItemViewModel newPortMapItemViewModel)
        {
            var usedPortIndices = new HashSet<(IOPort port, int pin, PortDirection direction)>();

            foreach (var currentPortMapItemViewModel in PortMaps)
            {
                if (currentPortMapItemViewModel == oldPortMapItemViewModel)
                {
                    continue;
                }

                var (isValid, msg) = AddPortIndices(currentPortMapItemViewModel, ref usedPortIndices);
                if (!isValid)
                {
                    return (false, msg);
                }

                currentPortMapItemViewModel.Refresh();
            }

            var res = AddPortIndices(newPortMapItemViewModel, ref usedPortIndices);
            if (!res.Item1)
            {
                return (false, res.Item2);
            }

            return (true, string.Empty);
        }


        /// <summary>
        /// Adds each pin the item covers to the set of used pins, failing on the first pin already
        /// used or on a mixed direction. Items with direction None are accepted without claiming
        /// anything.
        /// </summary>
        private (bool, string) AddPortIndices(
            PortMapItemViewModel currentPortMapItemViewModel,
            ref HashSet<(IOPort port, int pin, PortDirection direction)> usedPortIndices) 
        {
            if (currentPortMapItemViewModel.DataDirection == PortDirection.None)
            {
                return (true, string.Empty);
            }

            var startingBitOffset = currentPortMapItemViewModel.StartingBitOffset;
            var portSize = currentPortMapItemViewModel.PortSize;
            var endingBitOffset = startingBitOffset + currentPortMapItemViewModel.DataSize;
            // Example: port size 16, offset 12, data size 5 gives end 17 > 16, so it is rejected;
            // data size 4 gives end 16 and passes. A data size of 0 with an in-range offset passes
            // and claims no pins.
            if (startingBitOffset >= portSize || endingBitOffset > portSize )
            {
                return (false, "Bit offset and data size could not fit into the allowable range.");
            }

            for (var i = 0; i < currentPortMapItemViewModel.DataSize; i++)
            {
                var portIndex = (currentPortMapItemViewModel.PhysicalPortName,
                                 currentPortMapItemViewModel.StartingBitOffset + i,
                                 currentPortMapItemViewModel.DataDirection);
                // A pin already used is rejected whatever its direction, since a pin can belong to
                // only one mapping.
                if (usedPortIndices.Any(x => x.port == portIndex.Item1 && x.pin == portIndex.Item2))
                {
                    return (false, $"Invalid mapping. {currentPortMapItemViewModel.PhysicalPortName} pin {currentPortMapItemViewModel.StartingBitOffset + i} is already assigned to another mapping.");
                }

                // On ports A and B, pins 0–7 and pins 8 and up form direction groups, and every
                // used pin in a group must share one direction. Example: A pin 3 as In followed by
                // A pin 5 as Out is rejected, but A pin 9 as Out is accepted. The group is pin /
                // 8, so pins 16 and above fall in no group here.
                if (portIndex.Item1 == IOPort.A || portIndex.Item1 == IOPort.B)
                {
                    var mask = portIndex.Item2 / 8;
                    if (mask == 0 && usedPortIndices.Any(x => x.port == portIndex.Item1 && x.pin < 8 && x.direction != portIndex.Item3))
                    {
                        return (false, $"Invalid mapping. {currentPortMapItemViewModel.PhysicalPortName} pin {currentPortMapItemViewModel.StartingBitOffset + i} is already assigned to another data direction.");
                    }

                    if (mask == 1 && usedPortIndices.Any(x => x.port == portIndex.Item1 && x.pin >= 8 && x.direction != portIndex.Item3))
                    {
                        return (false, $"Invalid mapping. {currentPortMapItemViewModel.PhysicalPortName} pin {currentPortMapItemViewModel.StartingBitOffset + i} is already assigned to another data direction.");
                    }
                }

                usedPortIndices.Add(portIndex);
            }
            
            return (true, string.Empty);
        }

        /// <summary>
        /// Rebuilds all blocked-pin masks from scratch from the current signal pins, the MIP and
        /// EIP selections and the trigger ports, then has each mapping item re-read them. Because
        /// it rebuilds fully, the order of setter calls does not matter.
        /// </summary>
        private void UpdateBlockedPins()
        {
            _portBlockedPinsMap.Clear();

            Block((int)_startMarkPin);
            Block((int)_abortMarkPin);
            Block((int)_partSensorPin);
            Block((int)_laserAlarmPin);
            Block((int)_laserSyncPin);
            Block((int)_armLaserPin);
            Block((int)_pilotPin);

            if(_mipPort != null) Block((IOPort)_mipPort, _mipPin);
            if(_eipPort != null)Block((IOPort)_eipPort, _eipPin);
            if (_distanceSensorTriggerPort != null)
            {
                // A chosen trigger port blocks both the trigger-in and trigger-out bits defined by
                // the sensor and camera base classes.
                Block((IOPort)_distanceSensorTriggerPort, BaseDistanceSensor.TriggerInBit);
                Block((IOPort)_distanceSensorTriggerPort, BaseDistanceSensor.TriggerOutBit);
            }

            if (_cameraTriggerPort != null)
            {
                Block((IOPort)_cameraTriggerPort, Marker.Device.Camera.BaseCamera.TriggerInBit);
                Block((IOPort)_cameraTriggerPort, Marker.Device.Camera.BaseCamera.TriggerOutBit);
            }

            foreach (var item in PortMaps)
            {
                item.RefreshBlockedBits();
            }
        }

        /// <summary>
        /// Records the text at focus, resolves it to its original name through the reverse rename
        /// map, and tells IdValidationRule whether that original name existed at load, then turns
        /// the rule on for the edit.
        /// </summary>
        private void LogicalPortName_GotFocus(object sender, RoutedEventArgs e)
        {
            _logicalPortNameGotFocusText = ((TextBox)sender).Text;
            string currentId = _logicalPortNameGotFocusText;
            string mappedOrgId = _newIdToOrgIdMap.ContainsKey(currentId) ? _newIdToOrgIdMap[currentId] : currentId;
            IdValidationRule.IsOldId = _initialOrgIds.Contains(mappedOrgId);
            IdValidationRule.IsRuleEnabled = true;
        }

        /// <summary>
        /// The rule is turned off before the binding is pushed to the source explicitly, and then
        /// the rename is recorded using the text read at focus loss.
        /// </summary>
        private void LogicalPortName_LostFocus(object sender, RoutedEventArgs e)
        {
            var currentTargetText = ((TextBox)sender).Text;
            IdValidationRule.IsRuleEnabled = false;
            ((TextBox)sender).GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            HandleRenamingHistory(currentTargetText);
        }

        /// <summary>
        /// A name never renamed before gets new entries in both maps. A name renamed earlier moves
        /// its forward entry to the new name and swaps the reverse key. Example: P→Q stores P→Q and
        /// Q→P; then Q→R stores P→R and R→P and removes Q.
        /// </summary>
        private void HandleRenamingHistory(string currentId)
        {
            if (currentId == _logicalPortNameGotFocusText)
            {
                return;
            }
            if (_newIdToOrgIdMap.ContainsKey(_logicalPortNameGotFocusText))
            {
                var orgId = _newIdToOrgIdMap[_logicalPortNameGotFocusText];
                var formerId = _orgIdToNewIdMap[orgId];
                _orgIdToNewIdMap[orgId] = currentId;
                _newIdToOrgIdMap.Remove(formerId);
                _newIdToOrgIdMap[currentId] = orgId;
            }
            else
            {
                _orgIdToNewIdMap[_logicalPortNameGotFocusText] = currentId;
                _newIdToOrgIdMap[currentId] = _logicalPortNameGotFocusText;
            }
        }

        /// <summary>
        /// Called for each removed item. The forward entry of the item's original name, or of its
        /// own name if it was never renamed, is set to an empty string, and any reverse entry for a
        /// renamed item is removed.
        /// </summary>
        private void HandleDeletionHistory(string currentId)
        {
            if (_newIdToOrgIdMap.ContainsKey(currentId))
            {
                var orgId = _newIdToOrgIdMap[currentId];
                var latestId = _orgIdToNewIdMap[orgId];
                _orgIdToNewIdMap[orgId] = "";
                _newIdToOrgIdMap.Remove(latestId);
            }
            else
            {
                _orgIdToNewIdMap[currentId] = "";
            }
        }

        /// <summary>
        /// Names present when the view finishes loading become the original ids, so PortMaps must
        /// be filled before Loaded fires.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            foreach (var item in PortMaps)
            {
                _initialOrgIds.Add(item.LogicalPortName);
            }
        }

        /// <summary>
        /// Adds or increments a trailing _number until no mapping has the name, compared
        /// case-insensitively under the current culture. Example: "User port" is taken, so it
        /// becomes "User port_1"; if that is also taken, it becomes "User port_2". A last segment
        /// that is not a number parses as 0 and is replaced with 1.
        /// </summary>
        private string GenerateUniqueId(string name)
        {
            while (PortMaps.Any(x => string.Equals(x.LogicalPortName, name, StringComparison.CurrentCultureIgnoreCase)))
            {
                if (name.Contains("_"))
                {
                    var parts = name.Split('_');
                    int.TryParse(parts.Last(), out var number);
                    number++;
                    parts[parts.Length - 1] = number.ToString();
                    name = string.Join("_", parts);
                }
                else
                {
                    name += "_1";
                }
            }

            return name;
        }

        /// <summary>
        /// Unpacks a pin enum value: the low 8 bits are the pin and the higher bits are the port.
        /// Example: 0x0103 gives pin 3 on (IOPort)1. A value equal to 0x10000 blocks nothing.
        /// </summary>
        private void Block(int value)
        {
            if (value == 0x10000)
            {
                return;
            }

            var pin = value & 0xFF;
            var port = (IOPort)(value >> 8);
            Block(port, pin);
        }

        /// <summary>
        /// Sets bit pin in the port's mask, creating the entry on first use. Example: blocking pins
        /// 2 and 5 on one port gives mask 0b100100 = 36.
        /// </summary>
        private void Block(IOPort port, int pin)
        {
            var bit = 1 << pin;
            if (_portBlockedPinsMap.ContainsKey(port))
            {
                _portBlockedPinsMap[port] |= bit;
            }
            else
            {
                _portBlockedPinsMap[port] = bit;
            }
        }
    }
}
