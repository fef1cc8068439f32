/*
 * Deserialises a bitmap command from a single MessagePack binary value whose bytes are
 * reinterpreted as 16-bit words. Packing is unsupported and always throws.
 */
using System;
using MsgPack;
using MsgPack.Serialization;

namespace OBNELIN.SPICE3.LegacyCommand
{
    class CustomBitmapCommandSerializer : MessagePackSerializer<BitmapCommand>
    {
        private static MessagePackSerializer<ushort> _uSerializer;

        public CustomBitmapCommandSerializer()
            : this(SerializationContext.Default)
        {
        }

        public CustomBitmapCommandSerializer(SerializationContext serializationContext) : base(serializationContext)
        {
            _uSerializer = serializationContext.Serializers.Get<ushort>(serializationContext);
        }

        protected override void PackToCore(Packer packer, BitmapCommand value)
        {
            throw new NotImplementedException("Serializing legacy lists is not supported!");
        }

        /// <summary>
        /// Buffer.BlockCopy copies raw bytes in the machine's byte order, so a 10-byte blob becomes
        /// 5 ushorts. An odd length leaves the destination one byte short, and BlockCopy throws
        /// ArgumentException.
        /// </summary>
        protected override BitmapCommand UnpackFromCore(Unpacker unpacker)
        {
            byte[] rawData;
            unpacker.ReadBinary(out rawData);

            ushort[] data = new ushort[rawData.Length >> 1];
            Buffer.BlockCopy(rawData, 0, data, 0, rawData.Length);
            return new BitmapCommand(data);
        }
    }
}
