/*
 * Drives a Gardasoft lighting controller through the Gardasoft Controller API, using that API's
 * shared ControllerManager to discover devices and each channel's string-keyed Registers to read
 * and write values. Connect picks the discovered controller whose ID matches the saved
 * ControllerID, or else the first one found. It opens that controller and subscribes to its status
 * events, then syncs ChannelDataList with the device channel by channel. The upload, download and
 * status methods need a successful Connect first, because they read _controller and IsConnected.
 * The settings dialog flow snapshots ControllerID and the channel list in DoShowUI, commits the
 * dialog's values in DoShowUICallback, and ResetInputData restores the snapshot.
 * SetChannelBrightness coordinates with the command-status handler through a ManualResetEvent so a
 * caller can wait for the device to confirm a write.
 */
using Gardasoft.Controller.API.EventsArgs;
using Gardasoft.Controller.API.Managers;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.IlluminationControllersPlugin.Base;
using OBNELIN.Marker.IlluminationControllersPlugin.Properties;
using OBNELIN.Marker.Plugin;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;

namespace OBNELIN.Marker.IlluminationControllersPlugin.Gardasoft
{
    [PluginMetadata(Title, Title, "c:\\build\\workspace\\LaserProcessing_v2.4.0\\OBNELIN.Marker\\OBNELIN.Marker.IlluminationControllersPlugin\\Gardasoft\\GardasoftIlluminationController.cs")]
    public class GardasoftIlluminationController : BasePluginIlluminationController
    {
        public const string Title = "Gardasoft Illumination Controller";

        #region Settings Specific Data

        /// <summary>
        /// Created only by DoShowUI and null before that; every UI update in Connect and
        /// PopupControllerStatus checks it for null first.
        /// </summary>
        private IlluminationControllerSettingView _gardasoftIlluminationControllerSettingView;

        /// <summary>
        /// Channel registers are indexed by name, so each key is the text of a Register.Channel
        /// enum member; the string is built again on each access.
        /// </summary>
        internal static string RegisterBrightness => global::Gardasoft.Controller.API.Model.Register.Channel.Brightness.ToString();
        internal static string RegisterBrightness2 => global::Gardasoft.Controller.API.Model.Register.Channel.Brightness2.ToString();
        internal static string RegisterChannelMode => global::Gardasoft.Controller.API.Model.Register.Channel.ChannelMode.ToString();
        internal static string RegisterChannelTriggerInput => global::Gardasoft.Controller.API.Model.Register.Channel.ChannelTriggerInput.ToString();
        internal static string RegisterPluseDelay => global::Gardasoft.Controller.API.Model.Register.Channel.PulseDelay.ToString();
        internal static string RegisterPluseWidth => global::Gardasoft.Controller.API.Model.Register.Channel.PulseWidth.ToString();
        internal static string RegisterChannelRetrigger => global::Gardasoft.Controller.API.Model.Register.Channel.ChannelRetrigger.ToString();
        internal static string RegisterChannelVoltgeRating => global::Gardasoft.Controller.API.Model.Register.Channel.ChannelVoltageRating.ToString();
        internal static string RegisterChannelCurrentRating => global::Gardasoft.Controller.API.Model.Register.Channel.ChannelCurrentRating.ToString();
        /// <summary>
        /// These three use the same enum members as RegisterChannelVoltgeRating, RegisterPluseDelay
        /// and RegisterPluseWidth, so each pair gives the same register key.
        /// </summary>
        internal static string RegisterChannelVoltageRating => global::Gardasoft.Controller.API.Model.Register.Channel.ChannelVoltageRating.ToString();
        internal static string RegisterPulseDelay => global::Gardasoft.Controller.API.Model.Register.Channel.PulseDelay.ToString();
        internal static string RegisterPulseWidth => global::Gardasoft.Controller.API.Model.Register.Channel.PulseWidth.ToString();

        #endregion Settings Specific Data

        #region Hardware

        /// <summary>
        /// Shared instance from ControllerManager.Instance(); DiscoverControllers makes it rescan
        /// and then wraps the controllers it lists.
        /// </summary>
        private readonly ControllerManager _controllerManager;
        /// <summary>
        /// Controllers returned from a discover
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public IEnumerable<GardasoftController> Controllers { get; set; }
        
        /// <summary>
        /// Set from the open controller's channel count in Connect; it bounds the loop in
        /// ApplyChannelDataListToController and the index check in UploadChannelDataToController,
        /// and ReleaseController leaves it unchanged.
        /// </summary>
        public int NumberOfChannels { get; set; }

        /// <summary>
        /// The controller currently in use: null until Connect picks one, and set back to null by
        /// ReleaseController.
        /// </summary>
        private GardasoftController _controller;

        /// <summary>
        /// For the "Gardasoft SC10" label it shows "SC10: " plus the controller ID, falling back to
        /// the serial number when the ID is null; for example, ID null and serial 1234 gives "SC10:
        /// 1234". Any other label is returned as it is.
        /// </summary>
        public override string ControllerDisplayName
        {
            get
            {
                var shortLabel = this.PluginMetadata.ShortLabel;
                return shortLabel == "Gardasoft SC10" ?
                    "SC10: " + (this.ControllerID ?? this.SerialNumber) :
                    shortLabel;
            }
        }

