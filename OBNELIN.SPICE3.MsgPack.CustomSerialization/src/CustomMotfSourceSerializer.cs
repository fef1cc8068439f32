/*
 * Writes a MotfSource as a three-element array of config version, source type as an int and module
 * ID, and reads it back in the same order.
 */
using MsgPack;
using MsgPack.Serialization;
using OBNELIN.MsgPack.Rpc;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
    public class CustomMotfSourceSerializer : CustomSerializer<MotfSource>
    {
        public CustomMotfSourceSerializer(SerializationContext serializationContext)
            : base(serializationContext)
        {

        }

        protected override void PackToCore(Packer packer, MotfSource value)
        {
            packer.PackArrayHeader(3);
            packer.Pack(value.ConfigVersion);
            // The enum is cast to int here and cast back from the Int32 read on unpack, so both
            // sides must keep this numeric form.
            packer.Pack((int)value.SourceType);
            packer.Pack(value.ModuleID);
        }

        protected override MotfSource UnpackFromCore(Unpacker unpacker)
        {
            var serializer = new MotfSource();

            unpacker.GetArrayHeader();
            serializer.SetAndVerifyConfigVersion(unpacker.ReadInt32());

            serializer.SourceType = (MotfSourceType)unpacker.ReadInt32();
            serializer.ModuleID = unpacker.ReadInt32();

            return serializer;
        }
    }
}
