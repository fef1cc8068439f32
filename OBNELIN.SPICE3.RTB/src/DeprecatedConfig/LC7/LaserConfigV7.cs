/*
 * Describes the stored layout of the version 7 laser configuration and turns it into the current
 * LaserConfig; version 6 derives from it and changes only its version number. A file is read into
 * these data contract properties, then Convert checks the target and hands it to the inherited
 * CopyDataMembers. The number from Version() is all that tells the two formats apart.
 */
using System;
using System.Runtime.Serialization;

namespace OBNELIN.SPICE3.RTB.DeprecatedConfig.LC7
{
    /// <summary>
    /// Laser configuration of format version 7, before the second power engine's settings and the
    /// equally spaced pulses.
    /// </summary>
    [DataContract]
    public class LaserConfigV7 : OldConfig
    {
        [DataMember] public Polarity FpsPolarity { get; set; }
        [DataMember] public Polarity GatePolarity { get; set; }
        [DataMember] public Polarity LMPolarity { get; set; }
        [DataMember] public double FpsStart { get; set; }
        [DataMember] public double FpsWidth { get; set; }
        [DataMember] public double GateSetup { get; set; }
        [DataMember] public double GateHold { get; set; }
        [DataMember] public double LaserTriggerDelay { get; set; }
        [DataMember] public double PowerScale { get; set; }
        [DataMember] public double PowerChangeSetup { get; set; }
        [DataMember] public double PowerWriteDelay { get; set; }
        [DataMember] public double PowerWriteWidth { get; set; }
        [DataMember] public PowerTarget HotPowerTarget { get; set; }
        [DataMember] public PowerTarget SimmerPowerTarget { get; set; }
        [DataMember] public UInt16 SimmerPower { get; set; }
        [DataMember] public bool EnableTickle { get; set; }
        [DataMember] public double TickleFrequency { get; set; }
        [DataMember] public double TickleWidth { get; set; }
        [DataMember] public bool EnableLaserSync { get; set; }
        [DataMember] public bool EnableGateModulatesLm { get; set; }
        [DataMember] public bool EnablePowerCorrection { get; set; }
        [DataMember] public bool EnableVelocityCorrection { get; set; }
        [DataMember] public bool EnablePowerCalibration { get; set; }

        /// <summary>
        /// Format number of this class; LaserConfigV6 overrides it with 6 and keeps every member
        /// and Convert.
        /// </summary>
        protected override int Version() { return 7; }

        public override void Convert(IConfig config)
        {
            // The test is on the exact runtime type, so a subclass of LaserConfig is rejected too;
            // a null config throws NullReferenceException at GetType.
            if (config.GetType() != typeof(LaserConfig))
                throw new NotSupportedException("Incompatible config, conversion failed!");
            CopyDataMembers(config);
        }
    }
}

namespace OBNELIN.SPICE3.RTB.DeprecatedConfig.LC6
{
    /// <summary>
    /// Laser configuration of format version 6; it is read with the members of version 7.
    /// </summary>
    [DataContract]
    public class LaserConfigV6 : LC7.LaserConfigV7
    {
        /// <summary>
        /// Inherits Convert, so a version 6 file also converts only into LaserConfig.
        /// </summary>
        protected override int Version() { return 6; }
    }
}
