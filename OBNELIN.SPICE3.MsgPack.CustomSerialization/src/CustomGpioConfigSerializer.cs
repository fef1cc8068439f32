/*
 * Writes a GpioConfig as a two-element array of its version and a map from IOPort to PortConfig,
 * and reads it back. Each map value is handed to the PortConfig serializer taken from the context.
 */
using MsgPack;
using MsgPack.Serialization;
using OBNELIN.MsgPack.Rpc;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
    public class CustomGpioConfigSerializer : CustomConfigSerializer<GpioConfig>
    {
        private readonly MessagePackSerializer<PortConfig> _pcSerializer;
        
        public CustomGpioConfigSerializer(SerializationContext serializationContext, Rpc rpc) : base(serializationContext, rpc)
        {
            _pcSerializer = serializationContext.Serializers.Get<PortConfig>(serializationContext);
        }

        protected override void PackToCore(Packer packer, GpioConfig value)
        {
            packer.PackArrayHeader(2);
            packer.Pack(value.ConfigVersion);
            // Keys are read back as integers, so the context must pack IOPort by numeric value.
            packer.PackDictionary(value.Ports, SerializationContext);
        }

        protected override GpioConfig UnpackFromCore(Unpacker unpacker)
        {
            var value = new GpioConfig();
            MsgPackSerializerHelper.GetArrayHeader(unpacker);
            // Writes the stream's version into the instance and runs its version check before any
            // ports are read.
            MsgPackSerializerHelper.SetAndVerifyConfigVersion(value, MsgPackSerializerHelper.ReadInt32(unpacker));
            var count = MsgPackSerializerHelper.ReadMapHeader(unpacker);
            for (var i = 0; i < count; i++)
            {
                // ReSharper disable once NotAccessedVariable
                var data = unpacker.Read();
                // The key datum was just read, and its integer value becomes the IOPort.
                var key = (IOPort)unpacker.LastReadData.AsInt32();
                // ReSharper disable once NotAccessedVariable
                data = unpacker.Read();
                // The second Read above moved onto the PortConfig's first datum, which is the
                // position UnpackFrom needs.
                var mp = _pcSerializer.UnpackFrom(unpacker);
                value.Ports.Add(key, mp);
            }
            return value;
        }
    }
}
