/*
 * Base class for laser controllers that holds the laser profile and the last status read from the
 * device. Hardware actions are forwarded through delegate properties set from outside, and
 * ClearDelegates resets them. When a delegate is unset, most forwarding methods quietly return
 * Guid.Empty, 0.0 or false, but GetLaserArmed and GetPointerEnabled throw instead. Connect and
 * Disconnect ignore repeat calls and wrap the subclass's DoConnect and DoDisconnect. The settings
 * UI wraps a subclass child view, and closing it writes the edited profile back, reconfigures IO
 * and rereads the status.
 */
using System;
using System.Collections.Generic;
using OBNELIN.Marker.Device.Connector;
using OBNELIN.Marker.Device.GUI;
using OBNELIN.Marker.Profile.Model;
using SimpleValidator;
using SimpleValidator.Results;
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.Plugin.GUI;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Assets;
using System.Windows.Media;

namespace OBNELIN.Marker.Device.LaserController
{
    public abstract class BaseLaserController : BaseDeviceController
    {
        private LaserProfile _laserProfile;

        /// <summary>
        /// Status from the previous ReadLaserStatus call; comparing against it decides whether the
        /// status-changed event fires.
        /// </summary>
        private LaserStatus _laserStatus;

        public event Action<bool> HasPointerChanged;

        public event Action<bool> ArmedChanged;

        public event Action<bool> PointerEnabledChanged;

        /// <summary>
        /// Passed to the settings view as its LType when the UI is built.
        /// </summary>
        public LaserControllerFeatureType Features { get; protected set; }

        public BaseDeviceConnector Connector { get; set; }

        /// <summary>
        /// One shared instance; each Validate method clears its errors first, so IsValid reflects
        /// only the latest check.
        /// </summary>
        protected Validator Validator { get; private set; }

        /// <summary>
        /// Tolerance of 1e-12 added to the comparisons so values lying exactly on a bound still
        /// pass despite floating-point rounding.
        /// </summary>
        protected double Delta { get; }

        /// <summary>
        /// Every assignment pushes the config through SetLaserConfig and raises HasPointerChanged
        /// with the profile's EnablePointer, or false for a null profile. The constructor also
        /// assigns it, before any delegate can have been set.
        /// </summary>
        public LaserProfile LaserProfile
        {
            get => _laserProfile;
            set
            {
                _laserProfile = value;
                SetLaserConfig();
                InvokeHasPointerChanged(_laserProfile?.EnablePointer ?? false);
            }
        }

        /// <summary>
        /// State codes the laser last reported; serial lasers show the first one.
        /// </summary>
        protected IList<string> Statuses { get; } = new List<string>();

        public bool AutoConfigureIO { get; set; }
        /// <summary>
        /// Refreshed from the Alarm flag on every ReadLaserStatus; while true,
        /// GetDeviceStatusRepresentation reports the alarm.
        /// </summary>
        public bool IsInAlarm { get; set; }
        /// <summary>Whether the laser takes part in the device chain of its scan controller.</summary>
        public bool EnableChainableFeature { get; set; }

        /// <summary>
        /// Hardware hooks supplied from outside; ClearDelegates sets every one of them back to
        /// null.
        /// </summary>
        public Action<double> SetPowerScaleMultiplierDelegate { get; set; }
        public Func<double> GetPowerScaleMultiplierDelegate { get; set; }

        public Func<double, IOPortCondition, Guid?, Guid> SetPowerDelegate { get; set; }
        public Action<string, int> SetPowerCalibrationFileDelegate { get; set; }
        public Action<string> SetPowerCorrectionFileDelegate { get; set; }
        public Func<LaserStatus> ReadLaserStatusDelegate { get; set; }
        public Action TurnLaserOffDelegate { get; set; }
        public Action TurnLaserOnDelegate { get; set; }
        public Func<bool, int, IOPortCondition, Guid?, Guid> ArmLaserDelegate { get; set; }
        public Func<bool> IsLaserArmedDelegate { get; set; }
        public Func<bool> IsPointerEnabledDelegate { get; set; }
        public Func<bool, int, IOPortCondition, Guid?, Guid> EnablePointerDelegate { get; set; }
        public Action SetLaserConfigDelegate { get; set; }
        public Func<ScanControllerAutomationFeatureType, bool> CheckControllerFeatureDelegate { get; set; }

        /// <summary>
        /// Order matters: Delta is set first, then dependencies are resolved and
        /// CreateDefaultProfile runs.
        /// </summary>
        protected BaseLaserController()
        {
            Delta = 0.000000000001;
            InjectDependencies();
        }

