/*
 * Defines the motion-on-the-fly settings stored as DataContract configs. MotfSource names an input
 * type and module number. MotfConfig combines a main source and a compensation source with
 * debounce, suppression, distances, direction vectors and an offset. Both classes reset their
 * defaults in init, both in the constructor and before deserialization, so missing members keep
 * those defaults. SetDirectionFromAngle sets the two directions as perpendicular unit vectors in
 * the XY plane.
 */
using OBNELIN.SPICE3.Utils;
using System;
using System.Runtime.Serialization;

namespace OBNELIN.SPICE3 {
    [DataContract]
    public class MotfSource : ConfigBase {
        private const int CurrentConfigVersion = 2;

        [DataMember]
        public MotfSourceType SourceType { get; set; }

        [DataMember]
        public int ModuleID { get; set; }

        public MotfSource() : base(CurrentConfigVersion) {
            init();
        }

        /// <summary>
        /// init runs first, so the type and module passed in here override its defaults.
        /// </summary>
        internal MotfSource(MotfSourceType type, int module) : base(CurrentConfigVersion) {
            init();
            SourceType = type;
            ModuleID = module;
        }

        [OnDeserializing()]
        private void SetValuesOnDeserializing(StreamingContext context) {
            init();
        }

        [OnDeserialized()]
        private void SetValuesOnDeserialized(StreamingContext context) {
        }

        /// <summary>
        /// Sets the source type and corresponding module id to its default value (QuadratureDecoder and 0).
        /// </summary>
        protected override void init() {
            SourceType = MotfSourceType.QuadratureDecoder;
            ModuleID = 0;
        }
    }

    /// <summary>
    /// Used by the list computer.
    /// Settings for CO Motf.
    /// </summary>
    [DataContract]
    public class MotfConfig : ConfigBase {
        private const int CurrentConfigVersion = 9;

        [DataMember]
        public MotfOperatingMode OperatingMode { get; set; }

        [DataMember]
        public MotfSource MainSource { get; set; }

        [DataMember]
        public bool UseCompensation { get; set; }

        [DataMember]
        public MotfSource CompensationSource { get; set; }

        [DataMember]
        public bool EnableDebounce { get; set; }

        [DataMember]
        public double DebounceTime { get; set; }

        [DataMember]
        public bool EnableSuppression { get; set; }

        [DataMember]
        public double SuppressionDistance { get; set; }

        [DataMember]
        public double PartDistance { get; set; }

        [DataMember]
        public double ResponseTime { get; set; }

        [DataMember]
        public Point3D MainDirection { get; set; }

        [DataMember]
        public Point3D CompensationDirection { get; set; }

        [DataMember]
        public Point3D Offset { get; set; }

        public MotfConfig() : base(CurrentConfigVersion) {
            init();
        }

        /// <summary>
        /// Constructors do not run during deserialization. This hook restores all defaults,
        /// including fresh source objects, before the stored values are applied.
        /// </summary>
        [OnDeserializing()]
        private void SetValuesOnDeserializing(StreamingContext context) {
            init();
        }

        /// <summary>
        /// The angle is in radians. The compensation direction is the main direction rotated +90°
        /// about Z. For example, π/2 gives a main direction of (0,1,0) and a compensation direction
        /// of (-1,0,0).
        /// </summary>
        public void SetDirectionFromAngle(double angle) {
            MainDirection = new Point3D(Math.Cos(angle), Math.Sin(angle), 0);
            CompensationDirection = new Point3D(-Math.Sin(angle), Math.Cos(angle), 0);
        }

        protected override void init() {
            OperatingMode = MotfOperatingMode.Standard;
            // Each init creates new MotfSource objects, so configs never share source instances.
            // Main defaults to module 0 and compensation to module 1.
            MainSource = new MotfSource(MotfSourceType.QuadratureDecoder, 0);
            CompensationSource = new MotfSource(MotfSourceType.QuadratureDecoder, 1);
            UseCompensation = false;
            EnableDebounce = false;
            DebounceTime = 0;
            EnableSuppression = false;
            SuppressionDistance = 0;
            PartDistance = 0;
            ResponseTime = 0;
            // These defaults equal the result of SetDirectionFromAngle(0).
            MainDirection = new Point3D(1, 0, 0);
            CompensationDirection = new Point3D(0, 1, 0);
            Offset = new Point3D(0, 0, 0);
        }

        /// <summary>
        /// Loads a configuration from a file.
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static MotfConfig Load(String filename) {
            return Load<MotfConfig>(filename);
        }

        /// <summary>
        /// Saves the current configuration to a file.
        /// </summary>
        /// <param name="filename"></param>
        public void Save(String filename) {
            Save<MotfConfig>(filename);
        }
    }
}