        #endregion Hardware

        /// <summary>
        /// Together with _backupChannelDataList, this is the snapshot DoShowUI takes when the
        /// settings UI opens; ResetInputData puts it back.
        /// </summary>
        private string _backupControllerId;
        /// <summary>
        /// Filled with new ChannelConfigurationData objects built from each non-null entry of
        /// ChannelDataList; null entries are dropped from the snapshot.
        /// </summary>
        private readonly List<ChannelConfigurationData> _backupChannelDataList = new List<ChannelConfigurationData>();
        /// <summary>
        /// Starts unsignalled and is set when a command completes or fails. SetChannelBrightness
        /// resets it before each write.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        /// <summary>
        /// Starts with an empty controller list so that DoShowUI and GetSelectedController can
        /// enumerate Controllers before any discovery; logs the API version only when info logging
        /// is on.
        /// </summary>
        public GardasoftIlluminationController()
        {
            _controllerManager = ControllerManager.Instance();
            Controllers = new List<GardasoftController>();
            if (Logger.IsInfoEnabled)
            {
                Logger.Info(Resources.LogIlluminationControllerVersion + _controllerManager.APIInfo.Version);
            }
        }

        #region Device Controller

        /// <summary>
        /// Switches to the controller with the given ID and returns a new wrapper around whatever
        /// _controller is afterwards, carrying downloaded controller data. That data is null when
        /// the connection did not come up. If the ID matches no discovered controller, Connect
        /// falls back to the first one found.
        /// </summary>
        public override object Connect(IIlluminationController controller)
        {
            Logger.Info(Resources.LogIlluminationControllerStartConnect + controller.ControllerID);
            this.ControllerID = controller.ControllerID;
            // The release must come first: it sets _controller to null, which makes the
            // parameterless Connect rediscover instead of reopening the previous controller.
            ReleaseController();
            Connect();
            return new GardasoftController(_controller)
            {
                ControllerData = DownloadControllerDataFromController()
            };
        }

        /// <summary>
        /// With no controller held, it runs discovery and chooses one; when none is found it logs
        /// and returns without raising Connected. Otherwise it subscribes to events, opens the
        /// device, reads the channel count, serial number and ID, and syncs the channel data. It
        /// then refreshes the settings view if one is open. An exception clears IsConnected, and
        /// Connected is raised in both the success and the exception case.
        /// </summary>
        public override void Connect()
        {
            if (_controller == null)
            {
                Logger.Info(Resources.LogIlluminationControllerStartAutoConnect);
                DiscoverControllers();
                if (Controllers.Any())
                {
                    // When ControllerID matches none of the discovered controllers, the first one
                    // is taken, and the assignment below then overwrites ControllerID with that
                    // controller's ID.
                    _controller = Controllers.FirstOrDefault(c => IsSelectedController(c)) ?? Controllers.First();
                }
                else
                {
                    _controller = null;
                }
                if (_controller == null)
                {
                    Logger.Warn(Resources.LogIlluminationControllerNoControllerFound);
                    return;
                }
            }
            try
            {
                Logger.Info(Resources.LogIlluminationControllerStartConnectToController + _controller.ControllerID);
                // ReleaseController detaches these same three handlers before it closes the
                // device.
                _controller.StatusChanged += Controller_StatusChanged;
                _controller.ConnectionStatusChanged += Controller_ConnectionStatusChanged;
                _controller.CommandStatusChanged += Controller_CommandStatusChanged;
                _controller.Open();
                // IsConnected must be true before the channel data is applied, because
                // DownloadChannelDataFromController, used for channels with no stored entry,
                // returns null while disconnected.
                IsConnected = true;
                NumberOfChannels = _controller.Channels.Count;
                SerialNumber = _controller.SerialNumber.ToString();
                ControllerID = _controller.ControllerID;
                // Stored settings win over the device's current values: stored entries are written
                // to the device, and only channels without an entry are read from it.
                ApplyChannelDataListToController();

                if (_gardasoftIlluminationControllerSettingView != null)
                {
                    _gardasoftIlluminationControllerSettingView.IsConnected = IsConnected;
                }

                // Reached only when opening and syncing threw nothing; the catch path leaves
                // IsInitialized as it was.
                IsInitialized = true;

                if (_gardasoftIlluminationControllerSettingView != null)
                {
                    // Replaces the dialog's list with the controllers found by discovery and
                    // reselects the one whose ID now equals ControllerID.
                    _gardasoftIlluminationControllerSettingView.Controllers = new ObservableCollection<IIlluminationController>(Controllers);
                    _gardasoftIlluminationControllerSettingView.SelectedController = GetSelectedController();
                }
                if (Logger.IsDebugEnabled)
                {
                    // PopupConfigData reads every register of every channel, so the dump is built
                    // only when debug logging is on.
                    Logger.Debug(PopupConfigData());
                }
            }
            catch (Exception ex)
            {
                // _controller stays assigned and subscribed after a failure, so a later Connect
                // skips discovery and tries to open the same controller again.
                IsConnected = false;
                Logger.Error(Resources.LogIlluminationControllerConnectToControllerFailed, ex);
            }
            InvokeConnected();
        }

