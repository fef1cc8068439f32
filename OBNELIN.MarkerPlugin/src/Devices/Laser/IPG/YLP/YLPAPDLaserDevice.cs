/*
 * Drives a pulsed fiber laser with selectable pulse-duration (APD) modes over a serial line: it
 * turns settings, chained feature requests and arm/emission calls into protocol commands and keeps
 * a settings view in step with the device's replies. A caller sends a command and then polls a
 * one-slot reply map, while a background reader thread parses incoming lines, runs the matching
 * response handler and drops the reply into that slot. The handlers write shared fields (mode
 * count, mode description, ready flag), which the calling method reads once its wait ends. Cached
 * arm, emission and APD-mode state skips commands that would not change anything, and
 * disconnection resets part of that cache.
 */
using slf4net;
using SimpleValidator.Results;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.GUI;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Shared;
using ValidationError = SimpleValidator.Results.ValidationError;

namespace OBNELIN.MarkerPlugin.Devices.Laser.IPG.YLP
{
    /// <summary>
    /// Plugin entry for the device, built on the base serial laser controller that owns the port,
    /// the reader thread flag DoRead and the message log.
    /// </summary>
    [PluginMetadata("IPG YLP APD", "Controller for IPG YLP laser device with adjustable pulse duration", "D:\\Git\\Obrotor\\OBNELIN.Marker\\OBNELIN.MarkerPlugin\\Devices\\Laser\\IPG\\YLP\\YLPAPDLaserDevice.cs")]
    public class YLPAPDLaserDevice : BaseSerialLaserControllerPlugin
    {
        private readonly CommandProtocolBuilder _commandProtocolBuilder;
        /// <summary>
        /// Reply slot shared between the reader thread, which adds under _messageId, and
        /// ReadResponse, which polls and removes it; with one fixed key only one reply is held at a
        /// time, and a newer one replaces an unclaimed older one.
        /// </summary>
        private readonly Dictionary<int, CommandProtocol> _messageMap = new Dictionary<int, CommandProtocol>();
        private YLPAPDLaserDeviceSettingView _customSettingsView;
        private const int _messageId = 0;
        /// <summary>
        /// Index of the APD mode last sent to the device; -1 means none, so the next mode request
        /// always goes out.
        /// </summary>
        private int _lastSentApdIndex = -1;
        /// <summary>
        /// Filled by the reader thread from the mode-count reply; GetPulseDurationList sets -1
        /// before asking, so -1 afterwards means no usable reply.
        /// </summary>
        private int _numberOfApdModes;
        private string _apdModeDescription;
        /// <summary>
        /// Cached states: null means unknown, so the first arm or emission call always sends its
        /// command.
        /// </summary>
        private bool? _lastLaserArmedState;
        private bool? _lastLaserEmissionState;

        public ISet<ChainableFeatureType> ActivatedChainableFeatures { get; } = new HashSet<ChainableFeatureType>();

        /// <summary>
        /// Command factories, replaceable through these properties; BuildCommandHandlers gives each
        /// one a default that wraps the protocol builder with the matching opcode.
        /// </summary>
        public Func<CommandProtocol> ReadLaserMainStateCommand { get; set; }
        public Func<double, CommandProtocol> SetOperatingPowerCommand { get; set; }
        public Func<double, CommandProtocol> SetPulseRepetitionCommand { get; set; }
        public Func<CommandProtocol> ReadNumberOfApdModesCommand { get; set; }
        public Func<int, CommandProtocol> ReadApdModeDescriptionCommand { get; set; }
        public Func<CommandProtocol> ReadApdModeIndexCommand { get; set; }
        public Func<CommandProtocol> SetLaserEmissionOnCommand { get; set; }
        public Func<CommandProtocol> SetLaserEmissionOffCommand { get; set; }
        public Func<CommandProtocol> SetEeOnCommand { get; set; }
        public Func<CommandProtocol> SetEeOffCommand { get; set; }
        public Func<int, CommandProtocol> SetApdModeIndexCommand { get; set; }
        public Func<CommandProtocol> SetupCommand { get; set; }
        public Func<CommandProtocol> CleanUpCommand { get; set; }

        /// <summary>
        /// Sets up the port as 57600 baud, 8 data bits, no parity, 1 stop bit, with one-second read
        /// and write timeouts and carriage-return line endings; the port starts out marked closed.
        /// </summary>
        public YLPAPDLaserDevice(IDeviceManager deviceManager, SerialPort serialPort, CommandProtocolBuilder commandProtocolBuilder)
        {
            Features = LaserControllerFeatureType.Ylp;
            DeviceManager = deviceManager;
            _commandProtocolBuilder = commandProtocolBuilder;
            SerialPort = serialPort;
            IsNew = true;
            ValidPulseWidths = new HashSet<string>();
            SerialPort.DataBits = 8;
            SerialPort.StopBits = StopBits.One;
            SerialPort.Parity = Parity.None;
            SerialPort.BaudRate = 57600;
            SerialPort.WriteTimeout = 1000;
            SerialPort.ReadTimeout = 1000;
            SerialPort.NewLine = "\r";
            SerialPort.Encoding = System.Text.Encoding.GetEncoding("Latin1");
            // Must run before any command is sent, because every send goes through these
            // delegates.
            BuildCommandHandlers();
            IsSerialPortOpen = false;
            InvokeSerialPortClosed();
            EnableChainableFeature = true;
        }

