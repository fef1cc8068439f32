/*
 * Writes and reads an AdapterBoardConfig as a seven-element MessagePack array whose last two
 * elements depend on the config version agreed with the remote client. Up to version 3 they are
 * the port as an integer and a nested PortConfig. Later versions use a name string and a nested
 * GpioConfig instead. Both directions choose the layout through GetSupportedConfigVersion, so
 * packing and unpacking must agree on that version.
 */
using MsgPack;
using MsgPack.Serialization;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
    // ReSharper disable once UnusedType.Global
    public class CustomAdapterBoardConfigSerializer : CustomConfigSerializer<AdapterBoardConfig>
    {
        /// <summary>
        /// Nested serializers are fetched from the context once in the constructor and reused for
        /// every call.
        /// </summary>
        private readonly MessagePackSerializer<GpioConfig> _gpioConfigSerializer;
        private readonly MessagePackSerializer<PortConfig> _portConfigSerializer;

        public CustomAdapterBoardConfigSerializer(SerializationContext serializationContext, OBNELIN.MsgPack.Rpc.Rpc rpc) : base(serializationContext, rpc)
        {
            _gpioConfigSerializer  = serializationContext.Serializers.Get<GpioConfig>(serializationContext);
           _portConfigSerializer  = serializationContext.Serializers.Get<PortConfig>(serializationContext);
        }

        protected override void PackToCore(Packer packer, AdapterBoardConfig value)
        {
            void PackCommon()
            {
                packer.Pack(value.ConfigVersion);
                packer.Pack(value.CardID);
                packer.Pack(value.VendorID);
                packer.Pack(value.BoardVersion);
                packer.Pack(value.FpgaVersion);
            }
            
            // Example: a client mapped to version 3 receives [version, card, vendor, board, fpga,
            // port, portConfig]. A client mapped to version 4 receives the name and the GpioConfig
            // in the last two slots.
            if (GetSupportedConfigVersion(value) <= 3) // using Version 2 structure
            {
                packer.PackArrayHeader(7);
                PackCommon();
                packer.Pack(value.Port, SerializationContext);
                _portConfigSerializer.PackTo(packer, value.Config);
            }
            else
            {
                packer.PackArrayHeader(7);
                PackCommon();
                packer.Pack(value.Name); // WARNING - type is changed (IOPort)value.Port >> packer.Pack(value.Name)
                _gpioConfigSerializer.PackTo(packer, value.PortConfigCollection); // WARNING - type is changed ex PortConfig >> GpioConfig
            }
        }

        protected override AdapterBoardConfig UnpackFromCore(Unpacker unpacker)
        {
            var value = new AdapterBoardConfig();
            void UnpackCommon()
            {
                // Reading this value only advances past the version slot, and the value is
                // dropped. The instance keeps the version its constructor set.
                MsgPackSerializerHelper.ReadUInt32(unpacker); // configVersion is unpacked in deserializer
                value.CardID = MsgPackSerializerHelper.ReadUInt32(unpacker);
                value.VendorID = MsgPackSerializerHelper.ReadUInt32(unpacker);
                value.BoardVersion = MsgPackSerializerHelper.ReadUInt32(unpacker);
                value.FpgaVersion = MsgPackSerializerHelper.ReadUInt32(unpacker);
            }

            // The version comes from a fresh instance, so without client info the layout follows
            // the default version of a new AdapterBoardConfig, not the version slot in the stream.
            var configVersion = GetSupportedConfigVersion(value);
            // This only checks that the current datum is an array header, which the caller must
            // already have read. The length is not compared with 7.
            MsgPackSerializerHelper.GetArrayHeader(unpacker);
            UnpackCommon();
            if (configVersion <= 3) // using Version 2 structure
            {
                value.Port = (IOPort) MsgPackSerializerHelper.ReadInt32(unpacker);
                // ReSharper disable once NotAccessedVariable
                var data = unpacker.Read();
                // The Read just above moves onto the nested PortConfig's first datum, which is
                // where UnpackFrom expects to start.
                value.Config = _portConfigSerializer.UnpackFrom(unpacker);
            }
            else // 3 < configVersion
            {
                unpacker.ReadString(out var data);
                value.Name = data; // WARNING - type is changed (IOPort)value.Port >> packer.Pack(value.Name)
                // This advances onto the nested GpioConfig's first datum before the call below
                // hands over to its serializer.
                unpacker.Read();
                value.PortConfigCollection =
                    _gpioConfigSerializer.UnpackFrom(unpacker); // WARNING - type is changed ex PortConfig >> GpioConfig
            }

            return value;
        }
    }
}
