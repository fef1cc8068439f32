/*
 * Runs a laser controller whose state comes only from an input byte read through the connector.
 * DoUpdateLaserState decodes that byte into DeviceStateType and publishes it to Statuses and to
 * any open settings view, and every other operation polls it. Initialization, disconnect, arming
 * and pointer changes each start a background task that repeats a connector command, ClearError
 * and DoUpdateLaserState, with short delays, until the wanted flag or state appears; the caller
 * waits on that task with a fixed timeout. Off reaches Standby through firmware ready, external
 * control, system enable and beam profile 0, and Standby reaches Emission through the base
 * ArmLaser.
 */
using Prism.Mvvm;
using QuickConverter;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.GUI;
using OBNELIN.Marker.Assets;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using OBNELIN.Shared;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Prism.Commands;
using OBNELIN.Marker.Profile.Model;

namespace OBNELIN.MarkerPlugin.Devices.Laser.NLight
{
    [PluginMetadata("nLight AFX", "Laser controller for an nLight AFX laser device")]
    public class NLightAfxLaserDevice : BaseLaserControllerPlugin
    {
        /// <summary>
        /// Scales the arming, pointer and ClearError waits but not the DoInitialize or DoDisconnect
        /// waits; at 1.0 those waits are used as written.
        /// </summary>
        private const double _waitMultiplier = 1.0;
        /// <summary>
        /// ClearError waits this count times the per-target timeout: 3 × 1000 = 3000 ms to reach
        /// Off and 3 × 5100 = 15300 ms to reach Standby.
        /// </summary>
        private const int _clearErrorTrial = 3;
        /// <summary>
        /// One pass of ClearError toward Standby takes 5000 ms of delay plus a 30 ms poll, so 5100
        /// leaves a small margin per pass. The Off value is also passed to base.ArmLaser when
        /// arming.
        /// </summary>
        private const int _clearErrorToStandbyTimeout = 5100;
        private const int _clearErrorToOffTimeout = 1000;

        /// <summary>
        /// Raised by every DoUpdateLaserState call. DoDoDoShowUI subscribes the settings view and
        /// DoDisposeUI unsubscribes it.
        /// </summary>
        private Action<DeviceStateType, Tuple<Color, string>> _deviceStateChanged;
        private Action<bool> _waterFlowChanged;

        /// <summary>
        /// DoUpdateLaserState sets NoDevice, Off, Standby, Emission or Error; Fault maps to the
        /// same red Error status as Error.
        /// </summary>
        public enum DeviceStateType
        {
            NoDevice = 0,
            Off,
            Standby,
            Emission,
            Error,
            Fault,
        }

        /// <summary>
        /// Bit positions 0 to 6 within the value returned by ReadInputs.
        /// </summary>
        [Flags]
        private enum InputState
        {
            BppReady = 1 << 0,
            ExtControlReady = 1 << 1,
            WaterFlow = 1 << 2,
            Ready = 1 << 3,
            Error = 1 << 4,
            Emission = 1 << 5,
            FirwareReady = 1 << 6,
        }

        /// <summary>
        /// Null when Connector is absent or is not this interface; DoUpdateLaserState then reports
        /// NoDevice.
        /// </summary>
        private INLightAfxLaserConnector LocalConnector => Connector as INLightAfxLaserConnector;
        /// <summary>
        /// Reads only the cached DeviceState, so it is only as current as the last
        /// DoUpdateLaserState call.
        /// </summary>
        public override bool IsInitialized => DeviceState == DeviceStateType.Standby || DeviceState == DeviceStateType.Emission;
        public override bool HasConnectedStatus => true;

        /// <summary>
        /// When true, disarming goes on past Standby and disables the system until Ready clears,
        /// leaving the device Off.
        /// </summary>
        public bool DisarmToOffState { get; set; }

        public DeviceStateType DeviceState { get; internal set; } = DeviceStateType.NoDevice;
        /// <summary>
        /// Checked only by Initialize; ArmLaser still runs DoInitialize whenever the device is not
        /// in Standby.
        /// </summary>
        public bool ShouldInitializeOnStart { get; set; } = true;