        private void BuildCommandHandlers()
        {
            ReadLaserMainStateCommand = () =>
            {
                return _commandProtocolBuilder.GenerateCommandProtocol(OpCode.ReadDeviceStatus, new List<string> { });
            };

            SetOperatingPowerCommand = (powerLevel) =>
            {
                // Power goes out with one decimal in invariant culture, e.g. 0.5 becomes "0.5" and
                // 0.456 becomes "0.5", so a comma decimal separator can never reach the device.
                var powerLevelStr = powerLevel.ToString("F1", CultureInfo.InvariantCulture);
                return _commandProtocolBuilder.GenerateCommandProtocol(
                    OpCode.SetOperatingPower,
                    new List<string> { powerLevelStr});
            };

            SetPulseRepetitionCommand = (frequency) =>
            {
                var frequencyStr = frequency.ToString("F1", CultureInfo.InvariantCulture);
                return _commandProtocolBuilder.GenerateCommandProtocol(
                    OpCode.SetPrr,
                    new List<string> { frequencyStr });
            };

            ReadNumberOfApdModesCommand = () =>
            {
                return _commandProtocolBuilder.GenerateCommandProtocol(OpCode.ReadNumberOfApdModes, new List<string> { });
            };

            ReadApdModeDescriptionCommand = (numberOfApdModes) =>
            {
                // The int argument is the mode number, sent as plain decimal text;
                // GetPulseDurationList calls this for modes 0 through count-1.
                var apdMode = numberOfApdModes.ToString();
                return _commandProtocolBuilder.GenerateCommandProtocol(
                    OpCode.ReadApdModeDescription,
                    new List<string> { apdMode });
            };

            ReadApdModeIndexCommand = () =>
            {
                return _commandProtocolBuilder.GenerateCommandProtocol(OpCode.ReadApdModeIndex, new List<string> { });
            };

            SetLaserEmissionOnCommand = () =>
            {
                return _commandProtocolBuilder.GenerateCommandProtocol(OpCode.SetLaserEmissionOn, new List<string> { });
            };

            SetLaserEmissionOffCommand = () =>
            {
                return _commandProtocolBuilder.GenerateCommandProtocol(OpCode.SetLaserEmissionOff, new List<string> { });
            };

            SetEeOnCommand = () =>
            {
                return _commandProtocolBuilder.GenerateCommandProtocol(OpCode.SetEeOn, new List<string> { });
            };

            SetEeOffCommand = () =>
            {
                return _commandProtocolBuilder.GenerateCommandProtocol(OpCode.SetEeOff, new List<string> { });
            };

            SetApdModeIndexCommand = (apdMode) =>
            {
                var apdModeStr = apdMode.ToString();
                return _commandProtocolBuilder.GenerateCommandProtocol(
                    OpCode.SetApdModeIndex,
                    new List<string> { apdModeStr });
            };
        }
        
        public override void Initialize()
        {
            // With the serial port disabled there is nothing to query, so the device counts as
            // initialized at once; otherwise readiness comes from the status reply.
            if (!EnableSerialPort) IsInitialized = true;
        }

        /// <summary>
        /// Builds the settings view fresh on each call and stores it, because the reader thread and
        /// state updates write to this instance later.
        /// </summary>
        protected override Control DoDoDoShowUI(string id)
        {
            _customSettingsView = new YLPAPDLaserDeviceSettingView
            {
                SelectedSerialPort = SerialPort.PortName,
                EnableSerialPort = EnableSerialPort,
                AvailableOptPulseWidths = GetPulseDurationListString(),
                Refresh = RefreshPulseDurationList,
                IsRefreshEnabled = EnableSerialPort
            };

            _customSettingsView.SerialPorts.AddRange(SerialPort.GetPortNames());

            _customSettingsView.ChainableFeatureViewModels.AddRange(
                SupportedChainableFeatureMap.Keys
                .Select(x =>
                    new ChainableFeatureViewModel
                    {
                        IsSelected = ActivatedChainableFeatures.Contains(x),
                        ChainableFeature = x
                    }));

            // A status request here gets its answer through the reader thread, which fills in the
            // view's state; with no open port the view shows the disabled state instead.
            if (EnableSerialPort && SerialPort.IsOpen)
                GetLaserState();
            else UpdateLaserStateGui(-3, "Serial connection disabled");
            UpdateMessagesGui();
            return _customSettingsView;
        }
        
