/*
 * Packs a Point2D as a two-element array [X, Y] of doubles and unpacks it by reading the two
 * doubles back in that order.
 */
using MsgPack;
using MsgPack.Serialization;
using OBNELIN.MsgPack.Rpc;
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
    public class CustomPoint2DSerializer : CustomSerializer<Point2D>
    {
        public CustomPoint2DSerializer(SerializationContext serializationContext)
            : base(serializationContext)
        {

        }

        protected override void PackToCore(Packer packer, Point2D value)
        {
            packer.PackArrayHeader(2);
            packer.Pack(value.X);
            packer.Pack(value.Y);
        }

        protected override Point2D UnpackFromCore(Unpacker unpacker)
        {
            var serializer = new Point2D();

            // Consumes the array header; its count is not checked, so reading depends on X and Y
            // following in order.
            unpacker.GetArrayHeader();

            serializer.X = unpacker.ReadDouble();
            serializer.Y = unpacker.ReadDouble();

            return serializer;
        }

    }
}
