/*
 * Serializes a PointAndShootCommand as a MessagePack array of two binary blobs: the raw bytes of
 * its ushort PowerValues, followed by the raw bytes of its double ExposureTimes. Reading checks
 * each blob's length against its element size, then copies the bytes back into typed arrays for
 * the constructor.
 */
using System;
using MsgPack.Serialization;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
    public class CustomPointAndShootCommandSerializer : MessagePackSerializer<PointAndShootCommand>
    {
        private static MessagePackSerializer<ushort> _uSerializer;

        public CustomPointAndShootCommandSerializer() : this(SerializationContext.Default) { }

        public CustomPointAndShootCommandSerializer(SerializationContext serializationContext)
            : base(serializationContext)
        {
            _uSerializer = serializationContext.Serializers.Get<ushort>(serializationContext);
        }

        protected override void PackToCore(global::MsgPack.Packer packer, PointAndShootCommand value)
        {
            // packing PowerValues
            var pValues = new byte[value.PowerCount * 2];
            Buffer.BlockCopy(value.PowerValues, 0, pValues, 0, pValues.Length);

            // packing ExposureTimes
            var eTimes = new byte[value.ExposureTimeCount * 8];
            // Each double takes eight bytes, so 2 exposure times take 16 bytes.
            Buffer.BlockCopy(value.ExposureTimes, 0, eTimes, 0, eTimes.Length);

            // The power blob must come first, because UnpackFromCore reads the blobs in this
            // order.
            packer.PackArrayHeader(2); // 2 binary for arrays
            packer.PackBinary(pValues);
            packer.PackBinary(eTimes);
        }

        protected override PointAndShootCommand UnpackFromCore(global::MsgPack.Unpacker unpacker)
        {
            byte[] buffer;

            // unpacking PowerValues
            unpacker.ReadBinary(out buffer);
            if (buffer == null || (buffer.Length & 1) != 0)
                throw new SerializationException("Invalid length of PowerValues binary data.");

            ushort[] pValues = new ushort[buffer.Length >> 1];

            Buffer.BlockCopy(buffer, 0, pValues, 0, buffer.Length);

            // unpacking ExposureTimes
            unpacker.ReadBinary(out buffer);
            // A length not divisible by 8, such as 12, cannot hold whole doubles and is rejected.
            if (buffer == null || (buffer.Length % 8) != 0)
                throw new SerializationException("Invalid length of ExposureTimes binary data.");

            var eTimes = new double[buffer.Length / 8];
            Buffer.BlockCopy(buffer, 0, eTimes, 0, buffer.Length);

            return new PointAndShootCommand(pValues, eTimes);
        }
    }
}