        protected override void DoDoDoShowUICallback(PluginSettingsView settingsView)
        {
            // Leaves at once unless the nested custom view is this device's view type.
            if (!(((BaseLaserSettingsView)settingsView.CustomSettingsView)?.CustomSettingsView is YLPAPDLaserDeviceSettingView customSettingsView)) return;
            if (SerialPort.PortName != customSettingsView.SelectedSerialPort)
            {
                // Renaming an open port needs a close, rename and reopen; a closed port is only
                // renamed.
                var openSerialPort = SerialPort.IsOpen;
                if (openSerialPort) DoDisconnect();
                SerialPort.PortName = customSettingsView.SelectedSerialPort;
                if (openSerialPort) ConnectSerialPort();
            }

            EnableSerialPort = customSettingsView.EnableSerialPort;
            if (EnableSerialPort)
                ConnectSerialPort();
            else
            {
                DoDisconnect();
            }

            // The activated features are rebuilt from the view's checkboxes and the chain is
            // registered again so the new selection takes effect.
            ActivatedChainableFeatures.Clear();
            foreach (var vm in customSettingsView.ChainableFeatureViewModels)
            {
                if (vm.IsSelected)
                    ActivatedChainableFeatures.Add(vm.ChainableFeature);
            }

            SetupChain();
        }
        
        protected override void CreateDefaultProfile()
        {
            // Defaults: active-low signals, a 10-unit first-pulse width, 8-bit laser-port power as
            // the hot target and the front end as secondary; the frequencies here fall inside the
            // ranges ValidateProperties checks.
            LaserProfile.FpsPolarity = Polarity.ActiveLow;
            LaserProfile.GatePolarity = Polarity.ActiveLow;
            LaserProfile.LMPolarity = Polarity.ActiveLow;
            LaserProfile.FpsStart = 0;
            LaserProfile.FpsWidth = 10;
            LaserProfile.GateSetup = 0;
            LaserProfile.GateHold = 0;
            LaserProfile.LaserTriggerDelay = 0;
            LaserProfile.PowerChangeSetup = 0;
            LaserProfile.PowerWriteDelay = 1;
            LaserProfile.PowerWriteWidth = 1;
            LaserProfile.PowerScale = 1;
            LaserProfile.PowerScaleMultiplier = 1;
            LaserProfile.HotPowerTarget = PowerTarget.LaserPort8Bit;
            LaserProfile.SecondaryPowerTarget = PowerTarget.FrontEnd;
            LaserProfile.EnablePowerCorrection = false;
            LaserProfile.EnablePowerCalibration = false;
            LaserProfile.TickleFrequency = 0.02;
            LaserProfile.TickleWidth = 2;
            LaserProfile.MinFrequency = 0.000020;
            LaserProfile.MaxFrequency = 0.25;
            LaserProfile.LmWidthMode = LmWidthDefinition.Piecewise;
            LaserProfile.LmWidth = 2;
            LaserProfile.MaxDutyCycle = 1;
        }
        
        public override async Task HandleExternalDeviceRequestAsync(IList<Tuple<ChainableFeatureType, ExpandoObject>> chainRequests, CancellationToken cancellationToken)
        {
            Logger.Info("Invoked.");

            // Requests run one after another on a worker task; the token only stops a task that
            // has not yet started. An unsupported feature type throws, the requests before it are
            // already applied, and the exception surfaces at the await.
            var task = Task.Factory.StartNew(() =>
            {
                foreach (var tuple in chainRequests)
                {
                    var chainableFeatureType = tuple.Item1;
                    // The expando is read dynamically, so each entry must carry the member named
                    // after its feature, e.g. LaserPower for a power request.
                    dynamic value = tuple.Item2;
                    switch (chainableFeatureType)
                    {
                        case ChainableFeatureType.LaserPower:
                            SetPowerScaleMultiplier(value.LaserPower, false);
                            break;
                        case ChainableFeatureType.LaserPulseRepetition:
                            SetPulseRepetition(value.LaserPulseRepetition);
                            break;
                        case ChainableFeatureType.LaserOpticalPulseWidth:
                            Logger.Info($"Setting LaserOpticalPulseWidth to {value.LaserOpticalPulseWidth} ns.");
                            SetPulseWidth(value.LaserOpticalPulseWidth);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(chainRequests),
                                "HandleExternalDeviceRequestAsync: invalid chainableFeatureType ");
                    }
                }
            }, cancellationToken);
            await task;
        }
        
        public override void SetPowerScaleMultiplier(double powerLevel, bool external = true)
        {
            // The base class always records the multiplier; a power command goes to the device
            // only for internal requests, where external is false.
            base.SetPowerScaleMultiplier(powerLevel, external);

            if (!external)
            {
                var command = this.SetOperatingPowerCommand(powerLevel);
                // Logged as a percentage, e.g. 0.5 is logged as 50 %.
                Logger.Info(string.Format("Device {0} is setting power = {1} %.", PluginMetadata.ShortLabel,
                    powerLevel * 100));
                SendAndReadCommand(command);
            }
        }
        
