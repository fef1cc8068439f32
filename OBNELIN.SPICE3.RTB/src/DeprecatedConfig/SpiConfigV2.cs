/*
 * Reads version 2 of the SPI driver configuration and moves its module array into the current
 * SpiConfig. Module has no default and only a private setter, so only deserialization fills it.
 */
using System;
using System.Runtime.Serialization;

namespace OBNELIN.SPICE3.RTB.DeprecatedConfig
{
    /// <summary>
    /// Configurations for the spi driver-side
    /// </summary>
    [DataContract]
    public class SpiConfigV2 : OldConfig
    {
        private const int CurrentConfigVersion = 2;

        [DataMember]
        public SpiModule[] Module { get; private set; }

        public SpiConfigV2()
        {

        }

        protected override int Version() { return CurrentConfigVersion; }

        public override void Convert(IConfig config)
        {
            if (config.GetType() != typeof(SpiConfig))
            {
                throw new NotSupportedException("Incompatible config, conversion failed!");
            }

            SpiConfig target = (SpiConfig)config;
            // Module references are copied slot by slot into the target's existing array. A
            // missing array or a different module count throws before any slot of the target is
            // changed.
            if (Module == null || target.Modules == null || Module.Length != target.Modules.Length)
            {
                throw new NotSupportedException("Modules are not equal!");
            }

            for (int i = 0; i < Module.Length; ++i)
            {
                target.Modules[i] = Module[i];
            }
        }
    }
}
