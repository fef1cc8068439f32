/*
 * Contract for managing a config: init, defaults, verify, load and store, set with upgrade, and
 * registering converters for old configs.
 */
using OBNELIN.SPICE3.RTB.DeprecatedConfig;

namespace OBNELIN.SPICE3.RTB;
public interface IConfigManager
{
    void Init();
    void AddConverterConfig(OldConfig oldConfig);
    void ResetToDefaults();
    bool Verify();
    void LoadConfig();
    void StoreConfig();
    IConfig Config { get; }
    void SetAndUpgradeConfig(IConfig config);
}