        public override void SetPulseWidth(string pulseWidth)
        {
            // The mode index is the value's position in ValidPulseWidths as enumerated, which
            // RefreshPulseDurationList fills in device mode order 0..n-1.
            if (ValidPulseWidths.Contains(pulseWidth))
            {
                var apdIndex = ValidPulseWidths.ToList().IndexOf(pulseWidth);
                // Skips the whole disarm, switch and rearm sequence when this mode was the last
                // one sent.
                if (apdIndex == _lastSentApdIndex) return;
                // Emission enable is turned off before the mode index is changed and turned on
                // again afterwards.
                DisarmLaser();
                var command = this.SetApdModeIndexCommand(apdIndex);
                Logger.Info($"Device {this.PluginMetadata.ShortLabel} is setting pulse width = {pulseWidth} µs.");
                SendAndReadCommand(command);
                ArmLaser();
                // Polls readiness up to 12 times with 100 ms sleeps (break once the count passes
                // 10), about 1.2 s plus one status round trip each; the mode is recorded even if
                // the laser never reports ready.
                int timeCount = 0;
                while (!CheckOnLaserReadySerial())
                {
                    Thread.Sleep(100);
                    if (timeCount++ > 10) break;
                }
                _lastSentApdIndex = apdIndex;
            }
            else
            {
                // Lists the allowed values so the caller can see what the device last reported.
                throw new ApplicationException($"Invalid value for pulse width. Given value is {pulseWidth} µs. Allowed values are {string.Join(", ", ValidPulseWidths)}");
            }
        }
        
        //Frequency [MHz]
        public override void SetPulseRepetition(double frequency)
        {
            // Scales by 1000 and casts to ushort, which drops the fraction, e.g. 0.02 gives 20,
            // sent as "20.0", and 0.25 gives 250.
            var frequencyLaser = (ushort)(frequency * 1000);
            var command = this.SetPulseRepetitionCommand((double) frequencyLaser);
            Logger.Info(string.Format("Device {0} is setting pulse repetition = {1} MHz.", PluginMetadata.ShortLabel,
                frequency));
            SendAndReadCommand(command);
        }
        
        public override double NormalizePowerValue(double powerLevel)
        {
            // Digital targets use the profile scale; analog input is taken as 0-10 and mapped to
            // 0-255, e.g. 5 gives 127.5, truncated to 127 by the uint cast before correction.
            var ylpPower = powerLevel * LaserProfile.PowerScale;
            
            if (this.IsAnalog())
                ylpPower = powerLevel * 255 / 10;
            
            ylpPower = UsePowerCorrectionValue((uint)ylpPower);
            // Divides by 255 so that full scale comes back as 1.0.
            return ylpPower / 255;
        }
        
        public override IList<ValidationError> ValidateProperties()
        {
            Validator.Is(() => LaserProfile.FpsStart >= Delta);
            Validator.Is(() => ValidateDouble(0, LaserProfile.FpsWidth, 10));
            Validator.Is(() => LaserProfile.PowerChangeSetup >= Delta);
            Validator.Is(() => LaserProfile.HotPowerTarget == PowerTarget.LaserPort8Bit || LaserProfile.HotPowerTarget == PowerTarget.LaserPort16Bit || LaserProfile.HotPowerTarget == PowerTarget.ApertureDrum);
            Validator.Is(() => LaserProfile.SecondaryPowerTarget == PowerTarget.FrontEnd);
            // The tickle width must fit within one tickle period less one, e.g. frequency 0.02
            // gives an upper bound of 49.
            Validator.Is(() => ValidateDouble(1, LaserProfile.TickleWidth, 1.0 / LaserProfile.TickleFrequency - 1));
            Validator.Is(() => ValidateDouble(0.000020, LaserProfile.TickleFrequency, 1));
            // The power range check gets an upper bound of 10 for analog control and 255
            // otherwise, matching the scaling in NormalizePowerValue.
            Validator.Is(() => ValidateRange(0.0, LaserProfile.MinPower, LaserProfile.MaxPower, this.IsAnalog() ? 10 : 255));
            Validator.Is(() => ValidateRange(0.000020, LaserProfile.MinFrequency, LaserProfile.MaxFrequency, 1));
            return Validator.UniqueErrors;
        }

        /// <summary>
        /// Timeouts and I/O errors are absorbed so that a silent device does not stop callers such
        /// as the arm or mode sequences; the error shows up through the state and log updates made
        /// in SendCommand or ReadResponse.
        /// </summary>
        private void SendAndReadCommand(CommandProtocol command)
        {
            try
            {
                SendCommand(command);
                ReadResponse(command);
            }
            catch (Exception ex)
            {
                // Set again on any failure; the flag goes to StreamCommandProtocol with the next
                // bytes read.
                IsNew = true;
                if (!(ex is TimeoutException || ex is IOException))
                    throw;
            }
        }

        private string GetPulseDurationListString()
        {
            // Joins the values with ", ", e.g. "10, 20, 50", and gives an empty string when there
            // are none.
            var retVal = "";
            var validPulseWidths = ValidPulseWidths;
            if (validPulseWidths != null && validPulseWidths.Count > 0)
            {
                var i = 0;
                foreach (var val in ValidPulseWidths)
                    retVal += i++ == 0
                    ? val
                    : ", " + val;
            }
            return retVal;
        }

        public override void ArmLaser(bool isToArm)
        {
            base.ArmLaser(isToArm);
            if (isToArm)
                ArmLaser();
            else DisarmLaser();
        }