        public NLightAfxLaserDevice()
        {
            this.Features = LaserControllerFeatureType.PointerLight | LaserControllerFeatureType.PointerColor | LaserControllerFeatureType.LaserLight | LaserControllerFeatureType.FiberPowerLevel | LaserControllerFeatureType.MarkTriggers;
        }

        public override void Initialize()
        {
            if (ShouldInitializeOnStart)
                DoInitialize();
        }

        /// <summary>
        /// Refreshes the state, then returns at once if there is no device or the device is already
        /// Standby or Emission. Otherwise it runs four polling stages in order on a background
        /// task. In each stage inErrorState starts as null, which forces a first pass that sends
        /// the stage's command. After that the command is sent again only if a read shows Error.
        /// ClearError(true) brings an Error back to Off before each check.
        /// </summary>
        private void DoInitialize()
        {
            var inputState = DoUpdateLaserState();
            if (DeviceState == DeviceStateType.NoDevice || IsInitialized)
                return;

            var cts = new System.Threading.CancellationTokenSource();

            var initFunc = new Action(() =>
            {
                bool? inErrorState;

                // Null or true both enter the loop, so the firmware stage always runs at least
                // once, even when FirwareReady is already set.
                inErrorState = DeviceState != DeviceStateType.Error ? null : (bool?)true;
                // Only error recovery is sent here; the loop just waits for FirwareReady.
                while (!cts.IsCancellationRequested && (inErrorState == null || inErrorState.Value || !inputState.HasFlag(InputState.FirwareReady)))
                {
                    ClearError(true);
                    inputState = DoUpdateLaserState();
                    inErrorState = DeviceState == DeviceStateType.Error;
                    if (inErrorState.Value || !inputState.HasFlag(InputState.FirwareReady))
                        Task.Delay(TimeSpan.FromMilliseconds(30)).Wait();
                }

                inErrorState = null;
                while (!cts.IsCancellationRequested && (inErrorState == null || inErrorState.Value || !inputState.HasFlag(InputState.ExtControlReady)))
                {
                    ClearError(true);
                    if (inErrorState == null || inErrorState.Value)
                        LocalConnector.EnableExternalControl(true);
                    inputState = DoUpdateLaserState();
                    inErrorState = DeviceState == DeviceStateType.Error;
                    if (inErrorState.Value || !inputState.HasFlag(InputState.ExtControlReady))
                        Task.Delay(TimeSpan.FromMilliseconds(30)).Wait();
                }

                inErrorState = null;
                // Unlike the other stages, this loop tests only the state, so it is skipped when
                // Standby is already reached. Each system enable is followed by a 2000 ms settle
                // before the next read.
                while (!cts.IsCancellationRequested && DeviceState != DeviceStateType.Standby)
                {
                    ClearError(true);
                    if (inErrorState == null || inErrorState.Value)
                    {
                        LocalConnector.EnableSystem(true);
                        Task.Delay(TimeSpan.FromMilliseconds(2000)).Wait();
                    }
                    inputState = DoUpdateLaserState();
                    inErrorState = DeviceState == DeviceStateType.Error;
                    if (DeviceState != DeviceStateType.Standby)
                        Task.Delay(TimeSpan.FromMilliseconds(30)).Wait();
                }

                inErrorState = null;
                // Selects beam profile 0 and waits 40 ms, then polls until BppReady is set.
                while (!cts.IsCancellationRequested && (inErrorState == null || inErrorState.Value || !inputState.HasFlag(InputState.BppReady)))
                {
                    ClearError(true);
                    if (inErrorState == null || inErrorState.Value)
                    {
                        ChangeBeamProfile<bool>(0, false);
                        Task.Delay(TimeSpan.FromMilliseconds(40)).Wait();
                    }
                    inputState = DoUpdateLaserState();
                    inErrorState = DeviceState == DeviceStateType.Error;
                    if (inErrorState.Value || !inputState.HasFlag(InputState.BppReady))
                        Task.Delay(TimeSpan.FromMilliseconds(30)).Wait();
                }
            });

            // The loops see the token only at their next check, so a delay or connector call that
            // is running finishes first. If ClearError throws inside the task, Wait rethrows that
            // exception wrapped in an AggregateException.
            var task = Task.Factory.StartNew(initFunc);
            // The total budget is 4300 + 3900 = 8200 ms. If it runs out, the background task is
            // told to stop polling before the exception is thrown.
            var completed = task.Wait(TimeSpan.FromMilliseconds(4300) + TimeSpan.FromMilliseconds(3900));
            if (!completed)
            {
                cts.Cancel();
                throw new ApplicationException((DeviceState == DeviceStateType.Error ? "Laser alarm detected.\n" : string.Empty) + "Device " + PluginMetadata.ShortLabel + " cannot finish its initialization process.");
            }
        }

