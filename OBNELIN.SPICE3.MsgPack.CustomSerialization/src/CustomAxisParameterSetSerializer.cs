/*
 * Writes an AxisParameterSet as a three-element array of doubles (acceleration time, tracking
 * error, head bias) and reads them back in the same order.
 */
using MsgPack;
using MsgPack.Serialization;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
    public class CustomAxisParameterSetSerializer : CustomSerializer<AxisParameterSet>
    {
        public CustomAxisParameterSetSerializer(SerializationContext serializationContext) : base(serializationContext)
        {
        }

        protected override void PackToCore(Packer packer, AxisParameterSet value)
        {
            packer.PackArrayHeader(3);
            packer.Pack(value.AccelerationTime);
            packer.Pack(value.TrackingError);
            packer.Pack(value.HeadBias);
        }

        protected override AxisParameterSet UnpackFromCore(Unpacker unpacker)
        {
            var value = new AxisParameterSet();
            // The caller must already have read the array header. Its length is not compared with
            // 3, and each double read throws SerializationException when no datum is available.
            MsgPackSerializerHelper.GetArrayHeader(unpacker);
            value.AccelerationTime = MsgPackSerializerHelper.ReadDouble(unpacker);
            value.TrackingError = MsgPackSerializerHelper.ReadDouble(unpacker);
            value.HeadBias = MsgPackSerializerHelper.ReadDouble(unpacker);
            return value;
        }
    }
}
