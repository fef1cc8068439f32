using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Controls;
using GlmSharp;
using OBNELIN.Marker;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.Connector;
using OBNELIN.Marker.Device.IOController;
using OBNELIN.Marker.Device.LaserController;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.Marker.Device.SerialController;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.Connector;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.ClientLib;
using Timer = System.Timers.Timer;
using Axes = OBNELIN.Marker.Common.Axes;

namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3
{
    /// <summary>
    /// Registers the class as a plugin scan controller with a short label and a description;
    /// PluginMetadata.ShortLabel is read later as the prefix for the IO and serial sub-controller
    /// labels.
    /// </summary>
    [PluginMetadata(
        "SP-ICE-3",
        "SP-ICE-3 scan controller",
        "D:\\Git\\Obrotor\\OBNELIN.Marker\\OBNELIN.MarkerPlugin\\Devices\\ScanController\\SPICE3\\SPICE3Device.cs"
    )]
    public class SPICE3Device : BaseScanController
    {
        // Device manager
        private readonly IDeviceManager _deviceManager;

        // Plugin manager
        private readonly IPluginManager _pluginManager;

        // ... and its associated factory function
        private readonly Func<Type, BaseDeviceConnector> _deviceConnectorFactory;

        // The SPICE3 emulator
        private readonly SPICE3Emulator _emulator;

        // The SPICE-3 card
        private readonly SPICE3Card _card;

        // Current scan controller
        private BaseSPICE3Device _activeScanController;

        // The implemented IO controller
        private readonly SPICE3IOController _ioController;

        // The implemented serial controller
        private readonly SPICE3SerialController _serialController;

        // The connector to the laser device
        internal BaseLaserDeviceConnector LaserConnector { get; set; }

        // The connectors to the scan head device
        internal BaseScanHeadConnector[] ScanHeadConnectors { get; }

        // Current laser controller
        private BaseLaserController _laserController;

        // Own setting view
        private SPICE3SettingView _settingView;

        // Folder of the device logs
        private static string LogDirectory => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs") + Path.DirectorySeparatorChar;

        // Number of connections
        public int Connections { get; set; } = 4;

        // Whether to log
        private bool _enableLogging = true;

        // IP address of card
        private string _iPAddress;

        // The file path for log
        private string _logPath;

        // Device is a SP-ICE 3 card
        private bool IsCard => _activeScanController is SPICE3Card;

        // IP address of card
        public override string IPAddress
        {
            // Returns the stored string unparsed; the settings view is the one that parses it with
            // System.Net.IPAddress.Parse.
            get => _iPAddress;
            set
            {
                // Deprecated assignment of IP address change, which allows assigning a serial number with wrong IP;
                // serial number gets invalidated if the old IP was not null and differed from the given one;
                // could be implemented in UpdateSettings() or VerifyConfiguration(), but verify is empty and
                // updating the settings gets ugly since we need a reference to the settings object.
                if (!string.IsNullOrEmpty(_iPAddress) && value != _iPAddress) SerialNumber = "";
                // Stored before the back end is chosen, so anything reading IPAddress during the
                // switch already sees the new value.
                _iPAddress = value;
                UpdateActiveCard(_iPAddress != "0.0.0.0");
            }
        }

        // Whether the device is in stand-alone mode
        public override bool IsStandAlone => _activeScanController.IsStandAlone;

        // We are connected or not
        public override bool IsConnected => _activeScanController.IsConnected;

        // We are logging or not
        public override bool EnableLogging
        {
            get => _enableLogging;
            set
            {
                // The flag is always stored, but only the card is asked to reapply logging; while
                // the emulator is active the new value just waits in the field.
                _enableLogging = value;
                if (IsCard) _card.DoEnableLogging();
            }
        }

        // The file path for log
        public override string LogPath
        {
            get => _logPath;
            set
            {
                var oldLogPath = _logPath;
                _logPath = value;
                // The card reapplies logging only when the path actually changes, so the settings
                // callback assigning the same path on every dialog close costs nothing.
                if (oldLogPath != value) _card.DoEnableLogging();
            }
        }

        // The associated laser controller
        public override BaseLaserController LaserController
        {
            get => _laserController;
            // Steps run in a fixed order. First the registration check throws ApplicationException
            // before any state changes. Then the old controller is detached: disconnected, torn
            // down, delegates removed, chain dropped. Then the new one is stored and wired with
            // connector, delegates and chain. Only then is it connected and configured, and the
            // chain map is set up last.
            set
            {
                // Heavy check
                if (value != null && _deviceManager.GetDevice(value.PluginMetadata.ShortLabel) == null)
                    throw new ApplicationException($"Cannot assign an unregistered laser device \"{value.PluginMetadata.ShortLabel}\". Please add the device first to the device manager.");

                // Whether the current laser controller becomes abandoned
                var isAbandoned = _laserController != null && _laserController != value;

                // Whether the new laser controller becomes effective and differs from the current one
                var isActivated = value != null && _laserController != value;

                // isAbandoned is true only when an existing controller is replaced by a different
                // one or by null; reassigning the same instance skips the whole detach path.
                if (isAbandoned)
                {
                    _laserController.Disconnect();

                    // Disconnection in progress
                    if (IsConnected)
                        LaserConnector?.TearDownConnection();

                    // Laser delegates are removed from the card object even while the emulator is
                    // the active back end.
                    _card.DoRemoveLaserDelegates();
                }

                // Basic assignment
                var oldLaserController = _laserController;
                // The previous controller is kept for the chain removal below and for the change
                // event at the end.
                _laserController = value;

                // Set only when a new chainable laser is added, so the chain map is set up once
                // after the connection steps rather than in the middle of them.
                var needsChainSetup = false;
                // The chain is removed only for an abandoned controller. The same instance being
                // reassigned keeps its chain, because isActivated is false and it is not added back.
                if (isAbandoned && oldLaserController.EnableChainableFeature)
                {
                    _deviceManager.RemoveChain(this, oldLaserController);
                }

                if (isActivated)
                {
                    // For a laser type named L this builds "<this
                    // namespace>.Connector.LConnector"; Type.GetType with a namespace-qualified
                    // name searches only the calling assembly and mscorlib, so when no such type
                    // is found the generic laser connector is used.
                    var connectorType = $"{GetType().Namespace}.Connector.{_laserController.GetType().Name}Connector";

                    var type = Type.GetType(connectorType) ??
                               typeof(GenericLaserDeviceConnector);
                    // The old connector is dropped before the factory runs, so if the factory
                    // throws, no connector pointing at the abandoned laser remains.
                    LaserConnector = null;
                    // The factory may return null, which is checked below; a non-null result that
                    // is not a BaseLaserDeviceConnector makes this cast throw
                    // InvalidCastException.
                    LaserConnector = (BaseLaserDeviceConnector) _deviceConnectorFactory(type);

                    // If connector still null, then nothing can be done
                    if (LaserConnector != null)
                    {
                        // Set device source and target in connector
                        LaserConnector.Device1 = this;
                        // The laser controller must also derive from BaseDeviceController,
                        // otherwise this cast throws.
                        LaserConnector.Device2 = (BaseDeviceController) _laserController;

                        // Set connector to the laser device
                        _laserController.Connector = (BaseDeviceConnector) LaserConnector;
                    }

                    // Set laser delegates (TransceiveEnhanced and ReceiveEnhanced) in the base device implementation
                    _activeScanController.SetLaserDelegates();

                    // Set laser configuration as required
                    if (UseLaserDeviceProfile)
                    {
                        // The laser-config delegate is installed only when the flag is set at
                        // assignment time; later changes of UseLaserDeviceProfile install or clear
                        // it through that property's setter.
                        _activeScanController.SetLaserConfigDelegate();
                    }

                    if (_laserController.EnableChainableFeature)
                    {
                        // Passing true adds this controller and the laser as a chain; the flag set
                        // next defers SetupChain until the laser has been connected below.
                        _deviceManager.AddChain(this, _laserController, true);
                        needsChainSetup = true;
                    }

                    // Set connection-up in progress
                    if (IsConnected)
                        LaserConnector?.SetupConnection();
                }
                else
                {
                    // Let the free IO port being inactive
                    if (LaserConnector is BaseSPICE3LaserDeviceConnector spice3LaserDeviceConnector &&
                        value != null)
                        spice3LaserDeviceConnector.ConfigureIO(false);
                }

                // Initialize as required
                if (_laserController != null)
                {
                    // Runs whether or not the controller changed. A non-null laser is brought in
                    // line with the connection state: if connected, it gets Connect, Initialize,
                    // then ReadLaserStatus, in that order; otherwise it is explicitly
                    // disconnected. SetLaserConfig runs in both cases.
                    if (IsConnected)
                    {
                        _laserController.Connect();
                        _laserController.Initialize();
                        _laserController.ReadLaserStatus();
                    }
                    else
                        _laserController.Disconnect();

                    _laserController.SetLaserConfig();
                }

                if (needsChainSetup)
                {
                    // The whole chain map from the device manager is set up again, not just the
                    // newly added chain.
                    _deviceManager.SetupChain(_deviceManager.GetChainMap());
                }

                // Graphical interface
                InvokeLaserControllerChanged(oldLaserController, _laserController);

                // Might need refreshing
                InvokeReadyToMarkChangedWrapper();
            }
        }

        // Number of lists
        public override int ListCount => _card.ListCount;

        // Current mark on the fly profile
        private MarkOnTheFlyProfile _motfProfile = new MarkOnTheFlyProfile();

        // Current used protocol
        public ScanHeadProtocol ScanHeadProtocol { get; set; }

        // Use the laser device profile for laser configuration
        private bool _useLaserDeviceProfile = true;

        // History of latest command lists (reference)
        internal Dictionary<int, CommandList> LatestCommandLists => _card.LatestCommandLists;

        // The maximum amount of commands allowed
        public override int MaxCommandsPerList => int.MaxValue;

        // Current mark on the fly profile
        public override MarkOnTheFlyProfile MotfProfile
        {
            get => _motfProfile;
            set
            {
                // The profile is always stored. It is pushed to hardware only when the card is
                // active and connected; otherwise UpdateConfiguration with the MotionTuning flag
                // pushes the stored one later. A null profile is stored but never pushed.
                _motfProfile = value;
                if (value != null && IsCard && IsConnected)
                {
                    SetMarkOnTheFlyProfile(value);
                }
            }
        }

        // Whether to use the laser device profile to configure the laser
        public override bool UseLaserDeviceProfile
        {
            get => _useLaserDeviceProfile;
            set
            {
                // Turning the flag off clears the laser's delegate directly. Turning it on
                // reinstalls it only through the card, so with the emulator active nothing is
                // installed here until the laser is reassigned.
                _useLaserDeviceProfile = value;
                if (_laserController != null)
                {
                    if (!value)
                        _laserController.SetLaserConfigDelegate = null;
                    else if (IsCard)
                        _card.SetLaserConfigDelegate();
                }
            }
        }

        // Whether chain process used transformation list is defined
        public bool UseTransformationList { get; set; }

        // System step period in µs
        public override double StepPeriod => 10.0;

        // Whether to archive the old file on startup
        public bool ArchiveOldFileOnStartup { get; set; } = false;

        // The implemented IO ports
        public override BaseIOController IOController
        {
            get
            {
                // The label is rebuilt on every read so it follows any change to this device's
                // short label. The setter discards assigned values, so the instance made in the
                // constructor is the one always returned.
                if (_ioController != null)
                    _ioController.PluginMetadata.ShortLabel = PluginMetadata.ShortLabel + " - IO";

                return _ioController;
            }
            set
            {
            }
        }

        // The implemented serial ports
        public override BaseSerialController SerialController
        {
            get
            {
                // Same label refresh as IOController; assignments through the setter are likewise
                // discarded.
                if (_serialController != null)
                    _serialController.PluginMetadata.ShortLabel = PluginMetadata.ShortLabel + " - Serial";

                return _serialController;
            }
            set
            {
            }
        }

        /// <summary>
        /// The settings dialog copies these values in and out, and SetScannerMonitorConfiguration
        /// sends them to the back end. Period and MinConsecutiveErrors also size the monitoring
        /// reset timer in UpdateMonitoringError.
        /// </summary>
        public ScannerMonitoring ScannerMonitoring { get; } = new ScannerMonitoring();

        // Type of transformation list
        public IReadOnlyCollection<dmat4> ProcessTransformationQueue => _card.ProcessTransformationQueue;

        // Constructor of SPICE3Device
        public SPICE3Device(MarkerAPI markerAPI, IDeviceManager deviceManager, IPluginManager pluginManager, Func<Type, BaseDeviceConnector> deviceConnectorFactory)
        {
            _deviceManager = deviceManager;
            _pluginManager = pluginManager;
            _deviceConnectorFactory = deviceConnectorFactory;

            // Allocate scan head objects and their connector
            MaxScanHeads = 2;
            // Both arrays below are sized from MaxScanHeads, so DoAssignScanHead accepts slot
            // indices 0 and 1 only.
            MaxCorrectionFiles = 4;
            InternalScanHeads = new BaseScanHead[MaxScanHeads];
            ScanHeadConnectors = new BaseScanHeadConnector[MaxScanHeads];

            // Build IO controller
            _ioController = new SPICE3IOController
            {
                PluginMetadata =
                {
                    ShortLabel = PluginMetadata.ShortLabel + " - IO"
                }
            };

            // Build serial controller
            _serialController = new SPICE3SerialController
            {
                PluginMetadata =
                {
                    ShortLabel = PluginMetadata.ShortLabel + " - Serial"
                }
            };

            // Build the emulator and the card
            _emulator = new SPICE3Emulator(markerAPI, this, Logger, PluginMetadata, LogDirectory);
            // Both back ends exist for the lifetime of this object and share the logger, metadata
            // and log folder; only the reference in _activeScanController decides which one
            // receives calls.
            _card = new SPICE3Card(this, Logger, PluginMetadata, LogDirectory);
            _activeScanController = _card;

            // Card and emulator events are subscribed once here and forwarded without checking
            // which back end is active, so subscribers of this controller never resubscribe after
            // a switch.
            _card.ScanControllerError += (_, e) => OnScanControllerError(e);
            _card.SliceStarted += (_, e) => OnSliceStarted(e);
            _card.ExecutionStarted += (_, e) => OnExecutionStarted(e);
            _card.ExecutionFinished += (_, e) => OnExecutionFinished(e);
            _card.CustomExecutionStarted += (_, e) => OnCustomExecutionStarted(e);
            _card.CustomExecutionFinished += (_, e) => OnCustomExecutionFinished(e);

            _emulator.ScanControllerError += (_, e) => OnScanControllerError(e);
            _emulator.SliceStarted += (_, e) => OnSliceStarted(e);
            _emulator.ExecutionStarted += (_, e) => OnExecutionStarted(e);
            _emulator.ExecutionFinished += (_, e) => OnExecutionFinished(e);
            _emulator.CustomExecutionStarted += (_, e) => OnCustomExecutionStarted(e);
            _emulator.CustomExecutionFinished += (_, e) => OnCustomExecutionFinished(e);

            // No interval is set yet; UpdateMonitoringError sets one each time an error is
            // reported, and on elapse the error is cleared on every head connector.
            _monitoringResetTimer = new Timer();
            _monitoringResetTimer.Elapsed +=
                (_, _) => UpdateMonitoringError(false);
            // Polls the abort flag every 1000 ms once SetAbortState starts it. System.Timers.Timer
            // raises Elapsed on a thread-pool thread, so QueryAbortState and the monitoring reset
            // both run off the caller's thread.
            _abortStateResetTimer = new Timer(1000);
            _abortStateResetTimer.Elapsed +=
                (_, _) => QueryAbortState();

            // Set up the supported features

            // Laser features
            AutomationFeatureSet.Add(ScanControllerAutomationFeatureType.Laser1);
            // HasAutomationFeature checks membership in this set, and scan heads receive that
            // check as CheckControllerFeatureDelegate.
            AutomationFeatureSet.Add(ScanControllerAutomationFeatureType.Laser2);

            // Other features
            AutomationFeatureSet.Add(ScanControllerAutomationFeatureType.LaserFiber);
            AutomationFeatureSet.Add(ScanControllerAutomationFeatureType.LaserWD);
            AutomationFeatureSet.Add(ScanControllerAutomationFeatureType.FaceDetect);
            AutomationFeatureSet.Add(ScanControllerAutomationFeatureType.PointWD);

            // Set up supported chained features
            SupportedChainableFeatureMap.Add(ChainableFeatureType.PowerScale, TransmitterReceiverType.TransmitterOnly);
            // Every chainable feature offered here is registered as transmitter-only.
            SupportedChainableFeatureMap.Add(ChainableFeatureType.ModulationEnable, TransmitterReceiverType.TransmitterOnly);
            SupportedChainableFeatureMap.Add(ChainableFeatureType.CoreLaserEnable, TransmitterReceiverType.TransmitterOnly);
            SupportedChainableFeatureMap.Add(ChainableFeatureType.Shutter, TransmitterReceiverType.TransmitterOnly);

            // Conversion factor from virtual CAD geometry unit to kernel unit
            VirtualFieldSizeScalingFactor = new dvec3(8.0, 8.0, 8.0);
        }

        // Assign a scan head, which e.g. has encapsulated serial connection
        // Though the number of scan heads is specialized in this implementation, this code specifies a maximum number of scan heads
        public override void AssignScanHead(BaseScanHead scanHead, int index = 0)
        {
            // Heavy check
            if (scanHead != null && _deviceManager.GetDevice(scanHead.PluginMetadata.ShortLabel) == null)
                throw new ApplicationException($"Cannot assign an unregistered deflection unit \"{scanHead.PluginMetadata.ShortLabel}\". Please add the device first to the device manager.");

            // The registration check above throws before anything changes, and a null head skips
            // it so a slot can be emptied. After the swap, the full head configuration is re-sent
            // once.
            DoAssignScanHead(scanHead, index);
            UpdateScanHeadConfiguration();
        }

        // Assign multiple scan-heads
        public override void AssignScanHeads(IEnumerable<BaseScanHead> scanHeads)
        {
            var i = 0;
            // Heads fill consecutive slots from 0, and the configuration is sent once after all of
            // them. A third head makes DoAssignScanHead throw ArgumentOutOfRangeException after
            // the first two were already placed, and the update below is then not reached.
            foreach (var scanHead in scanHeads) DoAssignScanHead(scanHead, i++);
            UpdateScanHeadConfiguration();
        }

        // Assign (a) scan-head(s) to device
        private void DoAssignScanHead(BaseScanHead scanHead, int index)
        {
            // Valid slots are 0 through MaxScanHeads - 1, that is 0 or 1; a negative index throws
            // as well.
            if (index >= MaxScanHeads || index < 0) throw new ArgumentOutOfRangeException($"Scan head index out of range: {index}.");

            // Disconnect current scan head
            var currentScanHead = InternalScanHeads[index];
            if (currentScanHead != null)
            {
                // The outgoing head is fully detached before its slot is overwritten. It is
                // disconnected, its connector is torn down if this controller is connected, its
                // delegates are cleared and its configuration event is unsubscribed, so it stops
                // triggering UpdateScanHeadConfiguration.
                currentScanHead.Disconnect();

                // Disconnection in progress
                if (IsConnected)
                    ScanHeadConnectors[index]?.TearDownConnection();

                // Clear delegate assignments
                currentScanHead.ClearDelegates();

                // Remove previously established connection
                currentScanHead.UpdateCardConfiguration -= UpdateScanHeadConfiguration;
            }

            InternalScanHeads[index] = scanHead;

            if (scanHead != null)
            {
                // Build connector
                var connectorType = GetType().Namespace + ".Connector." + scanHead.GetType().Name + "Connector";
                // Unlike the laser path there is no generic fallback. If no
                // "<namespace>.Connector.<HeadType>Connector" type is found, the slot keeps a null
                // connector and the head gets none.
                var type = Type.GetType(connectorType);
                ScanHeadConnectors[index] = null; // Set null to trigger changed notification
                if (type != null) ScanHeadConnectors[index] = (BaseScanHeadConnector) _deviceConnectorFactory(type);

                // If connector still null, then nothing can be done
                if (ScanHeadConnectors[index] != null)
                {
                    // Set device source and target in connector
                    ScanHeadConnectors[index].Device1 = this;
                    // The connector links this controller as Device1 and the head as Device2, and
                    // the head holds it too, so connection setup and teardown can reach both ends.
                    ScanHeadConnectors[index].Device2 = scanHead;

                    // Set connector to the scan head device
                    scanHead.Connector = ScanHeadConnectors[index];
                }

                // Set delegate assignments
                var head = index;
                // Delegates are bound only for slots below ScanHeadCount; a head in a higher slot
                // is placed and connected but gets no routing delegates here.
                if (head < ScanHeadCount)
                {
                    // head is a per-call copy of index for the lambdas. These delegates call this
                    // class's own forwarding methods, which read _activeScanController at call
                    // time and so follow later back-end switches.
                    scanHead.TransceiveEnhancedDelegate =
                        (commands, axes, timeout) => TransceiveEnhanced(head, axes, commands, timeout);
                    scanHead.TransmitEnhancedDelegate =
                        (commands, axes) => TransmitEnhanced(head, axes, commands);
                    scanHead.ReceiveEnhancedDelegate =
                        (axes, timeout) => ReceiveEnhanced(head, axes, timeout);
                    // Bound here to this device's own feature set; UpdateScanHeadConfiguration
                    // later rebinds it to the active back end's check.
                    scanHead.CheckControllerFeatureDelegate = HasAutomationFeature;
                    var localIndex = index; // since the variable `index` is outer scope, we necessarily do that
                    scanHead.PrepareSendEnhancedDelegate =
                        (commandsMap, delay, condition, parentListGuid) =>
                            PrepareEnhancedCommand(localIndex, commandsMap, delay, condition, parentListGuid);
                    // Correction-file selection is bound only here; UpdateScanHeadConfiguration
                    // does not rebind it, so it stays as set at assignment.
                    scanHead.SelectCorrectionFileDelegate = i => SelectHeadCorrection(head, i);
                }

                // Establish connection
                // If IsConnected, execute functions for scan head connector and connect.
                // Else, disconnect.
                // Here, IsConnected remains the same throughout a single debug run.
                if (IsCard && IsConnected)
                {
                    // A head is connected only when the card is the active back end and connected,
                    // in the order SetupConnection, Connect, Initialize; with the emulator active,
                    // or while disconnected, the head is explicitly disconnected.
                    ScanHeadConnectors[index]?.SetupConnection();
                    scanHead.Connect();
                    scanHead.Initialize();
                }
                else
                    scanHead.Disconnect();

                // From here on the head can ask for a full reconfiguration by raising
                // UpdateCardConfiguration; the subscription is removed when the head leaves its
                // slot.
                scanHead.UpdateCardConfiguration += UpdateScanHeadConfiguration;
            }

            // Raised on every call, including null replacing null, with the old head, the new head
            // and the slot index.
            InvokeScanHeadChanged(currentScanHead, scanHead, index);
        }

        // Check whether feature `feature` exists
        public bool HasAutomationFeature(ScanControllerAutomationFeatureType feature) =>
            AutomationFeatureSet.Contains(feature);

        // Update the scan head configuration
        public override void UpdateScanHeadConfiguration()
        {
            // Set delegate assignments
            for (var i = 0; i < InternalScanHeads.Length; i++)
            {
                // Empty slots are skipped but keep their index, so a head in slot 1 still
                // addresses head 1 when slot 0 is empty.
                if (InternalScanHeads[i] == null) continue;

                var head = i;
                if (head < ScanHeadCount)
                {
                    // These rebinds call _activeScanController directly instead of this class's
                    // wrappers. The field is read on each invocation, so they still follow later
                    // back-end switches.
                    InternalScanHeads[i].TransceiveEnhancedDelegate =
                        (commands, axes, timeout) => _activeScanController.TransceiveEnhanced(head, axes, commands, timeout);
                    InternalScanHeads[i].TransmitEnhancedDelegate =
                        (commands, axes) => _activeScanController.TransmitEnhanced(head, axes, commands);
                    InternalScanHeads[i].ReceiveEnhancedDelegate =
                        (axes, timeout) => _activeScanController.ReceiveEnhanced(head, axes, timeout);
                    InternalScanHeads[i].CheckControllerFeatureDelegate =
                        feature => _activeScanController.HasAutomationFeature(feature);
                    // PrepareSendEnhancedDelegate routes through this class's
                    // PrepareEnhancedCommand with the captured slot index, the same as the binding
                    // made in DoAssignScanHead.
                    InternalScanHeads[i].PrepareSendEnhancedDelegate =
                        (commandsMap, delay, condition, parentListGuid) =>
                            PrepareEnhancedCommand(head, commandsMap, delay, condition, parentListGuid);
                }
            }

            // Forward configuration to target device
            if (IsInitialized) _activeScanController.OnUpdateScanHeadConfiguration();
            else Logger.Trace("Not sending scan head configuration as scan controller is not initialized.");

            // Size of the XY field in kernel unit
            FieldSize = InternalScanHeads[0] != null && InternalScanHeads[0].FieldSize != dvec3.Zero
                ? InternalScanHeads[0].FieldSize
                : new dvec3(300000.0, 300000.0, 0.0);
        }

        // Enqueue process transformation
        public void EneuqueProcessTransformation(dmat4 transformation)
        {
            // The lock object is the card's queue itself, exposed here as
            // ProcessTransformationQueue, so enqueue and clear are serialized against each other
            // on the same instance.
            lock (ProcessTransformationQueue)
            {
                _card.ProcessTransformationQueue.Enqueue(transformation);
            }

            // The log line lists the matrix's flattened Values1D entries, comma-separated.
            Logger.Debug($"{PluginMetadata.ShortLabel}: Enqueued process transformation " +
                         $"({string.Join(", ", transformation.Values1D)}).");

            // Send notification to interested objects
            _card.OnProcessTransformationQueued();
        }

        // Clear process transformation queue
        public void ClearProcessTransformationQueue()
        {
            lock (ProcessTransformationQueue)
            {
                // After clearing, the card is notified only when the card is active, while
                // enqueueing above notifies it in both modes.
                _card.ProcessTransformationQueue.Clear();
            }

            // Send notification to interested objects
            if (!IsUsingEmulator) _card.OnProcessTransformationCleared();

            Logger.Debug($"{PluginMetadata.ShortLabel}: Cleared process transformation queue.");
        }

        // Get plugin settings UI
        protected override Control DoShowUI(string id)
        {
            Logger.Trace($"Showing UI {id} from plugin scan controller {PluginMetadata.ShortLabel}");
            // The id "StandAlone" opens the stand-alone view bound to this controller; any other
            // id, null included, opens the settings view.
            if (id == "StandAlone")
                return new SPICE3StandAloneView
                {
                    SelectedController = this
                };

            return ShowSettings();
        }

        /// <summary>
        /// Builds a fresh settings view on each call from this controller's state, the device
        /// manager's devices and the plugin map. The view is kept in _settingView so the AddLaser
        /// and AddScanHead callbacks can update the open dialog.
        /// </summary>
        private SPICE3SettingView ShowSettings()
        {
            // Get list of connected devices
            List<string> deviceList = _deviceManager.Devices
                .Where(x => x is BaseScanController scanController && x.IsConnected && scanController.SerialNumber != "")
                .Select(x => x.SerialNumber)
                .ToList();
            // If this controller is not connected but its serial number belongs to a connected
            // scan controller, serial and IP are cleared so the dialog does not offer that card
            // again. Setting IPAddress to null then runs its setter, which turns SerialNumber into
            // an empty string when the old IP was non-empty and keeps the card back end active.
            if (SerialNumber != null && !IsConnected && deviceList.Contains(SerialNumber))
            {
                SerialNumber = null;
                IPAddress = null;
            }

            // Read whether auto-connect
            var autoConnect = IsAutoConnect;

            // Settings view
            _settingView = new SPICE3SettingView
            {
                DataContext = this,
                Client = IsCard && _card.IsConnected
                    ? _card.SystemClient
                    : null,
                Card = new CardInfo(IPAddress == null ? new System.Net.IPAddress(0) : System.Net.IPAddress.Parse(IPAddress), SerialNumber ?? ""),
                LogPath = LogPath,
                EnableLogging = EnableLogging,
                LogDefault = LogDirectory + PluginMetadata.ShortLabel + ".log",
                Connections = Connections,
                UseTransformationList = _card.UseTransformationList,
                ShowDevice = InvokeDeviceUIRequested,
                AddLaser = (metadata, scanHead0, scanHead1) =>
                {
                    // Copy metadata to modify internal state
                    var copy = new Metadata().CopyFrom(metadata);
                    // The copied metadata gets a name generated by the device manager from the
                    // chosen label; the metadata passed in by the view is left unchanged.
                    copy.ShortLabel = _deviceManager.GenerateUniqueDeviceName<BaseLaserController>(metadata.ShortLabel);
                    var laserController = _deviceManager.AddDevice(copy) as BaseLaserController;
                    // The new laser is added to the offered list and selected, then the head
                    // selections handed in by the view are written back.
                    _settingView.Lasers.Add(laserController);
                    _settingView.Laser = laserController;
                    _settingView.ScanHead0 = scanHead0;
                    _settingView.ScanHead1 = scanHead1;
                },
                Laser = LaserController,
                SerialNumber = SerialNumber,
                IOController = (SPICE3IOController) IOController,
                SerialController = (SPICE3SerialController) SerialController,
                AddScanHead = (headNumber, metadata, laserController, scanHead) =>
                {
                    // Copy metadata to modify internal state
                    var copy = new Metadata().CopyFrom(metadata);
                    // Same copy-and-rename step as AddLaser, but the name is generated for scan
                    // heads.
                    copy.ShortLabel = _deviceManager.GenerateUniqueDeviceName<BaseScanHead>(metadata.ShortLabel);
                    var newScanHead = _deviceManager.AddDevice(copy) as BaseScanHead;
                    _settingView.ScanHeads.Add(newScanHead);
                    // headNumber 0 puts the new head in slot 0 and the passed head in slot 1; any
                    // other number puts the new head in slot 1 and the passed head in slot 0.
                    if (headNumber == 0)
                    {
                        _settingView.ScanHead0 = newScanHead;
                        _settingView.ScanHead1 = scanHead;
                    }
                    else
                    {
                        _settingView.ScanHead1 = newScanHead;
                        _settingView.ScanHead0 = scanHead;
                    }

                    // The laser selection handed in by the view is written back after the head
                    // change.
                    _settingView.Laser = laserController;
                },
                HeadProtocol = ScanHeadProtocol,
                ResetLog = _card.ResetLog,
                IsStandAlone = IsStandAlone,
                MotfProfile = MotfProfile,
                ConnectedDevicesSerialNumbers = deviceList,
                AutoConnect = autoConnect,
                Logger = Logger,
                ScannerMonitoringEnabled = ScannerMonitoring.Enabled,
                ScannerMonitoringLegacy = ScannerMonitoring.Legacy,
                ScannerMonitoringPeriod = ScannerMonitoring.Period,
                ScannerMonitoringMinErrors = ScannerMonitoring.MinConsecutiveErrors
            };

            // Fill available devices
            foreach (var laserController in _deviceManager.Devices.OfType<BaseLaserController>()
                .Where(x => x.SetPowerScaleMultiplierDelegate == null || x == LaserController))
                _settingView.Lasers.Add(laserController);
            // Offered heads are those with no TransceiveEnhancedDelegate set plus heads already
            // assigned here. The laser list above filters the same way on
            // SetPowerScaleMultiplierDelegate, keeping the current laser.
            foreach (var scanHead in _deviceManager.Devices.OfType<BaseScanHead>()
                .Where(x => x.TransceiveEnhancedDelegate == null || ScanHeads.Contains(x)))
                _settingView.ScanHeads.Add(scanHead);
            // Slot selections are set only after both device lists are filled, so each selected
            // head can be found in the list.
            _settingView.ScanHead0 = InternalScanHeads[0];
            _settingView.ScanHead1 = InternalScanHeads[1];

            // Fill available device types
            var lasersInfo = _pluginManager.GetPluginMap()[typeof(BaseLaserController)].Values.ToList();
            // Every registered laser and scan head plugin type is offered, so the dialog can
            // create new devices through AddLaser and AddScanHead.
            _settingView.LaserTypes.AddRange(lasersInfo);
            var scanHeadsInfo = _pluginManager.GetPluginMap()[typeof(BaseScanHead)].Values.ToList();
            _settingView.ScanHeadTypes.AddRange(scanHeadsInfo);
            return _settingView;
        }

        // Get plugin settings UI callback
        protected override void DoShowUICallback(PluginSettingsView settingsView)
        {
            // Only a SPICE3SettingView result is applied; any other custom view returns without
            // changing anything.
            if (!(settingsView.CustomSettingsView is SPICE3SettingView settingView)) return;

            // Transfer internal state
            IPAddress = settingView.Card.IP.ToString();
            // IPAddress was assigned just before, which may switch the back end and blank
            // SerialNumber; the dialog's serial number is written over it here, so the dialog
            // value wins.
            SerialNumber = settingView.Card.SerialNumber;
            LogPath = settingView.LogPath;
            EnableLogging = settingView.EnableLogging;
            Connections = settingView.Connections;
            UseTransformationList = settingView.UseTransformationList;
            MotfProfile = settingView.MotfProfile;
            ScanHeadProtocol = settingView.HeadProtocol;
            IsAutoConnect = settingView.AutoConnect;

            // Check whether scan heads changed
            if (InternalScanHeads[0] != settingView.ScanHead0) AssignScanHead(settingView.ScanHead0);
            // Heads are reassigned only when the dialog changed a slot, because reassigning
            // detaches and reconnects the head; slot 0 uses AssignScanHead's default index.
            var scanHead1 = settingView.ScanHead1;
            if (InternalScanHeads[1] != scanHead1) AssignScanHead(scanHead1, 1);

            // Update sub-system monitoring settings
            ScannerMonitoring.Enabled = settingView.ScannerMonitoringEnabled;
            ScannerMonitoring.Legacy = settingView.ScannerMonitoringLegacy;
            ScannerMonitoring.Period = settingView.ScannerMonitoringPeriod;
            ScannerMonitoring.MinConsecutiveErrors = settingView.ScannerMonitoringMinErrors;

            // Update I/O ports configuration
            settingView.UpdateIOConfig();

            // Update serial port configuration
            settingView.UpdateSerialConfig();

            // Laser device
            LaserController = settingView.Laser;

            // Update card configuration (head and scaling...)
            // But only if connected, else this crash
            if (IsConnected)
            {
                // Runs only after the laser assignment above, so the laser is already wired when
                // heads, time zone and monitoring settings are sent.
                UpdateScanHeadConfiguration();
                // The time zone from the dialog goes straight to the back end and is not stored on
                // this class.
                SetTimeZone(settingView.TimeZone);
                // If present initialization was successful (run by Card.InitializeSPICE in Connect routines),
                // call Initialize again to apply changes from the setting dialog
                if (IsInitialized)
                    SetScannerMonitorConfiguration(ScannerMonitoring);
                else
                    Initialize();
            }

            // Update UI with internal states
            settingView.UpdateIOSettingsView();
        }

        /// <summary>
        /// Only an actual switch between card and emulator clears IsInitialized and reassigns the
        /// laser. Setting null and then the same instance runs the setter's detach path against the
        /// old back end and its attach path against the new one, rebinding laser delegates and
        /// connector. Scan head delegates need no rebinding because they read _activeScanController
        /// at call time.
        /// </summary>
        private void UpdateActiveCard(bool isSPICE3)
        {
            var wasUsingEmulator = IsUsingEmulator;
            _activeScanController = isSPICE3 ? (BaseSPICE3Device) _card : _emulator;
            IsUsingEmulator = _activeScanController is SPICE3Emulator;
            if (wasUsingEmulator != IsUsingEmulator)
            {
                this.IsInitialized = false; // force full initialization
                if (LaserController != null)
                {
                    // The backing field is read only to keep the instance for reassignment; it
                    // holds the same reference as the property.
                    var laserController = _laserController;
                    LaserController = null;
                    LaserController = laserController;
                }
            }
        }

        // Set serial number
        internal void SetSerialNumber(string serialNumber) => SerialNumber = serialNumber;

        // Pass through to base connected event invocation.
        internal void DoInvokeConnected(bool updateReadyToMark = true)
        {
            // ReadyToMarkChanged follows only when updateReadyToMark is true, the default.
            InvokeConnected();
            if (updateReadyToMark) InvokeReadyToMarkChangedWrapper();
        }

        // Pass through to base disconnected event invocation.
        internal void DoInvokeDisconnected(bool updateReadyToMark = true)
        {
            // Mirrors DoInvokeConnected for the disconnected event.
            InvokeDisconnected();
            if (updateReadyToMark) InvokeReadyToMarkChangedWrapper();
        }

        // Wrapper for safe invocation of ReadyToMarkChanged Event.
        internal void InvokeReadyToMarkChangedWrapper() =>
            InvokeReadyToMarkChanged(!IsStandAlone && LaserController != null && IsConnected && !IsAbortActive);

        // Finalize both serial and laser instances
        protected override void Dispose(bool disposing)
        {
            // Teardown runs base disposal first, then disconnects the active back end if
            // connected. The laser and each head slot are then set to null through their setters,
            // which disconnect and detach them, and AssignScanHead re-sends the head configuration
            // for each slot.
            base.Dispose(disposing);

            if (IsConnected) Disconnect();

            LaserController = null;
            for (var i = 0; i < InternalScanHeads.Length; i++)
                AssignScanHead(null, i);

            _monitoringResetTimer.Dispose();
        }

        // Get underlying client instance
        internal ClientAPI GetClient() => IsCard ? _card.SystemClient : null;

        // Update general configuration
        public override void UpdateConfiguration(ConfigurationType type)
        {
            // While disconnected nothing is sent, so an update requested then has to be requested
            // again after connecting.
            if (!IsConnected)
            {
                Logger.Debug("Not updating configuration, as scan controller is not connected.");
                return;
            }

            // Flags are tested one by one, so a combined value such as Laser | ScanHead runs both
            // steps, in the order Laser, ScanHead, MotionTuning, ControllerIO.
            if (type.HasFlag(ConfigurationType.Laser))
                LaserController?.SetLaserConfig();
            if (type.HasFlag(ConfigurationType.ScanHead))
                UpdateScanHeadConfiguration();
            // The mark-on-the-fly profile is sent only to the card, never to the emulator.
            if (type.HasFlag(ConfigurationType.MotionTuning))
                if (_motfProfile != null && IsCard)
                    SetMarkOnTheFlyProfile(_motfProfile);
            if (type.HasFlag(ConfigurationType.ControllerIO))
                _ioController.Initialize();
        }

        #region Monitoring
        /// <summary>
        /// These counts and flags come from whichever back end is active, so they can change after
        /// an IPAddress assignment.
        /// </summary>
        public override int PositionDecoderCount => _activeScanController.PositionDecoderCount;
        public override int MotfPositionDecoderCount => _activeScanController.MotfPositionDecoderCount;

        public override bool MarkInProgressEnabled => _activeScanController.MarkInProgressEnabled;
        public override bool ExecutionInProgressEnabled => _activeScanController.ExecutionInProgressEnabled;

        /// <summary>
        /// Readiness is true only when not stand-alone, a laser is assigned, the active back end is
        /// connected and no abort is active; during an abort it is false even if everything else
        /// holds.
        /// </summary>
        public override void RefreshReadyToMark() => InvokeReadyToMarkChangedWrapper();

        private readonly Timer _monitoringResetTimer;

        /// <summary>
        /// Sets or clears the monitoring error on every head connector. Each reported error
        /// restarts the reset timer, so the error stays while reports keep coming and is cleared by
        /// the timer's call with false once none arrives within the interval.
        /// </summary>
        internal void UpdateMonitoringError(bool isError)
        {
            foreach (var scanHeadConnector in ScanHeadConnectors)
            {
                if (scanHeadConnector == null) continue;
                scanHeadConnector.SetMonitoringError(isError);
            }

            // Stopping first discards any pending reset. A call with false leaves the timer
            // stopped, which is also how the elapsed handler ends its own timer.
            _monitoringResetTimer.Stop();
            if (isError)
            {
                // Example: Period 500 and MinConsecutiveErrors 3 give 500 × 4 = 2000 ms; Period
                // 200 with 3 gives 800, which is raised to the 1000 ms floor.
                _monitoringResetTimer.Interval = Math.Max(1000, ScannerMonitoring.Period * (ScannerMonitoring.MinConsecutiveErrors + 1));
                _monitoringResetTimer.Start();
            }
        }
        #endregion

        /// <summary>
        /// Sets the internal state of the card, whether it is in abort state.
        /// While waiting for an abort to end, the current state is polled on the card and the internal state update occordingly.
        /// </summary>
        /// <param name="isAbort">Abort state</param>
        internal void SetAbortState(bool isAbort = true)
        {
            // The flag is set locally right away, then the one-second poll starts and the card is
            // read once immediately, which can clear the flag again at once if the card no longer
            // reports abort.
            DoSetAbortState(isAbort);
            _abortStateResetTimer.Start();
            QueryAbortState();
        }

        /// <summary>
        /// Sets internal state, depending on the new one. Invokes changed event as required.
        /// </summary>
        private void DoSetAbortState(bool isAbort)
        {
            // StatusChanged and the readiness update are raised only on a real change of state.
            if (isAbort == IsAbortActive) return;
            IsAbortActive = isAbort;
            InvokeStatusChanged();
            RefreshReadyToMark();
        }

        /// <summary>
        /// Queries state of SF register. If the value indicates the abort state is still active,
        /// the internal state is updted. Else, the timer is stopped.
        /// It is assumed that before calling this method, an abort state change was requested by setting IsAbortActive.
        /// </summary>
        private void QueryAbortState()
        {
            // With the emulator active there is no card register to read, so the state set by
            // SetAbortState is kept.
            if (IsUsingEmulator) return;
            var val = _card.SystemClient.Sfio.Read(SfRegister.Status0);
            // Bit 1 (mask 0x2) of Status0 is read as the abort flag: a read of 0x3 keeps abort
            // active, a read of 0x1 clears it.
            var isAbort = (val & 0x2) != 0;
            DoSetAbortState(isAbort);
            // While abort stays set, the timer keeps reading every second; the first read showing
            // it clear stops the poll.
            if (!IsAbortActive) _abortStateResetTimer.Stop();
        }

        private readonly Timer _abortStateResetTimer;

        /// <summary>
        /// With the emulator active, every signal helper returns true and does nothing. On the
        /// card, a signal is created only if missing, so an existing one keeps its state and
        /// auto-reset setting, and the result reports whether it exists afterwards.
        /// </summary>
        public bool CreateVariableSignal(string value, bool initialValue = false, bool autoReset = false)
        {
            if (IsUsingEmulator) return true;
            if (!_card.SystemClient.Variables.Signal.Exists(value))
            {
                _card.SystemClient.Variables.Signal.Create(value, initialValue, autoReset);
            }
            return _card.SystemClient.Variables.Signal.Exists(value);
        }

        public bool IsSetVariableSignal(string value)
        {
            if (IsUsingEmulator) return true;
            return _card.SystemClient.Variables.Signal.IsSet(value);
        }

        public bool SetVariableSignal(string value)
        {
            if (IsUsingEmulator) return true;
            // An unknown signal returns false instead of being created; only CreateVariableSignal
            // creates signals.
            if (!_card.SystemClient.Variables.Signal.Exists(value)) return false;
            _card.SystemClient.Variables.Signal.Set(value);
            return true;
        }

        public bool ResetVariableSignal(string value)
        {
            if (IsUsingEmulator) return true;
            // Same existence check as SetVariableSignal: an unknown signal returns false and is
            // left uncreated.
            if (!_card.SystemClient.Variables.Signal.Exists(value)) return false;
            _card.SystemClient.Variables.Signal.Reset(value);
            return true;
        }

        /// <summary>
        /// Builds a list holding one wait-for-signal command with the given timeout, links it under
        /// the parent list and returns its Guid so later lists can refer to it.
        /// </summary>
        public Guid PrepareWaitForSignal(SPICE3Device device, string signalValue, int timeout,
            Guid? parentListGuid)
        {
            // The wait list is created with no IO port condition; its content comes from the
            // generator delegate.
            var spice3List = CreateContentList(null, () =>
            {
                var commandList = new CommandList();
                commandList.AppendWaitForSignal(signalValue, timeout);
                return commandList;
            });
            // When mark-in-progress is enabled, the wait list sets MarkInProgress to false;
            // otherwise it passes null.
            spice3List.MarkInProgress = MarkInProgressEnabled ? false : (bool?) null;
            AddToParentList(spice3List, parentListGuid);
            return spice3List.Guid;
        }


        #region Interposition

        /// Only the interfaces well-known in the scope of `BaseDeviceController` are interposed.
        /// The interposition is implemented as simple wrapper in the sense that the corresponding controllers are invoked.
        /// >>> BEG codegen global

        public override void Connect() => _activeScanController.Connect();

        /// <summary>
        /// Each member in this region forwards to _activeScanController, so the same call reaches
        /// the card or the emulator depending on the last IPAddress assignment.
        /// </summary>
        public override void Disconnect() => _activeScanController.Disconnect();

        public override bool VerifyConnection() => _activeScanController.VerifyConnection();

        public override DeviceInfo[] DiscoverCards() => _activeScanController.DiscoverCards();

        public override Guid ExecuteList(int listID, bool @async, CancellationToken cancellationToken) => _activeScanController.ExecuteList(listID, @async, cancellationToken);

        public override void GetFieldCorrectionFile(int head, string path) => _activeScanController.GetFieldCorrectionFile(head, path);

        /// <summary>
        /// Reads the back end's ProcessTransformation property rather than calling a method on it.
        /// </summary>
        public override dmat4 GetProcessTransformation() => _activeScanController.ProcessTransformation;

        public override MarkerPen GetProcessVariables() => _activeScanController.GetProcessVariables();

        public override void ClearLists() => _activeScanController.ClearLists();

        public override void GoToXY(dvec2 position, double jumpSpeed, bool async = true, CancellationToken? cancellationToken = null) => _activeScanController.GoToXY(position, jumpSpeed, async, cancellationToken);

        public override void GoToXY(dvec2 position, double jumpSpeed, double jumpDelay, bool async = true, CancellationToken? cancellationToken = null) => _activeScanController.GoToXY(position, jumpSpeed, jumpDelay, async, cancellationToken);

        public override void GoToXYZ(dvec3 position, double jumpSpeed, bool async = true, CancellationToken? cancellationToken = null) => _activeScanController.GoToXYZ(position, jumpSpeed, async, cancellationToken);

        public override void GoToXYZ(dvec3 position, double jumpSpeed, double jumpDelay, bool async = true, CancellationToken? cancellationToken = null) => _activeScanController.GoToXYZ(position, jumpSpeed, jumpDelay, async, cancellationToken);

        public override Task HandleExternalDeviceRequestAsync(IList<Tuple<ChainableFeatureType, ExpandoObject>> chainRequests, CancellationToken cancellationToken) => _activeScanController.HandleExternalDeviceRequestAsync(chainRequests, cancellationToken);

        public override void Initialize() => _activeScanController.Initialize();

        public override Guid PrepareVectorGraphicList(IList<VectorGraphicLayersWrapper> layersWrappers, int defaultPenNumber, dmat4 modelMatrix, GenericMarkerProfile markerProfile, IDictionary<VectorGraphicPath, (double?, dvec3?)> pathMotfDistanceMap, dvec3 scanControllerOffset, IOPortCondition condition, Guid? parentListGuid, int pathOffset = 0, int pathBatchSize = Int32.MaxValue, int totalExecutions = 1, bool repeatOnCard = false, bool singleListMode = false, Guid? listGuid = null) => _activeScanController.PrepareVectorGraphicList(layersWrappers, defaultPenNumber, modelMatrix, markerProfile, pathMotfDistanceMap, scanControllerOffset, condition, parentListGuid, pathOffset, pathBatchSize, totalExecutions, repeatOnCard, singleListMode, listGuid);

        public override double ConvertListToEndlessMotf(int listID) => _activeScanController.ConvertListToEndlessMotf(listID);

        public override Guid PrepareBitmapGraphicList(BitmapHolder bitmapHolder, dmat4 modelMatrix, BitmapMarkerProfile markerProfile, IOPortCondition condition, Guid? parentListGuid, int penNumber, IDictionary<int, (double?, dvec3?)> scanLineMotfDistanceMap, int beginScanLine = 0, int scanlineCount = Int32.MaxValue, int repeat = 1, bool repeatOnCard = false, bool singleListMode = false, Guid? listGuid = null) => _activeScanController.PrepareBitmapGraphicList(bitmapHolder, modelMatrix, markerProfile, condition, parentListGuid, penNumber, scanLineMotfDistanceMap, beginScanLine, scanlineCount, repeat, repeatOnCard, singleListMode, listGuid);

        public override Guid PrepareDelay(double delay, IOPortCondition condition, Guid? parentListGuid) => _activeScanController.PrepareDelay(delay, condition, parentListGuid);

        /// <summary>
        /// The scan heads' PrepareSendEnhancedDelegate ends here, with the slot index captured when
        /// the delegate was bound.
        /// </summary>
        public override Guid PrepareEnhancedCommand(int head, IList<(Axes axes, uint value)> commandsMap, int delay, IOPortCondition condition, Guid? parentListGuid) => _activeScanController.PrepareEnhancedCommand(head, commandsMap, delay, condition, parentListGuid);

        public override Guid PrepareSetDataCommand(SetDataMetafileCommand command, int delay, IOPortCondition condition, Guid? parentListGuid) => _activeScanController.PrepareSetDataCommand(command, delay, condition, parentListGuid);

        public override Guid PrepareMarkInProgress(bool isActive, Guid? parentListGuid) => _activeScanController.PrepareMarkInProgress(isActive, parentListGuid);

        public override Guid PrepareExecutionInProgress(bool isActive, Guid? parentListGuid) => _activeScanController.PrepareExecutionInProgress(isActive, parentListGuid);

        public override Guid PrepareMarkOnTheFlyHead(MarkOnTheFlyTriggerProfile motfTriggerProfile, Guid? parentListGuid) => _activeScanController.PrepareMarkOnTheFlyHead(motfTriggerProfile, parentListGuid);

        public override Guid PrepareMarkOnTheFlyTail(MarkOnTheFlyTriggerProfile motfTriggerProfile, Guid? parentListGuid) => _activeScanController.PrepareMarkOnTheFlyTail(motfTriggerProfile, parentListGuid);

        public override Guid PrepareMasterSingleList(int executions, bool assertExecutionInProgress, bool assertMarkInProgress, MarkOnTheFlyTriggerProfile motfTriggerHeadProfile, MarkOnTheFlyTriggerProfile motfTriggerTailProfile, MarkOnTheFlyTriggerProfile motfTriggerRepetitionProfile, Guid? parentListGuid, bool provideInfiniteLoopExit, int correctionFileIndex, string markCounterName, bool zeroPowerAfterExecution, bool callProcessTransformationList) => _activeScanController.PrepareMasterSingleList(executions, assertExecutionInProgress, assertMarkInProgress, motfTriggerHeadProfile, motfTriggerTailProfile, motfTriggerRepetitionProfile, parentListGuid, provideInfiniteLoopExit, correctionFileIndex, markCounterName, zeroPowerAfterExecution, callProcessTransformationList);

        public override Guid PrepareSubMasterSingleList(IOPortCondition condition, Guid? parentListGuid) => _activeScanController.PrepareSubMasterSingleList(condition, parentListGuid);

        public override Guid PrepareSetCorrectionFileIndex(int index, Guid? parentListGuid) => _activeScanController.PrepareSetCorrectionFileIndex(index, parentListGuid);

        public override void EnableJobLoop(bool enable) => _activeScanController.EnableJobLoop(enable);

        public override void ReleaseList(List<int> listIDs) => _activeScanController.ReleaseList(listIDs);

        public override void ResetMarkOnTheFlyState() => _activeScanController.ResetMarkOnTheFlyState();

        public override void ResetProcessTransformation() => _activeScanController.ResetProcessTransformation();

        /// <summary>
        /// Both SetFieldSize overloads forward to the back end without touching this class's
        /// FieldSize, which UpdateScanHeadConfiguration sets from head 0.
        /// </summary>
        public void SetFieldSize(double x, double y, double z) => _activeScanController.SetFieldSize(x, y, z);

        public void SetFieldSize(dvec3 fieldSize) => _activeScanController.SetFieldSize(fieldSize);

        public override void SetHeadBias(int head, dvec3 bias) => _activeScanController.SetHeadBias(head, bias);

        public override void SetHeadBias(int head, double[] bias) => _activeScanController.SetHeadBias(head, bias);

        public override void SetList(Guid listGuid, int listID, bool appendMode, bool releaseList) => _activeScanController.SetList(listGuid, listID, appendMode, releaseList);

        /// <summary>
        /// Reached from the MotfProfile setter and from UpdateConfiguration, in both cases only
        /// when the card is active and connected.
        /// </summary>
        protected override void SetMarkOnTheFlyProfile(MarkOnTheFlyProfile motfProfile) => _activeScanController.SetMarkOnTheFlyProfile(motfProfile);

        public override void SetPowerCorrectionFile(string path) => _activeScanController.SetPowerCorrectionFile(path);

        public override void SetProcessTransformation(dmat4 transformation) => _activeScanController.SetProcessTransformation(transformation);

        /// <<< END codegen
        #endregion
        #region Interposition: decorated delegates


        public override void AbortExecution(bool forceStopStandAlone = false) => _activeScanController.AbortExecution(forceStopStandAlone);

        /// <inheritdoc/>
        public override uint[] SpiTransceive(int module, uint[] commands, int timeoutMilliseconds = 1) => _activeScanController.SpiTransceive(module, commands, timeoutMilliseconds);

        /// <inheritdoc/>
        public override uint[] TransceiveEnhanced(int head, Axes axes, uint[] commands, int timeoutMilliseconds = 1) => _activeScanController.TransceiveEnhanced(head, axes, commands, timeoutMilliseconds);

        /// <inheritdoc/>
        public override void TransmitEnhanced(int head, Axes axes, uint[] commands) => _activeScanController.TransmitEnhanced(head, axes, commands);

        /// <inheritdoc/>
        public override uint[] ReceiveEnhanced(int head, Axes axes, int timeoutMilliseconds = 1) => _activeScanController.ReceiveEnhanced(head, axes, timeoutMilliseconds);

        /// <inheritdoc/>
        internal void SelectHeadCorrection(int head, int index) => _activeScanController.SelectHeadCorrection(head, index);

        /// <inheritdoc/>
        public override void WaitExecution(Guid listGuid, CancellationToken cancellationToken) => _activeScanController.WaitExecution(listGuid, cancellationToken);

        /// <inheritdoc/>
        public override dmat4 GetActiveFieldTransformation(int head) => _activeScanController.GetActiveFieldTransformation(head);

        /// <inheritdoc/>
        public override IList<double> GetActiveBias(int head) => _activeScanController.GetActiveBias(head);

        /// <inheritdoc/>
        public override void SynchronizeDeviceTime() => _activeScanController.SynchronizeDeviceTime();

        /// <inheritdoc/>
        public override void SetMarkInProgress(bool active) => _activeScanController?.SetMarkInProgress(active);

        /// <inheritdoc/>
        public override void SetExecutionInProgress(bool active) => _activeScanController.SetExecutionInProgress(active);

        /// <inheritdoc/>
        public override void SetStandAloneList(StandAloneConfiguration configuration) => _activeScanController.SetStandAloneList(configuration);

        /// <inheritdoc/>
        public override void EnableStandAloneMode(bool enable) => _activeScanController.EnableStandAloneMode(enable);

        /// <inheritdoc/>
        public override void RunStandAloneList() => _activeScanController.RunStandAloneList();

        /// <inheritdoc/>
        public override void StoreStandAloneJob(int listID) => _activeScanController.StoreStandAloneJob(listID);

        /// <inheritdoc/>
        public override void DeleteStandAloneJob(int listID) => _activeScanController.DeleteStandAloneJob(listID);

        /// <inheritdoc/>
        public override bool IsExecutionInProgress() => _activeScanController.IsExecutionInProgress();

        /// <inheritdoc/>
        public override double GetSpeedScale() => _activeScanController.GetSpeedScale();

        /// <inheritdoc/>
        public override void SetSpeedScale(double scale) => _activeScanController.SetSpeedScale(scale);

        /// <inheritdoc/>
        public override void ResetDecoderCounts(int decoderID) => _activeScanController.ResetDecoderCounts(decoderID);

        /// <inheritdoc/>
        public override int ReadEncoderCounts(int decoderID) => _activeScanController.ReadEncoderCounts(decoderID);

        /// <inheritdoc/>
        public override double ReadEncoderPosition(int decoderID) => _activeScanController.ReadEncoderPosition(decoderID);

        /// <inheritdoc/>
        public void SetScannerMonitorConfiguration(ScannerMonitoring scannerMonitoring) => _activeScanController.SetScannerMonitorConfiguration(scannerMonitoring);

        /// <inheritdoc/>
        internal void SetInitialized(bool isInizialized) => this.IsInitialized = isInizialized;

        /// <inheritdoc/>
        public void GetTimeInfo(out DateTime universalTime, out DateTime systemTime, out OBNELIN.SPICE3.TimeZone timeZone) => _activeScanController.GetTimeInfo(out universalTime, out systemTime, out timeZone);

        /// <inheritdoc/>
        public void SetTimeZone(OBNELIN.SPICE3.TimeZone timeZone) => _activeScanController.SetTimeZone(timeZone);

        /// <inheritdoc/>
        public IList<OBNELIN.SPICE3.TimeZone> GetSupportedTimeZones() => _activeScanController.GetSupportedTimeZones();

        /// <inheritdoc/>
        public override string GetUsedLogPath() => _activeScanController.GetUsedLogPath();

        /// <inheritdoc/>
        public override int GetMarkCounter(string counterName) => _activeScanController.GetMarkCounter(counterName);

        /// <inheritdoc/>
        public override void ResetMarkCounter(string counterName) => _activeScanController.ResetMarkCounter(counterName);

        /// <inheritdoc/>
        public override void GoToAndTrigger(GoToAndTriggerCommand goToAndTriggerCommand, bool async, CancellationToken? token = null) => _activeScanController.GoToAndTrigger(goToAndTriggerCommand, async, token);

        /// <inheritdoc/>
        public OBNELIN.SPICE3.SpiConfig GetSpiConfig() => _activeScanController.GetSpiConfig();

        /// <inheritdoc/>
        public void SetSpiConfig(OBNELIN.SPICE3.SpiConfig spiConfig) => _activeScanController.SetSpiConfig(spiConfig);

        /// <inheritdoc/>
        internal SPICE3ListWrapper CreateContentList(IOPortCondition condition, Func<CommandList> contentListGeneratorDelegate) => _activeScanController.CreateContentList(condition, contentListGeneratorDelegate);

        /// <inheritdoc/>
        internal void AddToParentList(SPICE3ListWrapper spice3List, Guid? parentListGuid) => _activeScanController.AddToParentList(spice3List, parentListGuid);

        /// <inheritdoc/>
        public override double GetExpectedMaxBeltSpeed(double motfFieldRange) => _activeScanController.GetExpectedMaxBeltSpeed(motfFieldRange);

        /// <inheritdoc/>
        public override string GetListHash(Guid listGuid) => _activeScanController.GetListHash(listGuid);
        #endregion
    }
}