        /// <summary>
        /// The input is treated as a percentage; for example 75 becomes 0.75.
        /// </summary>
        public override double NormalizePowerValue(double powerLevel)
        {
            return powerLevel / 100;
        }

        public override void SetPulseRepetition(double frequency)
        {
        }

        public override void SetPulseWidth(string pulseWidth)
        {
        }

        public override IList<SimpleValidator.Results.ValidationError> ValidateProperties()
        {
            return new List<SimpleValidator.Results.ValidationError>();
        }

        /// <summary>
        /// The quotients below work out to TickleFrequency 0.005, MinFrequency 0.00002,
        /// MaxFrequency 0.1 and MaxDutyCycle 1.0.
        /// </summary>
        protected override void CreateDefaultProfile()
        {
            LaserProfile.EnablePointer = true;
            LaserProfile.OutputMode = OBNELIN.Marker.Profile.Model.LaserOutputMode.ScanHead;
            LaserProfile.FpsPolarity = Polarity.Normal;
            LaserProfile.GatePolarity = Polarity.Normal;
            LaserProfile.LMPolarity = Polarity.Normal;
            LaserProfile.FpsStart = 30;
            LaserProfile.FpsWidth = 0;
            LaserProfile.GateSetup = 0;
            LaserProfile.GateHold = 0;
            LaserProfile.LaserTriggerDelay = 0;
            LaserProfile.PowerChangeSetup = 0;
            LaserProfile.PowerWriteDelay = 1;
            LaserProfile.PowerWriteWidth = 1;
            LaserProfile.PowerScale = 1;
            LaserProfile.PowerScaleMultiplier = 1;
            LaserProfile.HotPowerTarget = PowerTarget.MostUsed;
            LaserProfile.SecondaryPowerTarget = PowerTarget.Tap;
            LaserProfile.EnablePowerCorrection = false;
            LaserProfile.EnablePowerCalibration = false;
            LaserProfile.TickleFrequency = 5 / 1000.0;
            LaserProfile.TickleWidth = 1;
            LaserProfile.MinFrequency = 2 / 100000.0;
            LaserProfile.MaxFrequency = 100 / 1000.0;
            LaserProfile.LmWidthMode = LmWidthDefinition.WriteDelay;
            LaserProfile.LmWidth = 1;
            LaserProfile.MaxDutyCycle = 100 * 0.01;
        }

        protected override void DoConnect()
        {
        }

