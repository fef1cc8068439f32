/*
 * Holds one set of process parameters (speeds, delays, power, modulation, transform, dash pattern
 * and skywriting/wobble groups) as a data-contract object that can be written to and read from a
 * file. Both construction and deserialization go through init, so every member starts from the
 * same defaults before any stored values are applied. Load and Save pass the concrete type to the
 * generic base methods.
 */
using OBNELIN.SPICE3.Utils;
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Xml.Serialization;

namespace OBNELIN.SPICE3
{
    [DataContract]
    public class ProcessVariables : ConfigBase
    {
        /// <summary>
        /// Handed to the base constructor as this type's config version.
        /// </summary>
        private const Int32 CurrentConfigVersion = 18;

        [DataMember]
        public double SpeedScale { get; set; }
        [DataMember]
        public double JumpSpeed { get; set; }
        [DataMember]
        public double JumpDelay { get; set; }
        [DataMember]
        public bool EnableVariableJumpDelay { get; set; }
        [DataMember]
        public double MinJumpDelay { get; set; }
        [DataMember]
        public double JumpLengthLimit { get; set; }
        [DataMember]
        public double MarkSpeed { get; set; }
        [DataMember]
        public double MarkDelay { get; set; }
        [DataMember]
        public double MagnificationSpeed { get; set; }
        [DataMember]
        public bool EnableVariablePolyDelay { get; set; }
        [DataMember]
        public double PolyDelay { get; set; }
        [DataMember]
        public double MaxDwellTime { get; set; }
        [DataMember]
        public double LaserOnDelay { get; set; }
        [DataMember]
        public double LaserOffDelay { get; set; }
        [DataMember]
        public double LmFrequency { get; set; }
        [DataMember]
        public double LmWidth { get; set; }
        [DataMember]
        public ushort Power { get; set; }
        [DataMember]
        public ushort Power1 { get; set; }
        [DataMember]
        public Transform3D Transformation { get; set; }
        [DataMember]
        public Point3D HeadingScale { get; set; }
        [DataMember]
        public double TileOffset { get; set; }
        [DataMember]
        public Double[] OnOffPattern { get; set; }
        [DataMember]
        public bool EnableDashedLine { get; set; }
        [DataMember]
        public double EvaluationLeadTime { get; set; }
        [DataMember]
        public SkyWritingSettings SkyWriting { get; set; }
        [DataMember]
        public WobbleSettings Wobble { get; set; }

        /// <summary>
        /// The base constructor receives the version before init sets the member defaults.
        /// </summary>
        public ProcessVariables() : base(CurrentConfigVersion)
        {
            init();
        }

        /// <summary>
        /// Data-contract deserialization does not run constructors, so without this hook any member
        /// missing from the stream would stay at 0, false or null instead of the defaults below.
        /// </summary>
        [OnDeserializing()]
        private void SetValuesOnDeserializing(StreamingContext context)
        {
            init();
        }

        /// <summary>
        /// Resets every member, giving each reference-typed member a new instance so no two objects
        /// share a transform, pattern or settings group.
        /// </summary>
        protected override void init()
        {
            SpeedScale = 1;
            JumpSpeed = 1;
            JumpDelay = 0;
            EnableVariableJumpDelay = false;
            MinJumpDelay = 0;
            JumpLengthLimit = 0;
            MarkSpeed = 1;
            MarkDelay = 0;
            MagnificationSpeed = 0.0000005;
            LaserOnDelay = 0;
            LaserOffDelay = 0;
            EnableVariablePolyDelay = false;
            PolyDelay = 0;
            MaxDwellTime = 1000;
            LmFrequency = 0.1;
            LmWidth = 1;
            Power = 0;
            Power1 = 0;
            Transformation = new Transform3D();
            HeadingScale = new Point3D(1, 1, 1);
            TileOffset = 0;
            // An empty array rather than null, so callers can read the pattern's length without a
            // null check.
            OnOffPattern = new Double[0];
            EnableDashedLine = false;
            EvaluationLeadTime = 0;
            SkyWriting = new SkyWritingSettings();
            Wobble = new WobbleSettings();
        }

        public static ProcessVariables Load(String filename)
        {
            // Passes the concrete type so the result comes back typed as ProcessVariables.
            return Load<ProcessVariables>(filename);
        }

        public void Save(String filename)
        {
            // Uses the same concrete type as Load, so a saved file can be read back with Load.
            Save<ProcessVariables>(filename);
        }
    }
}
