/*
 * Reads a version-3 optical parameter record that holds a single maximum angle. It migrates that
 * record into the current OpticalParameters: Convert writes the one angle to both the X and the Y
 * limits.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace OBNELIN.SPICE3.DeprecatedConfig
{
    [DataContractAttribute]
    internal class OpticalParametersV3 : ConfigBase
    {
        #region Constructors and Destructors

        private const int CurrentConfigVersion = 3;
        public OpticalParametersV3() : base(CurrentConfigVersion)
        {
        }

        #endregion

        #region Public Properties

        [DataMemberAttribute]
        public double MaxAngle { get; private set; }

        #endregion

        #region Public Methods

        internal void Convert(OpticalParameters config)
        {
            config.MaxAngleX = this.MaxAngle;
            config.MaxAngleY = this.MaxAngle;
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Sets no defaults, so MaxAngle stays 0 unless deserialization fills it.
        /// </summary>
        protected override void init()
        {
        }

        #endregion
    }
}
