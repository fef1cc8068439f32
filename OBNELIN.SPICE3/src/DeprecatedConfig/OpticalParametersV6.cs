/*
 * Reads a version-6 optical parameter record and migrates it: Convert copies MaxZoom into
 * MaxMagnification of the current OpticalParameters and leaves every other field of the target
 * untouched.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace OBNELIN.SPICE3.DeprecatedConfig
{
    [DataContractAttribute]
    internal class OpticalParametersV6 : ConfigBase
    {
        #region Constructors and Destructors

        private const int CurrentConfigVersion = 6;
        public OpticalParametersV6() : base(CurrentConfigVersion)
        {
        }

        #endregion

        #region Public Properties

        [DataMemberAttribute]
        public double MaxZoom { get; set; }

        #endregion

        #region Public Methods

        internal void Convert(OpticalParameters config)
        {
            config.MaxMagnification = this.MaxZoom;
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Sets no defaults, so MaxZoom stays 0 unless it is assigned or deserialized.
        /// </summary>
        protected override void init()
        {
        }

        #endregion
    }
}
