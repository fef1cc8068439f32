using MsgPack;
using MsgPack.Serialization;

using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
    /// <summary>
    /// A volume is sent as a two-element [min, max] array and rebuilt through the (min, max)
    /// constructor.
    /// </summary>
    public class CustomVolumeSerializer : CustomSerializer<OBNELIN.SPICE3.Utils.Volume>
    {
        public CustomVolumeSerializer(SerializationContext serializationContext) : base(serializationContext)
        {
        }

        protected override void PackToCore(Packer packer, OBNELIN.SPICE3.Utils.Volume value)
        {
            // Two value array total: minimum and maximum.
            packer.PackArrayHeader(2);

            // Pack volume
            packer.Pack(value.Min);
            // The order must stay Min then Max to match the reader.
            packer.Pack(value.Max);
        }

        protected override OBNELIN.SPICE3.Utils.Volume UnpackFromCore(Unpacker unpacker)
        {
            // Get the array header length.
            MsgPackSerializerHelper.GetArrayHeader(unpacker);

            // Read volume data.
            double min = MsgPackSerializerHelper.ReadDouble(unpacker);
            double max = MsgPackSerializerHelper.ReadDouble(unpacker);

            // Package the function return onject.
            return new OBNELIN.SPICE3.Utils.Volume(min, max);
        }
    }
}
