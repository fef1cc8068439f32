/*
 * Converts a CommandList to and from a MessagePack array holding the execution limit, then
 * commands. Packing writes only the commands from the previous split position up to, but not
 * including, the current one. Each command goes through the Command serializer fetched from the
 * context at construction.
 */
using OBNELIN.SPICE3.ClientLib;
using OBNELIN.SPICE3.MsgPack;
using MsgPack;
using MsgPack.Serialization;

namespace OBNELIN.SPICE3.ClientLib
{
    class CustomClientCommandListSerializer : MessagePackSerializer<CommandList>
    {

        MessagePackSerializer<Command> _cSerializer;
        internal CustomClientCommandListSerializer() : this(SerializationContext.Default) { }
        internal CustomClientCommandListSerializer(SerializationContext serializationContext) : base(serializationContext)
        {
            _cSerializer = serializationContext.Serializers.Get<Command>(serializationContext);
        }

        protected override void PackToCore(Packer packer, CommandList value)
        {
            // The header counts the limit plus the slice: split positions 3 and 7 give commands 3
            // to 6 and a header of 5.
            packer.PackArrayHeader((value.CurrentSplitPosition - value.PrevSplitPosition)+1);
            packer.Pack(value.ExecutionLimit);
            for (int i = value.PrevSplitPosition; i < value.CurrentSplitPosition; i++)
            {
                _cSerializer.PackTo(packer, value[i]);
            }
        }

        protected override CommandList UnpackFromCore(Unpacker unpacker)
        {

            uint numItems = MsgPackSerializerHelper.GetArrayHeader(unpacker);
            CommandList cl = new CommandList();
            cl.ExecutionLimit = MsgPackSerializerHelper.Read(unpacker).AsInt32();
            // Element 0 was the execution limit, so commands start at 1.
            for (uint i=1;i < numItems; i++)
            {
                unpacker.Read();
                cl.Add(_cSerializer.UnpackFrom(unpacker));
            }
            return cl;
        }

    }
}
