using OBNELIN.SPICE3.Driver;

namespace OBNELIN.SPICE3.RTB
{
    /// <summary>
    /// SPI Configuration Manager: programs mode, timing and bit timing of every SPI module, each one
    /// disabled while it is reprogrammed.
    /// </summary>
    internal class SpiConfigManager : ConfigManager<SpiConfig>
    {
        internal static SpiConfigManager Instance { get; } = new SpiConfigManager();

        private const string _fileName = "SpiConfig.json";

        /// <summary>
        /// The configuration the modules were last programmed with.
        /// </summary>
        internal SpiConfig ActiveConfig { get; private set; }

        private SpiConfigManager()
            : base(_fileName)
        {
            AddConverterConfig(new DeprecatedConfig.SpiConfigV2());
        }

        protected override void ApplyConfig()
        {
            var spi = SpiSysOperations.Instance;
            for (int i = 0; i < Config.Modules.Length; i++)
            {
                var module = Config.Modules[i];
                spi.Enable(i, false);
                spi.SetConfig(module, i);
                spi.SetTiming(module, i);
                spi.SetBitTiming(module, i);
                spi.Enable(i, module.Enabled);
            }
            ActiveConfig = Config;
        }
    }
}
