/*
 * Writes an EventStatus as a two-element array of the global enable flag and an array of
 * exclusions. Reading restores the flag and adds each exclusion as a 32-bit integer.
 */
using MsgPack;
using MsgPack.Serialization;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
    public class CustomEventStatusSerializer : CustomSerializer<EventStatus>
    {
        public CustomEventStatusSerializer(SerializationContext serializationContext) : base(serializationContext)
        {
        }

        protected override void PackToCore(Packer packer, EventStatus value)
        {
            packer.PackArrayHeader(2);
            packer.Pack(value.EnableGlobally);
            // The count comes from Exclusions.Count so the reader knows how many items follow; an
            // empty set gives a zero-length array.
            packer.PackArrayHeader(value.Exclusions.Count);
            foreach (var item in value.Exclusions)
            {
                packer.Pack(item);
            }
        }

        protected override EventStatus UnpackFromCore(Unpacker unpacker)
        {
            // ReSharper disable once InconsistentNaming
            var value = new EventStatus();
            MsgPackSerializerHelper.GetArrayHeader(unpacker);
            // A plain Read is used here rather than a helper, and AsBoolean then converts the
            // current datum. The exclusion loop below reads the same way with AsInt32.
            unpacker.Read();
            value.EnableGlobally = unpacker.LastReadData.AsBoolean();
            {
                uint count = MsgPackSerializerHelper.ReadArrayHeader(unpacker);
                for (var i = 0; i < count; i++)
                {
                    unpacker.Read();
                    value.Exclusions.Add(unpacker.LastReadData.AsInt32());
                }
            }

            return value;
        }
    }
}
