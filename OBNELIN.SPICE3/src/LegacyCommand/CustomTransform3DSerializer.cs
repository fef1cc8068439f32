/*
 * Deserialises a Transform3D from twelve consecutive doubles: nine fill the two-index indexer row
 * by row, and three fill the single-index indexer. Packing is unsupported.
 */
using System;
using OBNELIN.SPICE3.Utils;
using MsgPack;
using MsgPack.Serialization;

namespace OBNELIN.SPICE3.LegacyCommand
{
    class CustomTransform3DSerializer : MessagePackSerializer<Transform3D>
    {

        public CustomTransform3DSerializer()
            : this(SerializationContext.Default)
        {
        }

        public CustomTransform3DSerializer(SerializationContext serializationContext) : base(serializationContext)
        {
        }

        protected override void PackToCore(Packer packer, Transform3D value)
        {
            throw new NotImplementedException("Serializing legacy lists is not supported!");
        }

        /// <summary>
        /// The stream order is fixed. Values 1–3 go to row 0, 4–6 to row 1 and 7–9 to row 2, each
        /// in columns 0 to 2. Because every value is read as a plain double, reordering these reads
        /// would transpose or misplace entries without raising an error.
        /// </summary>
        protected override Transform3D UnpackFromCore(Unpacker unpacker)
        {
            Transform3D tmp = new Transform3D();
            unpacker.Read();
            tmp[0, 0] = unpacker.LastReadData.AsDouble();

            unpacker.Read();
            tmp[0, 1] = unpacker.LastReadData.AsDouble();

            unpacker.Read();
            tmp[0, 2] = unpacker.LastReadData.AsDouble();

            unpacker.Read();
            tmp[1, 0] = unpacker.LastReadData.AsDouble();

            unpacker.Read();
            tmp[1, 1] = unpacker.LastReadData.AsDouble();

            unpacker.Read();
            tmp[1, 2] = unpacker.LastReadData.AsDouble();

            unpacker.Read();
            tmp[2, 0] = unpacker.LastReadData.AsDouble();

            unpacker.Read();
            tmp[2, 1] = unpacker.LastReadData.AsDouble();

            unpacker.Read();
            tmp[2, 2] = unpacker.LastReadData.AsDouble();

            unpacker.Read();
            // After the nine two-index entries, the last three values go to tmp[0], tmp[1] and
            // tmp[2] through the single-index indexer.
            tmp[0] = unpacker.LastReadData.AsDouble();

            unpacker.Read();
            tmp[1] = unpacker.LastReadData.AsDouble();

            unpacker.Read();
            tmp[2] = unpacker.LastReadData.AsDouble();

            return tmp;
        }
    }
}