        /// <summary>
        /// Asks the manager to rescan, then wraps each controller it reports. Select is deferred,
        /// so every enumeration of Controllers builds fresh wrappers from the manager's current
        /// list until DoShowUICallback replaces it with a List.
        /// </summary>
        public override IEnumerable<IIlluminationController> DiscoverControllers()
        {
            if (Logger.IsInfoEnabled)
            {
                Logger.Info(Resources.LogIlluminationControllerStartDiscovering);
            }
            _controllerManager.DiscoverControllers();
            Controllers = _controllerManager.Controllers
                .Select(c => new GardasoftController(c));
            if (Logger.IsInfoEnabled)
            {
                Logger.Info(string.Format(Resources.LogIlluminationControllerDiscoveringEnded, Controllers.Count()));
            }
            return Controllers;
        }

        /// <summary>
        /// Send all channel parameters to the controller
        /// </summary>
        private void ApplyChannelDataListToController()
        {
            // Walks channels 0 to NumberOfChannels - 1. For example, with 2 stored entries on a
            // 4-channel controller, channels 0 and 1 are uploaded, while channels 2 and 3 are
            // downloaded and appended. Stored entries past the channel count are left untouched.
            Logger.Debug(string.Format(Resources.LogIlluminationControllerApplyChannelData, NumberOfChannels));
            for (int index = 0; index < NumberOfChannels; index++)
            {
                if (ChannelDataList.Count > index)
                {
                    UploadChannelDataToController(ChannelDataList[index], index);
                }
                else
                {
                    var channelData = DownloadChannelDataFromController(index);
                    // Labels are 1-based: channel index 2 is named with the number 3 through
                    // PanelLabelChannel, replacing whatever name the download set.
                    channelData.Name = string.Format(IlluminationResource.PanelLabelChannel, index + 1);
                    ChannelDataList.Add(channelData);
                }
            }
        }

        /// <summary>
        /// Send the given channel parameters to the controller
        /// </summary>
        public override void UploadChannelDataToController(ChannelConfigurationData channelData, int channelIndex)
        {
            // Logs a warning and writes nothing when no controller is open, the data is null, or
            // the index is at or past NumberOfChannels.
            if (_controller == null || channelData == null || channelIndex >= NumberOfChannels)
            {
                // The message marks the controller and the data each as null or OK, and includes
                // the index and the channel count.
                Logger.Warn(string.Format(Resources.LogIlluminationControllerUploadChannelFailed,
                    _controller == null ? Resources.LogIlluminationControllerControllerNull : Resources.LogIlluminationControllerControllerOK,
                    channelData == null ? Resources.LogIlluminationControllerControllerNull : Resources.LogIlluminationControllerControllerOK,
                    channelIndex, NumberOfChannels));
                return;
            }
            Logger.Info(string.Format(Resources.LogIlluminationControllerUploadChannel, channelIndex));

            // Assigning CurrentValue is how each value is sent to the channel; nine registers are
            // set in this fixed order, with mode and trigger input first.
            var gardasoftChannel = _controller.Channels[channelIndex];
            gardasoftChannel.Registers[RegisterChannelMode].CurrentValue = channelData.ChannelMode;
            gardasoftChannel.Registers[RegisterChannelTriggerInput].CurrentValue = channelData.ChannelTriggerInput;
            gardasoftChannel.Registers[RegisterBrightness].CurrentValue = channelData.Brightness;
            gardasoftChannel.Registers[RegisterBrightness2].CurrentValue = channelData.Brightness2;
            gardasoftChannel.Registers[RegisterPluseDelay].CurrentValue = channelData.PulseDelay;
            gardasoftChannel.Registers[RegisterPluseWidth].CurrentValue = channelData.PulseWidth;
            gardasoftChannel.Registers[RegisterChannelRetrigger].CurrentValue = channelData.ChannelRetrigger;
            gardasoftChannel.Registers[RegisterChannelVoltgeRating].CurrentValue = channelData.ChannelVoltageRating;
            gardasoftChannel.Registers[RegisterChannelCurrentRating].CurrentValue = channelData.ChannelCurrentRating;
        }