        protected override void DoDisconnect()
        {
            // Skips all shutdown unless the cached state was Standby or Emission.
            if (!IsInitialized)
                return;

            try
            {
                var inputState = DoUpdateLaserState();
                // Off can never also be Error, so this returns only on NoDevice or Off.
                if (DeviceState == DeviceStateType.NoDevice || DeviceState != DeviceStateType.Error && DeviceState == DeviceStateType.Off)
                    return;

                // Stops emission before the system is disabled. This call can wait up to 17300 ms,
                // or 20500 ms with DisarmToOffState, before the shutdown task below starts.
                ArmLaser(false);
                // Two stages follow: disable the system until Ready clears, then disable external
                // control until ExtControlReady clears. The Wait result is not checked, and the
                // empty catch absorbs every exception, including a ClearError failure, so
                // DoDisconnect itself never throws.
                var task = Task.Factory.StartNew(() =>
                {
                    inputState = DoUpdateLaserState();
                    bool? inErrorState;

                    inErrorState = DeviceState != DeviceStateType.Error ? null : (bool?)true;
                    while (inErrorState == null || inErrorState.Value || inputState.HasFlag(InputState.Ready))
                    {
                        ClearError(true);
                        if (inErrorState == null || inErrorState.Value)
                            LocalConnector.EnableSystem(false);
                        inputState = DoUpdateLaserState();
                        inErrorState = DeviceState == DeviceStateType.Error;
                        if (inErrorState.Value || inputState.HasFlag(InputState.Ready))
                            Task.Delay(TimeSpan.FromMilliseconds(30)).Wait();
                    }

                    inErrorState = null;
                    while (inErrorState == null || inErrorState.Value || inputState.HasFlag(InputState.ExtControlReady))
                    {
                        ClearError(true);
                        if (inErrorState == null || inErrorState.Value)
                            LocalConnector.EnableExternalControl(false);
                        inputState = DoUpdateLaserState();
                        inErrorState = DeviceState == DeviceStateType.Error;
                        if (inErrorState.Value || inputState.HasFlag(InputState.ExtControlReady))
                            Task.Delay(TimeSpan.FromMilliseconds(30)).Wait();
                    }
                });
                task.Wait(TimeSpan.FromMilliseconds(6000));
            }
            catch
            {
            }
        }

        public override bool GetLaserArmed()
        {
            // Both the cached Emission state and the base class flag must agree.
            return DeviceState == DeviceStateType.Emission && base.GetLaserArmed();
        }

        public override void ArmLaser(bool enable)
        {
            var isLaserArmed = GetLaserArmed();
            // Returns when there is no device, when arming while already in Emission, or when
            // disarming while not armed and in neither Error nor Emission. For example, disarming
            // from Standby with the base flag clear does nothing.
            if (DeviceState == DeviceStateType.NoDevice || enable && DeviceState == DeviceStateType.Emission || !enable && !isLaserArmed && DeviceState != DeviceStateType.Error && DeviceState != DeviceStateType.Emission)
                return;

            if (enable)
            {
                // Arming from any state other than Standby first runs DoInitialize and drops its
                // exceptions; the Standby check below decides whether arming goes on.
                try
                {
                    if (DeviceState != DeviceStateType.Standby)
                        DoInitialize();
                }
                catch (Exception)
                {
                }
                if (DeviceState != DeviceStateType.Standby)
                    throw new ApplicationException((DeviceState == DeviceStateType.Error ? "Laser alarm detected.\n" : string.Empty) + "Cannot initialize laser during arming process.");
            }

            var task = Task.Factory.StartNew(() =>
            {
                DoUpdateLaserState();
                bool? inErrorState = DeviceState != DeviceStateType.Error ? null : (bool?)true;

                // Repeats until a read without Error shows Emission when arming, or shows anything
                // but Emission when disarming. ClearError(false) brings errors back to Standby,
                // because arming needs Standby.
                while (inErrorState == null || inErrorState.Value || enable && DeviceState != DeviceStateType.Emission || !enable && DeviceState == DeviceStateType.Emission)
                {
                    ClearError(false);
                    if (inErrorState == null || inErrorState.Value)
                    {
                        // The base call gets 1000 ms (_clearErrorToOffTimeout) when arming and 0
                        // when disarming; after arming, 2000 ms pass before the next read.
                        base.ArmLaser(enable, enable ? _clearErrorToOffTimeout : 0, null, null);
                        if (enable)
                            Task.Delay(TimeSpan.FromMilliseconds(2000)).Wait();
                    }
                    DoUpdateLaserState();
                    inErrorState = DeviceState == DeviceStateType.Error;
                    if (inErrorState.Value || enable && DeviceState != DeviceStateType.Emission || !enable && DeviceState == DeviceStateType.Emission)
                        Task.Delay(TimeSpan.FromMilliseconds(30)).Wait();
                }

                // Runs the same system-disable stage as DoDisconnect, so that disarming ends in
                // Off instead of Standby.
                if (!enable && DisarmToOffState)
                {
                    var inputState = DoUpdateLaserState();
                    inErrorState = DeviceState != DeviceStateType.Error ? null : (bool?)true;
                    while (inErrorState == null || inErrorState.Value || inputState.HasFlag(InputState.Ready))
                    {
                        ClearError(true);
                        if (inErrorState == null || inErrorState.Value)
                            LocalConnector.EnableSystem(false);
                        inputState = DoUpdateLaserState();
                        inErrorState = DeviceState == DeviceStateType.Error;
                        if (inErrorState.Value || inputState.HasFlag(InputState.Ready))
                            Task.Delay(TimeSpan.FromMilliseconds(30)).Wait();
                    }
                }
            });
            // Arming waits 20500 ms. Disarming waits 17300 ms, and with DisarmToOffState 3200 ms
            // more for the drop to Off, 20500 ms in all. A timeout throws only when arming.
            var completed = task.Wait(TimeSpan.FromMilliseconds((enable ? 20500 : DisarmToOffState ? 17300 + 3200 : 17300) * _waitMultiplier));
            // A disarm timeout is ignored and the task keeps polling in the background.
            if (enable && !completed)
                throw new ApplicationException((DeviceState == DeviceStateType.Error ? "Laser alarm detected.\n" : string.Empty) + "Device " + PluginMetadata.ShortLabel + " cannot finish its arming state changes.");
        }

