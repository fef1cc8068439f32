namespace OBNELIN.SPICE3.RTB
{
    /// <summary>
    /// Trace Buffer Configuration Manager: keeps the trace buffer's event configuration. Lists set
    /// the trace registers themselves (CCA_CONFIG_TRACE), so nothing is written to the hardware here.
    /// </summary>
    internal class TraceBufferConfigManager : ConfigManager<TraceBufferConfig>
    {
        internal static TraceBufferConfigManager Instance { get; } = new TraceBufferConfigManager();

        private const string _fileName = "TraceBufferConfig.json";

        private TraceBufferConfigManager()
            : base(_fileName)
        {
        }

        protected override void ApplyConfig()
        {
        }
    }
}
