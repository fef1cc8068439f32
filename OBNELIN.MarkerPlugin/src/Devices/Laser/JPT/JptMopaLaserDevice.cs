/*
 * Plugs a JPT MOPA laser into the marker's plugin system as a laser controller. Its feature flags
 * and default profile set up the timing, polarity, power and frequency values, and
 * ValidateProperties checks profile values against fixed and derived limits. Pulse width in
 * microseconds is converted to whole nanoseconds and passed to a JPT-specific connector.
 * Connection, pulse width and repetition setters, external requests and power normalisation are
 * left empty or return fixed values.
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

namespace OBNELIN.MarkerPlugin.Devices.Laser.JPT;

[PluginMetadata("JPT MOPA", "Controller for JPT MOPA laser device with adjustable pulse duration")]
public class JptMopaLaserDevice : BaseLaserControllerPlugin
{
    /// <summary>
    /// The 'as' cast gives null when the connector does not implement IJptMopaLaserConnector.
    /// </summary>
    private IJptMopaLaserConnector LocalConnector
    {
        get
        {
            return Connector as IJptMopaLaserConnector;
        }
    }

    public JptMopaLaserDevice()
    {
        Features = (LaserControllerFeatureType.Automatic | LaserControllerFeatureType.LmOutputDelay |
                    LaserControllerFeatureType.ModAdvance
                    | LaserControllerFeatureType.GatePolarity | LaserControllerFeatureType.FpsPolarity
                    | LaserControllerFeatureType.LmPolarity | LaserControllerFeatureType.QSwitch);
    }

    /// <summary>
    /// The multiply-and-cast truncates toward zero: 0.5 µs gives 500 ns, and 0.0025 µs (2.5 ns)
    /// gives 2.
    /// </summary>
    public override T SetOpticalPulseWidth<T>(double pulseWidth)
    {
        // Convert Decimal (us) to int ns
        ushort pulseWidthNs = (ushort)(pulseWidth * 1000);

        return LocalConnector.SetOpticalPulseWidthInNs<T>(pulseWidthNs);
    }

    public override Task HandleExternalDeviceRequestAsync(
        IList<Tuple<ChainableFeatureType, ExpandoObject>> chainRequests, CancellationToken cancellationToken)
    {
        return null;
    }

    /// <summary>
    /// The defaults keep SecondaryPowerTarget Disabled and HotPowerTarget set to Power, matching
    /// the targets that ValidateProperties accepts.
    /// </summary>
    protected override void CreateDefaultProfile()
    {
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
        // ValidateProperties accepts only Power or PowerTable.
        LaserProfile.HotPowerTarget = PowerTarget.Power;
        LaserProfile.SecondaryPowerTarget = PowerTarget.Disabled;
        LaserProfile.EnablePowerCorrection = false;
        LaserProfile.EnablePowerCalibration = false;
        LaserProfile.TickleFrequency = 0.02;
        LaserProfile.TickleWidth = 2;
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

    public override IList<ValidationError> ValidateProperties()
    {
        // Each check is registered on the shared Validator; the result is its de-duplicated error
        // list.
        Validator.Is(() => LaserProfile.FpsStart >= Delta);
        Validator.Is(() => ValidateDouble(0, LaserProfile.FpsWidth, 10));
        Validator.Is(() => LaserProfile.PowerChangeSetup >= Delta);
        Validator.Is(() => LaserProfile.HotPowerTarget is PowerTarget.Power or PowerTarget.PowerTable);
        Validator.Is(() => LaserProfile.SecondaryPowerTarget is PowerTarget.Disabled);
        // The upper value passed for TickleWidth depends on TickleFrequency: with the default 0.02
        // it is 1/0.02 − 1 = 49, and the default width 2 lies between 1 and 49.
        Validator.Is(() => ValidateDouble(1, LaserProfile.TickleWidth, 1 / LaserProfile.TickleFrequency - 1));
        Validator.Is(() => ValidateDouble(2e-05, LaserProfile.TickleFrequency, 1));
        // The last argument depends on the interface: 10 when IsAnalog() is true, otherwise 255.
        Validator.Is(() => ValidateRange(Delta, LaserProfile.MinPower, LaserProfile.MaxPower,
            IsAnalog() ? 10 : 255));
        Validator.Is(() => ValidateRange(2e-05, LaserProfile.MinFrequency, LaserProfile.MaxFrequency,
            1));
        return Validator.UniqueErrors;
    }

    public override void SetPulseWidth(string pulseWidth)
    {
    }

    public override void SetPulseRepetition(double frequency)
    {
    }

    public override double NormalizePowerValue(double powerLevel)
    {
        return 0;
    }
}
