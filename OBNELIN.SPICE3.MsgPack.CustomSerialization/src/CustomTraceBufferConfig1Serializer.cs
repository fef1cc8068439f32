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
    public class CustomTraceBufferConfig1Serializer : CustomSerializer<TraceBufferConfig1>
    {
        public CustomTraceBufferConfig1Serializer(SerializationContext serializationContext) : base(serializationContext)
        {
        }

        protected override void PackToCore(Packer packer, TraceBufferConfig1 value)
        {
            // Two value array total: the config version and the config value
            packer.PackArrayHeader(2);

            // Same format as ConfigBase object.
            packer.Pack(((ConfigBase)value).ConfigVersion);

            // Raw register value
            packer.Pack(value.ToRegValue());
        }

        protected override TraceBufferConfig1 UnpackFromCore(Unpacker unpacker)
        {
            throw new NotSupportedException("");
        }
    }
}