        private void ArmLaser()
        {
            // Only a cached true skips the command; unknown (null) or false sends emission enable
            // on.
            if (_lastLaserArmedState != null && _lastLaserArmedState.Value) return;
            var command = SetEeOnCommand();
            CommandProtocol cmd = command;
            Logger.Info("Device " + PluginMetadata.ShortLabel + " sets emission enable on.");
            SendAndReadCommand(cmd);
            // Brief pause after enabling, before the next command goes out.
            Thread.Sleep(10);
            _lastLaserArmedState = true;
        }

        private void DisarmLaser()
        {
            if (_lastLaserArmedState != null && !_lastLaserArmedState.Value) return;
            // Disarming sends the emission-enable-off command, not the emission-off command.
            var command = SetEeOffCommand();
            CommandProtocol cmd = command;
            Logger.Info("Device " + PluginMetadata.ShortLabel + " sets emission enable off.");
            SendAndReadCommand(cmd);
            _lastLaserArmedState = false;
        }
        
        public override void TurnLaserOn()
        {
            // The base class is told only when the cached state actually changes.
            if (_lastLaserEmissionState != null && _lastLaserEmissionState.Value) return;
            base.TurnLaserOn();
            var command = SetLaserEmissionOnCommand();
            CommandProtocol cmd = command;
            Logger.Info("Device " + PluginMetadata.ShortLabel + " sets laser emission on.");
            SendAndReadCommand(cmd);
            _lastLaserEmissionState = true;
        }
        
        public override void TurnLaserOff()
        {
            if (_lastLaserEmissionState != null && !_lastLaserEmissionState.Value) return;
            base.TurnLaserOff();
            var command = SetLaserEmissionOffCommand();
            CommandProtocol cmd = command;
            Logger.Info("Device " + PluginMetadata.ShortLabel + " sets laser emission off.");
            SendAndReadCommand(cmd);
            _lastLaserEmissionState = false;
        }
        
        private string CreateAvailableOptPulseWidthsString()
        {
            // Comma-joins without spaces, e.g. "10,20", and gives " - " when the set is empty.
            var retVal = "";
            foreach (var optical_pulse in ValidPulseWidths)
            {
                retVal += optical_pulse + ",";
            }
            var length = retVal.Length;
            if (length == 0)
            {
                retVal = " - ";
            }
            else
            {
                retVal = retVal.Remove(length - 1);
            }
            return retVal;
        }

        public override bool CheckOnLaserReadySerial()
        {
            // Status goes out and waits up to a second for its reply; the reader thread's status
            // handler sets IsInitialized from the ready bit, and a missing reply clears it in
            // ReadResponse.
            GetLaserState();
            return IsInitialized;
        }

        protected override void OnSerialPortDisconnected()
        {
            // After a disconnect the device may be in any mode or arm state, so these caches are
            // reset and the next calls send their commands again; the emission cache is not reset
            // here.
            _lastSentApdIndex = -1;
            _lastLaserArmedState = null;
        }

        protected override void OnSerialPortConnected(bool succeded)
        {
            if (succeded)
            {
                this.LastMessageStrings.Add("Legend: CC: CommandCode, PR: Parameters");
                GetLaserState();

                // The device is queried for its mode list only when none is known yet; otherwise
                // the cached list is shown.
                var availablePulseWidthsString =
                    (ValidPulseWidths == null || ValidPulseWidths.Count == 0)
                        ? RefreshPulseDurationList()
                        : GetPulseDurationListString();
                if (_customSettingsView != null)
                    _customSettingsView.AvailableOptPulseWidths = availablePulseWidthsString;

                // Features are cleared on each successful connect before the chain is registered
                // again.
                ActivatedChainableFeatures.Clear();
                SetupChain();
            }
            else
            {
                // After a failed connect the view's enable checkbox is brought back in line with
                // the plugin setting.
                if (_customSettingsView != null)
                    _customSettingsView.EnableSerialPort = EnableSerialPort;
            }
        }

        private string RefreshPulseDurationList()
        {
            var pulseDurations = GetPulseDurationList();
            var retVal = "";

            // The old list is replaced, so mode indices always follow the latest device listing.
            ValidPulseWidths.Clear();
            
            foreach (var val in pulseDurations)
            {
                // Strips the " ns" unit, e.g. "10 ns" becomes "10", so these strings match the
                // values chained requests pass to SetPulseWidth.
                var substringVal = val.Replace(" ns", "");
                ValidPulseWidths.Add(substringVal);
                retVal += substringVal + ", ";
            }
                
            // Bounds the indices SetPulseWidthIndex accepts.
            LaserProfile.OpticalPulseWidthCount = ValidPulseWidths.Count;

            var length = retVal.Length;
            // Trims the trailing ", ", e.g. "10, 20, " becomes "10, 20"; an empty list gives " -".
            retVal = length == 0 ? " -" : retVal.Remove(length - 2);

            return retVal;
        }

