using MsgPack;
using MsgPack.Serialization;

using System;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
    /// <summary>
    /// A time zone travels only as its ID string inside a one-element array; the receiver rebuilds
    /// it from that ID.
    /// </summary>
    public class CustomTimeZoneSerializer : CustomSerializer<TimeZone>
    {
        public CustomTimeZoneSerializer(SerializationContext serializationContext) : base(serializationContext)
        {
        }

        protected override void PackToCore(Packer packer, TimeZone value)
        {
            // Single array count.
            packer.PackArrayHeader(1);

            // Pack the TimeZone ID so we can restore it on the other side.
            packer.Pack(value.Id, SerializationContext);
        }

        protected override TimeZone UnpackFromCore(Unpacker unpacker)
        {
            // Grab the array count.
            MsgPackSerializerHelper.GetArrayHeader(unpacker);

            // Get the ID string
            string id = MsgPackSerializerHelper.Read(unpacker).AsString();

            // Return the new TimeZone based on the ID
            return new TimeZone(id);
        }
    }
}
