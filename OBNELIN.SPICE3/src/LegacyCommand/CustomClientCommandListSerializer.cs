/*
 * Deserialises a legacy command list by reading an element count from the value the unpacker last
 * read, then handing each command to the Command serializer from the same context. Packing is
 * unsupported.
 */
using System;
using MsgPack;
using MsgPack.Serialization;

namespace OBNELIN.SPICE3.LegacyCommand
{
    class CustomClientCommandListSerializer : MessagePackSerializer<CommandList>
    {
        private MessagePackSerializer<Command> _cSerializer;

        public CustomClientCommandListSerializer()
            : this(SerializationContext.Default)
        {
        }

        public CustomClientCommandListSerializer(SerializationContext serializationContext) : base(serializationContext)
        {
            _cSerializer = serializationContext.Serializers.Get<Command>(serializationContext);
        }

        protected override void PackToCore(Packer packer, CommandList value)
        {
            throw new NotImplementedException("Serializing legacy lists is not supported!");
        }

        /// <summary>
        /// listCount is taken from LastReadData, so the caller must already have read the list
        /// header. The Read below consumes the first element without storing it, and the loop then
        /// runs listCount − 1 times. A count of 4 yields three appended commands, and a count of 0
        /// or 1 yields an empty list.
        /// </summary>
        protected override CommandList UnpackFromCore(Unpacker unpacker)
        {
            uint listCount = unpacker.LastReadData.AsUInt32();
            CommandList tmp = new CommandList();
            unpacker.Read();

            for (uint i = 1; i < listCount; i++)
            {
                unpacker.Read();
                tmp.Append(_cSerializer.UnpackFrom(unpacker));
            }

            return tmp;
        }
    }
}
