/*
 * Packs SpiConfig as a two-element array of the config version and the module array. It unpacks by
 * reading each module with the SpiModule serializer from the context into the fixed-size Modules
 * array of a new SpiConfig.
 */
using System;

using MsgPack;
using MsgPack.Serialization;

using OBNELIN.SPICE3.Utils;
using OBNELIN.MsgPack.Rpc;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
    public class CustomSpiConfigSerializer : CustomConfigSerializer<SpiConfig>
    {
        private readonly MessagePackSerializer<SpiModule> _scSerializer;

        public CustomSpiConfigSerializer(SerializationContext serializationContext, OBNELIN.MsgPack.Rpc.Rpc rpc) : base(serializationContext, rpc)
        {
            _scSerializer = serializationContext.Serializers.Get<SpiModule>(serializationContext);
        }

        protected override void PackToCore(Packer packer, SpiConfig value)
        {
            // Two value array total: the config version and the modules.
            packer.PackArrayHeader(2);

            // Same format as ConfigBase object.
            packer.Pack(((ConfigBase)value).ConfigVersion);
            // The modules are packed through the context, so each one goes to the serializer
            // registered there for SpiModule.
            packer.PackArray(value.Modules, SerializationContext);
        }

        protected override SpiConfig UnpackFromCore(Unpacker unpacker)
        {
            MsgPackSerializerHelper.GetArrayHeader(unpacker);
            int version = MsgPackSerializerHelper.ReadInt32(unpacker);

            uint arrayCount = MsgPackSerializerHelper.ReadArrayHeader(unpacker);
            SpiConfig value = new SpiConfig();
            MsgPackSerializerHelper.SetAndVerifyConfigVersion(value, version);
            // The count must equal the Modules length of a new SpiConfig. A stream with fewer or
            // more modules throws FormatException instead of leaving slots at their defaults.
            if (arrayCount != value.Modules.Length)
                throw new FormatException("Unable to deserialize SpiConfig!");
            for (int i = 0; i < arrayCount; i++)
            {
                unpacker.Read();
                value.Modules[i] = _scSerializer.UnpackFrom(unpacker);
            }

            return value;
        }
    }
}
