/*
 * Packs a Point4D as a four-element array [X, Y, Z, M] of doubles and reads the four doubles back
 * in the same order to rebuild it.
 */
using MsgPack;
using MsgPack.Serialization;
using OBNELIN.MsgPack.Rpc;
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
    public class CustomPoint4DSerializer : CustomSerializer<Point4D>
    {
        public CustomPoint4DSerializer(SerializationContext serializationContext)
            : base(serializationContext)
        {

        }

        protected override void PackToCore(Packer packer, Point4D value)
        {
            packer.PackArrayHeader(4);
            packer.Pack(value.X);
            packer.Pack(value.Y);
            packer.Pack(value.Z);
            packer.Pack(value.M);
        }

        protected override Point4D UnpackFromCore(Unpacker unpacker)
        {
            var serializer = new Point4D();

            unpacker.GetArrayHeader();

            serializer.X = unpacker.ReadDouble();
            serializer.Y = unpacker.ReadDouble();
            serializer.Z = unpacker.ReadDouble();
            // M is the fourth element; adding or reordering a component means changing both the
            // header count of 4 and this read sequence together.
            serializer.M = unpacker.ReadDouble();

            return serializer;
        }
    }
}
