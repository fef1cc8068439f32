using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace OBNELIN.SPICE3.RTB.DeprecatedConfig.SW2
{
    /// <summary>
    /// Plain settings holder with no type-level DataContract attribute and no Convert; the
    /// DataMember marks alone do not put it in a contract.
    /// </summary>
    public class SkyWritingSettingsV2
    {
        #region Const configuration settings

        /// <summary>
        /// Current configuration version.
        /// Configuration format:
        /// 2 - 8.0 Configuration file
        /// </summary>
        const int CurrentConfigVersion = 2;

        #endregion

        #region Settings

        /// <summary>
        /// Enable SkyWriting
        /// </summary>
        [DataMember]
        public bool Enable { get; set; }

        /// <summary>
        /// Minimal curvature of hull
        /// </summary>
        [DataMember]
        public double MinCoH { get; set; }

        /// <summary>
        /// Extension Time
        /// </summary>
        [DataMember]
        public double ExtensionTime { get; set; }

        /// <summary>
        /// Gets or sets AccelerationDelay
        /// </summary>
        [DataMember]
        public double AccelerationDelay { get; set; }

        /// <summary>
        /// Gets or sets DecelerationDelay
        /// </summary>
        [DataMember]
        public double DecelerationDelay { get; set; }

        /// <summary>
        /// Gets or sets LaserOnDelay
        /// </summary>
        [DataMember]
        public double LaserOnDelay { get; set; }

        /// <summary>
        /// Gets or sets LaserOffDelay
        /// </summary>
        [DataMember]
        public double LaserOffDelay { get; set; }
        #endregion
    }
}