        /// <summary>
        /// Writes one named register on one channel; name is a register key such as
        /// RegisterBrightness. When isBlocked is true, nothing is written and the requested value
        /// is returned unchanged.
        /// </summary>
        public override double SetControllerValue(int channelIndex, string name, double value, bool isBlocked, bool isResultToRetrieve = false, bool sendTrigger = false)
        {
            if (Logger.IsDebugEnabled) {
                Logger.Debug(string.Format(Resources.LogIlluminationControllerSetControllerValue, channelIndex, name, value));
            }

            if (isBlocked)
            {
                Logger.Warn(string.Format(Resources.LogIlluminationControllerSetControllerValueIsBlocked, channelIndex, name, value));
                return value;
            }

            var gardasoftChannel = _controller.Channels[channelIndex];
            var register = gardasoftChannel.Registers[name];
            // With isResultToRetrieve, the return value is read back from the register after the
            // write and converted to double; otherwise the caller's value is returned.
            register.CurrentValue = value;
            if (isResultToRetrieve) {
                value = Convert.ToDouble(register.CurrentValue);
            }

            if (Logger.IsDebugEnabled) {
                Logger.Debug(string.Format(Resources.LogIlluminationControllerSetControllerValueResult, channelIndex, name, value));
            }
            return value;
        }

        /// <summary>
        /// Fills the three ref values from the channel's pulse delay, pulse width and retrigger
        /// registers; when isBlocked is true, the caller's values are left as they were.
        /// </summary>
        internal void GetPulseTriggerData(int channelIndex, ref double pulseDelay, ref double pulseWidth, ref double channelRetrigger, bool isBlocked)
        {
            if (isBlocked)
            {
                return;
            }
            var gardasoftChannel = _controller.Channels[channelIndex];
            pulseDelay = Convert.ToDouble(gardasoftChannel.Registers[RegisterPluseDelay].CurrentValue);
            pulseWidth = Convert.ToDouble(gardasoftChannel.Registers[RegisterPluseWidth].CurrentValue);
            channelRetrigger = Convert.ToDouble(gardasoftChannel.Registers[RegisterChannelRetrigger].CurrentValue);
        }

        /// <summary>
        /// Builds a channel configuration from the device. It starts from Copy() of the stored
        /// entry for that index, or of a new entry when none is stored, then overwrites the trigger
        /// input, brightness, pulse, retrigger, rating and mode fields from the registers. It
        /// returns null while disconnected.
        /// </summary>
        public override ChannelConfigurationData DownloadChannelDataFromController(int channelIndex) {
            Logger.Debug(string.Format(Resources.LogIlluminationControllerDownloadChannel, channelIndex));

            if (!IsConnected) {
                Logger.Warn(Resources.LogIlluminationControllerDownloadChannelDataNotConnected);
                return null;
            }

            var gardasoftChannel = _controller.Channels[channelIndex];
            // The register value is cast straight to the API's ChannelMode enum; the switch below
            // maps it onto the plugin's own mode type.
            var channelMode = (global::Gardasoft.Controller.API.Model.Register.ChannelMode)gardasoftChannel.Registers[RegisterChannelMode].CurrentValue;
            var result = ChannelDataList.Count > channelIndex ?
                ChannelDataList[channelIndex] :
                null;
            if (result == null) {
                result = new ChannelConfigurationData();
            }

            var data = result.Copy();
            data.SetChanelIndex(channelIndex);
            // A name is filled in only when the copy has none: it takes the stored entry's Name,
            // or the 1-based default label when that is null, and only this branch sets
            // IsConnected to true.
            if (string.IsNullOrEmpty(data.Name))
            {
                data.Name = result?.Name ?? string.Format(IlluminationResource.PanelLabelChannel, channelIndex + 1);
                data.IsConnected = true;
            }
            data.ChannelTriggerInput = Convert.ToInt32(gardasoftChannel.Registers[RegisterChannelTriggerInput].CurrentValue);
            // Both brightness values are rounded to one decimal place, so 37.46 becomes 37.5; the
            // pulse and rating values are kept unrounded.
            data.Brightness = Math.Round(Convert.ToDouble(gardasoftChannel.Registers[RegisterBrightness].CurrentValue), 1);
            data.Brightness2 = Math.Round(Convert.ToDouble(gardasoftChannel.Registers[RegisterBrightness2].CurrentValue), 1);
            data.PulseDelay = Convert.ToDouble(gardasoftChannel.Registers[RegisterPluseDelay].CurrentValue);
            data.PulseWidth = Convert.ToDouble(gardasoftChannel.Registers[RegisterPluseWidth].CurrentValue);
            data.ChannelRetrigger = Convert.ToDouble(gardasoftChannel.Registers[RegisterChannelRetrigger].CurrentValue);
            data.ChannelVoltageRating = Convert.ToDouble(gardasoftChannel.Registers[RegisterChannelVoltgeRating].CurrentValue);
            data.ChannelCurrentRating = Convert.ToDouble(gardasoftChannel.Registers[RegisterChannelCurrentRating].CurrentValue);
            // Any mode outside these four cases leaves ChannelMode as it came from the copied
            // entry.
            switch (channelMode) {
                case global::Gardasoft.Controller.API.Model.Register.ChannelMode.Continuous:
                    data.ChannelMode = ChannelConfigurationData.ObnelinChannelMode.Continuous;
                    break;
                case global::Gardasoft.Controller.API.Model.Register.ChannelMode.Pulse:
                    data.ChannelMode = ChannelConfigurationData.ObnelinChannelMode.Pulse;
                    break;
                case global::Gardasoft.Controller.API.Model.Register.ChannelMode.Switched:
                    data.ChannelMode = ChannelConfigurationData.ObnelinChannelMode.Switched;
                    break;
                case global::Gardasoft.Controller.API.Model.Register.ChannelMode.Selected:
                    data.ChannelMode = ChannelConfigurationData.ObnelinChannelMode.Selected;
                    break;
            }
            return data;
        }

