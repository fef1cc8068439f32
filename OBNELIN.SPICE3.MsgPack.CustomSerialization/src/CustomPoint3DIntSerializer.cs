/*
 * Packs a Point3DInt as a three-element array [X, Y, Z] of integers and restores it by reading
 * three Int32 values in the same order; nothing else is written.
 */
using MsgPack;
using MsgPack.Serialization;
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
    public class CustomPoint3DIntSerializer : CustomSerializer<Point3DInt>
    {
        public CustomPoint3DIntSerializer(SerializationContext serializationContext)
            : base(serializationContext)
        {

        }

        protected override void PackToCore(Packer packer, Point3DInt value)
        {
            packer.PackArrayHeader(3);
            packer.Pack(value.X);
            packer.Pack(value.Y);
            packer.Pack(value.Z);
        }

        protected override Point3DInt UnpackFromCore(Unpacker unpacker)
        {
            var serializer = new Point3DInt();

            // The header's count is discarded; the three reads assume exactly X, Y and Z follow.
            unpacker.GetArrayHeader();

            serializer.X = unpacker.ReadInt32();
            serializer.Y = unpacker.ReadInt32();
            serializer.Z = unpacker.ReadInt32();

            return serializer;
        }
    }
}
