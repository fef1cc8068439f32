/*
 * Sky-writing parameters held as a ConfigBase. init writes the defaults: Disabled mode, with every
 * time and limit at zero except MergedExtensionsMaxCoH. Here init runs only from the constructor,
 * after the version constant has been passed to ConfigBase.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace OBNELIN.SPICE3
{
    public class SkyWritingSettings : ConfigBase
    {
        private const Int32 CurrentConfigVersion = 4;

        [DataMember()]
        public SkyWritingMode Mode { get; set; }

        [DataMember()]
        public Double MinCoH { get; set; }

        [DataMember()]
        public Double MergedExtensionsMaxCoH { get; set; }

        /// <summary>
        /// Delay before jump
        /// used only in mode: Delayed
        /// </summary>
        [DataMember()]
        public Double ExtensionTime { get; set; }

        /// <summary>
        /// Delay from acceleration start to laser on.
        /// </summary>
        [DataMember()]
        public Double AccelerationDelay { get; set; }

        /// <summary>
        /// Delay from deceleration start to laser off.
        /// </summary>
        [DataMember()]
        public Double DecelerationDelay { get; set; }

        [DataMember()]
        public Double LaserOnDelay { get; set; }

        [DataMember()]
        public Double LaserOffDelay { get; set; }


        public SkyWritingSettings()
            : base(CurrentConfigVersion)
        {
            init();
        }

        protected override void init()
        {
            this.Mode = SkyWritingMode.Disabled;
            this.MinCoH = 0;
            // NaN compares unequal to every value, itself included, so it stays distinct from any
            // configured limit, zero as well. Use double.IsNaN to detect it.
            this.MergedExtensionsMaxCoH = double.NaN;
            this.ExtensionTime = 0;
            this.AccelerationDelay = 0;
            this.DecelerationDelay = 0;
            this.LaserOnDelay = 0;
            this.LaserOffDelay = 0;
        }
    }
}