        /// <summary>
        /// CreateDefaultProfile is abstract and runs during base construction, so a subclass's
        /// constructor body has not executed yet when its override is called.
        /// </summary>
        private void InjectDependencies()
        {
            Validator = InstanceResolver.Create<Validator>();
            LaserProfile = InstanceResolver.Create<LaserProfile>();
            ApplyDefaultProfile();
        }

        public void InvokeHasPointerChanged(bool status)
        {
            HasPointerChanged?.Invoke(status);
        }

        public void InvokeArmedChanged(bool isArmed)
        {
            ArmedChanged?.Invoke(isArmed);
        }

        public void InvokePointerEnabledChanged(bool isEnabled)
        {
            PointerEnabledChanged?.Invoke(isEnabled);
        }

        /// <summary>
        /// IsConnected is set only after DoConnect returns, so an exception leaves it false and no
        /// Connected event fires.
        /// </summary>
        public override void Connect()
        {
            if (IsConnected) return;

            DoConnect();
            IsConnected = true;
            InvokeConnected();
        }

        /// <summary>
        /// Mirrors Connect: a second call is ignored, and the Disconnected event fires only after
        /// DoDisconnect succeeds.
        /// </summary>
        public override void Disconnect()
        {
            if (!IsConnected) return;

            DoDisconnect();
            IsConnected = false;
            InvokeDisconnected();
        }

        protected abstract void DoConnect();

        protected abstract void DoDisconnect();

        public abstract override IList<ValidationError> ValidateProperties();

        /// <summary>
        /// Afterwards the forwarding methods do nothing or return defaults, while GetLaserArmed and
        /// GetPointerEnabled throw.
        /// </summary>
        public virtual void ClearDelegates()
        {
            SetPowerScaleMultiplierDelegate = null;
            GetPowerScaleMultiplierDelegate = null;
            SetPowerDelegate = null;
            TurnLaserOffDelegate = null;
            TurnLaserOnDelegate = null;
            ArmLaserDelegate = null;
            EnablePointerDelegate = null;
            SetPowerCalibrationFileDelegate = null;
            SetPowerCorrectionFileDelegate = null;
            SetLaserConfigDelegate = null;
            IsLaserArmedDelegate = null;
            IsPointerEnabledDelegate = null;
            ReadLaserStatusDelegate = null;
            CheckControllerFeatureDelegate = null;
        }

        /// <summary>
        /// Returns false when no feature-check delegate is set.
        /// </summary>
        public bool CheckControllerFeature(ScanControllerAutomationFeatureType feature)
        {
            return CheckControllerFeatureDelegate?.Invoke(feature) ?? false;
        }

        /// <summary>
        /// With external set to false the base forwards nothing; the parameter is there for
        /// overrides.
        /// </summary>
        public virtual void SetPowerScaleMultiplier(double powerLevel, bool external = true)
        {
            if (external) SetPowerScaleMultiplierDelegate?.Invoke(powerLevel);
        }

        public virtual double GetPowerScaleMultiplier()
        {
            return GetPowerScaleMultiplierDelegate?.Invoke() ?? 0.0;
        }

        /// <summary>
        /// The delegate is only checked for presence. The answer comes from the Armed flag of a
        /// fresh ReadLaserStatus, which also updates IsInAlarm and may raise the status-changed
        /// event.
        /// </summary>
        public virtual bool GetLaserArmed()
        {
            if (IsLaserArmedDelegate == null)
                throw new Exception("Scan controller is not connected");

            var status = ReadLaserStatus();

            return status.HasFlag(LaserStatus.Armed);
        }

        /// <summary>
        /// Same pattern as GetLaserArmed, but reading the Pilot flag.
        /// </summary>
        public virtual bool GetPointerEnabled()
        {
            if (IsPointerEnabledDelegate == null)
                throw new Exception("Scan controller is not connected");

            var status = ReadLaserStatus();

            return status.HasFlag(LaserStatus.Pilot);
        }

        public virtual void TurnLaserOff()
        {
            TurnLaserOffDelegate?.Invoke();
        }

        public virtual void TurnLaserOn()
        {
            TurnLaserOnDelegate?.Invoke();
        }

