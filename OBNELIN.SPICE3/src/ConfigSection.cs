using System.Runtime.Serialization;

namespace OBNELIN.SPICE3
{
    /// <summary>
    /// The sections of a ConfigSet. MOTF is written as "Motf", the name ConfigSet's importer
    /// converts old files to.
    /// </summary>
    [DataContract]
    public enum ConfigSection
    {
        [EnumMember] System,
        [EnumMember] Scanner,
        [EnumMember] Laser,
        [EnumMember] Process,
        [EnumMember(Value = "Motf")] MOTF,
        [EnumMember] Gpio,
        [EnumMember] Adapter,
        [EnumMember] QuadratureDecoder,
    }
}
