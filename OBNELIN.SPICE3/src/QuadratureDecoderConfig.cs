/*
 * Holds quadrature decoder settings. QuadratureDecoderModule carries one decoder's options,
 * including encoder simulation with a speed and acceleration, and QuadratureDecoderConfig owns an
 * array of such modules and is loaded and saved through ConfigBase. Both classes set their
 * defaults in init, which runs from the constructor and again before deserialization, so fields
 * absent from a file keep those defaults.
 */
using System;
using System.Runtime.Serialization;

namespace OBNELIN.SPICE3
{
    ///////////////////////////////////////////////////////////////////////
    [DataContract]
    public class QuadratureDecoderModule : ConfigBase
    {
        private const int CurrentConfigVersion = 4;

        ///////////////////////////////////////////////////////////////////////
        public QuadratureDecoderModule() : base(CurrentConfigVersion) { init(); }

        [OnDeserializing]
        private void SetValuesOnDeserializing(StreamingContext context) { init(); }

        [OnDeserialized]
        private void SetValuesOnDeserialized(StreamingContext context) { }

        /// <summary>
        /// Defaults are simulation off with zero speed and acceleration, no direction inversion,
        /// index disabled, and DistancePerCount of 1.
        /// </summary>
        protected override void init()
        {
            SimulateEncoder = false;
            SimulationSpeed = 0;
            SimulationAcceleration = 0;
            InvertDirection = false;
            EnableIndex = false;
            DistancePerCount = 1;
        }

        ///////////////////////////////////////////////////////////////////////
        [DataMember] public bool SimulateEncoder { get; set; }
        [DataMember] public double SimulationSpeed { get; set; }
        [DataMember] public double SimulationAcceleration { get; set; }
        [DataMember] public bool InvertDirection { get; set; }
        [DataMember] public bool EnableIndex { get; set; }
        [DataMember] public double DistancePerCount { get; set; }
    }

    ///////////////////////////////////////////////////////////////////////
    [DataContract]
    public class QuadratureDecoderConfig : ConfigBase
    {
        private const int CurrentConfigVersion = 4;
        /// <summary>
        /// Number of modules that init creates. After loading, Modules takes the length of the
        /// array stored in the file rather than this value.
        /// </summary>
        public static readonly int ModuleCount = 2;

        ///////////////////////////////////////////////////////////////////////
        public QuadratureDecoderConfig() : base(CurrentConfigVersion) { init(); }

        [OnDeserializing]
        private void SetValuesOnDeserializing(StreamingContext context) { init(); }

        [OnDeserialized]
        private void SetValuesOnDeserialized(StreamingContext context) { }

        protected override void init()
        {
            // Every slot gets a constructed module, so a new config holds no null entries; during
            // deserialization these are built first and then replaced if the file contains
            // Modules.
            Modules = new QuadratureDecoderModule[ModuleCount];
            for (int i = 0; i < ModuleCount; i++)  {
                Modules[i] = new QuadratureDecoderModule();
            }
        }

        ///////////////////////////////////////////////////////////////////////
        public static QuadratureDecoderConfig Load(string filename) => ConfigBase.Load<QuadratureDecoderConfig>(filename);

        public void Save(String filename) => base.Save<QuadratureDecoderConfig>(filename);

        ///////////////////////////////////////////////////////////////////////
        [DataMember] public QuadratureDecoderModule[] Modules { get; private set; }
    }
}