        /// <summary>
        /// Immediate arm or disarm with no setup time, condition or list; the returned Guid is
        /// discarded.
        /// </summary>
        public virtual void ArmLaser(bool enable) => ArmLaser(enable, 0, null, null);
        /// <summary>
        /// Without a parent list the current state is read first. For example, if the laser is
        /// already armed, ArmLaser(true) only raises ArmedChanged(true) and returns Guid.Empty.
        /// With a list guid the check is skipped and the delegate is always called. The check needs
        /// IsLaserArmedDelegate set, or it throws.
        /// </summary>
        public virtual Guid ArmLaser(bool enable, int setupTime, IOPortCondition condition, Guid? parentListGuid)
        {
            if(parentListGuid == null)
            {
                if (GetLaserArmed() == enable)
                {
                    InvokeArmedChanged(enable);
                    return Guid.Empty;
                }
            }

            return ArmLaserDelegate?.Invoke(enable, setupTime, condition, parentListGuid) ?? Guid.Empty;
        }

        /// <summary>
        /// Convenience overloads that fill in correction file index 0, a null condition and no
        /// parent list.
        /// </summary>
        public virtual void EnablePointer(bool enable) => EnablePointer(enable, 0, null, null);
        public virtual Guid EnablePointer(bool enable, int correctionFileIndex) => EnablePointer(enable, correctionFileIndex, null, null);
        public virtual Guid EnablePointer(bool enable, IOPortCondition condition, Guid? parentListGuid) => EnablePointer(enable, 0, condition, parentListGuid);
        /// <summary>
        /// Same short-circuit as ArmLaser: outside a list, a pointer already in the requested state
        /// only raises PointerEnabledChanged and returns Guid.Empty.
        /// </summary>
        public virtual Guid EnablePointer(bool enable, int correctionFileIndex, IOPortCondition condition, Guid? parentListGuid)
        {
            if(parentListGuid == null)
            {
                ReadLaserStatus();
                if (this.GetPointerEnabled() == enable)
                {
                    InvokePointerEnabledChanged(enable);
                    return Guid.Empty;
                }
            }
            
            return EnablePointerDelegate?.Invoke(enable, correctionFileIndex, condition, parentListGuid) ?? Guid.Empty;
        }

        #region Inner-workings and strictly laser-dependent

        /// <summary>
        /// If the 2D updates laser properties this function must be called
        /// </summary>
        public virtual void SetLaserConfig()
        {
            SetLaserConfigDelegate?.Invoke();
        }


        /// <summary>
        /// Returns Guid.Empty when no power delegate is set.
        /// </summary>
        public virtual Guid SetPower(double power, IOPortCondition condition, Guid? parentListGuid) => SetPowerDelegate?.Invoke(power, condition, parentListGuid) ?? Guid.Empty;

        #endregion

        #region Validation placeholders

        /// <summary>
        /// Accepts powers from MinPower to MaxPower inclusive, within Delta. With limits 0 and 100,
        /// a power of 100 passes and 100.1 fails.
        /// </summary>
        public bool ValidatePower(double powerLevel)
        {
            Validator.Errors.Clear();

            var localPowerLevel = powerLevel;
            Validator.Is(() => localPowerLevel + Delta > LaserProfile.MinPower && localPowerLevel < LaserProfile.MaxPower + Delta);

            return Validator.IsValid;
        }

        public bool ValidateFrequency(double frequency)
        {
            Validator.Errors.Clear();

            var localFrequency = frequency;
            // The same inclusive bound check, applied to the frequency limits.
            Validator.Is(() => localFrequency + Delta > LaserProfile.MinFrequency && localFrequency < LaserProfile.MaxFrequency + Delta);

            return Validator.IsValid;
        }

        /// <summary>
        /// The width times power times PowerScale must fit in one period, 1/frequency. For example,
        /// 0.00002 × 50 × 0.01 = 0.00001 fits the 0.00002 period at 50000 Hz. A frequency of 0
        /// gives an infinite period, so the check passes.
        /// </summary>
        public bool ValidateDutyCycle(double powerLevel, double lmWidth, double frequency)
        {
            Validator.Errors.Clear();

            var desiredPower = powerLevel;
            var desiredLmWidth = lmWidth;
            var localFrequency = frequency;

            var desiredLmWidthTotal = desiredLmWidth * desiredPower * LaserProfile.PowerScale;

            Validator.Is(() => desiredLmWidthTotal < 1 / localFrequency + Delta);
            return Validator.IsValid;
        }
        #endregion

        /// <summary>
        /// True when minBoundary ≤ minValue ≤ maxValue ≤ maxBoundary, each within Delta. For
        /// example, (0, 5, 5, 10) is true, while (0, 6, 5) is false.
        /// </summary>
        protected bool ValidateRange(double minBoundary, double minValue, double maxValue, double maxBoundary = double.MaxValue)
        {
            return minBoundary < minValue + Delta && minValue < maxValue + Delta && maxValue < maxBoundary + Delta;
        }