        public override bool GetPointerEnabled() 
        {
            // Any cached Error makes the pointer read as off, whatever the base class reports.
            return DeviceState != DeviceStateType.Error && base.GetPointerEnabled();
        }

        public override void EnablePointer(bool enable)
        {
            var isPointerEnabled = GetPointerEnabled();
            // Returns when there is no device, when enabling while already on, or when disabling
            // while already off and not in Error.
            if (DeviceState == DeviceStateType.NoDevice || enable && isPointerEnabled || !enable && DeviceState != DeviceStateType.Error && !isPointerEnabled)
                return;

            // The state captured before the task starts picks the error-recovery target: Off if
            // the pointer change began from Off, Standby otherwise.
            var originalDeviceState = DeviceState;
            Task task = Task.Factory.StartNew(() =>
            {
                DoUpdateLaserState();
                bool? inErrorState = DeviceState != DeviceStateType.Error ? null : (bool?)true;
                // Keeps looping until a read shows no Error and, when enabling, the pointer is on.
                // When disabling, it also keeps looping while the pointer is still on. Trace:
                // enabling from Standby with the pointer off enters with null, calls
                // base.EnablePointer(true), waits 2000 ms, reads the pointer as on and exits.
                while (!(inErrorState != null && !inErrorState.Value && (!enable || isPointerEnabled)) || !enable && isPointerEnabled)
                {
                    ClearError(originalDeviceState == DeviceStateType.Off);
                    if (inErrorState == null || inErrorState.Value)
                    {
                        base.EnablePointer(enable);
                        Task.Delay(TimeSpan.FromMilliseconds(2000)).Wait();
                    }
                    DoUpdateLaserState();
                    inErrorState = DeviceState == DeviceStateType.Error;
                    isPointerEnabled = GetPointerEnabled();
                    if (!(!inErrorState.Value && (!enable || isPointerEnabled)) || !enable && isPointerEnabled)
                        Task.Delay(TimeSpan.FromMilliseconds(30)).Wait();
                }
            });
            var clearErrorTimeout = originalDeviceState == DeviceStateType.Off ? _clearErrorToOffTimeout : _clearErrorToStandbyTimeout;
            // Enabling from Standby waits 5200 + 5100 × 3 = 20500 ms and from Off 5200 + 3000 =
            // 8200 ms. Disabling waits 2000 + 15300 = 17300 ms or 5000 ms.
            var completed = task.Wait(TimeSpan.FromMilliseconds(((enable ? 5200 : 2000) + clearErrorTimeout * 3) * _waitMultiplier));
            if (enable && !completed)
                throw new ApplicationException((DeviceState == DeviceStateType.Error ? "Laser alarm detected.\n" : string.Empty) + "Device " + PluginMetadata.ShortLabel + " cannot finish its pointer enabling state changes.");
        }

