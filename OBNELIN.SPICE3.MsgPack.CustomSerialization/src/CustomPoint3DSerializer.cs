/*
 * Packs a Point3D as a three-element array [X, Y, Z] of doubles and rebuilds it by reading the
 * three doubles back in that order.
 */
using MsgPack;
using MsgPack.Serialization;
using OBNELIN.MsgPack.Rpc;
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
    public class CustomPoint3DSerializer : CustomSerializer<Point3D>
    {
        public CustomPoint3DSerializer(SerializationContext serializationContext)
            : base(serializationContext)
        {

        }

        protected override void PackToCore(Packer packer, Point3D value)
        {
            packer.PackArrayHeader(3);
            packer.Pack(value.X);
            packer.Pack(value.Y);
            packer.Pack(value.Z);
        }

        protected override Point3D UnpackFromCore(Unpacker unpacker)
        {
            var serializer = new Point3D();

            // Callers such as the config serializers call Read() before UnpackFrom, so the
            // unpacker is already on this array when its header is consumed here.
            unpacker.GetArrayHeader();

            serializer.X = unpacker.ReadDouble();
            serializer.Y = unpacker.ReadDouble();
            serializer.Z = unpacker.ReadDouble();

            return serializer;
        }
    }
}
