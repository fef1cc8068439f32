/*
 * Models a laser whose power is set digitally, again without any real connection work: Initialize
 * only marks it ready, and the connect, disconnect and pulse methods are empty. Its main logic is
 * NormalizePowerValue. That method turns a power level into a fraction of the 0–255 range, either
 * scaled by PowerScale or, for analog setups, read as volts, and passes it through the base
 * class's power correction. ValidateProperties limits the power range to the same scale, 10 for
 * analog and 255 otherwise, so the checks and the conversion must change together.
 */
namespace OBNELIN.MarkerPlugin.Devices.Laser
{
  using Newtonsoft.Json;
  using Newtonsoft.Json.Linq;

  using OBNELIN.Marker.Device;
  using OBNELIN.Marker.Device.GUI;
  using OBNELIN.Marker.Device.LaserController;
  using OBNELIN.Marker.Plugin;
  using OBNELIN.Marker.Profile.Model;

  using System;
  using System.Collections.Generic;
  using System.Dynamic;
  using System.Threading;
  using System.Threading.Tasks;

  [PluginMetadata("Generic digital laser", 
                  "Generic controller for a laser device with digital power control")]
  public class GenericDigitalLaserDevice : BaseLaserControllerPlugin
  {
    public GenericDigitalLaserDevice()
    {
      // Unlike the CO2 device, this one advertises power alongside frequency and modulation.
      this.Features = LaserControllerFeatureType.Frequency | LaserControllerFeatureType.Power | LaserControllerFeatureType.Modulation;
    }

    #region Overrides of BaseDeviceController

    /// <inheritdoc />
    public override void Initialize()
    {
      this.IsInitialized = true;
    }

    #endregion

    #region Overrides of BaseLaserControllerPlugin

    /// <inheritdoc />
    protected override void CreateDefaultProfile()
    {
      this.LaserProfile.FpsPolarity = Polarity.AssertedHigh;
      this.LaserProfile.GatePolarity = Polarity.AssertedHigh;
      this.LaserProfile.LMPolarity = Polarity.AssertedHigh;

      //Hardware Configuration
      this.LaserProfile.FpsStart = 0;
      this.LaserProfile.FpsWidth = 10;
      this.LaserProfile.GateSetup = 0;
      this.LaserProfile.GateHold = 0;
      this.LaserProfile.LaserTriggerDelay = 0;
      this.LaserProfile.PowerChangeSetup = 0;
      this.LaserProfile.PowerWriteDelay = 1;
      this.LaserProfile.PowerWriteWidth = 1;
      this.LaserProfile.PowerScale = 1;
      this.LaserProfile.PowerScaleMultiplier = 1;

      // LaserDirect is one of the two hot power targets that ValidateProperties accepts.
      this.LaserProfile.HotPowerTarget = PowerTarget.LaserDirect;
      this.LaserProfile.SecondaryPowerTarget = PowerTarget.None;
      this.LaserProfile.EnablePowerCorrection = false;
      this.LaserProfile.EnablePowerCalibration = false;

      this.LaserProfile.TickleFrequency = 0.02;
      this.LaserProfile.TickleWidth = 2;

      this.LaserProfile.MinFrequency = 0.00002;
      this.LaserProfile.MaxFrequency = 0.25;

      // This uses duty-cycle mode, unlike the fixed-width mode of the other default profiles here.
      this.LaserProfile.LmWidthMode = LmWidthDefinition.DutyCycle;
      this.LaserProfile.LmWidth = 2;

      this.LaserProfile.MaxDutyCycle = 100 / 100;
    }

    /// <inheritdoc />
    protected override void DoConnect()
    {
    }

    /// <inheritdoc />
    protected override void DoDisconnect()
    {
    }

    #endregion

    #region Implementation of IDeviceController

    #region Implementation of ILaserDevice
    /// <inheritdoc />
    public override double NormalizePowerValue(double powerLevel)
    {
      // In the digital case the level is multiplied by PowerScale; for example, 100 with a scale
      // of 1 gives 100.
      double outputLevel = powerLevel * this.LaserProfile.PowerScale;

      // The analog case replaces the scaled value entirely, so PowerScale is not applied here. For
      // example, 5 V gives 5 × 255 / 10 = 127.5.
      if (this.IsAnalog()) // Analog power from 0.00V to 10V -> short for [0, 255]
        outputLevel = (powerLevel * 255.0)/10.0; 

      // The cast to uint drops the fraction before the correction is applied, so 127.5 becomes
      // 127.
      outputLevel = UsePowerCorrectionValue((uint)outputLevel);

      // Dividing by 255 maps the corrected 0–255 value onto a fraction; 127 gives about 0.498.
      return outputLevel / 255; // normalize to [0, 1]
    }

    /// <inheritdoc />
    public override Task HandleExternalDeviceRequestAsync(IList<Tuple<ChainableFeatureType, ExpandoObject>> chainRequests, CancellationToken cancellationToken)
    {
      return null;
    }

    #endregion

    #endregion

    #region Overrides of BaseProfileViewModel

    /// <inheritdoc />
    public override IList<SimpleValidator.Results.ValidationError> ValidateProperties()
    {
      this.Validator.Is(() => this.LaserProfile.FpsStart >= this.Delta);
      this.Validator.Is(() => ValidateDouble(0, this.LaserProfile.FpsWidth, 10));
      this.Validator.Is(() => this.LaserProfile.PowerChangeSetup >= Delta);
      this.Validator.Is(() => this.LaserProfile.HotPowerTarget == PowerTarget.LaserDirect ||
                              this.LaserProfile.HotPowerTarget == PowerTarget.LEDDirect);
      this.Validator.Is(() => this.LaserProfile.SecondaryPowerTarget == PowerTarget.None);
      // The upper argument depends on TickleFrequency. With the default of 0.02 it is 1 / 0.02 − 1
      // = 49, and the default TickleWidth of 2 lies between 1 and 49.
      this.Validator.Is(() => ValidateDouble(1, this.LaserProfile.TickleWidth, (1 / this.LaserProfile.TickleFrequency) - 1));
      this.Validator.Is(() => ValidateDouble(0.00002, this.LaserProfile.TickleFrequency));
      // The last argument follows the power scale used in NormalizePowerValue: 10 when IsAnalog is
      // true and 255 otherwise.
      this.Validator.Is(() => ValidateRange(0, this.LaserProfile.MinPower, this.LaserProfile.MaxPower, this.IsAnalog() ? 10 : 255));
      this.Validator.Is(() => ValidateRange(0.00002, this.LaserProfile.MinFrequency, this.LaserProfile.MaxFrequency));

      return this.Validator.UniqueErrors;
    }

    /// <inheritdoc />
    public override void SetPulseWidth(string pulseWidth)
    {
    }

    /// <inheritdoc />
    public override void SetPulseRepetition(double frequency)
    {
    }
    #endregion
  }
}
