/*
 * Legacy config that tests convertibility, reports a target version number, and converts.
 */
namespace OBNELIN.SPICE3.RTB.DeprecatedConfig;
public interface IOldConfig : IConfig
{
    bool IsConvertible(IConfig version);
    int TargetVersion();
    void Convert(IConfig config);
}
