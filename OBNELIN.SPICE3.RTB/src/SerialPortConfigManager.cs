using OBNELIN.SPICE3.Driver;

namespace OBNELIN.SPICE3.RTB
{
    /// <summary>
    /// Serial Port Configuration Manager: (re)opens the card's serial port with the configured
    /// settings, or keeps it closed when the configuration disables it.
    /// </summary>
    internal class SerialPortConfigManager : ConfigManager<SerialPortConfig>
    {
        internal static SerialPortConfigManager Instance { get; } = new SerialPortConfigManager();

        private const string _fileName = "SerialPortConfig.json";

        private SerialPortConfigManager()
            : base(_fileName)
        {
        }

        protected override void ApplyConfig()
        {
            SerialPortDevice.Instance.Init(Driver.Utils.HardwarePath("/dev/ttyS1"), Config);
        }
    }
}