        /// <summary>
        /// Asks for the mode count and then each mode's description in turn; each answer arrives on
        /// the reader thread and is read back from fields once the matching wait returns.
        /// </summary>
        public List<string> GetPulseDurationList()
        {
            var pulseDurations = new List<string>();
            _numberOfApdModes = -1;
            if (IsSerialPortOpen)
            {
                var command = ReadNumberOfApdModesCommand();
                CommandProtocol cmd = command;
                Logger.Info("Device " + PluginMetadata.ShortLabel + " is getting number of APD modes.");
                SendAndReadCommand(cmd);
                if (_numberOfApdModes != -1)
                {
                    for (var i = 0; i < _numberOfApdModes; i++)
                    {
                        // Cleared before each request so that a mode with no reply is skipped and
                        // not filled with the previous mode's text.
                        _apdModeDescription = null;
                        command = ReadApdModeDescriptionCommand(i);
                        Logger.Info(string.Format("Device {0} is getting description of APD mode {1}.",
                            PluginMetadata.ShortLabel, i));
                        SendAndReadCommand(command);
                        if (!string.IsNullOrEmpty(_apdModeDescription)) pulseDurations.Add(_apdModeDescription);
                    }
                }
            }
            return pulseDurations;
        }
        /// <summary>
        /// Only sends the status request and waits for its reply; the result lands in IsInitialized
        /// and the view through HandleReadDeviceStatusResponse.
        /// </summary>
        public void GetLaserState()
        {
            var command = ReadLaserMainStateCommand();
            CommandProtocol cmd = command;
            Logger.Info("Device " + PluginMetadata.ShortLabel + " is getting the laser state.");
            SendAndReadCommand(cmd);
        }

        private void SetupChain()
        {
            var usedScanController = GetUsedScanController();
            if (usedScanController != null)
            {
                // Removing before adding keeps this device from being registered twice on the scan
                // controller, then the whole chain map is applied again.
                DeviceManager.RemoveChain(usedScanController, this);
                DeviceManager.AddChain(usedScanController, this, true);
                DeviceManager.SetupChain(DeviceManager.GetChainMap());
            }
        }

        /// <summary>
        /// Runs until DoRead is cleared; read timeouts (one second) and I/O errors are counted and
        /// the loop keeps going, while any other exception ends the thread.
        /// </summary>
        protected override void HandleSerialMessagesThread(Thread parentThread)
        {
            var numTimeouts = 0;

            Logger.Debug($"Starting thread for reading from serial port '{SerialPort.PortName}' ...");
            Debug.WriteLine($"Starting thread for reading from serial port '{SerialPort.PortName}' ...");

            while (DoRead)
            {
                try
                {
                    Debug.WriteLine($"About to read from {SerialPort.PortName} ...");

                    // ReadTo drops the carriage return, so it is added back before the line goes
                    // to the protocol parser.
                    var firstMsg = SerialPort.ReadTo("\r") + "\r";

                    var readBytes = System.Text.Encoding.ASCII.GetBytes(firstMsg);
                    Debug.WriteLine($"Bytes read: {readBytes.Length}");
                    
                    var messages = _commandProtocolBuilder.StreamCommandProtocol(readBytes, IsNew);

                    foreach (var message in messages)
                    {
                        // A reply nobody has collected yet is replaced by the newer one, with a
                        // warning.
                        if (this._messageMap.ContainsKey(YLPAPDLaserDevice._messageId))
                        {
                            var descriptor = $"Message ID {YLPAPDLaserDevice._messageId} already used.";
                            Logger.Warn(descriptor);
                            Debug.WriteLine(descriptor);
                            this._messageMap.Remove(YLPAPDLaserDevice._messageId);
                        }

                        // Stored before dispatch so a waiting ReadResponse can find it; the
                        // handlers for set commands leave it in place.
                        this._messageMap.Add(YLPAPDLaserDevice._messageId, message);
                        
                        switch (message.OpCode)
                        {
                            case OpCode.ReadDeviceStatus:
                                HandleReadDeviceStatusResponse(message);
                                break;
                            case OpCode.ReadNumberOfApdModes:
                                HandleReadNumberOfApdModesResponse(message);
                                break;
                            case OpCode.ReadApdModeDescription:
                                HandleReadApdModeDescriptionResponse(message);
                                break;
                            case OpCode.SetLaserEmissionOn:
                            case OpCode.SetLaserEmissionOff:
                            case OpCode.SetEeOn:
                            case OpCode.SetEeOff:
                            case OpCode.SetApdModeIndex:
                                HandleCommonResponses(message, false);
                                break;
                            case OpCode.SetPrr:
                            case OpCode.SetOperatingPower:
                                // For power and repetition rate the stored reply is kept for the
                                // waiting ReadResponse, as for the other set commands.
                                HandleCommonResponses(message, false);
                                break;
                            default:
                                // Unknown opcodes are logged and their entry is removed at once,
                                // so the waiting caller times out and reports an error.
                                HandleUnknownCommandType(message);
                                break;
                        }
                        UpdateMessagesGui();
                    }
                }
                catch (Exception ex)
                {
                    if (!(ex is IOException || ex is TimeoutException))
                        throw;
                    numTimeouts++;
                    Debug.WriteLine($"Serial timeout {numTimeouts}");
                }
            }

            UpdateLaserStateGui(-2, "Message handler thread ended.");
            Logger.Debug($"Thread for reading from serial port '{SerialPort.PortName}' ended.");
            Debug.WriteLine($"Thread for reading from serial port '{SerialPort.PortName}' ended.");
        }

