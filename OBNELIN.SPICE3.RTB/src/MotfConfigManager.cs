/*
 * Loads MotfConfig.json through the shared ConfigManager base and pushes its settings to the
 * MotfSysOperations singleton. This happens whenever the base applies the configuration, or on a
 * field size update once initialized. SetMotfConfig first rejects SPI sources and then sends the
 * mode and part-sensor settings. It then checks that both directions are unit vectors, and finally
 * maps the configured sources to driver source codes and sends the sources and the transform.
 */
using OBNELIN.SPICE3.Driver;
using System;
using System.Security;
using static OBNELIN.SPICE3.Driver.MotfSysOperations;

namespace OBNELIN.SPICE3.RTB
{
    internal class MotfConfigManager : ConfigManager<MotfConfig>
    {
        internal static MotfConfigManager Instance { get; } = new MotfConfigManager();

        private const string _fileName = "MotfConfig.json";

        private MotfConfigManager() : base(_fileName)
        {
        }

        protected override void ApplyConfig()
        {
            SetMotfConfig();
        }

        private void SetMotfConfig()
        {
            MotfSysOperations motfSysOp = MotfSysOperations.Instance;

            MotfSource source = Config.MainSource;
            // Runs at most two passes: the first checks the main source, and the second checks the
            // compensation source, which is only reached when UseCompensation is set.
            for (int i = 0; i < 2; i++)
            {
                if (source.SourceType == MotfSourceType.Spi)
                {
                    throw new NotSupportedException("Spi is currently not supported!");
                }
                if (!Config.UseCompensation) break;
                source = Config.CompensationSource;
            }

            motfSysOp.SetMotfMode(Config.OperatingMode);
            motfSysOp.EnableDebouncePartSensor(Config.EnableDebounce, Config.DebounceTime);
            motfSysOp.EnablePartSensorSuppression(Config.EnableSuppression, Config.SuppressionDistance);
            motfSysOp.SetPartSensorResponseTime(Config.ResponseTime);
            motfSysOp.SetPartDistance(Config.PartDistance);

            // Directions must have length 1 within 0.0001; by the time this throws, the mode and
            // part-sensor settings above have already been sent.
            if (Math.Abs(Config.MainDirection.Magnitude - 1) >= 0.0001)
            {
                throw new FormatException(String.Format(Strings.MotfMainDirectionNotNormalized,
                    Config.MainDirection));
            }
            if (Math.Abs(Config.CompensationDirection.Magnitude - 1) >= 0.0001)
            {
                throw new FormatException(String.Format(Strings.MotfCompensationDirectionNotNormalized,
                    Config.CompensationDirection));
            }

            // TTL modules map to their ModuleID and other modules are offset by 4, so a non-TTL
            // ModuleID 1 gives code 5.
            MotfMSource mSource = (MotfMSource)(Config.MainSource.SourceType == MotfSourceType.Ttl ?
                Config.MainSource.ModuleID : 4 + Config.MainSource.ModuleID);
            MotfWSource wSource = MotfWSource.LaserActiveSignal;
            // The compensation code is 1 + ModuleID for TTL and 6 + ModuleID otherwise, so TTL
            // module 0 gives 1; without compensation SourceNone is sent.
            MotfWSource wSource1 = Config.UseCompensation ? (MotfWSource)(Config.CompensationSource.SourceType == MotfSourceType.Ttl ?
                (1 + Config.CompensationSource.ModuleID) : (6 + Config.CompensationSource.ModuleID)) : MotfWSource.SourceNone;

            motfSysOp.SetMotfSource(wSource, wSource1, mSource);
            MotfSysOperations.Instance.SetMotfTransform(Config.MainDirection, Config.CompensationDirection, Config.Offset);
        }

        internal void OnFieldSizeUpdated()
        {
            // Skips re-applying until the base has been initialized.
            if (_IsInitialized)
            {
                ApplyConfig();
            }
        }
    }
}
