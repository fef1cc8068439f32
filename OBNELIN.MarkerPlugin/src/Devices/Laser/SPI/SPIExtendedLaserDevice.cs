/*
 * Defines a laser controller plugin whose default profile and validation rules fix the analog port
 * assignments, the zero FPS and tickle settings, and a 0–10 power range. The constructor
 * advertises the supported features. CreateDefaultProfile seeds the values that ValidateProperties
 * later checks. NormalizePowerValue maps a 0–10 power level onto a 0–1 fraction through an 8-bit
 * intermediate. Connect, disconnect, pulse width and repetition overrides perform no device I/O.
 */
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.LaserController;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Profile.Model;
using SimpleValidator.Results;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Threading;
using System.Threading.Tasks;

namespace OBNELIN.MarkerPlugin.Devices.Laser.SPI
{
    [PluginMetadata("TruPulse Nano/SPI G4", "Controller for TruPulseNano/SPI G4 laser device")]
    public class SPIExtendedLaserDevice : BaseLaserController
    {
        public SPIExtendedLaserDevice()
        {
            // The flag set omits FpsStart, FpsWidth and TickleWidth, and ValidateProperties pins
            // those three settings at zero.
            Features = LaserControllerFeatureType.Power | LaserControllerFeatureType.Gate |
                       LaserControllerFeatureType.SimmerPower |
                       LaserControllerFeatureType.TickleFrequency |
                       LaserControllerFeatureType.MinFrequency | LaserControllerFeatureType.MaxFrequency;
        }

        protected override void CreateDefaultProfile()
        {
            // These defaults pass the checks in ValidateProperties: hot power on AnalogPort,
            // simmer power on AnalogPort2, and zero FPS and tickle width.
            LaserProfile.FpsPolarity = Polarity.ActiveHigh;
            LaserProfile.GatePolarity = Polarity.ActiveHigh;
            LaserProfile.LMPolarity = Polarity.ActiveHigh;
            LaserProfile.FpsStart = 0.0;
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
            LaserProfile.SimmerPowerTarget = PowerTarget.AnalogPort2;
            LaserProfile.OutputMode = LaserOutputMode.Simmer;
            LaserProfile.EnablePowerCorrection = false;
            LaserProfile.EnablePowerCalibration = false;
            LaserProfile.TickleFrequency = 0.005;
            LaserProfile.TickleWidth = 0.0;
            // This is the same expression used as the lower frequency bound in ValidateProperties.
            LaserProfile.MinFrequency = 2.0*10E-06;
            LaserProfile.MaxFrequency = 1.0;
            LaserProfile.LmWidthMode = LmWidthDefinition.User;
            LaserProfile.LmWidth = 0.1;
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
            // The 0–10 level is scaled to 0–255, and the uint cast drops the fraction: 5 becomes
            // 127.5, then 127.
            var scaledValue = powerLevel * 255d / 10d;
            scaledValue = UsePowerCorrectionValue((uint)scaledValue);
            // If the correction returns 127 unchanged, the result is 127/255, about 0.498.
            return scaledValue / 255d;
        }

        public override IList<ValidationError> ValidateProperties()
        {
            // FpsStart, FpsWidth and TickleWidth are each checked with both outer arguments 0,
            // matching their zero defaults.
            Validator.Is(() => ValidateDouble(0, LaserProfile.FpsStart, 0));
            Validator.Is(() => ValidateDouble(0, LaserProfile.FpsWidth, 0));
            Validator.Is(() => LaserProfile.PowerChangeSetup >= Delta);
            // Power targets must stay on the analog ports set in CreateDefaultProfile.
            Validator.Is(() => LaserProfile.HotPowerTarget == PowerTarget.AnalogPort);
            Validator.Is(() => LaserProfile.SimmerPowerTarget == PowerTarget.AnalogPort2);
            Validator.Is(() => ValidateDouble(0, LaserProfile.TickleWidth, 0));
            Validator.Is(() => ValidateDouble(2*10E-06, LaserProfile.TickleFrequency, 1));
            // The upper argument 10 matches the divisor in NormalizePowerValue.
            Validator.Is(() => ValidateRange(0, LaserProfile.MinPower, LaserProfile.MaxPower, 10d));
            Validator.Is(() => ValidateRange(2*10E-06, LaserProfile.MinFrequency, LaserProfile.MaxFrequency, 1));

            // The result is produced only after all checks above have been registered with the
            // validator.
            return Validator.UniqueErrors;
        }
    }
}