        /// <summary>
        /// True when value lies between minValue and maxValue within Delta; by default there is no
        /// upper bound.
        /// </summary>
        protected bool ValidateDouble(double minValue, double value, double maxValue = double.MaxValue)
        {
            return minValue < value + Delta && value < maxValue + Delta;
        }


        protected bool IsAnalog()
        {
            return LaserProfile.HotPowerTarget == PowerTarget.Analog;
        }

        /// <summary>
        /// The base returns the digital power as a double with no correction applied.
        /// </summary>
        protected double UsePowerCorrectionValue(uint digitalPower)
        {
            return digitalPower;
        }

        private void ApplyDefaultProfile() => CreateDefaultProfile();

        protected abstract void CreateDefaultProfile();

        public virtual void SetPowerCalibrationFile(string path, int index = 0)
        {
            SetPowerCalibrationFileDelegate?.Invoke(path, index);
        }

        public virtual void SetPowerCorrectionFile(string path)
        {
            SetPowerCorrectionFileDelegate?.Invoke(path);
        }

        /// <summary>
        /// An unset delegate reads as 0 (no flags), which clears IsInAlarm. The status-changed
        /// event fires only when the flags differ from the previous read.
        /// </summary>
        public virtual LaserStatus ReadLaserStatus()
        {
            var previousStatus = _laserStatus;
            _laserStatus = (LaserStatus)(ReadLaserStatusDelegate?.Invoke() ?? 0);

            IsInAlarm = _laserStatus.HasFlag(LaserStatus.Alarm);

            if (previousStatus != _laserStatus)
                InvokeStatusChanged();

            return _laserStatus;
        }

        /// <summary>
        /// Change BeamProfile
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="profileID"></param>
        /// <param name="hasLaserOff"></param>
        public virtual T ChangeBeamProfile<T>(ushort profileID, bool hasLaserOff)
        {
            // The base does not support beam profile changes; only overrides provide them.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Change OpticalPulseWidth
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="pulseWidth"></param>
        public virtual T SetOpticalPulseWidth<T>(double pulseWidth)
        {
            // The base does not support setting the optical pulse width; only overrides provide
            // it.
            throw new NotSupportedException();
        }

        public override Tuple<Color, string> GetDeviceStatusRepresentation()
        {
            // An alarm takes precedence over whatever the base representation would show.
            if (IsInAlarm) return Tuple.Create(Colors.Crimson, "Device has triggered an alarm.");
            return base.GetDeviceStatusRepresentation();
        }

        public abstract void SetPulseWidth(string pulseWidth);
        public abstract void SetPulseRepetition(double frequency);
        public abstract double NormalizePowerValue(double powerLevel);

        /// <summary>
        /// Sealed wrapper. It passes the current profile object and settings to
        /// BaseLaserSettingsView and embeds the subclass view from DoDoShowUI, which is null by
        /// default. File paths are copied only from a CommonLaserSettingsView.
        /// </summary>
        protected sealed override System.Windows.Controls.Control DoShowUI(string id)
        {
            var gui = new BaseLaserSettingsView
            {
                LType = Features,
                LaserProfile = LaserProfile,
                AutoConfigureIO = AutoConfigureIO,
            };

            var childView = DoDoShowUI(id);
            gui.CustomSettingsView = childView;

            if (childView is CommonLaserSettingsView commonLaserSettingsView)
            {
                gui.PowerCorrectionPath = commonLaserSettingsView.PowerCorrectionPath;
                gui.PowerCalibrationPath = commonLaserSettingsView.PowerCalibrationPath;
            }

            return gui;
        }

        protected virtual System.Windows.Controls.Control DoDoShowUI(string id)
        {
            return null;
        }

        /// <summary>
        /// Does nothing unless the custom view is a BaseLaserSettingsView. Assigning the profile
        /// triggers SetLaserConfig and HasPointerChanged before the subclass callback runs. IO is
        /// then configured only for laser connectors, and the status is reread only while
        /// connected.
        /// </summary>
        protected sealed override void DoShowUICallback(PluginSettingsView settingsView)
        {
            if (!(settingsView.CustomSettingsView is BaseLaserSettingsView baseLaserSettingsView)) return;
            
            LaserProfile = baseLaserSettingsView.LaserProfile;
            AutoConfigureIO = baseLaserSettingsView.AutoConfigureIO;

            DoDoShowUICallback(settingsView);

            // configure IO when IO configuration window is closed
            if (this.Connector is BaseLaserDeviceConnector laserDeviceConnector)
                laserDeviceConnector.ConfigureIO(true);

            if (IsConnected)
                ReadLaserStatus();
        }

        protected virtual void DoDoShowUICallback(PluginSettingsView settingsView)
        {
        }
    }
}
