/*
 * Packs a Transform3D as a flat array of twelve doubles: the nine two-index entries row by row,
 * then the three single-index entries. It rebuilds the transform by writing the same twelve values
 * back through the indexers in that order.
 */
using MsgPack;
using MsgPack.Serialization;

using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
    public class CustomTransform3DSerializer : CustomSerializer<OBNELIN.SPICE3.Utils.Transform3D>
    {
        public CustomTransform3DSerializer(SerializationContext serializationContext) : base(serializationContext)
        {
        }

        protected override void PackToCore(Packer packer, OBNELIN.SPICE3.Utils.Transform3D value)
        {
            //  The Transform3D is NOT serializable
            
            // 12 element array total
            packer.PackArrayHeader(12);

            // The order is row-major, so array element k is value[k / 3, k % 3] for k from 0 to 8;
            // for example, k = 5 is value[1, 2].
            packer.Pack(value[0, 0]);
            packer.Pack(value[0, 1]);
            packer.Pack(value[0, 2]);
            packer.Pack(value[1, 0]);
            packer.Pack(value[1, 1]);
            packer.Pack(value[1, 2]);
            packer.Pack(value[2, 0]);
            packer.Pack(value[2, 1]);
            packer.Pack(value[2, 2]);
            // Array elements 9 to 11 hold value[0], value[1] and value[2].
            packer.Pack(value[0]);
            packer.Pack(value[1]);
            packer.Pack(value[2]);
        }

        protected override OBNELIN.SPICE3.Utils.Transform3D UnpackFromCore(Unpacker unpacker)
        {
            OBNELIN.SPICE3.Utils.Transform3D value = new OBNELIN.SPICE3.Utils.Transform3D();

            // Get the array header length.
            MsgPackSerializerHelper.GetArrayHeader(unpacker);

            // The header length is not checked: exactly twelve doubles are read in the packed
            // order, whatever the header says.
            value[0, 0] = MsgPackSerializerHelper.ReadDouble(unpacker);
            value[0, 1] = MsgPackSerializerHelper.ReadDouble(unpacker);
            value[0, 2] = MsgPackSerializerHelper.ReadDouble(unpacker);
            value[1, 0] = MsgPackSerializerHelper.ReadDouble(unpacker);
            value[1, 1] = MsgPackSerializerHelper.ReadDouble(unpacker);
            value[1, 2] = MsgPackSerializerHelper.ReadDouble(unpacker);
            value[2, 0] = MsgPackSerializerHelper.ReadDouble(unpacker);
            value[2, 1] = MsgPackSerializerHelper.ReadDouble(unpacker);
            value[2, 2] = MsgPackSerializerHelper.ReadDouble(unpacker);
            value[0] = MsgPackSerializerHelper.ReadDouble(unpacker);
            value[1] = MsgPackSerializerHelper.ReadDouble(unpacker);
            value[2] = MsgPackSerializerHelper.ReadDouble(unpacker);

            return value;
        }
    }
}