        public override T ChangeBeamProfile<T>(ushort profileID, bool hasLaserOff)
        {
            return LocalConnector.ChangeBeamProfile<T>(profileID, hasLaserOff);
        }

        protected override Control DoDoDoShowUI(string id)
        {
            // The view gets the current options and two delegates that capture this device, so its
            // buttons can run ClearError(true) and a refresh. The refresh after subscribing fills
            // the view with the current state right away.
            var settingView = new NLightAfxLaserDeviceSettingView()
            {
                ShouldDisarmToOffState = this.DisarmToOffState,
                ShouldInitializeOnStart = this.ShouldInitializeOnStart,
                ClearErrorDelegate = () => ClearError(true),
                RefreshStateDelegate = () => DoUpdateLaserState(),
            };
            this._deviceStateChanged += settingView.OnDeviceStateChanged;
            this._waterFlowChanged += settingView.OnWaterFlowChanged;
            DoUpdateLaserState();
            return settingView;
        }

        protected override void DoDoDoShowUICallback(PluginSettingsView settingsView)
        {
            // Copies the options back only when the nested view chain holds this device's settings
            // view; otherwise the options stay as they were.
            if (!(settingsView.CustomSettingsView is BaseLaserSettingsView baseSettingsView) || !(baseSettingsView.CustomSettingsView is NLightAfxLaserDeviceSettingView customSettingsView))
                return;
            this.DisarmToOffState = customSettingsView.ShouldDisarmToOffState;
            this.ShouldInitializeOnStart = customSettingsView.ShouldInitializeOnStart;
        }

        protected override void DoDisposeUI(PluginSettingsView settingsView)
        {
            if (!(settingsView.CustomSettingsView is BaseLaserSettingsView baseSettingsView) || !(baseSettingsView.CustomSettingsView is NLightAfxLaserDeviceSettingView customSettingsView))
                return;
            // Removes the subscriptions and delegates, so the device no longer refers to the
            // closed view and the view can no longer call the device.
            this._deviceStateChanged -= customSettingsView.OnDeviceStateChanged;
            this._waterFlowChanged -= customSettingsView.OnWaterFlowChanged;
            customSettingsView.ClearErrorDelegate = null;
            customSettingsView.RefreshStateDelegate = null;
        }

        public void UpdateLaserState()
        {
            DoUpdateLaserState();
        }

