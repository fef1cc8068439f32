/*
 * Writes a Font as a two-element array of its ID and a map from character code to that character's
 * list of commands, each command packing itself. Reading rebuilds the font one character at a
 * time. Every unpacked command is marked through a private field by reflection before it is added.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using MsgPack;
using MsgPack.Serialization;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
    // ReSharper disable once UnusedType.Global
    public class CustomFontSerializer : CustomSerializer<Font>
    {
        private readonly PackingOptions _options = new PackingOptions();
        
        public CustomFontSerializer(SerializationContext serializationContext) : base(serializationContext)
        {
        }

        protected override void PackToCore(Packer packer, Font value)
        {
            packer.PackArrayHeader(2);
            packer.Pack(value.ID);
            var charList = value.GetCharList();
            packer.PackMapHeader(charList.Count);
            foreach (var character in charList)
            {
                // Characters go out as their UTF-16 code, for example 'A' as 65, and come back
                // through a ushort-to-char cast.
                packer.Pack(Convert.ToUInt16(character));
                var commands = value.GetChar(character);
                packer.PackArrayHeader(commands.Count);
                foreach (var command in commands)
                {
                    // One PackingOptions instance is shared across all commands and all calls.
                    command.PackToMessage(packer, _options);
                }
            }
        }
        
        protected override Font UnpackFromCore(Unpacker unpacker)
        {
            MsgPackSerializerHelper.GetArrayHeader(unpacker);
            var value = new Font(MsgPackSerializerHelper.ReadInt32(unpacker));
            var count = MsgPackSerializerHelper.ReadMapHeader(unpacker);
            for (var i = 0; i < count; i++)
            {
                var key = (char)MsgPackSerializerHelper.ReadUInt16(unpacker);
                var commandsCount = MsgPackSerializerHelper.ReadArrayHeader(unpacker);
                var commands = new List<Command>();
                for (var j = 0; j < commandsCount; j++)
                {
                    // Advances onto the command's first datum, which is where UnpackFromMessage
                    // starts reading.
                    unpacker.Read();
                    var command = new Command();
                    command.UnpackFromMessage(unpacker);
                    // Sets the non-public _protectedCommand field declared on RawCommand to true.
                    // If that field is renamed, GetField returns null and this call throws.
                    typeof(RawCommand).GetField("_protectedCommand", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(command, true);
                    commands.Add(command);
                }
                value.AddChar(key, commands);
            }
            return value;
        }
    }
}
