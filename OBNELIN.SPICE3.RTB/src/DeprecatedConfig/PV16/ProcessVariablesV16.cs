/*
 * Describes the stored layout of the version 16 process variables and turns it into the current
 * ProcessVariables; versions 15, 14, 13, 12 and 10 derive from it and differ only in what
 * Version() returns. A file of any of these versions is read into the same data contract
 * properties. The shared Convert accepts only a target whose runtime type is exactly
 * ProcessVariables, then passes it to the inherited CopyDataMembers.
 */
using System;
using System.Runtime.Serialization;
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3.RTB.DeprecatedConfig.PV16
{
    /// <summary>
    /// Process variables of format version 16, before the wobble settings; the older formats below
    /// are read with the same members.
    /// </summary>
    [DataContract]
    public class ProcessVariablesV16 : OldConfig
    {
        [DataMember] public double SpeedScale { get; set; }
        [DataMember] public double JumpSpeed { get; set; }
        [DataMember] public double JumpDelay { get; set; }
        /// <summary>
        /// Same trio that ScheduledDelay.SetJumpDelay reads from ProcessVariables: JumpDelay 100,
        /// MinJumpDelay 20, JumpLengthLimit 10 and a jump of length 5 give 20 + 80 · 5 / 10 = 60.
        /// </summary>
        [DataMember] public bool EnableVariableJumpDelay { get; set; }
        [DataMember] public double MinJumpDelay { get; set; }
        [DataMember] public double JumpLengthLimit { get; set; }
        [DataMember] public double MarkSpeed { get; set; }
        [DataMember] public double MarkDelay { get; set; }
        [DataMember] public double MagnificationSpeed { get; set; }
        [DataMember] public bool EnableVariablePolyDelay { get; set; }
        [DataMember] public double PolyDelay { get; set; }
        [DataMember] public double MaxDwellTime { get; set; }
        [DataMember] public double LaserOnDelay { get; set; }
        [DataMember] public double LaserOffDelay { get; set; }
        [DataMember] public double LmFrequency { get; set; }
        [DataMember] public double LmWidth { get; set; }
        [DataMember] public ushort Power { get; set; }
        [DataMember] public ushort Power1 { get; set; }
        [DataMember] public Transform3D Transformation { get; set; }
        [DataMember] public Point3D HeadingScale { get; set; }
        [DataMember] public double TileOffset { get; set; }
        [DataMember] public Double[] OnOffPattern { get; set; }
        [DataMember] public bool EnableDashedLine { get; set; }
        [DataMember] public double EvaluationLeadTime { get; set; }
        [DataMember] public SkyWritingSettings SkyWriting { get; set; }

        /// <summary>
        /// Format number; each subclass below overrides it.
        /// </summary>
        protected override int Version() { return 16; }

        public override void Convert(IConfig config)
        {
            // Exact type test: a subclass of ProcessVariables is rejected, and a null config
            // throws NullReferenceException.
            if (config.GetType() != typeof(ProcessVariables))
                throw new NotSupportedException("Incompatible config, conversion failed!");
            CopyDataMembers(config);
        }
    }
}

namespace OBNELIN.SPICE3.RTB.DeprecatedConfig.PV15
{
    /// <summary>
    /// Version 15 is read with the version 16 members; only Version() differs.
    /// </summary>
    [DataContract]
    public class ProcessVariablesV15 : PV16.ProcessVariablesV16
    {
        protected override int Version() { return 15; }
    }
}

namespace OBNELIN.SPICE3.RTB.DeprecatedConfig.PV14
{
    /// <summary>
    /// Version 14 likewise reuses the members and Convert of version 16.
    /// </summary>
    [DataContract]
    public class ProcessVariablesV14 : PV16.ProcessVariablesV16
    {
        protected override int Version() { return 14; }
    }
}

namespace OBNELIN.SPICE3.RTB.DeprecatedConfig.PV13
{
    [DataContract]
    public class ProcessVariablesV13 : PV16.ProcessVariablesV16
    {
        protected override int Version() { return 13; }
    }
}

namespace OBNELIN.SPICE3.RTB.DeprecatedConfig.PV12
{
    [DataContract]
    public class ProcessVariablesV12 : PV16.ProcessVariablesV16
    {
        protected override int Version() { return 12; }
    }
}

namespace OBNELIN.SPICE3.RTB.DeprecatedConfig.PV10
{
    [DataContract]
    public class ProcessVariablesV10 : PV16.ProcessVariablesV16
    {
        protected override int Version() { return 10; }
    }
}
