/*
 * Defines two laser-controller plugins. The IPG YLP class inherits all of its behaviour from
 * GenericDigitalLaserDevice. The AMB class derives from BaseLaserControllerPlugin and sets its
 * supported features in the constructor. It fills in a default profile and checks any profile
 * against fixed ranges in ValidateProperties. NormalizePowerValue turns a power level into a 0..1
 * fraction, and uses the same analog and digital ceilings that validation applies to MinPower and
 * MaxPower.
 */
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Profile.Model;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Threading;
using System.Threading.Tasks;
using SimpleValidator.Results;

namespace OBNELIN.MarkerPlugin.Devices.Laser.IPG;

/// <summary>
/// This class adds nothing to its base class, so the attribute only gives it its own name and
/// description.
/// </summary>
[PluginMetadata("IPG YLP", "Controller for IPG fiber laser device")]
public class IPGBasicLaserDevice : GenericDigitalLaserDevice
{
}

/// <summary>
/// Uses nLight feature flags and power-target defaults that match the validation rules
/// below.
/// </summary>
[PluginMetadata("IPG YLS AMB", "Controller for IPG Adjustable Mode Beam laser device")]
public class YLSAMBLaserDevice : BaseLaserControllerPlugin
{
    public YLSAMBLaserDevice()
    {
        // The flags are combined with bitwise OR into a single set of features that the device
        // reports.
        Features = LaserControllerFeatureType.NLightProcessTrigger | LaserControllerFeatureType.NLightRtc6Protocol |
                   LaserControllerFeatureType.NLightProtocol | LaserControllerFeatureType.NLightPowerTable |
                   LaserControllerFeatureType.NLightPowerModulationMode;
    }

    /// <summary>
    /// Marks the device ready without calling the base initialization.
    /// </summary>
    public override void Initialize()
    {
        IsInitialized = true;
    }

    /// <summary>
    /// Several defaults sit on or inside the bounds that ValidateProperties checks.
    /// </summary>
    protected override void CreateDefaultProfile()
    {
        LaserProfile.FpsPolarity = Polarity.ActiveLow;
        LaserProfile.GatePolarity = Polarity.ActiveLow;
        LaserProfile.LMPolarity = Polarity.ActiveLow;
        LaserProfile.EnableGateModulatesLm = true;
        LaserProfile.FpsStart = 0;
        // A width of 10 sits exactly on the upper bound of the 0..10 range allowed by validation.
        LaserProfile.FpsWidth = 10;
        LaserProfile.GateSetup = 0;
        LaserProfile.GateHold = 0;
        LaserProfile.LaserTriggerDelay = 0;
        LaserProfile.PowerChangeSetup = 0;
        LaserProfile.PowerWriteDelay = 1;
        LaserProfile.PowerWriteWidth = 1;
        LaserProfile.PowerScale = 1;
        LaserProfile.PowerScaleMultiplier = 1;
        // Power is one of the only two hot targets that validation accepts, the other being
        // PowerTable.
        LaserProfile.HotPowerTarget = PowerTarget.Power;
        // ValidateProperties accepts only Disabled as the secondary target.
        LaserProfile.SecondaryPowerTarget = PowerTarget.Disabled;
        LaserProfile.EnablePowerCorrection = false;
        LaserProfile.EnablePowerCalibration = false;
        // A frequency of 0.02 lies inside the validated range of 2e-05..1, and it gives
        // TickleWidth the upper bound of 49.
        LaserProfile.TickleFrequency = 0.02;
        LaserProfile.TickleWidth = 2;
        // The minimum equals the validated lower bound of 2e-05, and the maximum of 0.25 stays
        // below the ceiling of 1.
        LaserProfile.MinFrequency = 2e-05;
        LaserProfile.MaxFrequency = 0.25;
        LaserProfile.LmWidthMode = LmWidthDefinition.Constant;
        LaserProfile.LmWidth = 2;
        LaserProfile.MaxDutyCycle = 1;
    }

    protected override void DoConnect()
    {
    }

    protected override void DoDisconnect()
    {
    }

    #region Not Implemented Functions

    public override Task HandleExternalDeviceRequestAsync(
        IList<Tuple<ChainableFeatureType, ExpandoObject>> chainRequests, CancellationToken cancellationToken)
    {
        return null;
    }

    public override void SetPulseWidth(string pulseWidth)
    {
    }

    public override void SetPulseRepetition(double frequency)
    {
    }

    #endregion

    public override double NormalizePowerValue(double powerLevel)
    {
        // Digital mode scales the level by PowerScale onto 0..255.
        var powerScale = (LaserProfile.PowerScale * powerLevel);

        // Analog mode treats the level as 0..10 and ignores PowerScale; for example 5 becomes 5 *
        // 255 / 10 = 127.5.
        if (IsAnalog())
            powerScale = (powerLevel * 255) / 10;

        // The uint cast truncates, so 127.5 becomes 127 before correction is applied.
        powerScale = UsePowerCorrectionValue((uint)powerScale);

        // Maps the corrected 0..255 value onto 0..1; for example 127 becomes about 0.498.
        return (powerScale / 255);
    }
    
    /// <summary>
    /// Every check runs in turn, and then the validator's UniqueErrors collection is returned.
    /// </summary>
    public override IList<ValidationError> ValidateProperties()
    {
        Validator.Is(() => LaserProfile.FpsStart >= Delta);
        Validator.Is(() => ValidateDouble(0, LaserProfile.FpsWidth, 10));
        Validator.Is(() => LaserProfile.PowerChangeSetup >= Delta);
        Validator.Is(() => LaserProfile.HotPowerTarget is PowerTarget.Power or PowerTarget.PowerTable);
        Validator.Is(() => LaserProfile.SecondaryPowerTarget is PowerTarget.Disabled);
        // With frequency 0.02 the upper bound is 1/0.02 - 1 = 49.
        Validator.Is(() => ValidateDouble(1, LaserProfile.TickleWidth, (1 / LaserProfile.TickleFrequency) - 1));
        // The tickle frequency is checked here, after the width check that divides by it.
        Validator.Is(() => ValidateDouble(2e-05, LaserProfile.TickleFrequency, 1));
        // The power ceiling is 10 for analog control and 255 for digital control, matching the
        // scales that NormalizePowerValue applies.
        Validator.Is(() => ValidateRange(Delta, LaserProfile.MinPower, LaserProfile.MaxPower, IsAnalog() ? 10 : 255));
        Validator.Is(() => ValidateRange(2e-05, LaserProfile.MinFrequency, LaserProfile.MaxFrequency, 1));
        return Validator.UniqueErrors;
    }

}