        /// <summary>
        /// Reads fifteen limit, measurement and counter registers into a ChannelStatusData, and
        /// returns null while disconnected. The three counters go through UInt32 and are then cast
        /// to int, so in an unchecked context 4294967295 becomes -1.
        /// </summary>
        public override ChannelStatusData DownloadChannelStatusDataFromController(int channelIndex)
        {
            if (!IsConnected)
            {
                return null;
            }
            var gardasoftChannel = _controller.Channels[channelIndex];
            return new ChannelStatusData()
            {
                MaximumBrightness = Convert.ToSingle(gardasoftChannel.Registers[global::Gardasoft.Controller.API.Model.Register.Channel.MaximumBrightness.ToString()].CurrentValue),
                MaximumCurrentRating = Convert.ToSingle(gardasoftChannel.Registers[global::Gardasoft.Controller.API.Model.Register.Channel.MaximumCurrentRating.ToString()].CurrentValue),
                MaximumPulseWidth = Convert.ToSingle(gardasoftChannel.Registers[global::Gardasoft.Controller.API.Model.Register.Channel.MaximumPulseWidth.ToString()].CurrentValue),
                ChannelLoadCurrent = Convert.ToSingle(gardasoftChannel.Registers[global::Gardasoft.Controller.API.Model.Register.Channel.ChannelLoadCurrent.ToString()].CurrentValue),
                ChannelLoadVoltage = Convert.ToSingle(gardasoftChannel.Registers[global::Gardasoft.Controller.API.Model.Register.Channel.ChannelLoadVoltage.ToString()].CurrentValue),
                ChannelTransistorVoltage = Convert.ToSingle(gardasoftChannel.Registers[global::Gardasoft.Controller.API.Model.Register.Channel.ChannelTransistorVoltage.ToString()].CurrentValue),
                ChannelTransistorVoltageMin = Convert.ToSingle(gardasoftChannel.Registers[global::Gardasoft.Controller.API.Model.Register.Channel.ChannelTransistorVoltageMin.ToString()].CurrentValue),
                ChannelSafePowerVoltage = Convert.ToSingle(gardasoftChannel.Registers[global::Gardasoft.Controller.API.Model.Register.Channel.ChannelSafePowerVoltage.ToString()].CurrentValue),
                ChannelTransistorPower = Convert.ToSingle(gardasoftChannel.Registers[global::Gardasoft.Controller.API.Model.Register.Channel.ChannelTransistorPower.ToString()].CurrentValue),
                ChannelLoadPower = Convert.ToSingle(gardasoftChannel.Registers[global::Gardasoft.Controller.API.Model.Register.Channel.ChannelLoadPower.ToString()].CurrentValue),
                ChannelExpectedLoadVoltage = Convert.ToSingle(gardasoftChannel.Registers[global::Gardasoft.Controller.API.Model.Register.Channel.ChannelExpectedLoadVoltage.ToString()].CurrentValue),
                ChannelDutyCycle = Convert.ToSingle(gardasoftChannel.Registers[global::Gardasoft.Controller.API.Model.Register.Channel.ChannelDutyCycle.ToString()].CurrentValue),
                ChannelTriggerCount = (int)Convert.ToUInt32(gardasoftChannel.Registers[global::Gardasoft.Controller.API.Model.Register.Channel.ChannelTriggerCount.ToString()].CurrentValue),
                ChannelInputStatus = (int)Convert.ToUInt32(gardasoftChannel.Registers[global::Gardasoft.Controller.API.Model.Register.Channel.ChannelInputStatus.ToString()].CurrentValue),
                ChannelMeasurementsValid = (int)Convert.ToUInt32(gardasoftChannel.Registers[global::Gardasoft.Controller.API.Model.Register.Channel.ChannelMeasurementsValid.ToString()].CurrentValue)
            };
        }

        // Status Update Helper

        private void PopupControllerStatus(string message)
        {
            // Does nothing until DoShowUI has created the settings view; after that it sets
            // LastMessage and appends the message to the view's list.
            if (_gardasoftIlluminationControllerSettingView == null)
            {
                return;
            }
            _gardasoftIlluminationControllerSettingView.LastMessage = message;
            _gardasoftIlluminationControllerSettingView.AddMessageToList(_gardasoftIlluminationControllerSettingView.LastMessage);
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug(Resources.LogIlluminationControllerMessagePopup + message);
            }
        }