        private void HandleReadDeviceStatusResponse(CommandProtocol message)
        {
            var codeAndParam = CreateOpCodeString(message);
            // An empty or non-numeric parameter gives a status of 0, which counts as not ready.
            int.TryParse(message.Parameter, out var statusValue);
            // Shown as 16 binary digits, e.g. 64 becomes 0000000001000000.
            var statusStr = Convert.ToString(statusValue, 2).PadLeft(16, '0');

            var statusParametersStr = message.Parameter.Length > 0 ? ", PR: " + message.Parameter + " = 0b" + statusStr : "";
            var text = " in: " + codeAndParam + statusParametersStr;

            // Bit 6 (value 64) is taken as ready to emit; e.g. status 64 or 65 means ready and 0
            // means not ready.
            var readyToEmit = (statusValue & 0b0000000001000000) != 0;
            AppendMessage(text);

            // Set directly here as well as through UpdateLaserStateGui, so the ready flag is
            // already current when a polling caller's wait returns.
            IsInitialized = readyToEmit;
            if (IsInitialized)
                UpdateLaserStateGui(1, "Laser ready");
            else UpdateLaserStateGui(0, "Laser not ready");
        }

        private void HandleReadNumberOfApdModesResponse(CommandProtocol message)
        {
            var codeAndParam = CreateOpCodeString(message);
            var paramLenMsg = message.Parameter.Length > 0 ? ", PR: " + message.Parameter : "";
            var text = " in: " + codeAndParam + paramLenMsg;
            // A non-numeric reply leaves the count as it was, -1 after GetPulseDurationList's
            // reset, so no descriptions are requested.
            if (int.TryParse(message.Parameter, out var numberOfApdModes))
                _numberOfApdModes = numberOfApdModes;
            AppendMessage(text);
        }

        private void HandleReadApdModeDescriptionResponse(CommandProtocol message)
        {
            var codeAndParam = CreateOpCodeString(message);
            var paramLenMsg = message.Parameter.Length > 0 ? ", PR: " + message.Parameter : "";
            var text = " in: " + codeAndParam + paramLenMsg;
            // The raw parameter becomes the description, e.g. "10 ns", which
            // RefreshPulseDurationList trims later.
            _apdModeDescription = message.Parameter;
            AppendMessage(text);
        }

        /// <summary>
        /// Logs an acknowledgement; with removeMsg false the reply stays in the slot for
        /// ReadResponse to take.
        /// </summary>
        private void HandleCommonResponses(CommandProtocol message, bool removeMsg)
        {
            var codeAndParam = CreateOpCodeString(message);
            var paramLenMsg = message.Parameter.Length > 0 ? ", PR: " + message.Parameter : "";
            var text = " in: " + codeAndParam + paramLenMsg;
            AppendMessage(text);
            if (removeMsg)
            {
                UpdateLaserStateGui(0, "Communication OK");
                this._messageMap.Remove(YLPAPDLaserDevice._messageId);
            }
        }
        
        /// <summary>
        /// Records the numeric state and maps it to the indicator color and base-class flags: -3
        /// port closed, -2 reader stopped, -1 communication error, 1 ready, and any other value,
        /// such as 0, connected but not ready.
        /// </summary>
        protected override void UpdateLaserStateGui(int state, string laserStateStr)
        {
            Statuses.Clear();
            Statuses.Add(state.ToString());
            switch (state)
            {
                case (-3):
                    if (_customSettingsView != null)
                        _customSettingsView.EllipseFillColor = Transparent;
                    IsSerialPortOpen = false;
                    InvokeSerialPortClosed();
                    break;
                case (-2):
                    if (_customSettingsView != null)
                        _customSettingsView.EllipseFillColor = LightGray;
                    // State -2 marks the port open and communication fine, and flags the device as
                    // still unused.
                    IsSerialPortOpen = true;
                    InvokeSerialPortOpened();
                    IsCommunicationOk = true;
                    InvokeCommunicationOk();
                    IsStillUnused = true;
                    InvokeStillUnused();
                    break;
                case (-1):
                    if (_customSettingsView != null)
                        _customSettingsView.EllipseFillColor = Red;
                    IsCommunicationOk = false;
                    InvokeCommunicationOk();
                    InvokeCommunicationError();
                    break;
                case 1:
                    if (_customSettingsView != null)
                        _customSettingsView.EllipseFillColor = Green;
                    IsCommunicationOk = true;
                    InvokeCommunicationOk();
                    IsStillUnused = false;
                    InvokeUsed();
                    IsInitialized = true;
                    InvokeInitialized();
                    break;
                default:
                    if (_customSettingsView != null)
                        _customSettingsView.EllipseFillColor = Yellow;
                    IsCommunicationOk = true;
                    InvokeCommunicationOk();
                    IsStillUnused = false;
                    InvokeUsed();
                    IsInitialized = false;
                    InvokeUninitialized();
                    break;
            }
            if (_customSettingsView != null)
            {
                // Every state update also turns the view's refresh button on.
                _customSettingsView.StateStr = laserStateStr;
                _customSettingsView.IsRefreshEnabled = true;
            }
        }
        
