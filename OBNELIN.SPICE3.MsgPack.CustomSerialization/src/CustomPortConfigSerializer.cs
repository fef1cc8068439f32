/*
 * Writes a PortConfig as a seven-element array: config version, IO level, three arrays for
 * polarities, directions and functions, then the write delay and width as doubles. Unpacking
 * verifies the version first and reads the remaining elements in the same order.
 */
using MsgPack;
using MsgPack.Serialization;
using OBNELIN.MsgPack.Rpc;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
    public class CustomPortConfigSerializer : CustomConfigSerializer<PortConfig>
    {
        public CustomPortConfigSerializer(SerializationContext serializationContext, Rpc rpc)
            : base(serializationContext, rpc)
        {

        }

        protected override void PackToCore(Packer packer, PortConfig value)
        {
            packer.PackArrayHeader(7);
            packer.Pack(value.ConfigVersion);
            packer.Pack(value.IOLevel, SerializationContext);
            packer.PackArray(value.Polarities, SerializationContext);
            packer.PackArray(value.Directions, SerializationContext);
            packer.PackArray(value.Functions, SerializationContext);
            packer.Pack(value.WriteDelay);
            packer.Pack(value.WriteWidth);
        }

        protected override PortConfig UnpackFromCore(Unpacker unpacker)
        {
            var value = new PortConfig();

            unpacker.GetArrayHeader();
            value.SetAndVerifyConfigVersion(unpacker.ReadInt32());

            // Each Read() moves the unpacker onto the next element so Unpack<T>() can deserialize
            // that whole value, including the nested arrays.
            unpacker.Read();
            value.IOLevel = unpacker.Unpack<IOVoltage>();

            unpacker.Read();
            value.Polarities = unpacker.Unpack<Polarity[]>();

            unpacker.Read();
            value.Directions = unpacker.Unpack<IODirection[]>();

            unpacker.Read();
            // Functions travel as plain ints, unlike the polarity and direction arrays, which
            // unpack into their enum types.
            value.Functions = unpacker.Unpack<int[]>();
            value.WriteDelay = unpacker.ReadDouble();
            value.WriteWidth = unpacker.ReadDouble();

            return value;
        }

    }
}