        /// <summary>
        /// Reads the connector once, turns the bits into DeviceState, notifies listeners and
        /// returns the flags for the polling loops to test.
        /// </summary>
        private InputState DoUpdateLaserState()
        {
            // Stays false on both no-device paths, so listeners then see no water flow.
            var isWaterFlow = false;
            if (LocalConnector == null)
            {
                this.DeviceState = DeviceStateType.NoDevice;
                handleStateChangedAndStatusChanged();
                // 0xFF makes every HasFlag test true for a missing connector.
                return (InputState)0xFF;
            }

            var inputs = LocalConnector.ReadInputs();
            // A low byte of all ones or all zeros counts as no device, and the raw value is
            // returned.
            if ((inputs & 0xFF) == 0xFF || (inputs & 0xFF) == 0x00)
            {
                this.DeviceState = DeviceStateType.NoDevice;
                handleStateChangedAndStatusChanged();
                return (InputState)inputs;
            }

            var inputState = (InputState)inputs;
            var isExtControlReady = inputState.HasFlag(InputState.ExtControlReady);
            var isReady = inputState.HasFlag(InputState.Ready);
            var isError = inputState.HasFlag(InputState.Error);
            var isEmission = inputState.HasFlag(InputState.Emission);
            var isFirwareReady = inputState.HasFlag(InputState.FirwareReady);
            isWaterFlow = inputState.HasFlag(InputState.WaterFlow);
            // The Error bit overrides all other bits. Otherwise Standby or Emission needs
            // FirwareReady, ExtControlReady and Ready together, and every other mix gives Off.
            // Example: 0x40 + 0x08 + 0x02 = 0x4A gives Standby, and adding Emission 0x20 gives
            // 0x6A, which is Emission.
            if (isError)
                this.DeviceState = DeviceStateType.Error;
            else
            {
                if (isFirwareReady && isExtControlReady)
                {
                    if (isReady)
                        this.DeviceState = isEmission ? DeviceStateType.Emission : DeviceStateType.Standby;
                    else
                        this.DeviceState = DeviceStateType.Off;
                }
                else
                    this.DeviceState = DeviceStateType.Off;
            }

            handleStateChangedAndStatusChanged();
            return inputState;

            // Replaces Statuses with a single entry, then notifies the base status listeners, the
            // state subscribers and the water-flow subscribers. When called from a polling task,
            // all of this is raised on that task's thread.
            void handleStateChangedAndStatusChanged()
            {
                this.Statuses.Clear();
                this.Statuses.Add(DeviceState.ToString());
                InvokeStatusChanged();
                this._deviceStateChanged?.Invoke(DeviceState, GetDeviceStatusRepresentation());
                this._waterFlowChanged?.Invoke(isWaterFlow);
            }
        }

        /// <summary>
        /// Does nothing unless the cached state is Error. Toward Off it disables the system and
        /// polls every 30 ms until Off. Toward Standby it sends ClearError, waits 5000 ms and
        /// checks for Standby. A timeout cancels the loop and throws, which faults whichever
        /// polling task called it.
        /// </summary>
        private void ClearError(bool isToOffState)
        {
            if (DeviceState != DeviceStateType.Error)
                return;

            var cts = new System.Threading.CancellationTokenSource();
            Task task = Task.Factory.StartNew(() =>
            {
                // The disarm through ArmLaserDelegate comes before any recovery command.
                ArmLaserDelegate(false, 0, null, null);

                while (!cts.IsCancellationRequested)
                {
                    if (isToOffState)
                    {
                        LocalConnector.EnableSystem(false);
                        DoUpdateLaserState();
                        if (DeviceState == DeviceStateType.Off)
                            break;
                    }
                    else
                    {
                        LocalConnector.ClearError();
                        Task.Delay(TimeSpan.FromMilliseconds(5000)).Wait();
                        DoUpdateLaserState();
                        if (DeviceState == DeviceStateType.Standby)
                            break;
                    }
                    Task.Delay(TimeSpan.FromMilliseconds(30)).Wait();
                }
            });
            var completed = task.Wait(TimeSpan.FromMilliseconds((isToOffState ? _clearErrorToOffTimeout : _clearErrorToStandbyTimeout) * _clearErrorTrial * _waitMultiplier));
            if (!completed)
            {
                cts.Cancel();
                throw new ApplicationException("Device " + PluginMetadata.ShortLabel + " cannot clear its error. Please manually fix it.");
            }
        }

        public override Tuple<Color, string> GetDeviceStatusRepresentation()
        {
            switch (DeviceState)
            {
                case DeviceStateType.NoDevice:
                    return Tuple.Create(Colors.LightGray, "Not connected");
                case DeviceStateType.Off:
                    return Tuple.Create(Colors.Yellow, "Off");
                case DeviceStateType.Standby:
                    return Tuple.Create(Colors.LimeGreen, "Standby");
                case DeviceStateType.Emission:
                    return Tuple.Create(Colors.DodgerBlue, "Emission");
                case DeviceStateType.Error:
                case DeviceStateType.Fault:
                    return Tuple.Create(Colors.Red, "Error");
                default:
                    // Only reached for a value outside the declared states.
                    return base.GetDeviceStatusRepresentation();
            }
        }
    }
}