        private void HandleUnknownCommandType(CommandProtocol message)
        {
            var paramLenMsg = message.Parameter.Length > 0 ? ", PR: " + message.Parameter : "";
            var text = $"err: CC: {message.OpCode}{paramLenMsg}" + ": unknown command code.";
            AppendMessage(text);
            this._messageMap.Remove(YLPAPDLaserDevice._messageId);
        }
        
        private void SendCommand(CommandProtocol command)
        {
            var paramLenMsg = command.Parameter.Length > 0 ? ", PR: " + command.Parameter : "";
            var codeAndParam = CreateOpCodeString(command);
            var textBody = codeAndParam + paramLenMsg;
            // With the reader thread stopped no reply could be collected, so nothing is written
            // and the state reflects the stopped thread.
            if (!DoRead)
            {
                UpdateLaserStateGui(-2, "Message handler thread ended.");
                return;
            }

            try
            {
                var outStream = SerialPort.BaseStream;

                // Bytes go straight to the base stream, so the port's NewLine and Encoding
                // settings do not apply; the command's ToBytes produces the whole frame.
                byte[] commandBytes = command.ToBytes();
                outStream.Write(commandBytes, 0, commandBytes.Length);

                var text = "out: " + textBody;
                AppendMessage(text);

                UpdateMessagesGui();
            }
            catch (Exception e)
            {
                // Only timeouts and I/O errors are logged and set the error state; every exception
                // is rethrown, and SendAndReadCommand absorbs these two kinds.
                if (e is TimeoutException || e is System.IO.IOException)
                {
                    var text = "err: " + textBody + ": " + "TIMEOUT WHILE SENDING";
                    AppendMessage(text);
                    UpdateMessagesGui();
                    UpdateLaserStateGui(-1, "Communication error");
                }

                throw;
            }
        }
        
        private string CreateOpCodeString(CommandProtocol message)
        {
            // Gives text such as "CC: <number> (SetEeOn)", with "unknown" when the value has no
            // enum name.
            var opCodeName = Enum.GetName(typeof(OpCode), message.OpCode);
            var opCodeStr = opCodeName ?? "unknown";
            return $"CC: {(int)message.OpCode} ({opCodeStr})";
        }
        
        private void UpdateMessagesGui()
        {
            if (_customSettingsView != null)
            {
                var messages = "";
                // Each logged message is followed by a newline.
                for (var i = 0; i < this.LastMessageStrings.Count; i++)
                    messages += this.LastMessageStrings[i] + (i < this.LastMessageStrings.Count ? "\n" : "");

                _customSettingsView.Messages = messages;
            }
        }
        
        /// <summary>
        /// Polls the reply slot every 50 ms, up to 20 times (about one second), and removes the
        /// reply it finds; without one it logs the opcode, sets the error state and clears
        /// IsInitialized.
        /// </summary>
        private bool ReadResponse(CommandProtocol command)
        {
            if (!DoRead)
            {
                UpdateLaserStateGui(-2, "Message handler thread ended.");
                return false;
            }

            var hasMessage = this._messageMap.ContainsKey(YLPAPDLaserDevice._messageId);

            var timeCount = 0;
            while (!hasMessage && timeCount++ < 20)
            {
                Thread.Sleep(50);
                hasMessage = this._messageMap.ContainsKey(YLPAPDLaserDevice._messageId);
            }
            if (hasMessage)
            {
                this._messageMap.Remove(YLPAPDLaserDevice._messageId);
            }
            else
            {
                var text = "err: Response to '" + command.OpCode + "' could not be read.";
                AppendMessage(text);
                UpdateMessagesGui();
                UpdateLaserStateGui(-1, "Communication error");
                IsInitialized = false;
            }
            return hasMessage;
        }

        private void SetPulseWidthIndex(int pulseWidthIndex)
        {
            // OpticalPulseWidthCount comes from the last mode listing, e.g. with 3 modes the
            // allowed indices are 0, 1 and 2.
            if (pulseWidthIndex >= LaserProfile.OpticalPulseWidthCount)
            {
                throw new ApplicationException(
                    $"Invalid value for pulse width index. Given value is {pulseWidthIndex}. " +
                    $"The value must be less than {LaserProfile.OpticalPulseWidthCount}.");
            }

            if (pulseWidthIndex == _lastSentApdIndex) return;

            // Same sequence as SetPulseWidth: emission enable off, switch mode, enable on, then
            // wait up to about 1.2 s for readiness before recording the index.
            DisarmLaser();
            var command = this.SetApdModeIndexCommand(pulseWidthIndex);
            Logger.Info($"Device {this.PluginMetadata.ShortLabel} is setting pulse width index = {pulseWidthIndex}.");
            SendAndReadCommand(command);
            ArmLaser();
            int timeCount = 0;
            while (!CheckOnLaserReadySerial())
            {
                Thread.Sleep(100);
                if (timeCount++ > 10) break;
            }

            _lastSentApdIndex = pulseWidthIndex;
        }
    }
}
