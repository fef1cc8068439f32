/*
 * Holds laser signal and power settings as DataContract members. Defaults come from init, which
 * runs both in the constructor and before deserialization, so members missing from a stored file
 * keep their defaults. Load and Save hand the concrete type to the generic ConfigBase helpers. The
 * version constant is passed to the base constructor.
 */
using System;
using System.Runtime.Serialization;

namespace OBNELIN.SPICE3 {
    /// <summary>
    /// Used by list computer
    /// </summary>
    [DataContract]
    public class LaserConfig : ConfigBase {
        /// <summary>
        /// Passed to the ConfigBase constructor on every construction.
        /// </summary>
        private const int CurrentConfigVersion = 8;

        [DataMember]
        public Polarity FpsPolarity { get; set; }

        [DataMember]
        public Polarity GatePolarity { get; set; }

        [DataMember]
        public Polarity LMPolarity { get; set; }

        [DataMember]
        public double FpsStart { get; set; }

        [DataMember]
        public double FpsWidth { get; set; }

        [DataMember]
        public double GateSetup { get; set; }
        [DataMember]
        public double GateHold { get; set; }

        [DataMember]
        public double LaserTriggerDelay { get; set; }

        [DataMember]
        public double PowerScale { get; set; }

        [DataMember]
        public double PowerScale1 { get; set; }

        [DataMember]
        public double PowerChangeSetup { get; set; }

        [DataMember]
        public double PowerWriteDelay { get; set; }

        [DataMember]
        public double PowerWriteWidth { get; set; }

        [DataMember]
        public PowerTarget HotPowerTarget { get; set; }

        [DataMember]
        public PowerTarget HotPowerTarget1 { get; set; }

        [DataMember]
        public PowerTarget SimmerPowerTarget { get; set; }

        /// <summary>
        /// UInt16 limits the simmer power to the range 0 to 65535.
        /// </summary>
        [DataMember]
        public UInt16 SimmerPower { get; set; }

        [DataMember]
        public bool EnableTickle { get; set; }

        [DataMember]
        public double TickleFrequency { get; set; }

        [DataMember]
        public double TickleWidth { get; set; }

        [DataMember]
        public bool EnableLaserSync { get; set; }

        [DataMember]
        public bool EnableGateModulatesLm { get; set; }

        [DataMember]
        public bool EnablePowerCorrection {
            get;
            set;
        }

        [DataMember]
        public bool EnablePowerCorrection1 { get; set; }

        [DataMember]
        public bool EnableVelocityCorrection { get; set; }

        [DataMember]
        public bool EnableVelocityCorrection1 { get; set; }

        [DataMember]
        public bool EnablePowerCalibration { get; set; }

        [DataMember]
        public bool EnablePowerCalibration1 { get; set; }

        [DataMember]
        public bool EnableEquallySpacedPulses { get; set; }

        public LaserConfig() : base(CurrentConfigVersion) {
            init();
        }

        /// <summary>
        /// DataContract deserialization does not run constructors. This hook resets every property
        /// to its default before the stored values are applied, so a file from an older config
        /// version leaves new members at their defaults.
        /// </summary>
        [OnDeserializing()]
        private void SetValuesOnDeserializing(StreamingContext context) {
            init();
        }

        /// <summary>
        /// All polarities default to active high and all timings and scales to 0, except the power
        /// write delay and width. Hot power goes to Dac0 and simmer power to Dac1. The second hot
        /// power channel is unassigned, and every Enable flag is off.
        /// </summary>
        protected override void init() {
            FpsPolarity = Polarity.ActiveHigh;
            GatePolarity = Polarity.ActiveHigh;
            LMPolarity = Polarity.ActiveHigh;

            FpsStart = 0;
            FpsWidth = 0;
            GateSetup = 0;
            GateHold = 0;
            LaserTriggerDelay = 0;

            PowerScale = 0;
            PowerScale1 = 0;
            PowerChangeSetup = 0;
            // These two are the only timing values with nonzero defaults.
            PowerWriteDelay = 1;
            PowerWriteWidth = 2;
            HotPowerTarget = PowerTarget.Dac0;
            // With None, the second hot power channel drives no output by default.
            HotPowerTarget1 = PowerTarget.None;
            SimmerPowerTarget = PowerTarget.Dac1;
            SimmerPower = 0;

            EnableTickle = false;
            TickleFrequency = 0;
            TickleWidth = 0;

            EnableLaserSync = false;
            EnableGateModulatesLm = false;

            EnablePowerCorrection = false;
            EnablePowerCorrection1 = false;
            EnableVelocityCorrection = false;
            EnableVelocityCorrection1 = false;

            EnablePowerCalibration = false;
            EnablePowerCalibration1 = false;
            EnableEquallySpacedPulses = false;
        }

        /// <summary>
        /// Loads a configuration from a file.
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static LaserConfig Load(String filename) {
            // The type argument selects the serializer contract, so the result is already typed as
            // LaserConfig.
            return Load<LaserConfig>(filename);
        }

        /// <summary>
        /// Saves the current laser configuration to a file.
        /// </summary>
        /// <param name="filename"></param>
        public void Save(String filename) {
            Save<LaserConfig>(filename);
        }

    }
}
