/*
 * Serializes a BitmapCommand as a MessagePack array holding one binary blob. On write, the blob is
 * the raw bytes of its ushort PowerValues. On read, the same bytes are copied back into a ushort
 * array, which is passed to the BitmapCommand constructor.
 */
using System;
using MsgPack.Serialization;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
    public class CustomBitmapCommandSerializer : MessagePackSerializer<BitmapCommand>
    {
        private static MessagePackSerializer<ushort> _uSerializer;

        public CustomBitmapCommandSerializer() : this(SerializationContext.Default) { }

        public CustomBitmapCommandSerializer(SerializationContext serializationContext)
            : base(serializationContext)
        {
            _uSerializer = serializationContext.Serializers.Get<ushort>(serializationContext);
        }

        protected override void PackToCore(global::MsgPack.Packer packer, BitmapCommand value)
        {
            // packing PowerValues
            var pValues = new byte[value.PowerCount * 2];
            // Each ushort takes two bytes, so a PowerCount of 3 copies 6 bytes from the start of
            // PowerValues, in the machine's byte order.
            Buffer.BlockCopy(value.PowerValues, 0, pValues, 0, pValues.Length);

            packer.PackArrayHeader(1); // 1 binary for the array
            packer.PackBinary(pValues);
        }

        protected override BitmapCommand UnpackFromCore(global::MsgPack.Unpacker unpacker)
        {
            byte[] buffer;

            // unpacking PowerValues
            unpacker.ReadBinary(out buffer);
            // Each value occupies two bytes, so an odd length such as 5 cannot be split into whole
            // ushorts and is rejected, as is a missing buffer.
            if (buffer == null || (buffer.Length & 1) != 0)
                throw new SerializationException("Invalid length of PowerValues binary data.");

            // Halving the byte count gives the element count; for example, 6 bytes yield 3 values.
            ushort[] pValues = new ushort[buffer.Length >> 1];

            Buffer.BlockCopy(buffer, 0, pValues, 0, buffer.Length);

            return new BitmapCommand(pValues);
        }
    }
}
