/*
 * Holds the configuration of one laser source as plain data, with no logic. It records which
 * outputs the primary, secondary and simmer power go to, how the output is driven, and the active
 * levels of the LM, gate and FPS signals. It also holds power and frequency limits and scaling,
 * signal timings, tickle and simmer switches, and optional calibration files. A property without
 * an initializer starts at its type's default, which for each enum here is its zero member.
 */
namespace OBNELIN.Marker.Profile.Model
{
    /// <summary>
    /// Settings of a laser source: where its power goes, the polarities and timing of its
    /// signals, and the limits pens are validated against. Times in µs, frequencies in MHz,
    /// powers as fractions of the nominal power.
    /// </summary>
    public class LaserProfile
    {
        /// <summary>
        /// All three power targets start at None (also spelled Disabled), so a new profile sends
        /// power nowhere until a target is set.
        /// </summary>
        public PowerTarget HotPowerTarget { get; set; }
        public PowerTarget SecondaryPowerTarget { get; set; }
        public PowerTarget SimmerPowerTarget { get; set; }
        public LaserOutputMode OutputMode { get; set; }
        /// <summary>
        /// Starts at None, which uses the fixed LmWidth below. PercentageModulation takes
        /// MaxDutyCycle of the period instead, and Frequency takes the pen's width.
        /// </summary>
        public LmWidthDefinition LmWidthMode { get; set; }

        public Polarity LMPolarity { get; set; }
        public Polarity GatePolarity { get; set; }
        public Polarity FpsPolarity { get; set; }

        /// <summary>
        /// The limits start at the full range: MinPower 0, and MaxPower, both nominal powers and
        /// both scale factors 1.
        /// </summary>
        public double MinPower { get; set; }
        public double MaxPower { get; set; } = 1;
        public double NominalPower { get; set; } = 1;
        public double NominalSecondaryPower { get; set; } = 1;
        public PowerUnit ValidationPowerUnit { get; set; }
        public bool ValidateMaxPowerChannelSum { get; set; }
        public double PowerScale { get; set; } = 1;
        public double PowerScaleMultiplier { get; set; } = 1;

        public double MinFrequency { get; set; }
        public double MaxFrequency { get; set; } = 1;
        public double MaxDutyCycle { get; set; } = 1;
        public double LmWidth { get; set; }
        public int OpticalPulseWidthCount { get; set; }

        public double TickleFrequency { get; set; }
        public double TickleWidth { get; set; }
        public double FpsStart { get; set; }
        public double FpsWidth { get; set; }
        public double GateSetup { get; set; }
        public double GateHold { get; set; }
        public double LaserTriggerDelay { get; set; }
        public double OnDelay { get; set; }
        public double OffDelay { get; set; }
        public double PowerChangeSetup { get; set; }
        public double PowerWriteDelay { get; set; }
        public double PowerWriteWidth { get; set; }

        public bool SimmerOnlyWhileMarking { get; set; }
        public double SimmerActivationDelay { get; set; }

        public bool EnableTickle { get; set; }
        public bool EnableEquallySpacedPulses { get; set; }
        public bool EnableGateModulatesLm { get; set; }
        public bool EnableLaserSync { get; set; }
        public bool EnablePointer { get; set; }

        /// <summary>
        /// Each file path starts null and each Enable flag false, so a new profile applies no
        /// calibration or correction.
        /// </summary>
        public bool EnablePowerCalibration { get; set; }
        public string PowerCalibrationFile { get; set; }
        public bool EnableSecondaryPowerCalibration { get; set; }
        public string SecondaryPowerCalibrationFile { get; set; }
        public bool EnablePowerCorrection { get; set; }
        public string PowerCorrectionFile { get; set; }
    }
}
