/*
 * Describes a PWM-driven laser that has no live link to hardware. Connecting, disconnecting and
 * the pulse setters do nothing, Initialize only flags the device as ready, and chained external
 * requests finish at once. What the class supplies is a default LaserProfile, a conversion from
 * percent to a fraction of full power, and profile checks that pin the power targets to the values
 * the defaults use. Its settings UI comes from the base class.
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
  using ValidationError = SimpleValidator.Results.ValidationError;

  using System;
  using System.Collections.Generic;
  using System.Dynamic;
  using System.Threading;
  using System.Threading.Tasks;
  using System.Windows.Controls;

  using SimpleValidator.Results;

  [PluginMetadata("Generic PWM controlled laser (CO2)",
                  "Controller for PWM controlled laser device")]
  public class CO2LaserDevice : BaseLaserControllerPlugin
  {
    public CO2LaserDevice()
    {
      // Only frequency and modulation are advertised; unlike the generic devices in this folder,
      // the Power flag is absent.
      this.Features = LaserControllerFeatureType.Frequency | LaserControllerFeatureType.Modulation;
    }

    #region Overrides of BaseDeviceController

    /// <inheritdoc />
    public override void Initialize()
    {
      // Nothing is opened or sent, so the device counts as initialized as soon as this runs.
      this.IsInitialized = true;
    }

    #endregion

    #region Overrides of BaseLaserControllerPlugin

    /// <inheritdoc />
    protected override void CreateDefaultProfile()
    {
      this.LaserProfile.FpsPolarity = Polarity.AssertedHigh;
      this.LaserProfile.GatePolarity = Polarity.AssertedHigh;
      this.LaserProfile.LMPolarity   = Polarity.AssertedHigh;

      //Hardware Configuration
      this.LaserProfile.FpsStart            = 30;
      this.LaserProfile.FpsWidth            = 0;
      this.LaserProfile.GateSetup           = 0;
      this.LaserProfile.GateHold            = 0;
      this.LaserProfile.LaserTriggerDelay   = 0;
      this.LaserProfile.PowerChangeSetup    = 0;
      this.LaserProfile.PowerWriteDelay     = 1;
      this.LaserProfile.PowerWriteWidth     = 1;
      this.LaserProfile.PowerScale          = 1;
      this.LaserProfile.PowerScaleMultiplier = 1;

      this.LaserProfile.HotPowerTarget = PowerTarget.LEDInt;
      this.LaserProfile.SecondaryPowerTarget = PowerTarget.None;
      this.LaserProfile.EnablePowerCorrection = false;
      this.LaserProfile.EnablePowerCalibration = false;

      this.LaserProfile.TickleFrequency = 0.005;
      this.LaserProfile.TickleWidth = 1;

      this.LaserProfile.MinFrequency = 0.00002;
      this.LaserProfile.MaxFrequency = 0.25;

      this.LaserProfile.LmWidthMode = LmWidthDefinition.FixedWidth;
      this.LaserProfile.LmWidth = 1;
      // Only this device's defaults turn on gate modulation of the LM signal; the other default
      // profiles in this folder do not assign it.
      this.LaserProfile.EnableGateModulatesLm = true;

      // This is integer division, so it stores 1.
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


    /// <inheritdoc />
    public override Task HandleExternalDeviceRequestAsync(IList<Tuple<ChainableFeatureType, ExpandoObject>> chainRequests, CancellationToken cancellationToken)
    {
      // Returns an already completed task, so chained requests are accepted but nothing is sent to
      // the device.
      return Task.FromResult(0);
    }

    #endregion

    #region Implementation of ILaserDevice

    /// <inheritdoc />
    public override void SetPulseWidth(string pulseWidth) { }

    /// <inheritdoc />
    public override void SetPulseRepetition(double frequency) { }

    /// <inheritdoc />
    public override double NormalizePowerValue(double powerLevel)
    {
      // A percentage maps linearly onto a fraction: 50 becomes 0.5 and 100 becomes 1.0. Values
      // outside 0 to 100 are not clamped.
      return (powerLevel / 100); // source value is in percentage
    }

    #endregion

    /// <inheritdoc />
    public override IList<ValidationError> ValidateProperties()
    {
      this.Validator.Is(() => ValidateDouble(0, this.LaserProfile.PowerChangeSetup, 0));
      // Together with the next check, this requires the targets that CreateDefaultProfile sets,
      // LEDInt and None. A profile edited to another target is reported as an error.
      this.Validator.Is(() => this.LaserProfile.HotPowerTarget == PowerTarget.LEDInt);
      this.Validator.Is(() => this.LaserProfile.SecondaryPowerTarget == PowerTarget.None);
      this.Validator.Is(() => ValidateDouble(0, this.LaserProfile.TickleWidth, 100));
      this.Validator.Is(() => ValidateDouble(0.00002, this.LaserProfile.TickleFrequency));
      this.Validator.Is(() => ValidateRange(0, this.LaserProfile.MinPower, this.LaserProfile.MaxPower, 100));
      this.Validator.Is(() => ValidateRange(0.00002, this.LaserProfile.MinFrequency, this.LaserProfile.MaxFrequency));

      // Returns the Validator's UniqueErrors, gathered from the Is checks above.
      return this.Validator.UniqueErrors;
    }
  }
}
