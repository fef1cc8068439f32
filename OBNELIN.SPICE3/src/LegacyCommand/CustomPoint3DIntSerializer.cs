/*
 * Reads a Point3DInt as three consecutive integer values in X, Y, Z order, starting from the
 * position the caller has already advanced to. Packing is unsupported.
 */
using System;
using OBNELIN.SPICE3.Utils;
using MsgPack;
using MsgPack.Serialization;

namespace OBNELIN.SPICE3.LegacyCommand
{
    class CustomPoint3DIntSerializer : MessagePackSerializer<Point3DInt>
    {

        public CustomPoint3DIntSerializer()
            : this(SerializationContext.Default)
        {
        }

        public CustomPoint3DIntSerializer(SerializationContext serializationContext) : base(serializationContext)
        {
        }

        protected override void PackToCore(Packer packer, Point3DInt value)
        {
            throw new NotImplementedException("Serializing legacy lists is not supported!");
        }

        /// <summary>
        /// The three values must appear in X, Y, Z order and each must convert to Int32. Swapping
        /// two of the reads would silently swap those axes.
        /// </summary>
        protected override Point3DInt UnpackFromCore(Unpacker unpacker)
        {
            Point3DInt tmp = new Point3DInt();
            unpacker.Read();
            tmp.X = unpacker.LastReadData.AsInt32();

            unpacker.Read();
            tmp.Y = unpacker.LastReadData.AsInt32();

            unpacker.Read();
            tmp.Z = unpacker.LastReadData.AsInt32();

            return tmp;
        }
    }
}
