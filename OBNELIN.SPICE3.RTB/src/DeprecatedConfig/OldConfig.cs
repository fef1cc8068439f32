using System;
using System.Linq;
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

        /// <summary>
        /// Copies every data member of this old config that was read (not null) onto the member of
        /// the same name and type of the current config.
        /// </summary>
        protected void CopyDataMembers(IConfig config)
        {
            foreach (var property in GetType().GetProperties().Where(p => p.IsDefined(typeof(DataMemberAttribute), true)))
            {
                var target = config.GetType().GetProperty(property.Name);
                var value = property.GetValue(this);
                if (value != null && target?.SetMethod != null && target.PropertyType.IsAssignableFrom(property.PropertyType))
                {
                    target.SetValue(config, value);
                }
            }
        }

        public bool VersionChecker()
        {
            throw new NotSupportedException();
        }
    }
}
