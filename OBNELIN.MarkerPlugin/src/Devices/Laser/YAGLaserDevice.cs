/*
 * Defines a generic analog-controlled laser plugin whose power scaling and validation bounds
 * switch on IsAnalog. In analog mode, power levels run 0–10 and are scaled to 0–255. Otherwise
 * levels run 0–255 and are multiplied by PowerScale. CreateDefaultProfile seeds FPS, tickle and
 * frequency values. ValidateProperties checks that the power targets stay on the ones this device
 * supports. Connection and pulse overrides perform no device I/O.
 */
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Profile.Model;
using SimpleValidator.Results;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Threading;
using System.Threading.Tasks;

namespace OBNELIN.MarkerPlugin.Devices.Laser
{
    [PluginMetadata("Generic analog controlled laser", "Controller for analog controlled laser device")]
    public class YAGLaserDevice : BaseLaserControllerPlugin
    {
        public YAGLaserDevice()
        {
            // Unlike the SPI controller, this flag set includes the FPS and tickle-width features
            // and omits Power, Gate and SimmerPower.
            Features = LaserControllerFeatureType.FpsStart | LaserControllerFeatureType.FpsWidth |
                       LaserControllerFeatureType.TickleFrequency | LaserControllerFeatureType.TickleWidth |
                       LaserControllerFeatureType.MinFrequency | LaserControllerFeatureType.MaxFrequency;
        }

        /// <summary>
        /// SecondaryPowerTarget None and HotPowerTarget AnalogPort are values that
        /// ValidateProperties accepts.
        /// </summary>
        protected override void CreateDefaultProfile()
        {
            LaserProfile.FpsPolarity = Polarity.ActiveHigh;
            LaserProfile.GatePolarity = Polarity.ActiveHigh;
            LaserProfile.LMPolarity = Polarity.ActiveHigh;
            LaserProfile.FpsStart = 30.0;
            LaserProfile.FpsWidth = 0.0;
            LaserProfile.GateSetup = 0.0;
            LaserProfile.GateHold = 0.0;
            LaserProfile.LaserTriggerDelay = 0.0;
            LaserProfile.PowerChangeSetup = 0.0;
            LaserProfile.PowerWriteDelay = 1.0;
            LaserProfile.PowerWriteWidth = 1.0;
            LaserProfile.PowerScale = 1.0;
            LaserProfile.PowerScaleMultiplier = 1.0;
            LaserProfile.HotPowerTarget = PowerTarget.AnalogPort;
            LaserProfile.SecondaryPowerTarget = PowerTarget.None;
            LaserProfile.EnablePowerCorrection = false;
            LaserProfile.EnablePowerCalibration = false;
            LaserProfile.TickleFrequency = 0.02;
            LaserProfile.TickleWidth = 2.0;
            LaserProfile.MinFrequency = 2.0 * 10E-06;
            LaserProfile.MaxFrequency = 0.25;
            LaserProfile.LmWidthMode = LmWidthDefinition.User;
            LaserProfile.LmWidth = 1.0;
            LaserProfile.MaxDutyCycle = 1.0;
        }

        public override void Initialize()
        {
            // Initialization only sets the flag and performs no hardware handshake.
            IsInitialized = true;
        }

        protected override void DoConnect()
        {
        }

        protected override void DoDisconnect()
        {
        }

        public override Task HandleExternalDeviceRequestAsync(IList<Tuple<ChainableFeatureType, ExpandoObject>> chainRequests,
            CancellationToken cancellationToken)
        {
            return null;
        }

        /// <summary>
        /// Pulse width and repetition changes are accepted but not forwarded anywhere.
        /// </summary>
        public override void SetPulseWidth(string pulseWidth)
        {
        }

        public override void SetPulseRepetition(double frequency)
        {
        }

        public override double NormalizePowerValue(double powerLevel)
        {
            // In non-analog mode, with the default PowerScale of 1, a level of 200 stays 200.
            var scaledValue = powerLevel * LaserProfile.PowerScale;

            // In analog mode, the PowerScale product is replaced by 0–10 to 0–255 scaling: 4
            // becomes 102.
            if (IsAnalog())
                scaledValue = powerLevel * 255d /
                              10d;

            // The uint cast truncates any fraction before correction. 102 unchanged by correction
            // gives exactly 0.4, and 200 gives about 0.784.
            scaledValue = UsePowerCorrectionValue((uint) scaledValue);
            return scaledValue / 255d;
        }

        public override IList<ValidationError> ValidateProperties()
        {
            Validator.Is(() => LaserProfile.FpsWidth >= Delta);
            Validator.Is(() => LaserProfile.PowerChangeSetup >= Delta);
            // The hot power target may be SPI or the analog port, and nothing else passes.
            Validator.Is(() =>
                LaserProfile.HotPowerTarget == PowerTarget.SPI || LaserProfile.HotPowerTarget == PowerTarget.AnalogPort);
            Validator.Is(() => LaserProfile.SecondaryPowerTarget == PowerTarget.None);
            // The upper argument is double.MaxValue, so only the lower argument 0 meaningfully
            // constrains TickleWidth.
            Validator.Is(() => ValidateDouble(0, LaserProfile.TickleWidth, double.MaxValue));
            Validator.Is(() => ValidateDouble(2*10E-06, LaserProfile.TickleFrequency, 1));
            // The power upper bound follows the same mode switch as NormalizePowerValue: 10 in
            // analog mode, 255 otherwise.
            Validator.Is(() => ValidateRange(0, LaserProfile.MinPower, LaserProfile.MaxPower, IsAnalog() ? 10 : 255));
            Validator.Is(() => ValidateRange(2*10E-06, LaserProfile.MinFrequency, LaserProfile.MaxFrequency, 1));

            // The result is produced only after all checks above have been registered with the
            // validator.
            return Validator.UniqueErrors;
        }
    }
}
