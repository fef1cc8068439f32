/*
 * Writes an IOPinMapping as a four-element array of port, direction, pin index and a string array
 * of functions, and reads the same order back.
 */
using MsgPack;
using MsgPack.Serialization;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
    public class CustomIOPinmappingSerializer : CustomSerializer<IOPinMapping>
    {
        public CustomIOPinmappingSerializer(SerializationContext serializationContext) : base(serializationContext)
        {
        }

        protected override void PackToCore(Packer packer, IOPinMapping value)
        {
            packer.PackArrayHeader(4);
            // Port and Direction are packed through the context but read back with ReadInt32, so
            // both must go out as numbers.
            packer.Pack(value.Port, SerializationContext);
            packer.Pack(value.Direction, SerializationContext);
            packer.Pack(value.PinIndex);
            // The length goes before the strings so the reader can size its array. Functions must
            // not be null here.
            packer.PackArrayHeader(value.Functions.Length);
            for (var i = 0; i < value.Functions.Length; i++)
            {
                packer.Pack(value.Functions[i], SerializationContext);
            }
        }

        protected override IOPinMapping UnpackFromCore(Unpacker unpacker)
        {
            var value = new IOPinMapping();
            MsgPackSerializerHelper.GetArrayHeader(unpacker);
            value.Port = (IOPort)MsgPackSerializerHelper.ReadInt32(unpacker);
            value.Direction = (IODirection)MsgPackSerializerHelper.ReadInt32(unpacker);
            value.PinIndex = MsgPackSerializerHelper.ReadInt32(unpacker);
            var size = MsgPackSerializerHelper.ReadArrayHeader(unpacker);
            // Sized from the header; for example, a header of 2 gives two slots, filled by the
            // next two strings.
            value.Functions = new string[size];
            for (var i = 0; i < size; i++)
            {
                value.Functions[i] = MsgPackSerializerHelper.Read(unpacker).AsString();
            }
            return value;
        }
    }
}
