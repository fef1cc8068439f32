/*
 * Describes a generic laser with power, frequency and modulation features that never talks to
 * hardware. Initialize only sets the ready flag, the pulse setters and connect methods are empty,
 * and validation always passes. The default profile matches the CO2 device's, except that this one
 * leaves the gate-modulates-LM setting untouched.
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

  using System.Collections.Generic;
  using System.Dynamic;

  /// <summary>
  /// The laser device plugin.
  /// </summary>
  [PluginMetadata("Generic laser",
                  "Generic controller for a laser device")]
  public class GenericLaserDevice : BaseLaserControllerPlugin
  {
    public GenericLaserDevice()
    {
      // Power is advertised, but this class only converts power values and writes nothing to a
      // device itself.
      this.Features = LaserControllerFeatureType.Frequency | LaserControllerFeatureType.Power | LaserControllerFeatureType.Modulation;
    }

    #region Overrides of BaseDeviceController

    /// <inheritdoc />
    public override void Initialize()
    {
      this.IsInitialized = true;
    }

    #endregion

    #region Implementation of ILaserDevice

    /// <inheritdoc />
    public override double NormalizePowerValue(double powerLevel)
    {
      // The input is treated as a percentage, so 75 becomes 0.75. Nothing clamps values above 100
      // or below 0.
      return (powerLevel / 100); // source value is in percentage
    }

    /// <inheritdoc />
    public override void SetPulseRepetition(double frequency)
    {
    }

    /// <inheritdoc />
    public override void SetPulseWidth(string pulseWidth)
    {
    }

    #endregion

    #region Overrides of BaseProfileViewModel

    /// <inheritdoc />
    public override IList<SimpleValidator.Results.ValidationError> ValidateProperties()
    {
      // Returns a fresh empty list, so every profile value is accepted, including values out of
      // range.
      return new List<SimpleValidator.Results.ValidationError>();
    }

    #endregion

    #region Overrides of BaseLaserControllerPlugin

    protected override void CreateDefaultProfile()
    {
      this.LaserProfile.FpsPolarity = Polarity.AssertedHigh;
      this.LaserProfile.GatePolarity = Polarity.AssertedHigh;
      this.LaserProfile.LMPolarity = Polarity.AssertedHigh;

      //Hardware Configuration
      this.LaserProfile.FpsStart = 30;
      this.LaserProfile.FpsWidth = 0;
      this.LaserProfile.GateSetup = 0;
      this.LaserProfile.GateHold = 0;
      this.LaserProfile.LaserTriggerDelay = 0;
      this.LaserProfile.PowerChangeSetup = 0;
      this.LaserProfile.PowerWriteDelay = 1;
      this.LaserProfile.PowerWriteWidth = 1;
      this.LaserProfile.PowerScale = 1;
      this.LaserProfile.PowerScaleMultiplier = 1;

      // This is LEDInt, as in the CO2 defaults. Because ValidateProperties checks nothing, a
      // different target set later is not rejected.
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

      // 100 / 100 is integer division, so this stores 1.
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
  }
}