        /// <summary>
        /// Logs the status change when debug logging is on and always forwards the new status text
        /// to the settings view.
        /// </summary>
        private void Controller_StatusChanged(object sender, ControllerStatusChangedEventArgs e)
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug(string.Format(Resources.LogIlluminationControllerStatus, 
                    e.ControllerCaption, e.ControllerStatus));
            }
            PopupControllerStatus(string.Format(Resources.LogIlluminationControllerStatusMessage, e.ControllerStatus));

        }

        /// <summary>
        /// Logs the connection change when debug logging is on and always forwards the new
        /// connection status to the settings view.
        /// </summary>
        private void Controller_ConnectionStatusChanged(object sender, ControllerConnectionStatusChangedEventArgs e)
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug(string.Format(Resources.LogIlluminationControllerConnection,
                 e.ControllerCaption, e.ConnectionStatus));
            }
            PopupControllerStatus(string.Format(Resources.LogIlluminationControllerConnectionMessage, e.ConnectionStatus));

        }

        /// <summary>
        /// Logs every command status. It shows a status in the settings view when debug logging is
        /// on, or when the command finished as Complete or Failed and its LastCommand differs from
        /// the LogIlluminationControllerStart text. Either of those two outcomes signals
        /// _resetEvent.
        /// </summary>
        private void Controller_CommandStatusChanged(object sender, ControllerCommandStatusChangedEventArgs e)
        {
            var msg = e.GetTrimmedMessage();
            // The sender is cast to the API controller interface so that its LastCommand and
            // LastResponse can be read.
            var controller = sender as global::Gardasoft.Controller.API.Interfaces.IController;
            if (Logger.IsInfoEnabled)
            {
                Logger.Info(string.Format(Resources.LogIlluminationControllerCommand, e.ControllerCaption, e.ControllerCommandStatus, msg));
            }
            if (Logger.IsDebugEnabled ||
                ((controller.LastCommand != Resources.LogIlluminationControllerStart) &&
                (e.ControllerCommandStatus == ControllerCommandStatus.Complete ||
                e.ControllerCommandStatus == ControllerCommandStatus.Failed)))
            {
                PopupControllerStatus(string.Format(Resources.LogIlluminationControllerCommandMessage, e.ControllerCommandStatus, msg));
            }
            // Only Complete and Failed release a waiting SetChannelBrightness; any other status
            // leaves it waiting until its timeout.
            if (e.ControllerCommandStatus == ControllerCommandStatus.Complete)
            {
                // Wakes any SetChannelBrightness call waiting with a timeout.
                _resetEvent.Set();
            }
            if (e.ControllerCommandStatus == ControllerCommandStatus.Failed)
            {
                // Wakes any SetChannelBrightness call waiting with a timeout.
                _resetEvent.Set();
                if (Logger.IsDebugEnabled)
                {
                    // Logs the failed command together with the first line of the device's reply.
                    Logger.Debug(Resources.LogIlluminationControllerReply + controller.LastCommand + Resources.LogIlluminationControllerReplyBy + controller.LastResponse.TrimNewLineOrNull());
                }
            }
        }

        /// <summary>
        /// Raises Disconnected even when no controller was open, because ReleaseController returns
        /// early in that case without throwing.
        /// </summary>
        public override void Disconnect()
        {
            Logger.Info(Resources.LogIlluminationControllerDisconnect);
            ReleaseController();
            InvokeDisconnected();
        }

        /// <summary>
        /// Clears IsConnected first, even when no controller is held. The handlers are detached
        /// before Close so later events from the closed device no longer reach this instance.
        /// Nulling _controller makes the next Connect run discovery again.
        /// </summary>
        private void ReleaseController()
        {
            Logger.Debug(Resources.LogIlluminationControllerReleaseController);
            IsConnected = false;
            if (_controller == null)
            {
                Logger.Info(Resources.LogIlluminationControllerReleaseStop);
                return;
            }
            _controller.StatusChanged -= Controller_StatusChanged;
            _controller.ConnectionStatusChanged -= Controller_ConnectionStatusChanged;
            _controller.CommandStatusChanged -= Controller_CommandStatusChanged;
            _controller.Close();
            _controller = null;
        }

        /// <summary>
        /// Reads controller-level registers such as error code, trigger settings, keyboard lock,
        /// temperature, supply voltage and IDs into a ControllerData; it returns null and logs
        /// while disconnected.
        /// </summary>
        public override ControllerData DownloadControllerDataFromController()
        {
            if (!IsConnected)
            {
                Logger.Info(Resources.LogIlluminationControllerDownloadControllerDataFailed);
                return null;
            }
            Logger.Debug(Resources.LogIlluminationControllerDownloadControllerData);
            return new ControllerData()
            {
                ErrorCode = Convert.ToInt32(_controller.Registers[global::Gardasoft.Controller.API.Model.Register.Controller.ErrorCode.ToString()].CurrentValue),
                EventCode1 = Convert.ToInt32(_controller.Registers[global::Gardasoft.Controller.API.Model.Register.Channel.ChannelTriggerCount.ToString()].CurrentValue),
                EventCode2 = Convert.ToInt32(_controller.Registers[global::Gardasoft.Controller.API.Model.Register.Channel.ChannelInputStatus.ToString()].CurrentValue),
                ReturnCode = Convert.ToInt32(_controller.Registers[global::Gardasoft.Controller.API.Model.Register.Channel.ChannelMeasurementsValid.ToString()].CurrentValue),
                InternalTriggerMode = Convert.ToInt32(_controller.Registers[global::Gardasoft.Controller.API.Model.Register.Controller.InternalTriggerMode.ToString()].CurrentValue),
                InternalTriggerPeriod = Convert.ToInt32(_controller.Registers[global::Gardasoft.Controller.API.Model.Register.Controller.InternalTriggerPeriod.ToString()].CurrentValue),
                KeyboardLock = Convert.ToInt32(_controller.Registers[global::Gardasoft.Controller.API.Model.Register.Controller.KeyboardLock.ToString()].CurrentValue),
                KeyboardLockCode = Convert.ToInt32(_controller.Registers[global::Gardasoft.Controller.API.Model.Register.Controller.KeyboardLockCode.ToString()].CurrentValue),
                DirectCommandReply = Convert.ToString(_controller.Registers[global::Gardasoft.Controller.API.Model.Register.Controller.DirectCommandReply.ToString()].CurrentValue),
                ControllerTemperature = Convert.ToSingle(_controller.Registers[global::Gardasoft.Controller.API.Model.Register.Controller.ControllerTemperature.ToString()].CurrentValue),
                SupplyVoltage = Convert.ToSingle(_controller.Registers[global::Gardasoft.Controller.API.Model.Register.Controller.SupplyVoltage.ToString()].CurrentValue),
                ControllerManufacturerID = Convert.ToInt32(_controller.Registers[global::Gardasoft.Controller.API.Model.Register.Controller.ControllerManufacturerID.ToString()].CurrentValue),
                ControllerRangeID = Convert.ToInt32(_controller.Registers[global::Gardasoft.Controller.API.Model.Register.Controller.ControllerRangeID.ToString()].CurrentValue),
                ControllerSpecialID = Convert.ToInt32(_controller.Registers[global::Gardasoft.Controller.API.Model.Register.Controller.ControllerSpecialID.ToString()].CurrentValue)
            };
        }

        #endregion Device Controller

        #region PluginSettings

        /// <summary>
        /// Matches on ControllerID and returns null when the saved ID is not among the current
        /// Controllers.
        /// </summary>
        private IIlluminationController GetSelectedController()
        {
            return Controllers.FirstOrDefault(c => c.ControllerID == ControllerID);
        }

        /// <summary>
        /// Snapshots ControllerID and the non-null channel entries for ResetInputData, then builds
        /// the settings view with this plugin as DataContext and passes it ChannelDataList itself.
        /// ConnectedController wraps _controller even when that is null.
        /// </summary>
        protected override System.Windows.Controls.Control DoShowUI(string id)
        {
            _backupControllerId = ControllerID;
            _backupChannelDataList.Clear();
            foreach (ChannelConfigurationData channelData in ChannelDataList)
            {
                if (channelData != null)
                {
                    _backupChannelDataList.Add(new ChannelConfigurationData(channelData));
                }
            }
            _gardasoftIlluminationControllerSettingView = new IlluminationControllerSettingView
            {
                DataContext = this,
                Controllers = new ObservableCollection<IIlluminationController>(Controllers),
                SelectedController = GetSelectedController(),
                ConnectedController = new GardasoftController(_controller),
                IsAutoConnect = IsAutoConnect,
                IsConnected = IsConnected,
                ChannelDataList = ChannelDataList
            };
            // IsSettingsDialogCancelled starts as true and only DoShowUICallback clears it, so
            // closing the dialog any other way counts as a cancel.
            IsSettingsDialogOpen = true;
            IsSettingsDialogCancelled = true;
            _gardasoftIlluminationControllerSettingView.ShowChannelData(0);
            return _gardasoftIlluminationControllerSettingView;
        }

        /// <summary>
        /// Commits the dialog by copying its controllers, keeping only GardasoftController entries,
        /// along with its ID, serial number, channel list and auto-connect flag, back into the
        /// plugin. It then clears the cancel flag and notifies listeners. Nothing is reconnected
        /// here; a changed ControllerID takes effect on the next Connect.
        /// </summary>
        protected override void DoShowUICallback(OBNELIN.Marker.Plugin.GUI.PluginSettingsView pluginSettingView)
        {
            var tempSettingView = (IlluminationControllerSettingView)pluginSettingView.CustomSettingsView;
            // Building a List fixes the set of wrappers and ends the deferred re-wrapping set up
            // in DiscoverControllers.
            Controllers = new List<GardasoftController>(tempSettingView.Controllers.OfType<GardasoftController>());
            ControllerID = tempSettingView.ControllerID;
            SerialNumber = tempSettingView.SerialNumber?.ToString();
            ChannelDataList = tempSettingView.ChannelDataList;
            IsAutoConnect = tempSettingView.IsAutoConnect;
            IsSettingsDialogCancelled = false;
            IsDirtyEventHandler?.Invoke();
        }

        /// <summary>
        /// Restores the DoShowUI snapshot into the existing ChannelDataList and pushes it to the
        /// device. If DoShowUI never ran, the backup is empty, so the list is emptied and
        /// ApplyChannelDataListToController reads every channel back from the device.
        /// </summary>
        public override void ResetInputData()
        {
            Logger.Debug(Resources.LogIlluminationControllerReset);
            ControllerID = _backupControllerId;
            ChannelDataList.Clear();
            foreach (ChannelConfigurationData channelData in _backupChannelDataList)
            {
                ChannelDataList.Add(channelData);
            }
            ApplyChannelDataListToController();
        }

        #endregion PluginSettings

        #region IPlugingraphicsIO Methods

        /// <summary>
        /// Writes the brightness and reads it back. When timeOut is positive, it then waits up to
        /// that many milliseconds for a Complete or Failed command event; a timeOut of 0 or less
        /// skips the wait. A timeout only logs a warning, and the read-back value is returned
        /// either way.
        /// </summary>
        public override double SetChannelBrightness(int channelIndex, double brightness, int timeOut)
        {
            if (Logger.IsInfoEnabled)
            {
                Logger.Info(string.Format(Resources.LogIlluminationControllerSetBrightness, channelIndex, brightness, timeOut));
            }
            // The reset must come before the write: a signal left over from an earlier command
            // would end the wait at once, and resetting after the write could erase the signal for
            // this one.
            _resetEvent.Reset();
            // isBlocked is false, so the write always happens; isResultToRetrieve is true, so the
            // result is the register's read-back value.
            var result = SetControllerValue(channelIndex, RegisterBrightness, brightness, false, true);
            if (timeOut > 0 && !_resetEvent.WaitOne(timeOut))
            {
                Logger.Warn(string.Format(Resources.LogIlluminationControllerSetBrightnessTimeout, channelIndex, brightness));
            }
            if (Logger.IsInfoEnabled)
            {
                // The success line is logged even after a timeout warning.
                Logger.Info(string.Format(Resources.LogIlluminationControllerSetBrightnessSuccess, channelIndex, brightness));
            }
            return result;
        }

        #endregion IPlugingraphicsIO Methods

        /// <summary>
        /// Builds a multi-line text with the manufacturer and serial number, then, for each
        /// channel, its index and number followed by every register's name, value and type name; it
        /// returns an empty string when no controller is held.
        /// </summary>
        private string PopupConfigData()
        {
            if (_controller == null)
            {
                return string.Empty;
            }
            var buffer = new System.Text.StringBuilder();
            buffer.AppendLine(string.Format(Resources.LogIlluminationControllerPopupConfigData,
                _controller.Manufacturer, _controller.Manufacturer, _controller.SerialNumber));
            for (int index = 0; index < _controller.Channels.Count; index++)
            {
                var channel = _controller.Channels[index];
                buffer.AppendLine(string.Format(Resources.LogIlluminationControllerPopupConfigChannel, index, channel.Number));
                var registers = channel.Registers;
                buffer.AppendLine(Resources.LogIlluminationControllerPopupConfigChannelData + registers.Name);
                foreach(var item in channel.Registers)
                {
                    buffer.AppendLine(string.Format(Resources.LogIlluminationControllerPopupConfigItem, item.Name, item.CurrentValue, item.CurrentValueType.Name));
                }
            }
            return buffer.ToString();
        }

        /// <summary>
        /// Used by Connect to choose a controller; string == compares ordinally, so ID matching is
        /// case-sensitive.
        /// </summary>
        private bool IsSelectedController(GardasoftController c)
        {
            return c.ControllerID == ControllerID;
        }
    }

    /// <summary>
    /// Extension helpers that cut controller reply text down to its first line.
    /// </summary>
    internal static class Helper
    {
        /// <summary>
        /// Returns string.Empty for a null or empty message, otherwise the text before its first
        /// line break.
        /// </summary>
        internal static string GetTrimmedMessage(this ControllerCommandStatusChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Message))
            {
                return string.Empty;
            }
            return e.Message.TrimNewLineOrNull();
        }

        /// <summary>
        /// Cuts at the first '\n', and only when there is none at the first '\0'; with neither, the
        /// string is returned whole. For example, "OK\r\nX" becomes "OK\r", since only '\n' is
        /// searched for, and null or empty input gives string.Empty rather than null.
        /// </summary>
        internal static string TrimNewLineOrNull(this string e)
        {
            if (string.IsNullOrEmpty(e))
            {
                return string.Empty;
            }
            var newLine = e.IndexOf('\n');
            if (newLine < 0)
            {
                newLine = e.IndexOf('\0');
            }
            return (newLine <= -1) ? e : e.Substring(0, newLine);
        }
    }
}
