using System;
using System.Runtime.Serialization;

namespace OBNELIN.SPICE3.RTB.DeprecatedConfig
{
    [DataContract]
    [Serializable]
    public abstract class OldConfig : IOldConfig
    {
        public abstract void Convert(IConfig config);

        protected abstract int Version();

        public int GetConfigVersion() => Version();

        public bool IsConvertible(IConfig config)
        {
            // Convertible only when the stored version equals this class's version exactly.
            return config.GetConfigVersion().CompareTo(GetConfigVersion()) == 0;
        }

        public int TargetVersion()
        {
            // Each old config upgrades by exactly one version, so V2 converts to version 3.
            return (Version() + 1);
        }

        public bool VersionChecker()
        {
            throw new NotSupportedException();
        }
    }
}
