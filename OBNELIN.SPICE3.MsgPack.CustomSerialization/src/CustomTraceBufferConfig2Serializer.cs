using System;
using MsgPack;
using MsgPack.Serialization;

using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
    /// <summary>
    /// Pack-only: the containing trace buffer serializer reads these fields itself, so unpacking
    /// throws.
    /// </summary>
    public class CustomTraceBufferConfig2Serializer : CustomSerializer<TraceBufferConfig2>
    {
        public CustomTraceBufferConfig2Serializer(SerializationContext serializationContext) : base(serializationContext)
        {
        }

        protected override void PackToCore(Packer packer, TraceBufferConfig2 value)
        {
            // Two value array total: the config version and the config value
            packer.PackArrayHeader(2);

            // Same format as ConfigBase object.
            packer.Pack(((ConfigBase)value).ConfigVersion);

            // Raw register value
            packer.Pack(value.ToRegValue());
        }

        protected override TraceBufferConfig2 UnpackFromCore(Unpacker unpacker)
        {
            throw new NotSupportedException("");
        }
    }
}
