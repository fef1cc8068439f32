/*
 * Deserialises a point-and-shoot command from two consecutive MessagePack binary values, one
 * reinterpreted as 16-bit words and one as doubles, and passes both arrays to the
 * PointAndShootCommand constructor. Packing is unsupported.
 */
using System;
using MsgPack;
using MsgPack.Serialization;

namespace OBNELIN.SPICE3.LegacyCommand
{
    class CustomPointAndShootCommandSerializer : MessagePackSerializer<PointAndShootCommand>
    {
        private static MessagePackSerializer<ushort> _uSerializer;

        public CustomPointAndShootCommandSerializer()
            : this(SerializationContext.Default)
        {
        }

        public CustomPointAndShootCommandSerializer(SerializationContext serializationContext) : base(serializationContext)
        {
            _uSerializer = serializationContext.Serializers.Get<ushort>(serializationContext);
        }

        protected override void PackToCore(Packer packer, PointAndShootCommand value)
        {
            throw new NotImplementedException("Serializing legacy lists is not supported!");
        }

        /// <summary>
        /// Both blobs are copied byte for byte in the machine's byte order; the first yields
        /// length/2 ushorts and the second length/8 doubles. For example, 24 bytes give three
        /// doubles. A length not divisible by the element size makes BlockCopy throw
        /// ArgumentException. rawData is reused for the second read.
        /// </summary>
        protected override PointAndShootCommand UnpackFromCore(Unpacker unpacker)
        {
            byte[] rawData;
            unpacker.ReadBinary(out rawData);

            ushort[] quads = new ushort[rawData.Length >> 1];
            Buffer.BlockCopy(rawData, 0, quads, 0, rawData.Length);

            unpacker.ReadBinary(out rawData);

            double[] coords = new double[rawData.Length/sizeof(double)];
            Buffer.BlockCopy(rawData, 0, coords, 0, rawData.Length);
            return new PointAndShootCommand(quads, coords);
        }
    }
}
