using System;
using System.Runtime.Serialization;

namespace OBNELIN.SPICE3.RTB.DeprecatedConfig.QD3
{
    /// <summary>
    /// Per-channel decoder settings; simulation speed and acceleration here are per count and
    /// scaled during conversion.
    /// </summary>
    [DataContract]
    public class QuadratureDecoderModule
    {
        #region Const configuration settings
        /// <summary>
        /// Current configuration version.
        /// Configuration format:
        /// 3 - 5.0 Configuration file
        /// </summary>
        const int CurrentConfigVersion = 3;
        #endregion
        #region Serialized Contract
        /// <summary>
        /// Simulates the output from a not-connected encoder (When true, ignores the WaitForIndex and WaitForPosition functions).
        /// </summary>
        [DataMember]
        public bool SimulateDecoder { get; set; }

        /// <summary>
        /// Gets or sets Velocity [um/sec] of simulation
        /// </summary>
        [DataMember]
        public double SimulationSpeed { get; set; }

        /// <summary>
        /// Gets or sets Acceleration [um/sec^2] of simulation
        /// </summary>
        [DataMember]
        public double SimulationAcceleration { get; set; }

        /// <summary>
        /// Configures the 1x Index at negative positions. By default the index is only effective at "position = 0" with enabled index. When inverted the index will be effective at "-position = 0" decoded position.
        /// </summary>
        [DataMember]
        public bool InvertDirection { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the encoder uses a home marker (Index signal) at position = 0.
        /// </summary>
        [DataMember]
        public bool EnableIndex { get; set; }

        /// <summary>
        /// Gets the distance [nm] per step (This is used for SimulationSpeed and SimulationAcceleration settings)
        /// </summary>
        [DataMember]
        public double DistancePerCount { get; set; }
        #endregion

        #region Serialization
        #endregion
    }

    /// <summary>
    /// Has no deserialization callbacks, so Modules is null unless the file supplies it, and
    /// Convert then throws.
    /// </summary>
    [DataContract]
    class QuadratureDecoderConfigV3 : OldConfig
    {
        #region Const configuration settings
        /// <summary>
        /// Current configuration version.
        /// </summary>
        const int CurrentConfigVersion = 3;
        #endregion

        #region Serialized Contract
        /// <summary>
        /// Gets the configuration settings for the quadrature decoder.
        /// </summary>
        [DataMember]
        public QuadratureDecoderModule[] Modules { get; private set; }
        #endregion

        #region Serialization
        #endregion

        protected override int Version()
        {
            return CurrentConfigVersion;
        }

        public override void Convert(IConfig config)
        {
            if (config.GetType() != typeof(QuadratureDecoderConfig))
                throw new NotSupportedException("Incompatible config, conversion failed!");

            QuadratureDecoderConfig cfg = (QuadratureDecoderConfig)config;

            // Modules are matched by index, so both counts must be equal; nothing is written if
            // this fails.
            if (Modules == null || cfg.Modules == null || Modules.Length != cfg.Modules.Length) throw new NotSupportedException("Modules are not equal!");

            for (int i = 0; i < Modules.Length; i++)
            {
                cfg.Modules[i].DistancePerCount = Modules[i].DistancePerCount;
                cfg.Modules[i].EnableIndex = Modules[i].EnableIndex;
                cfg.Modules[i].InvertDirection = Modules[i].InvertDirection;
                // The legacy values are multiplied by DistancePerCount. For example, 1000 with 2.5
                // gives 2500; a DistancePerCount of zero makes both results zero.
                cfg.Modules[i].SimulationAcceleration = Modules[i].SimulationAcceleration * Modules[i].DistancePerCount;
                cfg.Modules[i].SimulationSpeed = Modules[i].SimulationSpeed * Modules[i].DistancePerCount;
                // The legacy name SimulateDecoder maps to SimulateEncoder.
                cfg.Modules[i].SimulateEncoder = Modules[i].SimulateDecoder;
            }
        }
    }
}
