using System;
using System.Text;
using OBNELIN.SPICE3.Driver;
using OBNELIN.SPICE3.Utils.Hash;

namespace OBNELIN.SPICE3.RTB
{
    /// <summary>
    /// System Configuration Manager: the card's time zone, the stand-alone mode settings (read ad hoc
    /// by the list executor) and the hardware scanner monitoring.
    /// </summary>
    internal class SystemConfigManager : ConfigManager<SystemConfig>
    {
        internal static SystemConfigManager Instance { get; } = new SystemConfigManager();

        private const string _fileName = "SystemConfig.json";

        /// <summary>
        /// Id of the predefined error code variable, hashed from its name as clients do.
        /// </summary>
        internal static readonly uint ErrorCodeVariableHash = Fnv1a.Hash(Encoding.ASCII.GetBytes(PredefinedVariables.ErrorCodeVariableName));

        /// <summary>
        /// The zone of SystemConfig.TimeZone, used to turn the card's UTC clock into local time.
        /// </summary>
        internal TimeZoneInfo TimeZone { get; private set; } = TimeZoneInfo.Utc;

        private SystemConfigManager()
            : base(_fileName)
        {
            AddConverterConfig(new DeprecatedConfig.SY3.SystemConfigV3());
            AddConverterConfig(new DeprecatedConfig.SY4.SystemConfigV4());
        }

        protected override void ApplyConfig()
        {
            TimeZone = TimeZoneInfo.FindSystemTimeZoneById(Config.TimeZone.Id);

            var monitoring = Config.ScannerMonitoring;
            EngineSysOperations.Instance.SetScannerMonitoringConfig(monitoring, monitoring.ScanHeadAxes[0], monitoring.ScanHeadAxes[1]);
            ScanHeadMonitor.Instance.EnableMonitoring(monitoring.Enabled);
        }
    }
}
